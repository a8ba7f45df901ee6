/*
 * Picks out the components whose bounding boxes intersect the current support box, then splits
 * those boxes into clusters joined by chains of pairwise intersections, and returns one merged box
 * per cluster. Clustering uses a union-find array indexed by position in the filtered list.
 * FindRoot compresses paths as it walks, and a dictionary keyed by root collects each cluster's
 * members. Components without a box are ignored. Any cluster whose TryMerge yields null is dropped
 * from the result.
 */
using ObteRo.Domain.Geometry;

namespace ObteRo.Domain.Support;

/// <summary>
/// 現在の支持材 bounding box と交差する構成部材群を基に、支持材 bounding box を再計算するドメインサービスです。
/// </summary>
public sealed class SupportComponentGroupingDomainService
{
    /// <summary>
    /// 現在の支持材 bounding box と交差する構成部材群を adjacency（交差閉包によるグループ化）で処理し、
    /// 新しい bounding box を計算して返します。
    /// </summary>
    /// <param name="supportBoundingBox">現在の支持材 bounding box。</param>
    /// <param name="components">支持材直下の構成部材一覧。</param>
    /// <returns>再計算済み bounding box の一覧。</returns>
    public IReadOnlyList<AxisAlignedBoundingBoxValueObject> GroupIntersectingComponentsByAdjacency(
        AxisAlignedBoundingBoxValueObject supportBoundingBox,
        IReadOnlyList<SupportSpanSystemComponentValueObject> components)
    {
        //==================================================
        // 【Step 1】 現在の支持材 bounding box と交差する構成部材を抽出
        //==================================================

        // 現在の支持材 bounding box と交差する構成部材の bounding box を抽出します。
        var intersecting = new List<AxisAlignedBoundingBoxValueObject>();
        foreach (var component in components)
        {
            var componentBbox = component.BoundingBox;
            // A component with no bounding box cannot be tested for intersection, so it is skipped
            // rather than counted.
            if (componentBbox is null)
            {
                continue;
            }

            if (componentBbox.Intersects(supportBoundingBox))
            {
                intersecting.Add(componentBbox);
            }
        }

        // 交差する構成部材が1件以下の場合は、そのまま返します。
        if (intersecting.Count <= 1)
        {
            // Zero hits return an empty list. One hit returns that component's own box as is,
            // without calling TryMerge.
            return intersecting;
        }

        //==================================================
        // 【Step 2】 交差する構成部材を adjacency でグループ化（交差閉包）
        //==================================================

        // Union-Find を初期化します。
        var parent = new int[intersecting.Count];
        // Each index starts as its own root, so every box is a separate group until an
        // intersection links it.
        for (var i = 0; i < parent.Length; i++)
        {
            parent[i] = i;
        }

        // 各ペアの交差を判定し、交差する構成部材を同一グループに統合します。
        for (var i = 0; i < intersecting.Count - 1; i++)
        {
            // Each unordered pair is tested exactly once because j starts after i; for 3 boxes
            // that is (0,1), (0,2), (1,2).
            for (var j = i + 1; j < intersecting.Count; j++)
            {
                if (intersecting[i].Intersects(intersecting[j]))
                {
                    // Grouping is transitive: boxes spanning x 0–2, 1–3 and 2.5–4 end in one group
                    // even though the first and third never intersect.
                    var rootI = FindRoot(parent, i);
                    var rootJ = FindRoot(parent, j);
                    if (rootI != rootJ)
                    {
                        // Hanging one root under the other merges the two whole sets at once;
                        // pairs already sharing a root are left as they are.
                        parent[rootI] = rootJ;
                    }
                }
            }
        }

        // グループごとに構成部材を集約します。
        var groups = new Dictionary<int, List<AxisAlignedBoundingBoxValueObject>>();
        for (var i = 0; i < intersecting.Count; i++)
        {
            // Roots are looked up again after all unions, because a root found during the pair
            // loop may since have been hung under another.
            var root = FindRoot(parent, i);
            if (!groups.TryGetValue(root, out var list))
            {
                list = new List<AxisAlignedBoundingBoxValueObject>();
                groups[root] = list;
            }

            list.Add(intersecting[i]);
        }

        //==================================================
        // 【Step 3】 各グループの bounding box を計算
        //==================================================

        // 交差閉包で全件が1グループにまとまった場合は、全体で1つの bounding box を計算します。
        if (groups.Count == 1)
        {
            // With a single group the whole filtered list is merged directly; a null merge gives
            // an empty array.
            var single = AxisAlignedBoundingBoxValueObject.TryMerge(intersecting);
            return single is null
                ? Array.Empty<AxisAlignedBoundingBoxValueObject>()
                : new[] { single };
        }

        // 複数グループに分断される場合は、各グループを個別にマージして bounding box を計算します。
        var result = new List<AxisAlignedBoundingBoxValueObject>();
        // Each group contributes at most one box, so the count equals the number of groups whose
        // merge succeeded.
        foreach (var group in groups.Values)
        {
            var merged = AxisAlignedBoundingBoxValueObject.TryMerge(group);
            if (merged is not null)
            {
                result.Add(merged);
            }
        }

        return result;
    }

    /// <summary>
    /// Union-Find の root を取得します（経路圧縮付き）。
    /// </summary>
    /// <param name="parent">親ノード配列。</param>
    /// <param name="x">対象ノードのインデックス。</param>
    /// <returns>root ノードのインデックス。</returns>
    private static int FindRoot(int[] parent, int x)
    {
        // The first walk only follows parent links up to the root and changes nothing.
        var root = x;
        while (parent[root] != root)
        {
            root = parent[root];
        }

        // 経路圧縮
        while (parent[x] != root)
        {
            // The second walk repoints each node on the path straight to the root; a chain 3→2→1
            // with 1 as root leaves both 3 and 2 pointing at 1.
            var next = parent[x];
            parent[x] = root;
            x = next;
        }

        return root;
    }
}
