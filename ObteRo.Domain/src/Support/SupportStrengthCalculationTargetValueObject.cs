/*
 * Pairs a support span calculation result with the strength calculation type taken from its
 * support shape. From that type it derives which seismic coefficients the strength calculation
 * needs. The constructor is private, so instances are only made through
 * CreateFromSupportSpanResult. EnsureRequiredSeismicCoefficients checks the supplied coefficients
 * against those requirements and throws when a required one is null. Any type not listed in the
 * switch expressions throws InvalidOperationException when either requirement property is read.
 */
using ObteRo.Domain.Seismic;

namespace ObteRo.Domain.Support;

/// <summary>
/// 強度計算対象のValueObjectです。
/// </summary>
public sealed record SupportStrengthCalculationTargetValueObject
{
    /// <summary>
    /// Private, so the type is always taken from the support shape through the factory below.
    /// </summary>
    private SupportStrengthCalculationTargetValueObject(
        SupportSpanCalculationResultValueObject supportSpanResult,
        SupportStrengthCalculationTypeEnum calculationType)
    {
        ArgumentNullException.ThrowIfNull(supportSpanResult);

        SupportSpanResult = supportSpanResult;
        CalculationType = calculationType;
    }

    /// <summary>
    /// The whole span result is kept, so later steps can read it together with CalculationType.
    /// </summary>
    public SupportSpanCalculationResultValueObject SupportSpanResult { get; }

    /// <summary>
    /// 強度計算種別です。
    /// </summary>
    public SupportStrengthCalculationTypeEnum CalculationType { get; }
    /// <summary>
    /// 水平震度を必要とするかどうかです。
    /// </summary>
    public bool RequiresHorizontalSeismicCoefficient => CalculationType switch
    {
        SupportStrengthCalculationTypeEnum.HangerSupport => false,
        SupportStrengthCalculationTypeEnum.BraceHangerSupport => true,
        SupportStrengthCalculationTypeEnum.SeismicFrameSupport => true,
        SupportStrengthCalculationTypeEnum.SeismicCeilingSupport => true,
        SupportStrengthCalculationTypeEnum.BraceCeilingSupport => true,
        SupportStrengthCalculationTypeEnum.SeismicPostSupport => true,
        SupportStrengthCalculationTypeEnum.SeismicWallBracketSupport => false,
        _ => throw new InvalidOperationException($"未対応の強度計算種別です。({CalculationType})")
    };

    /// <summary>
    /// 垂直震度を必要とするかどうかです。
    /// </summary>
    public bool RequiresVerticalSeismicCoefficient => CalculationType switch
    {
        SupportStrengthCalculationTypeEnum.HangerSupport => true,
        SupportStrengthCalculationTypeEnum.BraceHangerSupport => true,
        SupportStrengthCalculationTypeEnum.SeismicFrameSupport => true,
        SupportStrengthCalculationTypeEnum.SeismicCeilingSupport => true,
        SupportStrengthCalculationTypeEnum.BraceCeilingSupport => true,
        SupportStrengthCalculationTypeEnum.SeismicPostSupport => false,
        SupportStrengthCalculationTypeEnum.SeismicWallBracketSupport => true,
        _ => throw new InvalidOperationException($"未対応の強度計算種別です。({CalculationType})")
    };

    /// <summary>
    /// 支持間隔計算結果から事前分類済みの強度計算対象を生成します。
    /// </summary>
    /// <param name="supportSpanResult">支持間隔計算結果です。</param>
    /// <returns>事前分類済みの強度計算対象です。</returns>
    public static SupportStrengthCalculationTargetValueObject CreateFromSupportSpanResult(
        SupportSpanCalculationResultValueObject supportSpanResult)
    {
        ArgumentNullException.ThrowIfNull(supportSpanResult);

        // The type is read once here from the support shape and then fixed for the lifetime of the
        // target.
        var calculationType = supportSpanResult.SupportShape.StrengthCalculationType;

        return new SupportStrengthCalculationTargetValueObject(
            supportSpanResult,
            calculationType);
    }

    /// <summary>
    /// 強度計算対象に必要な系統震度が入力されていることを検証します。
    /// </summary>
    /// <param name="horizontalSeismicCoefficient">水平震度です。</param>
    /// <param name="verticalSeismicCoefficient">垂直震度です。</param>
    /// <exception cref="InvalidOperationException">必要な震度値がnullの場合にスローされます。</exception>
    public void EnsureRequiredSeismicCoefficients(
        HorizontalSeismicCoefficientValueObject? horizontalSeismicCoefficient,
        VerticalSeismicCoefficientValueObject? verticalSeismicCoefficient)
    {
        // The requirement property is evaluated before the null test, so an unsupported type
        // throws from the switch whatever is passed. For example, HangerSupport needs only
        // vertical, so a null horizontal coefficient passes here. If both required values are
        // missing, the horizontal error is the one thrown.
        if (RequiresHorizontalSeismicCoefficient && horizontalSeismicCoefficient is null)
        {
            throw new InvalidOperationException("水平震度が必要な支持材種別ですが、水平震度が指定されていません。");
        }

        // SeismicPostSupport is the only listed type that does not need a vertical coefficient, so
        // a null vertical value passes for it.
        if (RequiresVerticalSeismicCoefficient && verticalSeismicCoefficient is null)
        {
            throw new InvalidOperationException("垂直震度が必要な支持材種別ですが、垂直震度が指定されていません。");
        }
    }
}
