/*
 * Turns bolt size text into one of five enumerated sizes and turns an enumerated size back into
 * its canonical text. The two switches list the same five sizes, so a size read from text converts
 * back to text and reads in again unchanged.
 */
namespace ObteRo.Domain.SupportPart;

public sealed record BoltSizeValueObject
{
    public BoltSizeValueObject(string sizeText)
    {
        if (string.IsNullOrWhiteSpace(sizeText))
        {
            throw new InvalidOperationException(
                "ボルトサイズのパラメータが取得できませんでした。");
        }

        // Trimming and upper-casing let input such as " m12 " resolve to M12; the error message
        // still shows the caller's original sizeText.
        var normalized = sizeText.Trim().ToUpperInvariant();

        Value = normalized switch
        {
            "M8" => BoltSizeEnum.M8,
            "M10" => BoltSizeEnum.M10,
            "M12" => BoltSizeEnum.M12,
            "M16" => BoltSizeEnum.M16,
            "M20" => BoltSizeEnum.M20,
            _ => throw new InvalidOperationException(
                $"ボルトサイズのパラメータが不正です。入力値: {sizeText}")
        };
    }

    public BoltSizeEnum Value { get; }

    public static string ToText(BoltSizeEnum size)
    {
        return size switch
        {
            BoltSizeEnum.M8 => "M8",
            BoltSizeEnum.M10 => "M10",
            BoltSizeEnum.M12 => "M12",
            BoltSizeEnum.M16 => "M16",
            BoltSizeEnum.M20 => "M20",
            _ => throw new InvalidOperationException(
                $"未対応のボルトサイズです。Size={size}")
        };
    }
}
