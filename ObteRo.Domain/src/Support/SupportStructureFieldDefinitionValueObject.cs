namespace ObteRo.Domain.Support;

/// <summary>
/// 支持材入力項目の定義値を表現する
/// </summary>
/// <remarks>
/// Core で読み込んだ支持材項目定義を、Domain の支持材ドメインへ渡す境界値オブジェクト
/// </remarks>
public sealed record SupportStructureFieldDefinitionValueObject
{
    /// <summary>
    /// 表示ラベル
    /// </summary>
    public string Label { get; }

    /// <summary>
    /// 選択可能値一覧
    /// </summary>
    public IReadOnlyList<string> Options { get; }

    /// <summary>
    /// 項目が果たす役割
    /// </summary>
    public SupportStructureFieldRoleEnum FieldRole { get; }

/// <summary>
/// 支持材入力項目の定義値を生成する
/// </summary>
/// <param name="label">
/// 表示ラベル
/// </param>
/// <param name="options">
/// 選択可能値一覧
/// </param>
/// <param name="fieldRole">
/// 項目の役割
/// </param>
public SupportStructureFieldDefinitionValueObject(
    string label,
    IReadOnlyList<string> options,
    SupportStructureFieldRoleEnum fieldRole = SupportStructureFieldRoleEnum.None)
{
    // Whitespace-only labels are rejected too, because the label is the key used to look up this
    // field's selected value.
    if (string.IsNullOrWhiteSpace(label))
    {
        throw new ArgumentException("表示ラベルが空です。", nameof(label));
    }

    // An empty options list is accepted; only null is rejected.
    ArgumentNullException.ThrowIfNull(options);

    Label = label;
    Options = options;
    // The role defaults to None, and role lookups when building a selection never match a field
    // left at None.
    FieldRole = fieldRole;
}
}
