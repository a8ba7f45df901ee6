/*
 * Builds the standard seismic intensity Kh, plus a horizontal and a vertical coefficient when a
 * regional coefficient Z is present. There are three entry points. Derive takes project-entered
 * Kh, horizontal and vertical values first and computes each one only when it is missing.
 * DeriveFromClassOrLocation always computes Kh from the class and the location, and
 * DeriveFromStandardAndRegional takes Kh as given. Both coefficient calculators multiply Kh by Z,
 * so Kh 0.6 with Z 0.9 gives 0.54 for horizontal and for vertical alike.
 */
using System;
using ObteRo.Domain.ProjectInfo;

namespace ObteRo.Domain.Seismic
{
    /// <summary>
    /// 構造地震入力値と設置位置から、標準設計用地震力・水平/鉛直地震震度を算出するドメインサービスです。
    /// </summary>
    public sealed class SeismicIntensityDerivationDomainService
    {
        /// <summary>
        /// Every derivation method in this instance reuses these three calculators.
        /// </summary>
        private readonly StandardSeismicIntensityCalculatorDomainService _standardCalculator =
            new();

        private readonly HorizontalSeismicCoefficientCalculatorDomainService _horizontalCalculator =
            new();

        private readonly VerticalSeismicCoefficientCalculatorDomainService _verticalCalculator =
            new();

        /// <summary>
        /// 構造地震入力値（<see cref="SeismicProjectParameterValuesValueObject"/>）を基に算出します。
        /// <para>
        /// <see cref="SeismicProjectParameterValuesValueObject.StandardSeismicIntensity"/> が未設定なら
        /// 構造設計基準区分と <paramref name="installationLocation"/> から <c>Kh</c> を計算します。
        /// 算出不能な場合は <c>null</c>。
        /// </para>
        /// </summary>
        /// <param name="values">構造地震入力値。</param>
        /// <param name="installationLocation">設置位置判定結果。</param>
        public DerivedSeismicIntensityValueObject? Derive(
            SeismicProjectParameterValuesValueObject values,
            InstallationLocationEnum? installationLocation)
        {
            ArgumentNullException.ThrowIfNull(values);

            // A missing location returns null even when the project already supplies Kh.
            if (installationLocation is null)
            {
                return null;
            }

            // A class value that cannot be recognised also returns null, before any project Kh is
            // looked at.
            var seismicClassEnum = SeismicClassValueObject.CreateOrDefault(values.SeismicClass);
            if (seismicClassEnum is null)
            {
                return null;
            }

            var standardSeismicIntensity = ResolveStandardSeismicIntensity(
                values.StandardSeismicIntensity,
                seismicClassEnum.Value,
                installationLocation.Value);

            HorizontalSeismicCoefficientValueObject? horizontalSeismicIntensity = null;
            VerticalSeismicCoefficientValueObject? verticalSeismicIntensity = null;

            // Without Z, both coefficients stay null even if the project sets them, but the result
            // still carries Kh.
            if (values.RegionalCoefficient.HasValue)
            {
                // Here Z is used as given; only the other two entry points run the IsPositive
                // check.
                var regionalCoefficient = new RegionalCoefficientValueObject(values.RegionalCoefficient.Value);
                // Each coefficient chooses between its project value and Kh×Z on its own, whether
                // Kh came from the project or was computed.
                horizontalSeismicIntensity = ResolveHorizontalSeismicIntensity(
                    values.HorizontalSeismicIntensity,
                    standardSeismicIntensity,
                    regionalCoefficient);
                verticalSeismicIntensity = ResolveVerticalSeismicIntensity(
                    values.VerticalSeismicIntensity,
                    standardSeismicIntensity,
                    regionalCoefficient);
            }

            return new DerivedSeismicIntensityValueObject(
                standardSeismicIntensity,
                horizontalSeismicIntensity,
                verticalSeismicIntensity);
        }

        /// <summary>
        /// 構造設計基準と設置位置から標準設計用地震力 <c>Kh</c> を算出し、
        /// 地震地域係数 <c>Z</c> があれば <c>Khz</c>（水平）・<c>Kvz</c>（鉛直）も算出します。
        /// </summary>
        /// <param name="seismicClass">構造設計基準区分。</param>
        /// <param name="installationLocation">設置位置判定結果。</param>
        /// <param name="regionalCoefficient">地震地域係数 <c>Z</c>（未設定または不正値は <c>null</c>）。</param>
        public DerivedSeismicIntensityValueObject? DeriveFromClassOrLocation(
            SeismicClassEnum seismicClass,
            InstallationLocationEnum? installationLocation,
            double? regionalCoefficient)
        {
            // With no location, there is no way to compute Kh.
            if (installationLocation is null)
            {
                return null;
            }

            var standardSeismicIntensity = new StandardSeismicIntensityValueObject(
                _standardCalculator.Calculate(seismicClass, installationLocation.Value));

            HorizontalSeismicCoefficientValueObject? horizontalSeismicIntensity = null;
            VerticalSeismicCoefficientValueObject? verticalSeismicIntensity = null;
            // If Z is null, zero, negative, NaN or infinite, the result holds Kh alone with both
            // coefficients null.
            if (IsPositive(regionalCoefficient))
            {
                var regionalValue = new RegionalCoefficientValueObject(regionalCoefficient!.Value);
                var horizontalRawValue = _horizontalCalculator.Calculate(
                    standardSeismicIntensity.Value,
                    regionalValue.Value);
                var verticalRawValue = _verticalCalculator.Calculate(
                    standardSeismicIntensity.Value,
                    regionalValue.Value);
                horizontalSeismicIntensity = new HorizontalSeismicCoefficientValueObject(horizontalRawValue);
                verticalSeismicIntensity = new VerticalSeismicCoefficientValueObject(verticalRawValue);
            }

            return new DerivedSeismicIntensityValueObject(
                standardSeismicIntensity,
                horizontalSeismicIntensity,
                verticalSeismicIntensity);
        }

        /// <summary>
        /// 算出済みの <c>Kh</c> と地震地域係数 <c>Z</c> が両方与えられた場合のみ
        /// <c>Khz</c>（水平）・<c>Kvz</c>（鉛直）を算出します（<see cref="HorizontalSeismicCoefficientCalculatorDomainService"/>・<see cref="VerticalSeismicCoefficientCalculatorDomainService"/> の計算式準拠）。
        /// <para>
        /// いずれかが未設定または不正値なら <c>null</c> を返します。
        /// </para>
        /// </summary>
        /// <param name="standardSeismicIntensity">標準設計用地震力 <c>Kh</c>（未設定または不正値は <c>null</c>）。</param>
        /// <param name="regionalCoefficient">地震地域係数 <c>Z</c>（未設定または不正値は <c>null</c>）。</param>
        public DerivedSeismicIntensityValueObject? DeriveFromStandardAndRegional(
            double? standardSeismicIntensity,
            double? regionalCoefficient
        )
        {
            // If either input fails, the whole result is null. DeriveFromClassOrLocation differs,
            // because it still returns Kh when Z is bad.
            if (!IsPositive(standardSeismicIntensity) || !IsPositive(regionalCoefficient))
            {
                return null;
            }

            var standardValue = new StandardSeismicIntensityValueObject(standardSeismicIntensity!.Value);
            var regionalValue = new RegionalCoefficientValueObject(regionalCoefficient!.Value);
            // For example, Kh 0.6 with Z 0.9 gives 0.54 from each calculator.
            var horizontalRawValue = _horizontalCalculator.Calculate(standardValue.Value, regionalValue.Value);
            var verticalRawValue = _verticalCalculator.Calculate(standardValue.Value, regionalValue.Value);

            var horizontalValue = new HorizontalSeismicCoefficientValueObject(horizontalRawValue);
            var verticalValue = new VerticalSeismicCoefficientValueObject(verticalRawValue);

            return new DerivedSeismicIntensityValueObject(
                standardValue,
                horizontalValue,
                verticalValue);
        }

        private StandardSeismicIntensityValueObject ResolveStandardSeismicIntensity(
            double? projectValue,
            SeismicClassEnum seismicClass,
            InstallationLocationEnum installationLocation)
        {
            // A project value is used once it is set, without the positivity check that the public
            // entry points apply.
            if (projectValue.HasValue)
            {
                return new StandardSeismicIntensityValueObject(projectValue.Value);
            }

            var rawValue = _standardCalculator.Calculate(seismicClass, installationLocation);
            return new StandardSeismicIntensityValueObject(rawValue);
        }

        private HorizontalSeismicCoefficientValueObject ResolveHorizontalSeismicIntensity(
            double? projectValue,
            StandardSeismicIntensityValueObject standardSeismicIntensity,
            RegionalCoefficientValueObject regionalCoefficient)
        {
            if (projectValue.HasValue)
            {
                return new HorizontalSeismicCoefficientValueObject(projectValue.Value);
            }

            var rawValue = _horizontalCalculator.Calculate(
                standardSeismicIntensity.Value,
                regionalCoefficient.Value);
            return new HorizontalSeismicCoefficientValueObject(rawValue);
        }

        private VerticalSeismicCoefficientValueObject ResolveVerticalSeismicIntensity(
            double? projectValue,
            StandardSeismicIntensityValueObject standardSeismicIntensity,
            RegionalCoefficientValueObject regionalCoefficient)
        {
            if (projectValue.HasValue)
            {
                return new VerticalSeismicCoefficientValueObject(projectValue.Value);
            }

            // Kh is passed as the vertical calculator's first factor, so this matches the
            // horizontal result for the same inputs.
            var rawValue = _verticalCalculator.Calculate(standardSeismicIntensity.Value, regionalCoefficient.Value);
            return new VerticalSeismicCoefficientValueObject(rawValue);
        }

        private static bool IsPositive(double? value)
        {
            // Null, NaN, both infinities, zero and negative values are all rejected; for example
            // 0.0 and -1 fail while 0.5 passes.
            return value.HasValue
                   && !double.IsNaN(value.Value)
                   && !double.IsInfinity(value.Value)
                   && value.Value > 0.0d;
        }
    }
}
