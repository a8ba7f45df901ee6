using System;

namespace ObteRo.Domain.Auth
{
    /// <summary>
    /// ユーザーのランク（ライセンスコード）。
    /// 1ランク1ビットの値で、宣言順に上位となる。コマンドの必要ランクは「|」で複数指定できる。
    /// 値0はランクではないため、ライセンスコード0は Enum.IsDefined で拒否される。
    /// </summary>
    [Flags]
    public enum UserRank
    {
        ルート = 1,
        Contractor = 2,
        PremiumUser = 4,
        Leader = 8,
    }
}
