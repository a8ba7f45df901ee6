/*
 * Parses a comma-separated list of millimetre lengths into feet and uses it to cut the straight
 * run between two positions into busduct segments. By default CalculateSegments cycles through the
 * lengths via GetLengthAt until the remainder fits in one piece. In single-split mode each length
 * is used at most once and whatever is left becomes the last piece. Cuts in that mode can be
 * measured from the end nearer a reference position. Equality compares the lengths element by
 * element with a tolerance.
 */
using ObteRo.Domain.Busduct;
using ObteRo.Domain.Instance;
using ObteRo.Domain.Geometry;

namespace ObteRo.Domain.Routing;

/// <summary>
/// 切断長さリストを表すバリューオブジェクト
/// </summary>
public sealed class SplitLengthsValueObject : IEquatable<SplitLengthsValueObject>
{
    public IReadOnlyList<double> LengthsInFeet { get; }

    public SplitLengthsValueObject(string input)
    {
        var parsed = ParseInput(input);

        LengthsInFeet = parsed.AsReadOnly();
    }

    private static List<double> ParseInput(string input)
    {
        if (string.IsNullOrWhiteSpace(input))
        {
            throw new ArgumentException("割付寸法が設定されていません。", nameof(input));
        }

        var list = new List<double>();
        // Blank entries between commas are skipped and zero or negative values are dropped; text
        // that is not a number makes double.Parse throw. For example, "1000, ,-5,2000" keeps two
        // lengths.
        var lengthsValue = input.Split(',')
            .Select(s => s.Trim())
            .Where(s => !string.IsNullOrEmpty(s))
            .Select(double.Parse)
            .Where(mm => mm > 0.0)
            .Select(mm => mm / UnitConstants.MmPerFt); // ft に変換

        list.AddRange(lengthsValue);

        // Reached when every entry was blank or non-positive, so an instance never holds an empty
        // list.
        if (list.Count == 0)
        {
            throw new ArgumentException("有効な割付寸法がありません。", nameof(input));
        }

        return list;
    }

    public double GetLengthAt(int index)
    {
        if (index < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(index), "インデックスは0以上である必要があります。");
        }

        // The index wraps, so the lengths repeat in a cycle: with two lengths, index 2 returns the
        // first again.
        return LengthsInFeet[index % LengthsInFeet.Count];
    }

    /// <summary>
    /// start→end間の距離を、割付寸法に従って分割する。
    /// </summary>
    public List<BusductSegmentValueObject> CalculateSegments(
        PositionValueObject start,
        PositionValueObject end,
        bool splitOnce = false,
        PositionValueObject? referencePosition = null)
    {
        ArgumentNullException.ThrowIfNull(start);
        ArgumentNullException.ThrowIfNull(end);

        var totalLength = start.DistanceTo(end);
        var direction = start.DirectionTo(end);

        if (splitOnce)
        {
            return CalculateSingleSplitSegments(start, end, totalLength, direction, referencePosition);
        }

        var results = new List<BusductSegmentValueObject>();
        var remainingLength = totalLength;
        var current = start;
        var lengthsIndex = 0;
        // Only the first piece is created with requiresPJ false.
        var isStartSegment = true;

        while (true)
        {
            var segLength = GetLengthAt(lengthsIndex);

            // The last piece always ends exactly at end. Example with lengths 3 ft and 2 ft over 7
            // ft: cut 3 (4 left), cut 2 (2 left), then 2 ≤ 3 gives a final 2 ft piece. A run no
            // longer than the first length yields one piece.
            if (remainingLength <= segLength)
            {
                // 残りがこの割付寸法以下 → 最後のセグメント
                results.Add(new BusductSegmentValueObject(current, end, requiresPJ: !isStartSegment));
                break;
            }

            // このセグメントを切出し
            var segEnd = current.MoveInDirection(direction, segLength);
            results.Add(new BusductSegmentValueObject(current, segEnd, requiresPJ: !isStartSegment));

            current = segEnd;
            remainingLength -= segLength;
            lengthsIndex++;
            isStartSegment = false;
        }

        return results;
    }

    /// <summary>
    /// 1回分割モードでのセグメント計算を行います。
    /// 割付寸法を順に1回ずつ切り出し、残りを最後のセグメントとする。
    /// </summary>
    /// <returns>分割されたセグメント値オブジェクトの一覧。</returns>
    private List<BusductSegmentValueObject> CalculateSingleSplitSegments(
        PositionValueObject start,
        PositionValueObject end,
        double totalLength,
        DirectionValueObject direction,
        PositionValueObject? referencePosition)
    {
        // Reversal happens only when the reference is strictly closer to end; a null reference or
        // a tie keeps cuts measured from start.
        var reversed = referencePosition != null && referencePosition.DistanceTo(end) < referencePosition.DistanceTo(start);

        var cutOffsets = new List<double>();
        double remaining = totalLength;
        double consumed = 0;

        // If all lengths are used up before the remainder fits, the remainder still becomes one
        // final piece of any size.
        foreach (var len in LengthsInFeet)
        {
            // 残りの長さが現在の割付寸法以下の場合は終了する
            if (remaining <= len)
            {
                break;
            }
            consumed += len;
            // Example over 10 ft with lengths 3 and 2: forward offsets 3, 5 give pieces 3, 2, 5;
            // reversed offsets 7, 5 are reordered to 5, 7, giving pieces 5, 2, 3.
            double cutOffset = reversed ? totalLength - consumed : consumed;
            cutOffsets.Add(cutOffset);
            remaining -= len;
        }

        if (reversed)
        {
            // 終点側から算出した位置を、起点からの順に並び替え
            cutOffsets.Reverse();
        }

        var results = new List<BusductSegmentValueObject>();
        var current = start;
        bool isStart = true;

        foreach (var offset in cutOffsets)
        {
            // Each cut point is placed from start by its absolute offset, not chained from the
            // previous point.
            var next = start.MoveInDirection(direction, offset);
            results.Add(new BusductSegmentValueObject(current, next, requiresPJ: !isStart));
            current = next;
            isStart = false;
        }

        // 残りの端数
        results.Add(new BusductSegmentValueObject(current, end, requiresPJ: !isStart));

        return results;
    }

    public bool Equals(SplitLengthsValueObject? other)
    {
        if (other is null) return false;
        if (ReferenceEquals(this, other)) return true;
        if (LengthsInFeet.Count != other.LengthsInFeet.Count) return false;

        for (var i = 0; i < LengthsInFeet.Count; i++)
        {
            // Order matters and each pair may differ by at most 1e-9 ft.
            if (Math.Abs(LengthsInFeet[i] - other.LengthsInFeet[i]) > 0.000000001)
            {
                return false;
            }
        }

        return true;
    }

    public override bool Equals(object? obj)
    {
        return Equals(obj as SplitLengthsValueObject);
    }

    public override int GetHashCode()
    {
        var hash = new HashCode();
        foreach (var len in LengthsInFeet)
        {
            hash.Add(len);
        }

        return hash.ToHashCode();
    }

    public static bool operator ==(SplitLengthsValueObject? left, SplitLengthsValueObject? right)
    {
        // Two nulls compare equal; a null and an instance do not.
        if (left is null) return right is null;
        return left.Equals(right);
    }

    public static bool operator !=(SplitLengthsValueObject? left, SplitLengthsValueObject? right)
    {
        return !(left == right);
    }
}
