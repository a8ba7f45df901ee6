namespace ObteRo.Models
{
    /// <summary>
    /// BusductSize.json からデシリアライズする不変レコード
    /// </summary>
    public record BusductSizeRecord(
        string Id,   // 種類ID
        string Type, // ケーブルタイプ
        string P,    // 本数
        string W1,   // SS
        string Mat,    // 素材（"Al" / "Cu" 等）
        string A,    // アンペア
        string W2,   // 断面積
        string H
    )
    {
        /// <summary>
        /// Five fields are compared as plain ordinal strings, so "10" and "10.0" differ. Id, W2 and
        /// H are ignored.
        /// </summary>
        public bool Matches(
            string type,
            string p, string w, string mt, string amp)
            => Type == type
            && P == p && W1 == w && Mat == mt && A == amp;
    }
}
