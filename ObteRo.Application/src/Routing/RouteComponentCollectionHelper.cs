/*
 * Helpers for route building that remove one component by id and add duct or joiner candidates.
 * Candidates are added only when non-null and not already present by id.
 */
using ObteRo.Domain.Busduct;
using ObteRo.Domain.Instance;
using ObteRo.Domain.Joiner;
using ObteRo.Domain.Routing;

namespace ObteRo.Application.Routing;

/// <summary>
/// ルート構築で使う部材コレクション操作ヘルパー
/// </summary>
internal static class RouteComponentCollectionHelper
{
    /// <summary>
    /// ルート部材コレクションから最後に一致した部材を1件だけ削除する
    /// </summary>
    internal static void RemoveRouteComponentById(
        List<IRoutingComponent> routeComponents,
        ElementIdValueObject componentId)
    {
        // FindLastIndex scans from the end, so when ids repeat only the last match is removed, and
        // no match leaves the list unchanged.
        var removeIndex = routeComponents.FindLastIndex(component => component.Id.Equals(componentId));
        if (removeIndex >= 0)
        {
            routeComponents.RemoveAt(removeIndex);
        }
    }

    internal static void AddDuctCandidate(ICollection<IDuctEntity> candidates, IDuctEntity? candidate)
    {
        AddUniqueCandidateById(candidates, candidate, duct => duct.Id);
    }

    internal static void AddJoinerCandidate(
        ICollection<RoutingJoinerEntity> candidates,
        RoutingJoinerEntity? candidate)
    {
        AddUniqueCandidateById(candidates, candidate, joiner => joiner.Id);
    }

    private static void AddUniqueCandidateById<TCandidate>(
        ICollection<TCandidate> candidates,
        TCandidate? candidate,
        Func<TCandidate, ElementIdValueObject> idSelector)
        where TCandidate : class
    {
        // A null candidate is silently ignored.
        if (candidate == null)
        {
            return;
        }

        var candidateId = idSelector(candidate);
        // This is a linear scan comparing ids with ElementIdValueObject.Equals, so each add costs
        // time proportional to the collection size.
        if (candidates.Any(existing => idSelector(existing).Equals(candidateId)))
        {
            return;
        }

        candidates.Add(candidate);
    }
}
