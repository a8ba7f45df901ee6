/*
 * Wraps a busduct model enum and parses it from free text. The text is stripped of hyphens, ASCII
 * spaces and full-width spaces and upper-cased, then searched for known model codes.
 */
namespace ObteRo.Domain.Busduct;

/// <summary>
/// バスダクトモデルのドメイン値オブジェクト。
/// </summary>
public sealed record BusductModelValueObject
{
    public BusductModelEnum Value { get; }

    public BusductModelValueObject(BusductModelEnum model)
    {
        if (!Enum.IsDefined(typeof(BusductModelEnum), model))
        {
            throw new ArgumentOutOfRangeException(nameof(model), "バスダクトモデルが定義されていません。");
        }

        Value = model;
    }

    public static BusductModelValueObject FromParameterText(string modelText)
    {
        if (string.IsNullOrWhiteSpace(modelText))
        {
            throw new InvalidOperationException("バスダクト型式のパラメータが取得できませんでした。");
        }

        var normalized = Normalize(modelText);
        // The codes are tested in the order SST, SHV, EBD, so text that contains more than one
        // code resolves to the earliest in that order; for example "sst-100" becomes "SST100" and
        // yields SST.
        if (normalized.Contains("SST", StringComparison.Ordinal))
        {
            return new BusductModelValueObject(BusductModelEnum.SST);
        }

        if (normalized.Contains("SHV", StringComparison.Ordinal))
        {
            return new BusductModelValueObject(BusductModelEnum.SHV);
        }

        if (normalized.Contains("EBD", StringComparison.Ordinal))
        {
            return new BusductModelValueObject(BusductModelEnum.EBD);
        }

        throw new InvalidOperationException("バスダクト型式のパラメータが不正です。入力値: " + modelText);
    }

    /// <summary>
    /// Only these three characters are removed, so "e-b d" becomes "EBD", while underscores or tabs
    /// stay and can block a match.
    /// </summary>
    private static string Normalize(string text)
    {
        return text
            .Replace("-", string.Empty, StringComparison.Ordinal)
            .Replace(" ", string.Empty, StringComparison.Ordinal)
            .Replace("　", string.Empty, StringComparison.Ordinal)
            .ToUpperInvariant();
    }
}
