/*
 * Classifies a busduct's orientation from its two basis vectors. If the X basis is parallel to the
 * project Z-axis, the result is Horizontal; otherwise, if the Y basis is, the result is Vertical;
 * if neither is, it throws. X is tested first, so it decides the result whenever it qualifies.
 */
using ObteRo.Domain.Instance;

namespace ObteRo.Domain.Busduct;

/// <summary>
/// 配置方向のドメイン値オブジェクト。
/// </summary>
public sealed record BusductLayoutDirectionValueObject
{
    public DirectionEnum Value { get; }

    public BusductLayoutDirectionValueObject(DirectionEnum direction)
    {
        if (!Enum.IsDefined(typeof(DirectionEnum), direction))
        {
            throw new ArgumentOutOfRangeException(nameof(direction), "配置方向が定義されていません。");
        }

        Value = direction;
    }

    public static BusductLayoutDirectionValueObject Determine(DirectionValueObject basisX, DirectionValueObject basisY)
    {
        ArgumentNullException.ThrowIfNull(basisX);
        ArgumentNullException.ThrowIfNull(basisY);

        if (IsParallelToProjectZ(basisX))
        {
            return new BusductLayoutDirectionValueObject(DirectionEnum.Horizontal);
        }

        if (IsParallelToProjectZ(basisY))
        {
            return new BusductLayoutDirectionValueObject(DirectionEnum.Vertical);
        }

        throw new InvalidOperationException("バスダクトの配置方向を判定できませんでした。水平布設されたバスダクトを選択してください。");
    }

    /// <summary>
    /// Normalises the vector and compares the absolute cosine with the Z-axis against 0.999999999,
    /// which allows roughly 4.5e-5 rad (about 0.0026°) of tilt; a vector of length ≤ 1e-6 counts as
    /// not parallel.
    /// </summary>
    private static bool IsParallelToProjectZ(DirectionValueObject vector)
    {
        var magnitude = vector.Magnitude();
        if (magnitude <= 1e-6)
        {
            return false;
        }

        var normalized = new DirectionValueObject(vector.X / magnitude, vector.Y / magnitude, vector.Z / magnitude);
        var zAxis = new DirectionValueObject(0, 0, 1);
        // Taking the absolute value lets a vector pointing along negative Z pass the same test as
        // one pointing along positive Z.
        var cosine = Math.Abs(normalized.DotProduct(zAxis));
        return cosine >= 0.999999999;
    }
}
