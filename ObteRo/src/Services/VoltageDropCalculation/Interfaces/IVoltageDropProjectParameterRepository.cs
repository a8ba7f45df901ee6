namespace ObteRo.Services.VoltageDropCalculation.Interfaces
{
    /// <summary>
    /// プロジェクト単位のパラメータを管理するリポジトリのインターフェース
    /// </summary>
    public interface IVoltageDropProjectParameterRepository
    {
        /// <summary>
        /// プロジェクトに対して、周波数パラメータが共有パラメータとして登録されていることを確認し、なければ登録する。
        /// </summary>
        void EnsureSharedParameterBound();

        /// <summary>
        /// 周波数パラメータの初期値を設定する。
        /// </summary>
        void InitializeDefaultFrequency();

        /// <summary>
        /// プロジェクトから周波数の値を取得する
        /// </summary>
        int? LoadFrequency();

        /// <summary>
        /// プロジェクトの周波数パラメータを更新する
        /// </summary>
        void UpdateFrequency(int frequency);
    }
}
