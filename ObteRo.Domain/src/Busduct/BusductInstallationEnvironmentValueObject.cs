/*
 * Wraps an indoor/outdoor enum value that must be a defined member, and builds it from either a
 * parameter text or a boolean flag. Text parsing trims the input and then matches English or
 * Japanese words, ignoring case; any other text throws.
 */
namespace ObteRo.Domain.Busduct;

/// <summary>
/// 屋内外分類のドメイン値オブジェクト。
/// </summary>
public sealed record BusductInstallationEnvironmentValueObject
{
    public BusductInstallationEnvironmentEnum Value { get; }

    public BusductInstallationEnvironmentValueObject(BusductInstallationEnvironmentEnum value)
    {
        // Enum.IsDefined rejects integers cast to the enum that match no declared member.
        if (!Enum.IsDefined(typeof(BusductInstallationEnvironmentEnum), value))
        {
            throw new ArgumentOutOfRangeException(nameof(value), "設置環境が定義されていません。");
        }

        Value = value;
    }

    public static BusductInstallationEnvironmentValueObject FromParameterText(string environmentText)
    {
        // Null, empty and whitespace-only text all throw InvalidOperationException, the same
        // exception type used for unrecognised text.
        if (string.IsNullOrWhiteSpace(environmentText))
        {
            throw new InvalidOperationException("設置環境のパラメータが空です。");
        }

        // Only outer whitespace is removed: " indoor " matches Indoor, but "In door" falls through
        // to the exception.
        var normalized = environmentText.Trim();
        if (string.Equals(normalized, "Indoor", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(normalized, "屋内", StringComparison.OrdinalIgnoreCase))
        {
            return new BusductInstallationEnvironmentValueObject(BusductInstallationEnvironmentEnum.Indoor);
        }

        if (string.Equals(normalized, "Outdoor", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(normalized, "屋外", StringComparison.OrdinalIgnoreCase))
        {
            return new BusductInstallationEnvironmentValueObject(BusductInstallationEnvironmentEnum.Outdoor);
        }

        // The message shows the original, untrimmed input.
        throw new InvalidOperationException("設置環境のパラメータが不正です: " + environmentText);
    }

    public static BusductInstallationEnvironmentValueObject FromOutdoorFlag(bool isOutdoor)
    {
        // Every bool maps to a defined member, so this path cannot throw.
        return new BusductInstallationEnvironmentValueObject(
            isOutdoor ? BusductInstallationEnvironmentEnum.Outdoor : BusductInstallationEnvironmentEnum.Indoor);
    }
}
