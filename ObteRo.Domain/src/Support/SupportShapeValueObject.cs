/*
 * Maps a shape code onto a fixed set of support type, strength calculation type and operation
 * target. Instances come only from TryCreate, which trims the text and looks it up
 * case-insensitively in a static table. Empty or unknown text yields null instead of an exception.
 */
namespace ObteRo.Domain.Support;

/// <summary>
/// 支持装置形状値オブジェクト。
/// </summary>
public sealed record SupportShapeValueObject
{
    private const string HangerShapeCode = "SH01";
    private const string SeismicCeilingShapeCode = "SS02";
    private const string BraceHangerShapeCode = "SS01";
    private const string BraceCeilingShapeCode = "SS03";
    private const string SeismicFrameShapeCode = "SS04";
    private const string SeismicWallBracketShapeCode = "SS05";
    private const string SeismicPostShapeCode = "SS06";

    /// <summary>
    /// The comparer makes lookups case-insensitive. Only HangerShapeCode and
    /// SeismicCeilingShapeCode map to an operation target other than None. All codes except
    /// HangerShapeCode map to the Seismic support type.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, (SupportSpanSupportTypeEnum SupportType, SupportStrengthCalculationTypeEnum StrengthCalculationType, SupportOperationTargetTypeEnum OperationType)> SupportShapeDefinitions =
        new Dictionary<string, (SupportSpanSupportTypeEnum SupportType, SupportStrengthCalculationTypeEnum StrengthCalculationType, SupportOperationTargetTypeEnum OperationType)>(StringComparer.OrdinalIgnoreCase)
        {
            [HangerShapeCode] = (SupportSpanSupportTypeEnum.Hanger, SupportStrengthCalculationTypeEnum.HangerSupport, SupportOperationTargetTypeEnum.Hanger),
            [BraceHangerShapeCode] = (SupportSpanSupportTypeEnum.Seismic, SupportStrengthCalculationTypeEnum.BraceHangerSupport, SupportOperationTargetTypeEnum.None),
            [SeismicCeilingShapeCode] = (SupportSpanSupportTypeEnum.Seismic, SupportStrengthCalculationTypeEnum.SeismicCeilingSupport, SupportOperationTargetTypeEnum.SeismicCeiling),
            [BraceCeilingShapeCode] = (SupportSpanSupportTypeEnum.Seismic, SupportStrengthCalculationTypeEnum.BraceCeilingSupport, SupportOperationTargetTypeEnum.None),
            [SeismicFrameShapeCode] = (SupportSpanSupportTypeEnum.Seismic, SupportStrengthCalculationTypeEnum.SeismicFrameSupport, SupportOperationTargetTypeEnum.None),
            [SeismicWallBracketShapeCode] = (SupportSpanSupportTypeEnum.Seismic, SupportStrengthCalculationTypeEnum.SeismicWallBracketSupport, SupportOperationTargetTypeEnum.None),
            [SeismicPostShapeCode] = (SupportSpanSupportTypeEnum.Seismic, SupportStrengthCalculationTypeEnum.SeismicPostSupport, SupportOperationTargetTypeEnum.None),
        };

    /// <summary>形状略称。</summary>
    public string ShapeCode { get; }
    /// <summary>支持装置種別。</summary>
    public SupportSpanSupportTypeEnum SupportType { get; }
    /// <summary>強度計算種別。</summary>
    public SupportStrengthCalculationTypeEnum StrengthCalculationType { get; }
    /// <summary>配置目標種別。</summary>
    public SupportOperationTargetTypeEnum OperationType { get; }
    /// <summary>
    /// True for exactly the two codes whose operation target is not None in the table, compared
    /// without regard to case.
    /// </summary>
    public bool IsTargetForVerticalSteelAdjustment =>
        string.Equals(ShapeCode, SeismicCeilingShapeCode, StringComparison.OrdinalIgnoreCase) ||
        string.Equals(ShapeCode, HangerShapeCode, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The constructor is private, so every instance has a code found in the table, and the
    /// whitespace check only guards direct use here.
    /// </summary>
    private SupportShapeValueObject(
        string shapeCode,
        SupportSpanSupportTypeEnum supportType,
        SupportStrengthCalculationTypeEnum strengthCalculationType,
        SupportOperationTargetTypeEnum operationType)
    {
        if (string.IsNullOrWhiteSpace(shapeCode))
        {
            throw new ArgumentException("形状コードが指定されていません。", nameof(shapeCode));
        }

        ShapeCode = shapeCode;
        SupportType = supportType;
        StrengthCalculationType = strengthCalculationType;
        OperationType = operationType;
    }

    /// <summary>
    /// Null, empty or whitespace-only text returns null before any lookup.
    /// </summary>
    public static SupportShapeValueObject? TryCreate(string? shapeText)
    {
        if (string.IsNullOrWhiteSpace(shapeText))
        {
            return null;
        }

        // Surrounding whitespace is removed before the lookup, so " SH01 " finds the same entry as
        // "SH01".
        var shapeCode = shapeText.Trim();
        if (!SupportShapeDefinitions.TryGetValue(shapeCode, out var metadata))
        {
            return null;
        }

        // The stored ShapeCode keeps the caller's casing, and record equality compares it
        // case-sensitively, so instances built from "sh01" and "SH01" are not equal.
        return new SupportShapeValueObject(
            shapeCode,
            metadata.SupportType,
            metadata.StrengthCalculationType,
            metadata.OperationType);
    }
}
