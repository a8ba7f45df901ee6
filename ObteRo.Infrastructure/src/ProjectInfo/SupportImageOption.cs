namespace ObteRo.Infrastructure.ProjectInfo;

/// <summary>
/// 耐震検討画面の支持構造イメージ一覧の1項目。
/// </summary>
public class SupportImageOption
{
    /// <summary>
    /// 支持構造名（例: 吊り支持材）。
    /// </summary>
    public string Name { get; set; } = string.Empty;
}
