/*
 * Turns a shared color decision (severity level, overrun percent and color) into a
 * support-strength verdict that also carries a warning gradient stage. Each public factory first
 * validates the maximum stage, then gets a ColorDecisionValueObject from the factory of the same
 * name, then passes it to BuildFromColorDecision. That method maps severity to a status and
 * overrun to a stage, then calls the validating constructor. SeverityLevel, OverrunPercent, Color
 * and IsWithinAllowable are read from the held color decision, so they cannot drift from it.
 * CompareTo and Max rank decisions by severity and break ties inside Warning by overrun.
 */
using ObteRo.Domain.Instance;
using ObteRo.Domain.Seismic;
using System;

namespace ObteRo.Domain.Support
{
    /// <summary>
    /// 支持材強度の色判定結果を表すドメイン値オブジェクトです。
    /// </summary>
    /// <remarks>
    /// 検定比、警告色段階、RGB色、重大度レベル、許容値超過度を強度単位で保持します。
    /// RGB色も重大度レベルも判定値から導出し、外から個別に上書きできないようにします。
    /// </remarks>
    public sealed record SupportStrengthDecisionValueObject : IComparable<SupportStrengthDecisionValueObject>
    {
        /// <summary>
        /// NG表示へ到達する許容値超過度の百分率閾値です。
        /// </summary>
        private const double NgThresholdPercent = 20.0;

        /// <summary>
        /// WARNING 帯の最大段階の既定値です。
        /// </summary>
        public const int DefaultWarningMaxGradientStage = 19;

        /// <summary>
        /// 強度判定を取得します。
        /// </summary>
        public StrengthJudgementStatusEnum Status { get; }

        /// <summary>
        /// 警告色グラデーション段階を取得します。
        /// </summary>
        public int GradientStage { get; }

        /// <summary>
        /// WARNING 帯の最大段階を取得します。
        /// </summary>
        public int MaxWarningGradientStage { get; }

        /// <summary>
        /// 共通色付け機能へ渡す正規化済みの色判定を取得します。
        /// </summary>
        public ColorDecisionValueObject ColorDecision { get; }

        /// <summary>
        /// 強度検定比の重大度レベルを取得します。
        /// </summary>
        public int SeverityLevel => ColorDecision.SeverityLevel;

        /// <summary>
        /// 許容値超過度を取得します。
        /// </summary>
        public double? OverrunPercent => ColorDecision.OverrunPercent;

        /// <summary>
        /// RGB色を取得します。
        /// </summary>
        public RgbColorValueObject Color => ColorDecision.Color;

        /// <summary>
        /// 許容値以内かを取得します。
        /// </summary>
        public bool IsWithinAllowable => ColorDecision.IsWithinAllowable;

        /// <summary>
        /// SupportStrengthDecisionValueObject クラスの新しいインスタンスを初期化します。
        /// </summary>
        /// <param name="status">強度判定です。</param>
        /// <param name="gradientStage">警告色グラデーション段階です。</param>
        /// <param name="maxWarningGradientStage">WARNING 帯の最大段階です。</param>
        /// <param name="colorDecision">色付け機能が生成した正規化済みの色判定です。</param>
        public SupportStrengthDecisionValueObject(
            StrengthJudgementStatusEnum status,
            int gradientStage,
            int maxWarningGradientStage,
            ColorDecisionValueObject colorDecision)
        {
            // Enum.IsDefined rejects integers cast into the enum that name no member, so Status is
            // always one of the declared values.
            if (!Enum.IsDefined(status))
            {
                throw new ArgumentOutOfRangeException(nameof(status), "支持材強度判定の状態が定義されていません");
            }

            // A negative maximum would leave no valid stage, because the next check needs 0 <=
            // stage <= maximum.
            if (maxWarningGradientStage < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(maxWarningGradientStage), "警告色グラデーションの最大段階は0以上で指定してください");
            }

            // With the default maximum of 19, stages 0 through 19 pass and 20 throws; when the
            // maximum is 0, only stage 0 passes.
            if (gradientStage < 0 || gradientStage > maxWarningGradientStage)
            {
                throw new ArgumentOutOfRangeException(nameof(gradientStage), "警告色グラデーション段階は0以上かつ最大段階以下で指定してください");
            }

            ArgumentNullException.ThrowIfNull(colorDecision);
            // This ties the status to the held color decision, so a caller cannot pair a Warning
            // status with a decision whose SeverityLevel says otherwise. BuildFromColorDecision
            // derives the status from that same SeverityLevel, so decisions built through the
            // factories pass this check.
            if ((int)status != colorDecision.SeverityLevel)
            {
                throw new ArgumentException("支持材強度判定の状態と重大度レベルが一致していません", nameof(status));
            }

            Status = status;
            GradientStage = gradientStage;
            MaxWarningGradientStage = maxWarningGradientStage;
            ColorDecision = colorDecision;
        }

        /// <summary>
        /// 作用値と許容値から支持材強度の色判定を組み立てます。
        /// </summary>
        /// <param name="actionValue">作用値です。</param>
        /// <param name="allowableValue">許容値です。</param>
        /// <param name="maxWarningGradientStage">WARNING 帯の最大段階です。</param>
        /// <returns>色判定値オブジェクトです。</returns>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="maxWarningGradientStage"/> が負数の場合に送出します。</exception>
        public static SupportStrengthDecisionValueObject BuildFromActionAndAllowable(
            double actionValue,
            double allowableValue,
            int maxWarningGradientStage = DefaultWarningMaxGradientStage)
        {
            // Checking here means the color decision is never built when the maximum stage is
            // invalid.
            ValidateMaxWarningGradientStage(maxWarningGradientStage);
            return BuildFromColorDecision(
                ColorDecisionValueObject.BuildFromActionAndAllowable(actionValue, allowableValue),
                maxWarningGradientStage);
        }

        /// <summary>
        /// 検定比の百分率から支持材強度の色判定を組み立てます。
        /// </summary>
        /// <param name="utilizationPercent">検定比の百分率です。未計算値は NaN で指定します。</param>
        /// <param name="maxWarningGradientStage">WARNING 帯の最大段階です。</param>
        /// <returns>色判定値オブジェクトです。</returns>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="maxWarningGradientStage"/> が負数の場合に送出します。</exception>
        public static SupportStrengthDecisionValueObject BuildFromUtilizationPercent(
            double utilizationPercent,
            int maxWarningGradientStage = DefaultWarningMaxGradientStage)
        {
            ValidateMaxWarningGradientStage(maxWarningGradientStage);
            return BuildFromColorDecision(
                ColorDecisionValueObject.BuildFromUtilizationPercent(utilizationPercent),
                maxWarningGradientStage);
        }

        /// <summary>
        /// 未計算の色判定値オブジェクトを組み立てます。
        /// </summary>
        /// <param name="maxWarningGradientStage">WARNING 帯の最大段階です。</param>
        /// <returns>未計算の色判定値オブジェクトです。</returns>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="maxWarningGradientStage"/> が負数の場合に送出します。</exception>
        public static SupportStrengthDecisionValueObject BuildInvalidDecision(
            int maxWarningGradientStage = DefaultWarningMaxGradientStage)
        {
            ValidateMaxWarningGradientStage(maxWarningGradientStage);
            return BuildFromColorDecision(
                ColorDecisionValueObject.BuildInvalidDecision(),
                maxWarningGradientStage);
        }

        /// <summary>
        /// 支持材強度判定の重大度順序を比較します。
        /// </summary>
        /// <remarks>
        /// 同じ WARNING 段階内では許容値超過度が大きい方を上にします。
        /// </remarks>
        /// <param name="other">比較対象の判定値です。</param>
        /// <returns>自身が重い場合は正、同じ場合は0、比較対象が重い場合は負です。</returns>
        public int CompareTo(SupportStrengthDecisionValueObject? other)
        {
            // Both the same instance: equal at once, with no property reads.
            if (ReferenceEquals(this, other))
            {
                return 0;
            }

            // A null is treated as lighter than any decision, so non-null values rank above it.
            if (other is null)
            {
                return 1;
            }

            // Severity is compared first, so Ng (2) always outranks Warning (1), whatever the
            // overrun values.
            var severityComparison = SeverityLevel.CompareTo(other.SeverityLevel);
            if (severityComparison != 0)
            {
                return severityComparison;
            }

            // The overrun tie-break applies only to Warning pairs where both sides have an
            // overrun. Ok and Ng pairs, or a Warning pair with a missing overrun, return 0 even
            // when the records differ, so CompareTo can return 0 for decisions that Equals treats
            // as unequal.
            if (Status == StrengthJudgementStatusEnum.Warning && OverrunPercent.HasValue && other.OverrunPercent.HasValue)
            {
                return OverrunPercent.Value.CompareTo(other.OverrunPercent.Value);
            }

            return 0;
        }

        /// <summary>
        /// 2つの判定値から重大度が大きい方を取得します。
        /// </summary>
        /// <param name="other">比較対象の判定値です。</param>
        /// <returns>自身または比較対象のうち、より重い判定値です。</returns>
        /// <exception cref="ArgumentNullException"><paramref name="other"/> が null の場合に送出します。</exception>
        public SupportStrengthDecisionValueObject Max(SupportStrengthDecisionValueObject other)
        {
            ArgumentNullException.ThrowIfNull(other);
            // On a tie, this instance is returned, so folding a sequence with Max keeps the
            // earliest of the equally heavy decisions.
            return CompareTo(other) < 0 ? other : this;
        }

        /// <summary>
        /// 共通色付け判定から支持材強度の判定を組み立てます。
        /// </summary>
        /// <param name="colorDecision">色付け機能が生成した色判定です。</param>
        /// <param name="maxWarningGradientStage">WARNING 帯の最大段階です。</param>
        /// <returns>支持材強度判定です。</returns>
        private static SupportStrengthDecisionValueObject BuildFromColorDecision(
            ColorDecisionValueObject colorDecision,
            int maxWarningGradientStage)
        {
            // A SeverityLevel outside 0 to 2 throws here, before any stage is computed.
            var status = ResolveStatus(colorDecision.SeverityLevel);
            // The stage is derived only from status and overrun. The color comes unchanged from
            // the color decision.
            var gradientStage = ResolveGradientStage(status, colorDecision.OverrunPercent, maxWarningGradientStage);
            return new SupportStrengthDecisionValueObject(status, gradientStage, maxWarningGradientStage, colorDecision);
        }

        /// <summary>
        /// Maps severity 0, 1 and 2 to Ok, Warning and Ng, and throws for any other level.
        /// </summary>
        private static StrengthJudgementStatusEnum ResolveStatus(int severityLevel)
        {
            return severityLevel switch
            {
                0 => StrengthJudgementStatusEnum.Ok,
                1 => StrengthJudgementStatusEnum.Warning,
                2 => StrengthJudgementStatusEnum.Ng,
                _ => throw new ArgumentOutOfRangeException(nameof(severityLevel), "重大度レベルは0から2の範囲で指定してください"),
            };
        }

        /// <summary>
        /// 許容値超過度から警告色グラデーション段階を解決します。
        /// </summary>
        /// <param name="status">色付け機能が確定した強度判定です。</param>
        /// <param name="overrunPercent">許容値超過度です。</param>
        /// <param name="maxWarningGradientStage">WARNING 帯の最大段階です。</param>
        /// <returns>
        /// OK の場合は 0、NG または許容値超過度なしの場合は最大段階、それ以外は NG 閾値に対する比率から求めた段階です。
        /// </returns>
        private static int ResolveGradientStage(
            StrengthJudgementStatusEnum status,
            double? overrunPercent,
            int maxWarningGradientStage)
        {
            // Ok decisions always sit at stage 0, whatever the overrun.
            if (status == StrengthJudgementStatusEnum.Ok)
            {
                return 0;
            }

            // Ng, or a Warning with no overrun value, takes the top stage and so is shown at the
            // strongest warning step.
            if (status == StrengthJudgementStatusEnum.Ng || overrunPercent == null)
            {
                return maxWarningGradientStage;
            }

            // The overrun's share of the 20% NG threshold is clamped to the range 0 to 1, then
            // spread over maximum + 1 steps. With the default of 19: an overrun of 7% gives 0.35 ×
            // 20 = 7.0, so stage 7; 9.5% gives 9.5, which rounds away from zero to 10; a negative
            // overrun clamps to stage 0.
            var grad = (int)Math.Round(
                Math.Clamp(overrunPercent.Value / NgThresholdPercent, 0, 1)
                * (maxWarningGradientStage + 1d),
                MidpointRounding.AwayFromZero);
            // A share of 1 (an overrun of 20% or more) yields maximum + 1, for example 20 when the
            // maximum is 19, so it is capped back down to the maximum.
            return grad <= maxWarningGradientStage ? grad : maxWarningGradientStage;
        }

        /// <summary>
        /// WARNING 帯の最大段階を検証します。
        /// </summary>
        /// <param name="maxWarningGradientStage">WARNING 帯の最大段階です。</param>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="maxWarningGradientStage"/> が負数の場合に送出します。</exception>
        private static void ValidateMaxWarningGradientStage(int maxWarningGradientStage)
        {
            // Same rule as the constructor check, run before any object is built.
            if (maxWarningGradientStage < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(maxWarningGradientStage), "警告色グラデーションの最大段階は0以上で指定してください");
            }
        }
    }
}
