/*
 * Projects each support onto the centerline of one overlapping system component and records where
 * along that component it sits. BuildAttachments runs TryAttachSupport for each support. Among the
 * components whose bounding boxes intersect the support, it picks the one whose bottom Z is
 * closest to the support's bottom or top, and breaks near ties by distance to the centerline. The
 * result carries the component's list index, the projection ratio and a scope flag.
 */
using ObteRo.Domain.Geometry;
using ObteRo.Domain.Instance;

namespace ObteRo.Domain.Support;

/// <summary>
/// 支持点に最も近い system 部材の走向上に、支持点を投影するドメインサービスです。
/// </summary>
public sealed class SupportSpanAttachmentEstimationDomainService
{
    /// <summary>
    /// 利用可能な支持材と system 部材から、支持点の接続候補を構築します。
    /// </summary>
    /// <param name="supports">解析済みの支持材一覧。</param>
    /// <param name="components">解析済みの system 部材一覧。</param>
    /// <param name="supportSpanScope">選択要求で明示的に対象となった system 部材の要素 ID 集合。</param>
    public IReadOnlyList<SupportSpanAttachmentValueObject> BuildAttachments(
        IReadOnlyList<SupportSpanSupportValueObject> supports,
        IReadOnlyList<SupportSpanSystemComponentValueObject> components,
        ISet<ElementIdValueObject> supportSpanScope)
    {
        ArgumentNullException.ThrowIfNull(supports);
        ArgumentNullException.ThrowIfNull(components);
        ArgumentNullException.ThrowIfNull(supportSpanScope);

        // Supports that overlap no component return null and are left out, so the result can be
        // shorter than supports.
        var attachments = new List<SupportSpanAttachmentValueObject>();
        foreach (var support in supports)
        {
            var attachment = TryAttachSupport(support, components, supportSpanScope);
            if (attachment != null)
            {
                attachments.Add(attachment);
            }
        }

        return attachments;
    }

    private static SupportSpanAttachmentValueObject? TryAttachSupport(
        SupportSpanSupportValueObject support,
        IReadOnlyList<SupportSpanSystemComponentValueObject> components,
        ISet<ElementIdValueObject> supportSpanScope)
    {
        var supportBox = support.BoundingBox;
        // A value of -1 means no component has been accepted yet.
        var bestIndex = -1;
        var bestIsInSupportSpanScope = false;
        var bestRatio = 0d;
        // Both distances start at infinity so the first overlapping component is accepted.
        var bestLineDistance = double.PositiveInfinity;
        var bestVerticalDistance = double.PositiveInfinity;

        for (var index = 0; index < components.Count; index++)
        {
            var component = components[index];
            var componentBox = component.BoundingBox;
            // Components without a bounding box are never candidates.
            if (componentBox == null || !componentBox.Intersects(supportBox))
            {
                continue;
            }

            var referencePoint = ResolveSupportContactPoint(supportBox, componentBox);
            var centerline = new LineSegmentValueObject(component.StartPosition, component.EndPosition);
            double ratio;
            double lineDistance;
            // A zero-length centerline gives no direction, so the ratio is measured along the
            // box's longest axis instead.
            if (centerline.IsDegenerate())
            {
                ratio = componentBox.ProjectRatioOnLongestAxis(referencePoint, out lineDistance);
            }
            else
            {
                ratio = centerline.ProjectRatio(referencePoint, out lineDistance);
            }

            // The component is compared to both faces of the support. With a component bottom of
            // 3.0 and a support spanning 0 to 3.0, the gaps are 3.0 and 0, so zGap is 0.
            var gapToSupportBottom = Math.Abs(componentBox.Min.Z - supportBox.Min.Z);
            var gapToSupportTop = Math.Abs(componentBox.Min.Z - supportBox.Max.Z);
            var zGap = Math.Min(gapToSupportBottom, gapToSupportTop);
            // A gap must beat the best by more than 1e-6. Within that tolerance the closer
            // centerline wins, and on an exact tie the earlier component is kept.
            var isBetter = zGap + 1.0e-6 < bestVerticalDistance;
            if (!isBetter && Math.Abs(zGap - bestVerticalDistance) <= 1.0e-6)
            {
                isBetter = lineDistance < bestLineDistance;
            }

            if (isBetter)
            {
                bestIndex = index;
                bestRatio = ratio;
                bestLineDistance = lineDistance;
                bestVerticalDistance = zGap;
                // The flag is set from the winning component alone: it is true if that component
                // is in the requested scope or is laid out vertically.
                bestIsInSupportSpanScope = supportSpanScope.Contains(component.ElementId) ||
                                              component.IsVerticalLayout;
            }
        }

        if (bestIndex < 0)
        {
            return null;
        }

        // bestIndex is a position in the components list, not an element ID.
        return new SupportSpanAttachmentValueObject(support, bestIndex, bestRatio, bestIsInSupportSpanScope);
    }

    private static PositionValueObject ResolveSupportContactPoint(
        AxisAlignedBoundingBoxValueObject supportBox,
        AxisAlignedBoundingBoxValueObject componentBox)
    {
        // The contact point is the center of the overlap box, or the support's center when
        // TryIntersect yields nothing.
        var intersection = supportBox.TryIntersect(componentBox);
        if (intersection != null)
        {
            return intersection.Center;
        }

        return supportBox.Center;
    }
}
