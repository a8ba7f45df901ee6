/*
 * Validates every argument in the constructor before assigning any property, so a failed check
 * yields no instance. Checks run in parameter order (member, type, steel size, Revit type name, X
 * modulus, then Y), and the first failure throws. SupportPartSectionModulusValueObject reads
 * SectionModulusX and SectionModulusY from this record to build its modulus values.
 */
using System;

namespace ObteRo.Domain.SupportPart;

// SteelSizeDefinitionValueObject
//
// 鋼材サイズ定義表の 1 行を表す値オブジェクト。
// 部材名称・種別・鋼材サイズ・Revit タイプ名・X / Y 方向の断面係数を保持する。
// 不変条件を満たさないインスタンスは生成できない。
public sealed record SteelSizeDefinitionValueObject
{
    public SteelSizeDefinitionValueObject(
        string member,
        string type,
        SteelSizeValueObject steelSize,
        string revitTypeName,
        double sectionModulusX,
        double? sectionModulusY)
    {
        if (string.IsNullOrWhiteSpace(member))
        {
            throw new ArgumentException(
                "部材は空白ではない必要があります。",
                nameof(member));
        }

        if (string.IsNullOrWhiteSpace(type))
        {
            throw new ArgumentException(
                "種別は空白ではない必要があります。",
                nameof(type));
        }

        // Only null is rejected here; SteelSizeValueObject enforces its own non-blank rule when it
        // is created.
        ArgumentNullException.ThrowIfNull(steelSize);

        if (string.IsNullOrWhiteSpace(revitTypeName))
        {
            throw new ArgumentException(
                "Revitのタイプ名は空白ではない必要があります。",
                nameof(revitTypeName));
        }

        ValidateValue(nameof(sectionModulusX), sectionModulusX, "X方向の断面係数");

        // A null Y modulus is accepted and stored as null, meaning undefined; only a present value
        // must be finite and positive.
        if (sectionModulusY.HasValue)
        {
            ValidateValue(nameof(sectionModulusY), sectionModulusY.Value, "Y方向の断面係数");
        }

        Member = member;
        Type = type;
        SteelSize = steelSize;
        RevitTypeName = revitTypeName;
        SectionModulusX = sectionModulusX;
        SectionModulusY = sectionModulusY;
    }

    /// <summary>部材の名称。空白ではない。</summary>
    public string Member { get; }

    /// <summary>種別。空白ではない。</summary>
    public string Type { get; }

    /// <summary>鋼材サイズ。</summary>
    public SteelSizeValueObject SteelSize { get; }

    /// <summary>Revit ファイル上での対応するタイプ名。空白ではない。</summary>
    public string RevitTypeName { get; }

    /// <summary>X 方向の断面係数（0 より大きく、有限値）。</summary>
    public double SectionModulusX { get; }

    /// <summary>Y 方向の断面係数（0 より大きく、有限値）。null は未定義を表す。</summary>
    public double? SectionModulusY { get; }

    /// <summary>
    /// NaN and infinities are tested before the sign check because NaN &lt;= 0.0 is false and would
    /// otherwise pass; 0.0 or -1.5 fail the second test, while 12.3 passes both.
    /// </summary>
    private static void ValidateValue(string paramName, double value, string label)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            throw new ArgumentOutOfRangeException(
                paramName,
                $"{label}は有限の値である必要があります。");
        }

        if (value <= 0.0)
        {
            throw new ArgumentOutOfRangeException(
                paramName,
                $"{label}は0より大きい必要があります。");
        }
    }
}
