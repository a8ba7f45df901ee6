/*
 * Instances come only from the static factories because the constructor is private. Both factories
 * read a modulus from a SteelSizeDefinitionValueObject, and the constructor re-checks that it is
 * finite and positive. CreateFromSteelSizeDefinition picks X or Y by direction, and
 * CreateForHorizontalMember always takes X.
 */
using System;

namespace ObteRo.Domain.SupportPart;

// SupportPartSectionModulusValueObject
//
// 鋼材定義表から抽出した断面係数値の Domain 内部表現。
// 値と不変条件のみを保持する。
public sealed record SupportPartSectionModulusValueObject
{
    private SupportPartSectionModulusValueObject(double value)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            throw new ArgumentOutOfRangeException(
                nameof(value),
                "断面係数は有限の値である必要があります。");
        }

        if (value <= 0.0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(value),
                "断面係数は0より大きい必要があります。");
        }

        Value = value;
    }

    /// <summary>断面係数値（0より大きく、有限値）。</summary>
    public double Value { get; }

    public static SupportPartSectionModulusValueObject CreateFromSteelSizeDefinition(
        SteelSizeDefinitionValueObject steelSizeDefinition,
        SupportPartSectionDirectionEnum direction)
    {
        ArgumentNullException.ThrowIfNull(steelSizeDefinition);

        // An integer cast to the enum that matches no declared member is rejected here, before the
        // switch runs.
        if (!Enum.IsDefined(direction))
        {
            throw new ArgumentOutOfRangeException(
                nameof(direction),
                "評価方向が定義されていません。");
        }

        // Y may be undefined on a definition, so requesting Y when SectionModulusY is null throws
        // InvalidOperationException: the direction argument is valid, but the data lacks the
        // value.
        return direction switch
        {
            SupportPartSectionDirectionEnum.X => new SupportPartSectionModulusValueObject(
                steelSizeDefinition.SectionModulusX),
            SupportPartSectionDirectionEnum.Y => steelSizeDefinition.SectionModulusY.HasValue
                ? new SupportPartSectionModulusValueObject(steelSizeDefinition.SectionModulusY.Value)
                : throw new InvalidOperationException(
                    "Y方向の断面係数が定義されていません。"),
            _ => throw new ArgumentOutOfRangeException(
                nameof(direction),
                "評価方向が定義されていません。")
        };
    }

    /// <summary>
    /// Horizontal members are evaluated about the X axis only, so this succeeds even when the
    /// definition has no Y modulus.
    /// </summary>
    public static SupportPartSectionModulusValueObject CreateForHorizontalMember(
        SteelSizeDefinitionValueObject steelSizeDefinition)
    {
        return CreateFromSteelSizeDefinition(
            steelSizeDefinition,
            SupportPartSectionDirectionEnum.X);
    }
}
