/*
 * Base support entity identified solely by its element ID, so equality and hashing ignore
 * position, color and parts. It has two construction paths. The public constructor takes an
 * existing ID and a color. The protected constructor builds a placement-selection support with a
 * temporary ID from a static counter, black color, and the given component and placement point.
 * CreateForPlacementAs chooses a subclass factory by operation type. The class also offers a
 * length helper and weight helpers, and DetermineOperationLengths is an empty hook that subclasses
 * may override.
 */
using ObteRo.Domain.Busduct;
using ObteRo.Domain.Instance;
using ObteRo.Domain.SupportPart;

namespace ObteRo.Domain.Support;

/// <summary>
/// 支持材全般の基底エンティティです。
/// </summary>
public class SupportEntity : IEquatable<SupportEntity>
{
    /// <summary>
    /// 支持材に紐づく支持材部品一覧です。
    /// </summary>
    private readonly List<SupportPartEntity> _parts;

    //==================================================
    // プロパティ
    //==================================================

    /// <summary>
    /// 支持材ID（Revit要素ID）を取得します。
    /// </summary>
    public ElementIdValueObject ElementId { get; }

    /// <summary>
    /// 支持材の配置座標を取得します。
    /// </summary>
    public PositionValueObject Position { get; }

    /// <summary>
    /// 支持材構成品の要素ID を取得します。
    /// </summary>
    public ElementIdValueObject ComponentId { get; }

    /// <summary>
    /// 支持材の配置基準点を取得します。
    /// </summary>
    public PositionValueObject PlacementPoint { get; }

    /// <summary>
    /// 支持材に紐づく支持材部品一覧です。
    /// </summary>
    public IReadOnlyList<SupportPartEntity> Parts => _parts;

    /// <summary>
    /// 任意のRevit要素IDと座標を使用して支持材を初期化します。
    /// </summary>
    /// <param name="id">Revit要素ID。</param>
    /// <param name="position">配置座標。</param>
    /// <param name="color">支持材に適用する色。</param>
    public SupportEntity(ElementIdValueObject id, PositionValueObject position, RgbColorValueObject color)
    {
        // All three arguments are required; the color is kept in SupportColor for use when the
        // element is generated.
        ArgumentNullException.ThrowIfNull(id);
        ArgumentNullException.ThrowIfNull(position);
        ArgumentNullException.ThrowIfNull(color);

        ElementId = id;
        Position = position;
        SupportColor = color;
        // On this path ComponentId and PlacementPoint keep their default values, and the parts
        // list starts empty.
        _parts = [];
    }

    /// <summary>
    /// 操作対象選択用の空支持材を初期化します。
    /// </summary>
    /// <param name="componentId">対象部材の要素ID。</param>
    /// <param name="placementPoint">配置基準点。</param>
    protected SupportEntity(ElementIdValueObject componentId, PositionValueObject placementPoint)
    {
        ArgumentNullException.ThrowIfNull(componentId);
        ArgumentNullException.ThrowIfNull(placementPoint);

        // A fresh ID is drawn on every call, so two selection supports never share an ID and never
        // compare equal.
        ElementId = CreateTemporarySupportId();
        Position = placementPoint;
        // Position and PlacementPoint both hold the same placementPoint passed in.
        SupportColor = new RgbColorValueObject(0, 0, 0);
        ComponentId = componentId;
        PlacementPoint = placementPoint;
        _parts = [];
    }

    /// <summary>
    /// 操作対象選択用の支持材を生成します。
    /// </summary>
    /// <param name="componentId">対象部材の要素ID。</param>
    /// <param name="placementPoint">配置基準点。</param>
    /// <returns>配置用支持材。</returns>
    public static SupportEntity CreateForPlacement(ElementIdValueObject componentId, PositionValueObject placementPoint)
    {
        ArgumentNullException.ThrowIfNull(componentId);
        ArgumentNullException.ThrowIfNull(placementPoint);

        return new SupportEntity(componentId, placementPoint);
    }

    /// <summary>
    /// 支持材操作の方式に応じて、操作対象選択用の支持材を生成します。
    /// </summary>
    /// <param name="operationType">支持材操作の方式。</param>
    /// <param name="componentId">対象部材の要素ID。</param>
    /// <param name="placementPoint">配置基準点。</param>
    /// <returns>配置用支持材。</returns>
    public static SupportEntity CreateForPlacementAs(
        SupportOperationTargetTypeEnum operationType,
        ElementIdValueObject componentId,
        PositionValueObject placementPoint)
    {
        ArgumentNullException.ThrowIfNull(componentId);
        ArgumentNullException.ThrowIfNull(placementPoint);

        // Hanger and SeismicCeiling go to their subclass factories. Any other value, including one
        // outside the defined members, falls back to a plain SupportEntity.
        return operationType switch
        {
            SupportOperationTargetTypeEnum.Hanger => HangerSupportEntity.CreateForPlacement(componentId, placementPoint),
            SupportOperationTargetTypeEnum.SeismicCeiling => SeismicCeilingSupportEntity.CreateForPlacement(componentId, placementPoint),
            _ => CreateForPlacement(componentId, placementPoint)
        };
    }

    /// <summary>
    /// 長さ情報を算出します。既定実装は何もしません。派生型が必要に応じてオーバーライドします。
    /// </summary>
    /// <param name="layoutDirection">配設方向。</param>
    /// <param name="busductWidth">母線ダクト幅。</param>
    /// <param name="busductHeight">母線ダクト高さ。</param>
    public virtual void DetermineOperationLengths(
        BusductLayoutDirectionValueObject layoutDirection,
        LengthValueObject busductWidth,
        LengthValueObject busductHeight)
    {
    }

    /// <summary>
    /// 配置操作中に仮の支持材要素ID を生成します。
    /// </summary>
    /// <returns>一時要素ID。</returns>
    private static ElementIdValueObject CreateTemporarySupportId()
    {
        // Interlocked.Increment makes the bump atomic, so concurrent callers get distinct IDs. The
        // seed starts at the UTC tick count when the type is initialized, so the first ID is that
        // count plus one.
        return new ElementIdValueObject(Interlocked.Increment(ref _temporarySupportIdSeed));
    }

    /// <summary>
    /// 配設方向と母線寸法から横長スチールの長さを算出します。
    /// </summary>
    /// <param name="layoutDirection">配設方向。</param>
    /// <param name="busductWidth">母線ダクト幅。</param>
    /// <param name="busductHeight">母線ダクト高さ。</param>
    /// <returns>算出した横長スチール長さ。</returns>
    protected static LengthValueObject CalculateHorizontalMemberLength(
        BusductLayoutDirectionValueObject layoutDirection,
        LengthValueObject busductWidth,
        LengthValueObject busductHeight)
    {
        // The extra length is added to the busduct dimension that the steel spans: height for
        // Horizontal, width for Vertical. For example, a horizontal layout with height 100 gives
        // 100 plus the constant. Any other direction throws InvalidOperationException.
        return layoutDirection.Value switch
        {
            DirectionEnum.Horizontal => new LengthValueObject(busductHeight.Value + SupportConstants.HorizontalMemberExtraLengthMillimeters),
            DirectionEnum.Vertical => new LengthValueObject(busductWidth.Value + SupportConstants.HorizontalMemberExtraLengthMillimeters),
            _ => throw new InvalidOperationException($"未対応の配置方向です Direction={layoutDirection.Value}")
        };
    }

    /// <summary>
    /// 支持材要素を生成する際に使用する色を取得します。
    /// </summary>
    protected RgbColorValueObject SupportColor { get; }

    /// <summary>
    /// 部材単体の重量を算出します。
    /// </summary>
    /// <param name="memberUnitWeight">部材単位重量（kg）。</param>
    /// <param name="memberLength">部材長（mm）。</param>
    /// <returns>部材重量。</returns>
    public WeightValueObject CalculateMemberWeight(UnitWeightValueObject memberUnitWeight, LengthValueObject memberLength)
    {
        ArgumentNullException.ThrowIfNull(memberUnitWeight);
        ArgumentNullException.ThrowIfNull(memberLength);
        // The actual weight calculation lives in WeightValueObject; this method only checks for
        // null and forwards the values.
        return new WeightValueObject(memberUnitWeight, memberLength);
    }

    /// <summary>
    /// 支持材全体の合計重量を算出します。
    /// </summary>
    /// <param name="memberWeights">部材重量一覧。</param>
    /// <returns>支持材合計重量。</returns>
    public TotalWeightValueObject CalculateSupportWeight(IReadOnlyList<WeightValueObject> memberWeights)
    {
        // memberWeights is not null-checked here, so its handling is left to
        // TotalWeightValueObject.
        return new TotalWeightValueObject(memberWeights);
    }

    //==================================================
    // IEquatable実装、オーバーライド
    //==================================================

    public bool Equals(SupportEntity? other)
    {
        if (other is null)
        {
            return false;
        }

        // Only ElementId decides equality, so a subclass instance and a base instance with the
        // same ID are equal.
        return ElementId.Equals(other.ElementId);
    }

    public override bool Equals(object? obj)
    {
        return obj is SupportEntity other && Equals(other);
    }

    public override int GetHashCode()
    {
        // The hash uses the same single key as Equals, so equal supports share a hash code.
        return ElementId.GetHashCode();
    }

    /// <summary>
    /// 操作対象選択用の仮要素ID シードを保持します。
    /// </summary>
    private static long _temporarySupportIdSeed = DateTime.UtcNow.Ticks;
}
