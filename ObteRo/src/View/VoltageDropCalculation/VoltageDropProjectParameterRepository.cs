/*
 * Stores a frequency as an integer shared parameter on the document's project information.
 * EnsureSharedParameterBound registers the parameter through
 * ProjectInformationParameters.BindMissing. Writes work only once the parameter exists, because
 * they look it up by name and throw InvalidOperationException when it is absent. Reads treat a
 * missing parameter and a stored 0 the same way, as unset. Both writes go through
 * ProjectInformationParameters.Modify under their own transaction names.
 */
using System;
using Autodesk.Revit.DB;
using ObteRo.Infrastructure.ProjectInfo;
using ObteRo.Services.VoltageDropCalculation.Interfaces;

namespace ObteRo.View.VoltageDropCalculation
{
    /// <summary>
    /// 周波数をプロジェクト情報の共有パラメータとして読み書きするリポジトリ。
    /// </summary>
    public class VoltageDropProjectParameterRepository : IVoltageDropProjectParameterRepository
    {
        private const string SharedParameterGroupName = "KYTEC電圧降下";
        private const string FrequencyParameterName = "周波数";
        private static readonly Guid FrequencyParameterGuid = new Guid("c1fbcf70-0d25-4ef8-ab15-64fcd1d9c502");
        private const int DefaultFrequency = 50;

        private readonly Document _document;

        public VoltageDropProjectParameterRepository(Document document)
        {
            _document = document ?? throw new ArgumentNullException(nameof(document));
        }

        public void EnsureSharedParameterBound()
        {
            ProjectInformationParameters.BindMissing(_document, SharedParameterGroupName, "周波数共有パラメータを登録",
                [(FrequencyParameterName, FrequencyParameterGuid, SpecTypeId.Int.Integer)]);
        }

        /// <summary>
        /// 値が未設定のときだけ既定値（50Hz）を書き込む。
        /// </summary>
        public void InitializeDefaultFrequency()
        {
            // Because 0 reads as unset, a stored 0 is also replaced by 50 here.
            if (LoadFrequency() != null) return;
            Modify("周波数の初期値を設定", () => RequireParameter().Set(DefaultFrequency));
        }

        /// <summary>
        /// 未登録・未設定（0）の場合は null。
        /// </summary>
        public int? LoadFrequency()
        {
            var parameter = FindParameter();
            if (parameter == null || parameter.AsInteger() == 0) return null;
            return parameter.AsInteger();
        }

        public void UpdateFrequency(int frequency)
        {
            // UpdateFrequency(0) stores 0, which LoadFrequency then reports as null.
            Modify("周波数を更新", () => RequireParameter().Set(frequency));
        }

        private void Modify(string transactionName, Action action)
        {
            ProjectInformationParameters.Modify(_document, transactionName, action);
        }

        private Parameter? FindParameter()
        {
            // The GUID is used only when binding; lookup here matches the parameter name alone.
            return _document.ProjectInformation.LookupParameter(FrequencyParameterName);
        }

        private Parameter RequireParameter()
        {
            return FindParameter()
                ?? throw new InvalidOperationException($"プロジェクト情報に共有パラメータ「{FrequencyParameterName}」がありません。");
        }
    }
}
