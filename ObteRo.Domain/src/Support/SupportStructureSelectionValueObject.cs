/*
 * Builds an immutable selection of a support shape together with its steel and bolt sizes. Three
 * static factories create it, and all of them pass through the private constructor. That
 * constructor reads the operation type from the shape itself and checks that the given sizes fit
 * that type. CreateFromDefinition reads the selected option values by field role, wraps them in
 * size value objects and delegates to CreateForHanger or CreateForSeismicCeiling, each of which
 * resolves a fixed shape code. A Hanger needs horizontal steel and a hanging bolt but no vertical
 * steel; a SeismicCeiling needs horizontal and vertical steel but no bolt.
 */
using ObteRo.Domain.SupportPart;

namespace ObteRo.Domain.Support;

/// <summary>
/// 選択された支持材構成を表現する
/// </summary>
/// <remarks>
/// 支持材形状と鋼材・ボルトサイズの対応はDomain側で保持する。
/// 支持材形状に振る舞いを持たせ、作成画面や設計式処理から形状規則を判定しない境界を保つ。
/// </remarks>
public sealed record SupportStructureSelectionValueObject
{
    /// <summary>
    /// 吊り支持材の支持材コード
    /// </summary>
    private const string ShapeCodeHanger = "SH01";

    /// <summary>
    /// 耐震ブレース支持材の支持材コード
    /// </summary>
    private const string ShapeCodeSeismicCeiling = "SS02";

    /// <summary>
    /// 支持材形状
    /// </summary>
    public SupportShapeValueObject SupportShape { get; }

    /// <summary>
    /// 横鋼材サイズ
    /// </summary>
    public SteelSizeValueObject HorizontalSteelSize { get; }

    /// <summary>
    /// 縦鋼材サイズ
    /// </summary>
    public SteelSizeValueObject? VerticalSteelSize { get; }

    /// <summary>
    /// 吊りボルトサイズ
    /// </summary>
    public BoltSizeValueObject? HangingBoltSize { get; }

    /// <summary>
    /// 支持材の向き
    /// </summary>
    public SupportFacingEnum Facing { get; }

    /// <summary>
    /// 支持材が向き反転状態かどうかを返す
    /// </summary>
    /// <returns>
    /// 反転している場合は true
    /// </returns>
    public bool IsReversed()
    {
        // Only Backward counts as reversed, so every other facing value returns false.
        return Facing == SupportFacingEnum.Backward;
    }

    private SupportStructureSelectionValueObject(
        SupportShapeValueObject supportShape,
        SteelSizeValueObject? horizontalSteelSize,
        SteelSizeValueObject? verticalSteelSize,
        BoltSizeValueObject? hangingBoltSize,
        SupportFacingEnum facing)
    {
        ArgumentNullException.ThrowIfNull(supportShape);

        // The type comes from the resolved shape, not from which factory was called, so the size
        // checks below follow the shape's own OperationType and reject a shape whose type is None.
        var operationType = GetOperationType(supportShape);
        ValidateSelectionInputs(operationType, horizontalSteelSize, verticalSteelSize, hangingBoltSize);

        SupportShape = supportShape;
        // The null-forgiving operator holds because ValidateSelectionInputs throws on a null
        // horizontal size for both supported types, so HorizontalSteelSize is never null after
        // construction.
        HorizontalSteelSize = horizontalSteelSize!;
        VerticalSteelSize = verticalSteelSize;
        HangingBoltSize = hangingBoltSize;
        Facing = facing;
    }

    /// <summary>
    /// 吊り支持材の構成を生成する
    /// </summary>
    /// <param name="horizontalSteelSize">
    /// 横鋼材サイズ
    /// </param>
    /// <param name="hangingBoltSize">
    /// 吊りボルトサイズ
    /// </param>
    /// <param name="facing">
    /// 支持材の向き
    /// </param>
    /// <returns>
    /// 吊り支持材構成
    /// </returns>
    public static SupportStructureSelectionValueObject CreateForHanger(
        SteelSizeValueObject horizontalSteelSize,
        BoltSizeValueObject hangingBoltSize,
        SupportFacingEnum facing = SupportFacingEnum.Forward)
    {
        // TryCreate yields null when the code cannot be resolved. Because the code here is a
        // constant and not caller input, that case becomes InvalidOperationException rather than
        // ArgumentException.
        var supportShape = SupportShapeValueObject.TryCreate(ShapeCodeHanger)
            ?? throw new InvalidOperationException($"支持材形状を生成できません ShapeCode={ShapeCodeHanger}");

        // Vertical steel is passed as null explicitly, because the Hanger validation throws if any
        // vertical size is present.
        return new SupportStructureSelectionValueObject(
            supportShape,
            horizontalSteelSize,
            verticalSteelSize: null,
            hangingBoltSize,
            facing);
    }

    /// <summary>
    /// 支持材定義と選択項目から支持材構成を生成する
    /// </summary>
    /// <param name="definition">
    /// 支持材定義
    /// </param>
    /// <param name="selectedFieldOptions">
    /// 選択された項目名と値
    /// </param>
    /// <returns>
    /// 支持材構成
    /// </returns>
    public static SupportStructureSelectionValueObject CreateFromDefinition(
        SupportStructureDefinitionValueObject definition,
        IReadOnlyDictionary<string, string> selectedFieldOptions)
    {
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentNullException.ThrowIfNull(selectedFieldOptions);

        // None is rejected before any field lookup, so an unsupported definition reports its
        // SupportType rather than a missing-field error.
        if (definition.OperationType == SupportOperationTargetTypeEnum.None)
        {
            throw new ArgumentException(
                $"「{definition.SupportType}」は支持材操作に対応していません。",
                nameof(definition));
        }

        if (definition.OperationType == SupportOperationTargetTypeEnum.Hanger)
        {
            // Values are found by field role, not by label. For example, if the HorizontalSteel
            // field is labelled L and the dictionary maps L to " X ", the steel size is built from
            // "X".
            var horizontalSteelSize = new SteelSizeValueObject(
                GetRequiredFieldValueByRole(definition, selectedFieldOptions, SupportStructureFieldRoleEnum.HorizontalSteel));
            var hangingBoltSize = new BoltSizeValueObject(
                GetRequiredFieldValueByRole(definition, selectedFieldOptions, SupportStructureFieldRoleEnum.HangingBolt));

            // This path always uses Forward facing; a Backward selection has to be built by
            // calling a specific factory directly.
            return CreateForHanger(
                horizontalSteelSize,
                hangingBoltSize,
                SupportFacingEnum.Forward);
        }

        if (definition.OperationType == SupportOperationTargetTypeEnum.SeismicCeiling)
        {
            // Vertical steel is looked up before horizontal, so when both are unselected the error
            // names the vertical field.
            var verticalSteelSize = new SteelSizeValueObject(
                GetRequiredFieldValueByRole(definition, selectedFieldOptions, SupportStructureFieldRoleEnum.VerticalSteel));
            var horizontalSteelSize = new SteelSizeValueObject(
                GetRequiredFieldValueByRole(definition, selectedFieldOptions, SupportStructureFieldRoleEnum.HorizontalSteel));

            return CreateForSeismicCeiling(
                verticalSteelSize,
                horizontalSteelSize,
                SupportFacingEnum.Forward);
        }

        // Reached only for an OperationType other than None, Hanger and SeismicCeiling.
        throw new InvalidOperationException($"未対応の支持材操作種別です Type={definition.OperationType}");
    }

    /// <summary>
    /// 耐震ブレース支持材の構成を生成する
    /// </summary>
    /// <param name="verticalSteelSize">
    /// 縦鋼材サイズ
    /// </param>
    /// <param name="horizontalSteelSize">
    /// 横鋼材サイズ
    /// </param>
    /// <param name="facing">
    /// 支持材の向き
    /// </param>
    /// <returns>
    /// 耐震ブレース支持材構成
    /// </returns>
    public static SupportStructureSelectionValueObject CreateForSeismicCeiling(
        SteelSizeValueObject verticalSteelSize,
        SteelSizeValueObject horizontalSteelSize,
        SupportFacingEnum facing = SupportFacingEnum.Forward)
    {
        var supportShape = SupportShapeValueObject.TryCreate(ShapeCodeSeismicCeiling)
            ?? throw new InvalidOperationException($"支持材形状を生成できません ShapeCode={ShapeCodeSeismicCeiling}");

        // The arguments are reordered here: horizontal comes before vertical in the constructor,
        // while this factory takes vertical first. The bolt is null because SeismicCeiling
        // validation rejects any bolt size.
        return new SupportStructureSelectionValueObject(
            supportShape,
            horizontalSteelSize,
            verticalSteelSize,
            hangingBoltSize: null,
            facing);
    }

    private static string GetRequiredFieldValueByRole(
        SupportStructureDefinitionValueObject definition,
        IReadOnlyDictionary<string, string> selectedFieldOptions,
        SupportStructureFieldRoleEnum role)
    {
        // Only the first field with the role is used, so any later duplicates are ignored. If no
        // field has the role, an ArgumentException is thrown with no parameter name.
        var fieldDefinition = definition.Fields.FirstOrDefault(@field => @field.FieldRole == role)
            ?? throw new ArgumentException($"支持材項目が見つかりません。Role={role}");

        // The key is the field's Label, and matching follows the dictionary's own comparer. A
        // missing key, an empty value and a whitespace-only value all give the same "please
        // select" message.
        if (!selectedFieldOptions.TryGetValue(fieldDefinition.Label, out var value)
            || string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException($"支持材項目「{fieldDefinition.Label}」を選択してください。");
        }

        return value.Trim();
    }

    /// <summary>
    /// Shapes whose OperationType is None cannot be part of a selection, so they fail here before
    /// any size is checked.
    /// </summary>
    private static SupportOperationTargetTypeEnum GetOperationType(SupportShapeValueObject supportShape)
    {
        if (supportShape.OperationType == SupportOperationTargetTypeEnum.None)
        {
            throw new ArgumentException(
                $"支持材形状が支持材操作の対象外です ShapeCode={supportShape.ShapeCode}",
                nameof(supportShape));
        }

        return supportShape.OperationType;
    }

    /// <summary>
    /// Enforces which sizes each operation type requires and which it forbids; any type other than
    /// Hanger or SeismicCeiling throws.
    /// </summary>
    private static void ValidateSelectionInputs(
        SupportOperationTargetTypeEnum operationType,
        SteelSizeValueObject? horizontalSteelSize,
        SteelSizeValueObject? verticalSteelSize,
        BoltSizeValueObject? hangingBoltSize)
    {
        if (operationType == SupportOperationTargetTypeEnum.Hanger)
        {
            ArgumentNullException.ThrowIfNull(horizontalSteelSize);
            ArgumentNullException.ThrowIfNull(hangingBoltSize);

            if (verticalSteelSize is not null)
            {
                throw new ArgumentException("吊り支持材では縦鋼材サイズを指定できません。", nameof(verticalSteelSize));
            }

            return;
        }

        if (operationType == SupportOperationTargetTypeEnum.SeismicCeiling)
        {
            ArgumentNullException.ThrowIfNull(horizontalSteelSize);
            ArgumentNullException.ThrowIfNull(verticalSteelSize);

            if (hangingBoltSize is not null)
            {
                throw new ArgumentException(
                    "天井または梁取り付け耐震支持材では吊りボルトサイズを指定できません。",
                    nameof(hangingBoltSize));
            }

            return;
        }

        throw new ArgumentException($"未対応の支持材操作種別です Type={operationType}", nameof(operationType));
    }
}
