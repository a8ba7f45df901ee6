/*
 * Wraps a seismic class limited to S, A or B. The constructor throws for any other enum value.
 * TryCreate and CreateOrDefault parse trimmed text without regard to case, and report failure with
 * false or null instead of throwing. IsValid is the membership check they share.
 */
using System;

namespace ObteRo.Domain.Seismic;

/// <summary>
/// 支承部設計条件入力用の耐震クラス値オブジェクト。
/// </summary>
public sealed record SeismicClassValueObject {
    public SeismicClassEnum Value { get; }

    public SeismicClassValueObject(SeismicClassEnum value) {
        if (!IsValid(value)) {
            throw new ArgumentOutOfRangeException(nameof(value), "耐震クラスは S/A/B のいずれかである必要があります。");
        }

        Value = value;
    }

    public static bool TryCreate(string? value, out SeismicClassValueObject? seismicClass) {
        // Enum.TryParse also succeeds on numeric text, even for numbers that are not defined in
        // the enum, so IsValid must still filter the parsed value.
        if (!string.IsNullOrWhiteSpace(value)
            && Enum.TryParse<SeismicClassEnum>(value.Trim(), ignoreCase: true, out SeismicClassEnum parsedValue)
            && IsValid(parsedValue)) {
            seismicClass = new SeismicClassValueObject(parsedValue);
            return true;
        }

        seismicClass = null;
        return false;
    }

    /// <summary>
    /// Applies the same rules as TryCreate. Blank, unparsable or out-of-set text returns null.
    /// </summary>
    public static SeismicClassValueObject? CreateOrDefault(string? value) {
        if (string.IsNullOrWhiteSpace(value)) {
            return null;
        }

        if (!Enum.TryParse<SeismicClassEnum>(value.Trim(), ignoreCase: true, out SeismicClassEnum parsedValue)) {
            return null;
        }

        return IsValid(parsedValue)
            ? new SeismicClassValueObject(parsedValue)
            : null;
    }

    public static bool IsValid(SeismicClassEnum value) {
        return value is SeismicClassEnum.S or SeismicClassEnum.A or SeismicClassEnum.B;
    }
}
