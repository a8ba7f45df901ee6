/*
 * Decides along which axes the link between two routing components may be stretched: X, Y, both or
 * neither. The component overload casts both components to IRoutingComponent to read their shapes.
 * When neither shape is HLVL, it defers to the shape-only overload, which looks the pair up in a
 * fixed table. When either shape is HLVL, connector geometry also matters: GetHlvlConnectionType
 * compares one connector's plane normal with a basis vector of the other connector and classes the
 * HLVL part as horizontal or vertical. CanStretch reduces either result to a single yes or no.
 */
using ObteRo.Domain.Connector;
using ObteRo.Domain.ConnectorComponent;
using ObteRo.Domain.Routing;
using ObteRo.Domain.StructuralComponent;

namespace ObteRo.Domain.StretchRouting;

/// <summary>
/// 引き伸ばし可能な軸を判定するDomainService
/// </summary>
public class StretchAxisCalculationService
{
    /// <summary>
    /// 2つの構造部品から引き伸ばし可能な軸を計算
    /// </summary>
    /// <param name="upstreamComponent">上流構造部品（片方開放の場合は開放側）</param>
    /// <param name="downstreamComponent">下流構造部品（片方開放の場合は開放されていない側）</param>
    /// <returns>引き伸ばし可能な軸（Tupleで返す）</returns>
    public (bool allowsXAxis, bool allowsYAxis) CalculateAllowedAxes(ConnectorComponentEntityBase upstreamComponent, ConnectorComponentEntityBase downstreamComponent)
    {
        // The casts throw InvalidCastException if a component does not implement
        // IRoutingComponent.
        var upstreamShape = ((IRoutingComponent)upstreamComponent).Shape;
        var downstreamShape = ((IRoutingComponent)downstreamComponent).Shape;

        // Shape alone cannot decide an HLVL link, so this branch works with the component
        // entities, not just their shapes.
        if (IsHlvlShape(upstreamShape) || IsHlvlShape(downstreamShape))
        {
            var components = new[] { upstreamComponent, downstreamComponent };
            var shapes = new[] { upstreamShape, downstreamShape };

            // Shapes are sorted by enum value, and the components are swapped along with them, so
            // the switch does not depend on call order. Afterwards components[1] holds the larger
            // shape value, and the non-pair arms pass it as the HLVL part.
            if (shapes[0] > shapes[1])
            {
                (shapes[0], shapes[1]) = (shapes[1], shapes[0]);
                (components[0], components[1]) = (components[1], components[0]);
            }

            var (first, second) = (shapes[0], shapes[1]);

            // A non-HLVL shape matches only in first position with an HLVL shape second. Anything
            // else that is not an HLVL pair gives (false, false). The upstream argument, not the
            // sorted order, decides which connectors are read.
            return first switch
            {
                ComponentShape.HLJ or ComponentShape.HZU when second is ComponentShape.HLVLUL or ComponentShape.HLVLUR
                    => GetHlvlConnectionType(components[1], upstreamComponent) == HlvlConnectionType.Horizontal ? (true, false) : (false, false),
                ComponentShape.VLJ or ComponentShape.VZU when second is ComponentShape.HLVLUL or ComponentShape.HLVLUR
                    => GetHlvlConnectionType(components[1], upstreamComponent) == HlvlConnectionType.Vertical ? (false, true) : (false, false),
                ComponentShape.PJ when second is ComponentShape.HLVLUL or ComponentShape.HLVLUR
                    => GetAxesForPjAndHlvl(components[1], upstreamComponent),
                _ when first is ComponentShape.HLVLUL or ComponentShape.HLVLUR
                    && second is ComponentShape.HLVLUL or ComponentShape.HLVLUR
                    => GetAxesForHlvlPair(components[0], components[1], upstreamComponent),
                _ => (false, false),
            };
        }

        // Neither shape is HLVL, so the shape table alone decides.
        return CalculateAllowedAxes(upstreamShape, downstreamShape);
    }

    /// <summary>
    /// 2つの構造部品形状から引き伸ばし可能な軸を計算
    /// </summary>
    /// <param name="upstreamShape">上流構造部品形状</param>
    /// <param name="downstreamShape">下流構造部品形状</param>
    /// <returns>引き伸ばし可能な軸（Tupleで返す）</returns>
    public (bool allowsXAxis, bool allowsYAxis) CalculateAllowedAxes(ComponentShape upstreamShape, ComponentShape downstreamShape)
    {
        // Normalizing lets the table list each unordered pair once, so (HZU, PJ) and (PJ, HZU)
        // give the same answer. A new arm must be written in ascending enum order or it never
        // matches.
        var (normalizedShape1, normalizedShape2) = NormalizeShapes(upstreamShape, downstreamShape);

        return (normalizedShape1, normalizedShape2) switch
        {
            // PJ-PJの場合
            (ComponentShape.PJ, ComponentShape.PJ) => (true, true),

            // PJ-HLJ/HZUの場合（X軸方向に引き伸ばし可能）
            (ComponentShape.HLJ, ComponentShape.PJ) => (true, false),
            (ComponentShape.PJ, ComponentShape.HZU) => (true, false),

            // PJ-VLJ/VZUの場合（Y軸方向に引き伸ばし可能）
            (ComponentShape.VLJ, ComponentShape.PJ) => (false, true),
            (ComponentShape.PJ, ComponentShape.VZU) => (false, true),

            // HLJ-HLJ/HZUの場合（X軸方向に引き伸ばし可能）
            (ComponentShape.HLJ, ComponentShape.HLJ) => (true, false),
            (ComponentShape.HLJ, ComponentShape.HZU) => (true, false),

            // HZU-HZUの場合（X軸方向に引き伸ばし可能）
            (ComponentShape.HZU, ComponentShape.HZU) => (true, false),

            // VLJ-VLJ/VZUの場合（Y軸方向に引き伸ばし可能）
            (ComponentShape.VLJ, ComponentShape.VLJ) => (false, true),
            (ComponentShape.VLJ, ComponentShape.VZU) => (false, true),

            // VZU-VZUの場合（Y軸方向に引き伸ばし可能）
            (ComponentShape.VZU, ComponentShape.VZU) => (false, true),

            // その他の組み合わせは引き伸ばし不可能
            _ => (false, false),
        };
    }

    /// <summary>
    /// 部品がHLVL形状かどうかを判定
    /// </summary>
    private static bool IsHlvlShape(ComponentShape shape)
    {
        return shape is ComponentShape.HLVLUL or ComponentShape.HLVLUR;
    }

    /// <summary>
    /// 形状の組み合わせを正規化（順序を統一）
    /// </summary>
    /// <returns>正規化された形状の組み合わせ</returns>
    private static (ComponentShape first, ComponentShape second) NormalizeShapes(ComponentShape upstreamShape, ComponentShape downstreamShape)
    {
        // 形状の順序を統一（より小さい値を最初に）
        var first = upstreamShape <= downstreamShape ? upstreamShape : downstreamShape;
        // Equal shapes come back unchanged; for example, (VZU, VZU) stays as it is and hits the
        // VZU-VZU arm.
        var second = upstreamShape <= downstreamShape ? downstreamShape : upstreamShape;

        return (first, second);
    }

    /// <summary>
    /// 2つの構造部品から引き伸ばし可能かどうかを判定（軸情報なし）
    /// </summary>
    /// <param name="upstreamComponent">上流構造部品（片方開放の場合は開放側）</param>
    /// <param name="downstreamComponent">下流構造部品（片方開放の場合は開放されていない側）</param>
    /// <returns>引き伸ばし可能な場合はtrue</returns>
    public bool CanStretch(ConnectorComponentEntityBase upstreamComponent, ConnectorComponentEntityBase downstreamComponent)
    {
        // True when at least one axis is allowed; PJ-PJ, which allows both axes, also counts.
        var (allowsXAxis, allowsYAxis) = CalculateAllowedAxes(upstreamComponent, downstreamComponent);
        return allowsXAxis || allowsYAxis;
    }

    private enum HlvlConnectionType
    {
        Horizontal,
        Vertical,
        Unknown,
    }

    /// <summary>
    /// If the HLVL part is the upstream component (matched by Id), its secondary connector's normal
    /// is tested against basis Y of its primary connector; otherwise the two roles swap. A parallel
    /// result means Horizontal, and any other result means Vertical.
    /// </summary>
    private static HlvlConnectionType GetHlvlConnectionType(ConnectorComponentEntityBase hlvlComponent, ConnectorComponentEntityBase upstreamComponent)
    {
        Instance.DirectionValueObject hlvlPlaneNormal;
        if (hlvlComponent.Id.Equals(upstreamComponent.Id))
        {
            hlvlPlaneNormal = hlvlComponent.SecondaryConnector.PlaneNormal;
            var hlvlBasisY = CalculateBasisY(hlvlComponent.PrimaryConnector);

            return hlvlPlaneNormal.IsParallelTo(hlvlBasisY)
                ? HlvlConnectionType.Horizontal
                : HlvlConnectionType.Vertical;
        }

        hlvlPlaneNormal = hlvlComponent.PrimaryConnector.PlaneNormal;
        var basisY = CalculateBasisY(hlvlComponent.SecondaryConnector);

        return hlvlPlaneNormal.IsParallelTo(basisY)
            ? HlvlConnectionType.Horizontal
            : HlvlConnectionType.Vertical;
    }

    private static Instance.DirectionValueObject CalculateBasisY(ConnectorEntity connector)
    {
        // Basis Y is Direction × PlaneNormal, perpendicular to both vectors; swapping the operands
        // would flip its sign.
        return connector.Direction.CrossProduct(connector.PlaneNormal);
    }

    /// <summary>
    /// PJとHLVLの組み合わせの軸を判定
    /// </summary>
    private static (bool allowsXAxis, bool allowsYAxis) GetAxesForPjAndHlvl(ConnectorComponentEntityBase hlvlComponent, ConnectorComponentEntityBase upstreamComponent)
    {
        var connectionType = GetHlvlConnectionType(hlvlComponent, upstreamComponent);

        return connectionType switch
        {
            HlvlConnectionType.Horizontal => (true, false),
            HlvlConnectionType.Vertical => (false, true),
            _ => (false, false),
        };
    }

    /// <summary>
    /// HLVLとHLVLの組み合わせの軸を判定
    /// </summary>
    private static (bool allowsXAxis, bool allowsYAxis) GetAxesForHlvlPair(ConnectorComponentEntityBase hlvlComponent1, ConnectorComponentEntityBase hlvlComponent2, ConnectorComponentEntityBase upstreamComponent)
    {
        // Each HLVL part is classified against the same upstream component. The part whose Id
        // matches it reads its secondary connector's normal, and the other part reads its primary
        // connector's normal.
        var connectionType1 = GetHlvlConnectionType(hlvlComponent1, upstreamComponent);
        var connectionType2 = GetHlvlConnectionType(hlvlComponent2, upstreamComponent);

        // Stretching is allowed only when both parts agree: two Horizontal parts give X, two
        // Vertical parts give Y, and a mixed pair gives neither.
        if (connectionType1 == HlvlConnectionType.Horizontal && connectionType2 == HlvlConnectionType.Horizontal)
        {
            return (true, false);
        }

        if (connectionType1 == HlvlConnectionType.Vertical && connectionType2 == HlvlConnectionType.Vertical)
        {
            return (false, true);
        }

        return (false, false);
    }
}
