/*
 * Holds the two position candidates an offset calculation returns: a required long-side primary
 * and an optional short-side alternative that may stay null.
 */
using ObteRo.Domain.Instance;

namespace ObteRo.Domain.Routing;

/// <summary>
/// オフセット計算で返す2候補（長辺側と短辺側）の値オブジェクト
/// </summary>
public sealed record OffsetCandidatesValueObject
{
    /// <summary>
    /// 長辺側の候補位置（プライマリ）
    /// </summary>
    public PositionValueObject LongCandidate { get; }

    /// <summary>
    /// 短辺側の候補位置（代替）
    /// </summary>
    public PositionValueObject? ShortCandidate { get; }

    public OffsetCandidatesValueObject(
        PositionValueObject longCandidate,
        PositionValueObject? shortCandidate = null)
    {
        // Only the long candidate is mandatory; omitting the short one leaves ShortCandidate null.
        ArgumentNullException.ThrowIfNull(longCandidate);

        LongCandidate = longCandidate;
        ShortCandidate = shortCandidate;
    }
}
