/*
 * Brings one row's detail values for a column into a consistent state for its feeder type: fields
 * that do not apply are emptied, and fields that do apply get a valid value or a default. Defaults
 * come from settings read once in the constructor, from the row's branch capacity options, from
 * the wire size option provider, or from another cable feed-in row in the same column. The text
 * helpers serve edits, where blank input keeps the previous value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObteRo.Models.EPSAutoModeling;

namespace ObteRo.Services.EPSAutoModeling
{
    public sealed class EpsAutoModelingDetailNormalizationService
    {
        private readonly IEpsAutoModelingCableFeedInWireSizeOptionProvider _cableFeedInWireSizeOptionProvider;

        internal EpsAutoModelingDetailNormalizationService(
            EpsAutoModelingConfigurationProvider configurationProvider,
            IEpsAutoModelingCableFeedInWireSizeOptionProvider cableFeedInWireSizeOptionProvider)
        {
            ArgumentNullException.ThrowIfNull(configurationProvider);
            _cableFeedInWireSizeOptionProvider = cableFeedInWireSizeOptionProvider
                ?? throw new ArgumentNullException(nameof(cableFeedInWireSizeOptionProvider));

            // Defaults are copied once here, so later changes to the settings object are not seen
            // by this instance.
            var settings = configurationProvider.GetSettings();
            DefaultDemandFactor = settings.DefaultDemandFactor;
            DefaultPowerFactor = settings.DefaultPowerFactor;
        }

        public string DefaultDemandFactor { get; }
        public string DefaultPowerFactor { get; }

        public void NormalizeRowValuesForFeederType(
            EPSAutoModelingRowModel row,
            string columnKey,
            IEnumerable<EPSAutoModelingRowModel> rows)
        {
            ArgumentNullException.ThrowIfNull(row);
            ArgumentNullException.ThrowIfNull(columnKey);
            ArgumentNullException.ThrowIfNull(rows);

            var (feederType, branchCapacity, demandFactor, powerFactor, cableFeedInWireSize) =
                row.GetDetailValues(columnKey);

            if (EPSAutoModelingFeederType.IsBranch(feederType))
            {
                // A blank branch capacity takes the first non-blank option of this row, or empty
                // when the row has none.
                var defaultBranchCapacity = row.DetailBranchCapacityOptions
                    .FirstOrDefault(option => !string.IsNullOrWhiteSpace(option))
                    ?? string.Empty;

                branchCapacity = string.IsNullOrWhiteSpace(branchCapacity)
                    ? defaultBranchCapacity
                    : branchCapacity;

                demandFactor = NormalizeDemandFactorValue(demandFactor, DefaultDemandFactor);
            }
            else
            {
                branchCapacity = string.Empty;
                demandFactor = string.Empty;
            }

            if (EPSAutoModelingFeederType.IsCableFeedIn(feederType))
            {
                // The fallback power factor is the first non-blank one already set on a cable
                // feed-in row of this column, so rows pick up that column's value before the
                // configured default.
                powerFactor = NormalizePowerFactorValue(
                    powerFactor,
                    FindColumnCableFeedInPowerFactor(rows, columnKey) ?? DefaultPowerFactor);
                cableFeedInWireSize = NormalizeCableFeedInWireSizeValue(cableFeedInWireSize);
            }
            else
            {
                powerFactor = string.Empty;
                cableFeedInWireSize = string.Empty;
            }

            row.SetDetailValues(
                columnKey,
                feederType,
                branchCapacity,
                demandFactor,
                powerFactor,
                cableFeedInWireSize);
            row.SetSelectedDetailColumnKey(columnKey);
        }

        public string NormalizeDemandFactorValue(string? currentValue, string fallbackValue)
        {
            if (!double.TryParse(currentValue, out var parsedValue))
            {
                return fallbackValue;
            }

            // Parses with the current culture and rounds up to a whole number: "45.2" gives "46"
            // and "0.3" gives "1", while "100.5" becomes 101 and returns the fallback.
            var rounded = (int)Math.Ceiling(parsedValue);
            if (rounded >= 1 && rounded <= 100)
            {
                return rounded.ToString();
            }

            return fallbackValue;
        }

        public string NormalizePowerFactorValue(string? currentValue, string fallbackValue)
        {
            if (!double.TryParse(currentValue, out var parsedValue))
            {
                return fallbackValue;
            }

            // The range 0.01 to 1.00 is inclusive; an accepted value is formatted with two
            // decimals, so "0.9" becomes "0.90", while "1.2" returns the fallback.
            if (parsedValue < 0.01 || parsedValue > 1.00)
            {
                return fallbackValue;
            }

            return parsedValue.ToString("0.00");
        }

        /// <summary>
        /// Blank input keeps previousText, or DefaultDemandFactor when that is blank too; input
        /// that fails to parse or falls out of range returns previousText as given, not the
        /// default. NormalizePowerFactorText follows the same rules.
        /// </summary>
        public string NormalizeDemandFactorText(string? inputText, string? previousText)
        {
            if (string.IsNullOrWhiteSpace(inputText))
            {
                return !string.IsNullOrWhiteSpace(previousText)
                    ? previousText!
                    : DefaultDemandFactor;
            }

            return NormalizeDemandFactorValue(inputText, previousText!);
        }

        public string NormalizePowerFactorText(string? inputText, string? previousText)
        {
            if (string.IsNullOrWhiteSpace(inputText))
            {
                return !string.IsNullOrWhiteSpace(previousText)
                    ? previousText!
                    : DefaultPowerFactor;
            }

            return NormalizePowerFactorValue(inputText, previousText!);
        }

        public string NormalizeCableFeedInWireSizeValue(string? currentValue)
        {
            // A non-blank value is kept as is, without trimming; otherwise the first non-blank
            // option from the provider is used, or empty.
            if (!string.IsNullOrWhiteSpace(currentValue))
            {
                return currentValue!;
            }

            return _cableFeedInWireSizeOptionProvider.GetOptions()
                .FirstOrDefault(option => !string.IsNullOrWhiteSpace(option))
                ?? string.Empty;
        }

        public string? FindColumnCableFeedInPowerFactor(
            IEnumerable<EPSAutoModelingRowModel> rows,
            string columnKey)
        {
            ArgumentNullException.ThrowIfNull(rows);
            ArgumentNullException.ThrowIfNull(columnKey);

            // Footer rows are skipped and the first match in enumeration order is returned
            // unchanged, not normalized; null means no cable feed-in row in the column has a power
            // factor.
            return rows
                .Where(row => !row.IsFooterRow)
                .Select(row => row.GetDetailValues(columnKey))
                .Where(values => EPSAutoModelingFeederType.IsCableFeedIn(values.Item1)
                    && !string.IsNullOrWhiteSpace(values.Item4))
                .Select(values => values.Item4)
                .FirstOrDefault();
        }
    }
}
