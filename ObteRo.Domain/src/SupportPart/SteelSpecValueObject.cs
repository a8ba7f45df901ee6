/*
 * Checks the steel type, size, both section moduli and the cross-sectional area in the
 * constructor, and only then assigns all five properties. Each numeric check first rejects NaN and
 * infinity and then zero or negative values. The Y modulus is checked only when present, so null
 * passes through unchanged. The numeric rules match SteelSizeDefinitionValueObject's but are
 * written inline here and extend to the area.
 */
using System;

namespace ObteRo.Domain.SupportPart;

// SteelSpecValueObject
//
// 鋼材仕様を表す値オブジェクト。種別・サイズ・X 軸方向断面係数・必要に
// 応じて Y 軸方向断面係数・断面積を保持する。不変条件を満たさない値は
// 例外で拒否する。
public sealed record SteelSpecValueObject
{
    public SteelSpecValueObject(
        SteelTypeEnum type,
        SteelSizeValueObject size,
        double sectionModulusX,
        double? sectionModulusY,
        double crossSectionalArea)
    {
        // Catches an integer cast to SteelTypeEnum that matches no declared member, which the type
        // system alone would allow.
        if (!Enum.IsDefined(typeof(SteelTypeEnum), type))
        {
            throw new ArgumentOutOfRangeException(
                nameof(type),
                "鋼材種別が定義されていません。");
        }

        ArgumentNullException.ThrowIfNull(size);

        // The finiteness test must come first because every comparison with NaN is false, so NaN
        // would slip past the <= 0.0 check below.
        if (double.IsNaN(sectionModulusX) || double.IsInfinity(sectionModulusX))
        {
            throw new ArgumentOutOfRangeException(
                nameof(sectionModulusX),
                "X軸まわりの断面係数は有限の値である必要があります。");
        }

        if (sectionModulusX <= 0.0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(sectionModulusX),
                "X軸まわりの断面係数は0より大きい必要があります。");
        }

        if (sectionModulusY.HasValue)
        {
            var sectionModulusYValue = sectionModulusY.Value;

            if (double.IsNaN(sectionModulusYValue) || double.IsInfinity(sectionModulusYValue))
            {
                throw new ArgumentOutOfRangeException(
                    nameof(sectionModulusY),
                    "Y軸まわりの断面係数は有限の値である必要があります。");
            }

            if (sectionModulusYValue <= 0.0)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(sectionModulusY),
                    "Y軸まわりの断面係数は0より大きい必要があります。");
            }
        }

        // The area follows the same two-step rule: 0.0 or -2.0 throws, while a positive finite
        // value such as 5.5 is stored.
        if (double.IsNaN(crossSectionalArea) || double.IsInfinity(crossSectionalArea))
        {
            throw new ArgumentOutOfRangeException(
                nameof(crossSectionalArea),
                "断面積は有限の値である必要があります。");
        }

        if (crossSectionalArea <= 0.0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(crossSectionalArea),
                "断面積は0より大きい必要があります。");
        }

        Type = type;
        Size = size;
        SectionModulusX = sectionModulusX;
        SectionModulusY = sectionModulusY;
        CrossSectionalArea = crossSectionalArea;
    }

    public SteelTypeEnum Type { get; }

    public SteelSizeValueObject Size { get; }

    /// <summary>X 軸まわりの断面係数。常に 0 より大きく、有限値。</summary>
    public double SectionModulusX { get; }

    /// <summary>Y 軸まわりの断面係数。未定義のサイズでは null。値がある場合は 0 より大きく、有限値。</summary>
    public double? SectionModulusY { get; }

    public double CrossSectionalArea { get; }
}
