namespace ObteRo.Services.VoltageDropCalculation;

/// <summary>
/// 母線仕様の正規化と判定を行う共通ヘルパー。
/// </summary>
internal static class BusSpecHelper
{
    /// <summary>
    /// 母線仕様文字列を正規化する。大文字小文字・ハイフン・アンダースコアの差異を吸収する。
    /// </summary>
    /// <param name="busSpec">生の母線仕様文字列</param>
    /// <returns>正規化済み文字列（null または空の場合は String.Empty）</returns>
    internal static string Normalize(string busSpec)
    {
        if (string.IsNullOrEmpty(busSpec))
            return string.Empty;
        // Only case, '-' and '_' are removed. "e_b-d" gives "EBD", but "S ST" stays unmatched.
        return busSpec.ToUpperInvariant().Replace("-", "").Replace("_", "");
    }

    /// <summary>
    /// 正規化後に "SST" である場合 true。
    /// </summary>
    internal static bool IsSst(string busSpec) => Normalize(busSpec) == "SST";

    /// <summary>
    /// 送り側と送り先の母線仕様の組み合わせが EBD→SST であるか判定する。
    /// </summary>
    internal static bool IsEbdToSst(string sourceBusSpec, string targetBusSpec) =>
        Normalize(sourceBusSpec) == "EBD" && Normalize(targetBusSpec) == "SST";
}
