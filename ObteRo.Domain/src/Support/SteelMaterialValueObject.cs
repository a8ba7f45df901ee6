/*
 * Represents a steel material as a normalized code string, so inputs that differ only by spaces or
 * letter case are equal records. Normalization removes ASCII and full-width spaces and upper-cases
 * the result. The static Fe and Aluminum properties build a new instance on each access, and value
 * equality makes those instances match any equal code. The two resolvers choose a material for
 * calculations: support strength always uses iron, while span calculation uses aluminum for the
 * SST model only. FromParameterText reports empty input as an invalid operation rather than a bad
 * argument.
 */
namespace ObteRo.Domain.Support;

/// <summary>
/// 鋼材の材質値オブジェクトを表します。
/// </summary>
public sealed record SteelMaterialValueObject
{
    /// <summary>
    /// Both codes are already upper-case and contain no spaces, so Normalize leaves them unchanged.
    /// </summary>
    private const string FeMaterialCode = "FE";
    private const string AluminumMaterialCode = "AL";

    /// <summary>
    /// 支持部材検討に使う材質値を取得します。
    /// </summary>
    /// <returns>支持部材検討に使う材質値。</returns>
    public static SteelMaterialValueObject ResolveForSupportStrengthCalculation()
    {
        // Ignores any model and always returns the iron material.
        return Fe;
    }

    /// <summary>
    /// 支持間隔計算で使用するサポートモデルから材質を解決します。
    /// </summary>
    /// <param name="model">バスダクトモデル。</param>
    /// <returns>解決された材質。</returns>
    public static SteelMaterialValueObject ResolveForAllowableSupportSpanCalculation(
        ObteRo.Domain.Busduct.BusductModelEnum model)
    {
        // An integer cast to the enum that matches no member is rejected here; without this check
        // it would fall through to Fe.
        if (!Enum.IsDefined(typeof(ObteRo.Domain.Busduct.BusductModelEnum), model))
        {
            throw new ArgumentOutOfRangeException(nameof(model), "バスダクトモデルが定義されていません。");
        }

        // SST maps to "AL" and every other defined model maps to "FE".
        return model == ObteRo.Domain.Busduct.BusductModelEnum.SST
            ? Aluminum
            : Fe;
    }

    /// <summary>
    /// 値オブジェクトの値を取得します。
    /// </summary>
    public string Value { get; }

    /// <summary>
    /// 鉄の材質を取得します。
    /// </summary>
    public static SteelMaterialValueObject Fe => new(FeMaterialCode);

    /// <summary>
    /// アルミニウムの材質を取得します。
    /// </summary>
    public static SteelMaterialValueObject Aluminum => new(AluminumMaterialCode);

    /// <summary>
    /// 材質値オブジェクトを初期化します。
    /// </summary>
    /// <param name="value">材質文字列。</param>
    public SteelMaterialValueObject(string value)
    {
        // Empty and whitespace-only input, including full-width spaces, fails before Normalize
        // runs, so Normalize can never return an empty Value.
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException("材質が空です。", nameof(value));
        }

        Value = Normalize(value);
    }

    /// <summary>
    /// 材質パラメータ文字列から材質値オブジェクトを生成します。
    /// </summary>
    /// <param name="materialText">材質パラメータ文字列。</param>
    /// <returns>材質値オブジェクト。</returns>
    public static SteelMaterialValueObject FromParameterText(string materialText)
    {
        // This check duplicates the constructor's test so that empty parameter text raises
        // InvalidOperationException instead of ArgumentException.
        if (string.IsNullOrWhiteSpace(materialText))
        {
            throw new InvalidOperationException("材質のパラメータが空です。");
        }

        return new SteelMaterialValueObject(materialText);
    }

    /// <summary>
    /// 材質文字列を正規化します。
    /// </summary>
    /// <param name="text">元の文字列。</param>
    /// <returns>正規化後の文字列。</returns>
    private static string Normalize(string text)
    {
        return text
            .Replace(" ", string.Empty, StringComparison.Ordinal)
            .Replace("　", string.Empty, StringComparison.Ordinal)
            .ToUpperInvariant();
    }
}
