/*
 * Records where one support sits on a component: the component index, a position ratio along that
 * component and whether it is in support-span scope. It also gives attachments an ordering and an
 * absolute position. CompareTo orders by component index, then position ratio, then the support's
 * element id value, which is the order the collection sorts into. ResolvePosition turns the ratio
 * into a distance from per-component lengths and cumulative prefix offsets.
 */
namespace ObteRo.Domain.Support;

public sealed record SupportSpanAttachmentValueObject : IComparable<SupportSpanAttachmentValueObject>
{
    public SupportSpanSupportValueObject Support { get; }
    public int ComponentIndex { get; }
    public double PositionRatio { get; }
    public bool IsInSupportSpanScope { get; }

    public SupportSpanAttachmentValueObject(
        SupportSpanSupportValueObject support,
        int componentIndex,
        double positionRatio,
        bool isInSupportSpanScope)
    {
        ArgumentNullException.ThrowIfNull(support);

        Support = support;
        ComponentIndex = componentIndex;
        PositionRatio = positionRatio;
        IsInSupportSpanScope = isInSupportSpanScope;
    }

    public int CompareTo(SupportSpanAttachmentValueObject? other)
    {
        if (ReferenceEquals(this, other))
        {
            return 0;
        }

        if (other is null)
        {
            // Any instance sorts after null.
            return 1;
        }

        int componentComparison = ComponentIndex.CompareTo(other.ComponentIndex);
        if (componentComparison != 0)
        {
            return componentComparison;
        }

        int positionComparison = PositionRatio.CompareTo(other.PositionRatio);
        if (positionComparison != 0)
        {
            return positionComparison;
        }

        // The element id value breaks ties, so two supports at the same component and ratio still
        // have a fixed order.
        return Support.ElementId.Value.CompareTo(other.Support.ElementId.Value);
    }

    /// <summary>
    /// 指定された配置情報と構成材の全長をもとに、支持部材の絶対位置を計算する。
    /// </summary>
    public double ResolvePosition(IReadOnlyList<double> lengths, IReadOnlyList<double> prefix)
    {
        ArgumentNullException.ThrowIfNull(lengths);
        ArgumentNullException.ThrowIfNull(prefix);

        int componentIndex = ComponentIndex;
        // An index outside either list resolves to 0.0 instead of throwing, which places the
        // support at the start of the run.
        if (componentIndex < 0 || componentIndex >= lengths.Count || componentIndex >= prefix.Count)
        {
            return 0.0;
        }

        double componentLength = lengths[componentIndex];
        // The ratio is clamped to 0 through 1 so a support cannot resolve beyond its own
        // component; with prefix 3.0 and length 2.0, a ratio of 0.25 gives 3.5 and a ratio of 1.4
        // gives 5.0.
        double clampedRatio = Math.Clamp(PositionRatio, 0.0, 1.0);
        return prefix[componentIndex] + componentLength * clampedRatio;
    }
}
