/*
 * An ordered list of points along a circuit's route, read by count and index.
 */
using ObteRo.Domain.Instance;

namespace ObteRo.Domain.Circuit;

/// <summary>
/// 回路の機器間配線経路（点列）を表すValue Object。
/// </summary>
public sealed class CircuitPathValueObject
{
    private readonly IReadOnlyList<PositionValueObject> _points;

    public CircuitPathValueObject(IReadOnlyList<PositionValueObject> points)
    {
        ArgumentNullException.ThrowIfNull(points);
        // ToArray copies the input, so later changes to the caller's list do not alter the path.
        _points = points.ToArray();
    }

    /// <summary>点の数</summary>
    public int Count => _points.Count;

    /// <summary>指定番目の点</summary>
    public PositionValueObject this[int index] => _points[index];
}
