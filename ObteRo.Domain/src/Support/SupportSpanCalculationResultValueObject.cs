/*
 * Holds the outcome of a span calculation for one support member: its element id and shape, three
 * span value objects, the attached pipe or duct element id, a depth value, a vertical-layout flag
 * and a position ratio. The constructor is the only place these are set, and it validates every
 * input before assigning anything, so a built instance never holds a null reference, a negative or
 * non-finite depth, or a non-finite ratio. SupportType is not stored but read through SupportShape
 * on each access, so it cannot disagree with the shape. Record equality compares the stored
 * properties using each property type's own equality.
 */
namespace ObteRo.Domain.Support;

/// <summary>
/// 支持間隔計算結果Value Objectを表すクラス
/// </summary>
/// <returns>支持間隔計算結果Value Object</returns>
public sealed record SupportSpanCalculationResultValueObject
{
    /// <summary>
    /// 支持部材Element IDを取得する
    /// </summary>
    public Domain.Instance.ElementIdValueObject SupportElementId { get; }

    /// <summary>
    /// 支持部材形状Value Objectを取得する
    /// </summary>
    public SupportShapeValueObject SupportShape { get; }

    /// <summary>
    /// 支持種別を取得する
    /// </summary>
    public SupportSpanSupportTypeEnum SupportType => SupportShape.SupportType;

    /// <summary>
    /// 許容値判定用支持間隔Value Objectを取得する
    /// </summary>
    public SupportSpanForAllowableComparisonValueObject SupportSpanForAllowableComparison { get; }

    /// <summary>
    /// 水平強度計算用支持間隔Value Objectを取得する
    /// </summary>
    public HorizontalSupportSpanForStrengthCalculationValueObject HorizontalSupportSpanForStrengthCalculation { get; }

    /// <summary>
    /// 地震用強度計算用支持間隔Value Objectを取得する
    /// </summary>
    public SeismicSupportSpanForStrengthCalculationValueObject SeismicSupportSpanForStrengthCalculation { get; }

    /// <summary>
    /// 取付対象管（配管、ダクト列）Element IDを取得する
    /// </summary>
    public Domain.Instance.ElementIdValueObject AttachedComponentElementId { get; }

    /// <summary>
    /// 取付対象管のFD距離（鉛直方向の深さ）をmm.小数点第3位四捨五入の上格納したものを取得する
    /// </summary>
    public double AttachedComponentFdLength { get; }

    /// <summary>
    /// 取付対象管の縦配置可否に基づく縦線表示判定結果を取得する
    /// </summary>
    public bool IsAttachedComponentVerticalLayout { get; }

    /// <summary>
    /// 取り付け対象管の中心線上の全長に対する取付位置の割合（0.0～1.0）を取得する（取り付け対象管の中心線表示用の値）
    /// </summary>
    public double AttachmentPositionRatio { get; }

    /// <summary>
    /// コンストラクタ
    /// </summary>
    /// <param name="supportElementId">支持部材Element ID</param>
    /// <param name="supportShape">支持部材形状Value Object</param>
    /// <param name="supportSpanForAllowableComparison">許容値判定用支持間隔Value Object</param>
    /// <param name="horizontalSupportSpanForStrengthCalculation">水平強度計算用支持間隔Value Object</param>
    /// <param name="seismicSupportSpanForStrengthCalculation">地震用強度計算用支持間隔Value Object</param>
    /// <param name="attachedComponentElementId">取付対象管部材（配管、ダクト列）Element ID</param>
    /// <param name="attachedComponentFdLength">取付対象管部材（配管、ダクト列）のFD距離（鉛直方向の深さ）をmm.小数点第3位四捨五入の上格納したもの</param>
    /// <param name="isAttachedComponentVerticalLayout">取付対象管の縦配置可否に基づく縦線表示判定結果</param>
    /// <param name="attachmentPositionRatio">取り付け対象管の中心線上の全長に対する取付位置の割合（0.0～1.0）（取り付け対象管の中心線表示用の値）</param>
    /// <exception cref="ArgumentNullException">引数が指定されていない場合にスローされる例外</exception>
    /// <exception cref="ArgumentOutOfRangeException">FD距離が0以上の有限値でない場合、または位置比率が有限値でない場合にスローされる例外</exception>
    public SupportSpanCalculationResultValueObject(
        Domain.Instance.ElementIdValueObject supportElementId,
        SupportShapeValueObject supportShape,
        SupportSpanForAllowableComparisonValueObject supportSpanForAllowableComparison,
        HorizontalSupportSpanForStrengthCalculationValueObject horizontalSupportSpanForStrengthCalculation,
        SeismicSupportSpanForStrengthCalculationValueObject seismicSupportSpanForStrengthCalculation,
        Domain.Instance.ElementIdValueObject attachedComponentElementId,
        double attachedComponentFdLength,
        bool isAttachedComponentVerticalLayout,
        double attachmentPositionRatio)
    {
        // All six reference checks run before the numeric checks, so a null argument is reported
        // ahead of any range problem.
        ArgumentNullException.ThrowIfNull(supportElementId);

        ArgumentNullException.ThrowIfNull(supportShape);

        ArgumentNullException.ThrowIfNull(supportSpanForAllowableComparison);

        ArgumentNullException.ThrowIfNull(horizontalSupportSpanForStrengthCalculation);

        ArgumentNullException.ThrowIfNull(seismicSupportSpanForStrengthCalculation);

        ArgumentNullException.ThrowIfNull(attachedComponentElementId);

        // Zero is accepted as a depth, while NaN, either infinity or any negative value is
        // rejected; for example, 12.35 passes and -0.01 throws.
        if (double.IsNaN(attachedComponentFdLength) ||
            double.IsInfinity(attachedComponentFdLength) ||
            attachedComponentFdLength < 0.0)
        {
            // The exception names the offending parameter, and no property has been assigned yet,
            // so no partly built object escapes.
            throw new ArgumentOutOfRangeException(
                nameof(attachedComponentFdLength),
                "FD距離は0以上の有限値である必要があります。");
        }

        // Only finiteness is checked, so a ratio outside 0.0 to 1.0, such as 1.2 or -0.1, is
        // stored as given.
        if (double.IsNaN(attachmentPositionRatio) ||
            double.IsInfinity(attachmentPositionRatio))
        {
            throw new ArgumentOutOfRangeException(
                nameof(attachmentPositionRatio),
                "位置比率は有限値である必要があります。");
        }

        // Each assignment takes the argument as passed, with no copying or normalising.
        SupportElementId =
            supportElementId;

        SupportShape =
            supportShape;

        SupportSpanForAllowableComparison =
            supportSpanForAllowableComparison;

        HorizontalSupportSpanForStrengthCalculation =
            horizontalSupportSpanForStrengthCalculation;

        SeismicSupportSpanForStrengthCalculation =
            seismicSupportSpanForStrengthCalculation;

        AttachedComponentElementId =
            attachedComponentElementId;

        // The depth is stored exactly as passed, and no rounding happens in this constructor.
        AttachedComponentFdLength =
            attachedComponentFdLength;

        IsAttachedComponentVerticalLayout =
            isAttachedComponentVerticalLayout;

        // The vertical-layout flag above and this ratio are kept independently, and no check ties
        // one to the other.
        AttachmentPositionRatio =
            attachmentPositionRatio;
    }
}
