/*
 * Turns EPS auto-modeling settings and the busduct cable spec into dependent dropdown candidates
 * for model type, wiring method and rated current. The constructor reads both sources once and
 * builds read-only lists and case-insensitive dictionaries. Each query then keeps only the
 * candidates for which at least one normalized cable-spec row still matches the other current
 * selections. Most candidate lists begin with an empty entry so a selection can be cleared. The
 * same class also trims name input to a width budget, where ASCII and half-width katakana count 1
 * and other characters count 2, and keeps pitch text within the configured range.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using ObteRo.Models.EPSAutoModeling;

namespace ObteRo.Services.EPSAutoModeling;

/// <summary>
/// EPS 配線/電線条件の候補値を EPSオートモデリング設定から解決するクラスです。
/// </summary>
public sealed class EpsAutoModelingOptionResolver
{
    /// <summary>
    /// Each row holds a trimmed phase, a trimmed upper-cased spec and a trimmed size. Only rows
    /// whose spec equals a configured model type with its hyphens removed are kept.
    /// </summary>
    private readonly IReadOnlyList<(string Phase, string BusductSpec, string BusductSize)> _detailCableSpecifications;
    private readonly IReadOnlyList<string> _detailModelTypeOptionsSource;
    private readonly IReadOnlyList<string> _detailRatedCurrentOptionsSource;
    private readonly IReadOnlyList<string> _detailWiringMethodOptionsSource;
    /// <summary>
    /// Keys are trimmed model types compared case-insensitively. Values are trimmed, de-duplicated
    /// capacities with no leading empty entry.
    /// </summary>
    private readonly IReadOnlyDictionary<string, IReadOnlyList<string>> _detailBranchCapacityOptionsByModelType;
    /// <summary>
    /// Keys are model types as they appear in the settings, compared case-insensitively. Each value
    /// list starts with an empty entry.
    /// </summary>
    private readonly IReadOnlyDictionary<string, IReadOnlyList<string>> _detailWiringMethodOptionsByModelType;

    /// <summary>
    /// EpsAutoModelingOptionResolver クラスのインスタンスを初期化します。
    /// </summary>
    /// <param name="configurationProvider">EPS 配線/電線候補を解決するために使用する設定プロバイダー。</param>
    /// <param name="cableFeedInWireSizeOptionProvider">幹線サイズ候補を解決するオプションプロバイダー。</param>
    internal EpsAutoModelingOptionResolver(
        EpsAutoModelingConfigurationProvider configurationProvider,
        IEpsAutoModelingCableFeedInWireSizeOptionProvider cableFeedInWireSizeOptionProvider)
    {
        ArgumentNullException.ThrowIfNull(configurationProvider);
        ArgumentNullException.ThrowIfNull(cableFeedInWireSizeOptionProvider);

        var settings = configurationProvider.GetSettings();
        var busductCableSpec = configurationProvider.GetBusductCableSpec();
        EpsNameMaxUnits = settings.EpsName.MaxUnits;
        SystemNameMaxUnits = settings.SystemName.MaxUnits;
        AdditionalSpringSupportThresholdMm = settings.SupportLayout.AdditionalSpringSupportThresholdMm;
        PitchDefaultMm = settings.Pitch.DefaultMm;
        PitchMinMm = settings.Pitch.MinMm;
        PitchMaxMm = settings.Pitch.MaxMm;
        DetailFeederTypeOptions = EPSAutoModelingFeederType.Options;
        DetailCableFeedInWireSizeOptions = cableFeedInWireSizeOptionProvider.GetOptions();
        // The model types must load first, because the cable-spec rows and the global wiring list
        // are filtered against them. The rated-current list is then derived from the filtered
        // rows.
        _detailModelTypeOptionsSource = LoadDetailModelTypeOptions(settings);
        _detailWiringMethodOptionsByModelType = LoadDetailWiringMethodOptionsByModelType(settings);
        _detailCableSpecifications = LoadDetailCableSpecifications(busductCableSpec, _detailModelTypeOptionsSource);
        _detailRatedCurrentOptionsSource = LoadDetailRatedCurrentOptions(_detailCableSpecifications);
        _detailWiringMethodOptionsSource = LoadDetailWiringMethodOptions(busductCableSpec, _detailWiringMethodOptionsByModelType, _detailModelTypeOptionsSource);
        _detailBranchCapacityOptionsByModelType = LoadDetailBranchCapacityOptionsByModelType(settings);
    }

    /// <summary>
    /// EPS 番号へ入力可能な最大単位数を取得します。
    /// </summary>
    public int EpsNameMaxUnits { get; }

    /// <summary>
    /// システム No. へ入力可能な最大単位数を取得します。
    /// </summary>
    public int SystemNameMaxUnits { get; }

    /// <summary>
    /// 追加スプリング受け対象とする最小ピッチ mm を取得します。
    /// </summary>
    public int AdditionalSpringSupportThresholdMm { get; }

    /// <summary>
    /// ピッチの既定値 mm を取得します。
    /// </summary>
    public int PitchDefaultMm { get; }

    /// <summary>
    /// ピッチの最小値 mm を取得します。
    /// </summary>
    public int PitchMinMm { get; }

    /// <summary>
    /// ピッチの最大値 mm を取得します。
    /// </summary>
    public int PitchMaxMm { get; }

    /// <summary>
    /// Feeder type の候補を取得します。
    /// </summary>
    public IReadOnlyList<string> DetailFeederTypeOptions { get; }

    /// <summary>
    /// EPS 配線/電線 UI の幹線サイズ候補を取得します。
    /// </summary>
    public IReadOnlyList<string> DetailCableFeedInWireSizeOptions { get; }

    /// <summary>
    /// 選択状態に対して入力可能な EPS 配線/電線の型番候補を解決します。
    /// </summary>
    /// <param name="selectedWiringMethod">選択済みの配線条件。</param>
    /// <param name="selectedRatedCurrent">選択済みの定格電流。</param>
    /// <returns>型番候補。</returns>
    public IReadOnlyList<string> GetAvailableDetailModelTypeOptions(string? selectedWiringMethod, string? selectedRatedCurrent)
    {
        // With no wiring method chosen, the rated current is ignored and the full model-type list
        // is returned.
        if (string.IsNullOrWhiteSpace(selectedWiringMethod))
        {
            return _detailModelTypeOptionsSource;
        }

        // A model type survives only if its own wiring list contains the chosen method (ordinal,
        // case-sensitive) and some cable row matches its spec, the phase from the method and the
        // chosen current.
        var options = new List<string> { string.Empty };
        options.AddRange(_detailModelTypeOptionsSource.Where(modelType =>
            !string.IsNullOrWhiteSpace(modelType) &&
            _detailWiringMethodOptionsByModelType.TryGetValue(modelType, out var methodOptions) &&
            methodOptions.Contains(selectedWiringMethod, StringComparer.Ordinal) &&
            MatchesAnyCableSpecification(modelType, selectedWiringMethod, selectedRatedCurrent)));

        var availableOptions = options.Distinct(StringComparer.Ordinal).ToList();

        return availableOptions;
    }

    /// <summary>
    /// 選択状態に対して入力可能な EPS 配線/電線の定格電流候補を解決します。
    /// </summary>
    /// <param name="selectedModelType">選択済みの型番。</param>
    /// <param name="selectedWiringMethod">選択済みの配線条件。</param>
    /// <returns>定格電流候補。</returns>
    public IReadOnlyList<string> GetAvailableDetailRatedCurrentOptions(string? selectedModelType, string? selectedWiringMethod)
    {
        // The empty entry always survives. Each other value, such as "400A", is checked as size
        // "400" against the chosen model type and wiring method.
        var availableOptions = _detailRatedCurrentOptionsSource
            .Where(option =>
                string.IsNullOrEmpty(option) ||
                MatchesAnyCableSpecification(selectedModelType, selectedWiringMethod, option))
            .Distinct(StringComparer.Ordinal)
            .ToList();

        return availableOptions;
    }

    /// <summary>
    /// 選択状態に対して入力可能な EPS 配線/電線の配線条件候補を解決します。
    /// </summary>
    /// <param name="selectedModelType">選択済みの型番。</param>
    /// <param name="selectedRatedCurrent">選択済みの定格電流。</param>
    /// <returns>配線条件候補。</returns>
    public IReadOnlyList<string> GetAvailableDetailWiringMethodOptions(string? selectedModelType, string? selectedRatedCurrent)
    {
        // A known model type, matched case-insensitively, narrows the source to its own wiring
        // list. A blank or unknown model type falls back to the global list.
        var source =
            !string.IsNullOrWhiteSpace(selectedModelType) &&
            _detailWiringMethodOptionsByModelType.TryGetValue(selectedModelType, out var modelTypeOptions)
                ? modelTypeOptions
                : _detailWiringMethodOptionsSource;

        var availableOptions = source
            .Where(option =>
                string.IsNullOrEmpty(option) ||
                MatchesAnyCableSpecification(selectedModelType, option, selectedRatedCurrent))
            .Distinct(StringComparer.Ordinal)
            .ToList();

        // EnsureEmptyOption drops blanks and de-duplicates, which keeps the empty entry at the
        // front of the result.
        return EnsureEmptyOption(availableOptions);
    }

    /// <summary>
    /// 型番に紐づいた分岐容量候補を取得します。
    /// </summary>
    /// <param name="selectedModelType">選択済みの型番。</param>
    /// <returns>分岐容量候補。</returns>
    public IReadOnlyList<string> GetBranchCapacityOptions(string? selectedModelType)
    {
        if (string.IsNullOrWhiteSpace(selectedModelType))
        {
            return [];
        }

        // The key is trimmed and looked up case-insensitively. Unlike the other queries, the
        // stored list is returned directly, with no empty entry.
        var normalizedModelType = selectedModelType.Trim();

        return _detailBranchCapacityOptionsByModelType.TryGetValue(normalizedModelType, out var options)
            ? options
            : [];
    }

    /// <summary>
    /// 型番に紐づいた Feeder type 候補を取得します。
    /// </summary>
    /// <param name="selectedModelType">選択済みの型番。</param>
    /// <returns>Feeder type 候補。</returns>
    public IReadOnlyList<string> GetAvailableDetailFeederTypeOptions(string? selectedModelType)
    {
        return DetailFeederTypeOptions;
    }

    /// <summary>
    /// EPS 番号入力として扱える最大単位数内に正規化した文字列を取得します。
    /// </summary>
    /// <param name="inputText">入力された文字列。</param>
    /// <returns>正規化した文字列。</returns>
    public string NormalizeEpsName(string? inputText)
    {
        return NormalizeNameByUnits(inputText, EpsNameMaxUnits);
    }

    /// <summary>
    /// システム No. 入力として扱える最大単位数内に正規化した文字列を取得します。
    /// </summary>
    /// <param name="inputText">入力された文字列。</param>
    /// <returns>正規化した文字列。</returns>
    public string NormalizeSystemName(string? inputText)
    {
        return NormalizeNameByUnits(inputText, SystemNameMaxUnits);
    }

    /// <summary>
    /// Characters are copied until the next one would push the total past maxUnits, and the copy
    /// stops at that point. With maxUnits 5, "AB日本" costs 1, 2 and then 4; adding 本 would make 6,
    /// so the result is "AB日". A maxUnits of 0 or less yields an empty string.
    /// </summary>
    private static string NormalizeNameByUnits(string? inputText, int maxUnits)
    {
        if (string.IsNullOrEmpty(inputText))
        {
            return string.Empty;
        }

        var totalUnits = 0;
        var chars = new char[inputText.Length];
        var count = 0;

        foreach (var character in inputText)
        {
            var units = GetInputUnits(character);

            if (totalUnits + units > maxUnits)
            {
                break;
            }

            chars[count++] = character;
            totalUnits += units;
        }

        return new string(chars, 0, count);
    }

    /// <summary>
    /// ピッチ入力値を設定範囲内の値へ正規化します。
    /// </summary>
    /// <param name="inputText">入力された文字列。</param>
    /// <param name="currentPitchMm">現在のピッチ。</param>
    /// <returns>正規化したピッチ文字列。</returns>
    public string NormalizePitchText(string? inputText, double currentPitchMm)
    {
        // The parse uses the current culture and an inclusive range. With a range of 300 to 600,
        // "450.6" gives "451". Text that is null, unparsable or out of range falls back to the
        // current pitch, formatted the same way.
        if (double.TryParse(inputText, out var pitchMm) &&
            pitchMm >= PitchMinMm &&
            pitchMm <= PitchMaxMm)
        {
            return pitchMm.ToString("0");
        }

        return currentPitchMm.ToString("0");
    }

    /// <summary>
    /// No configured model types gives an empty list with no leading empty entry; otherwise the
    /// list gets one.
    /// </summary>
    private static IReadOnlyList<string> LoadDetailModelTypeOptions(EPSAutoModelingSettingsModel settings)
    {
        var modelTypes = settings.BusductModel.ModelTypes;

        return modelTypes.Count is 0
            ? []
            : EnsureEmptyOption(modelTypes);
    }

    private static IReadOnlyDictionary<string, IReadOnlyList<string>> LoadDetailBranchCapacityOptionsByModelType(EPSAutoModelingSettingsModel settings)
    {
        var optionsByModelType = new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase);

        // Blank keys are skipped. After trimming, a later key that differs only in case replaces
        // the earlier entry.
        foreach (var (modelType, branchCapacityBySelfPhaseLoad) in settings.BranchCapacityByModelType)
        {
            if (string.IsNullOrWhiteSpace(modelType))
            {
                continue;
            }

            var normalizedModelType = modelType.Trim();
            var options = branchCapacityBySelfPhaseLoad
                .Where(branchCapacity => !string.IsNullOrWhiteSpace(branchCapacity))
                .Select(branchCapacity => branchCapacity.Trim())
                .Distinct(StringComparer.Ordinal)
                .ToList();

            optionsByModelType[normalizedModelType] = options;
        }

        return optionsByModelType;
    }

    private static IReadOnlyList<(string Phase, string BusductSpec, string BusductSize)> LoadDetailCableSpecifications(
        EPSAutoModelingBusductCableSpecModel cableData,
        IReadOnlyList<string> modelTypes)
    {
        // Model types are compared without hyphens and in upper case, so "ab-12" allows rows whose
        // spec is "AB12". The row side is only trimmed and upper-cased.
        var allowedSpecs = modelTypes
            .Where(modelType => !string.IsNullOrWhiteSpace(modelType))
            .Select(NormalizeModelTypeToBusductSpec)
            .ToHashSet(StringComparer.Ordinal);

        var options = cableData.CableSpecifications
            .Where(specification =>
                !string.IsNullOrWhiteSpace(specification.Phase) &&
                !string.IsNullOrWhiteSpace(specification.BusductSpec) &&
                !string.IsNullOrWhiteSpace(specification.BusductSize) &&
                allowedSpecs.Contains(specification.BusductSpec.Trim().ToUpperInvariant()))
            .Select(specification => (
                Phase: specification.Phase.Trim(),
                BusductSpec: specification.BusductSpec.Trim().ToUpperInvariant(),
                BusductSize: specification.BusductSize.Trim()))
            .Distinct()
            .ToList();

        return options;
    }

    private static IReadOnlyList<string> LoadDetailRatedCurrentOptions(
        IReadOnlyList<(string Phase, string BusductSpec, string BusductSize)> cableSpecifications)
    {
        // Sizes that parse as integers sort numerically, and the rest sort after them in their
        // original order. "400", "100" and "X" become "100A", "400A" and "XA".
        var options = cableSpecifications
            .Select(specification => specification.BusductSize)
            .Where(busductSize => !string.IsNullOrWhiteSpace(busductSize))
            .Distinct(StringComparer.Ordinal)
            .OrderBy(busductSize => int.TryParse(busductSize, out var parsed) ? parsed : int.MaxValue)
            .Select(busductSize => busductSize.Trim() + "A")
            .ToList();

        return options.Count is 0
            ? []
            : EnsureEmptyOption(options);
    }

    private static IReadOnlyList<string> LoadDetailWiringMethodOptions(
        EPSAutoModelingBusductCableSpecModel cableData,
        IReadOnlyDictionary<string, IReadOnlyList<string>> wiringMethodOptionsByModelType,
        IReadOnlyList<string> modelTypes)
    {
        // The allowed methods are the union of the per-model-type lists for the configured model
        // types. The global order, however, comes from the cable data's wiring entries.
        var allowedWiringMethods = modelTypes
            .Where(modelType => !string.IsNullOrWhiteSpace(modelType) && wiringMethodOptionsByModelType.ContainsKey(modelType))
            .SelectMany(modelType => wiringMethodOptionsByModelType[modelType])
            .Where(wiring => !string.IsNullOrWhiteSpace(wiring))
            .ToHashSet(StringComparer.Ordinal);

        var options = cableData.WiringCableType
            .Select(wiringCableType => wiringCableType.Wiring)
            .Where(wiring => !string.IsNullOrWhiteSpace(wiring) && allowedWiringMethods.Contains(wiring.Trim()))
            .Select(wiring => wiring.Trim())
            .Distinct(StringComparer.Ordinal)
            .ToList();

        return EnsureEmptyOption(options);
    }

    private static IReadOnlyDictionary<string, IReadOnlyList<string>> LoadDetailWiringMethodOptionsByModelType(EPSAutoModelingSettingsModel settings)
    {
        var optionsByModelType = new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase);

        // Blank keys are skipped. Keys are stored untrimmed, so a key with surrounding spaces will
        // not match a trimmed lookup.
        foreach (var (modelType, wiringMethods) in settings.WiringCableType)
        {
            if (string.IsNullOrWhiteSpace(modelType))
            {
                continue;
            }

            var options = wiringMethods
                .Where(option => !string.IsNullOrWhiteSpace(option))
                .Select(option => option.Trim())
                .Distinct(StringComparer.Ordinal)
                .ToList();

            // Because the dictionary ignores case, a later key that differs only in case
            // overwrites the earlier list.
            optionsByModelType[modelType] = EnsureEmptyOption(options);
        }

        return optionsByModelType;
    }

    /// <summary>
    /// Each filter applies only when its input is usable: a non-blank model type, a method with a
    /// phase before 'φ', or a non-blank current. With all three blank, the result is true if any
    /// row exists.
    /// </summary>
    private bool MatchesAnyCableSpecification(string? modelType, string? wiringMethod, string? ratedCurrent)
    {
        var cableSpecifications = _detailCableSpecifications.AsEnumerable();

        if (!string.IsNullOrWhiteSpace(modelType))
        {
            var normalizedBusductSpec = NormalizeModelTypeToBusductSpec(modelType);
            cableSpecifications = cableSpecifications
                .Where(specification => string.Equals(specification.BusductSpec, normalizedBusductSpec, StringComparison.Ordinal));
        }

        if (TryGetPhaseFromWiringMethod(wiringMethod, out var phase))
        {
            cableSpecifications = cableSpecifications
                .Where(specification => string.Equals(specification.Phase, phase, StringComparison.Ordinal));
        }

        // Every "A" or "a" is removed, so "400A" becomes "400" and a blank input skips this
        // filter.
        var normalizedBusductSize = NormalizeRatedCurrentToBusductSize(ratedCurrent);
        if (!string.IsNullOrWhiteSpace(normalizedBusductSize))
        {
            cableSpecifications = cableSpecifications
                .Where(specification => string.Equals(specification.BusductSize, normalizedBusductSize, StringComparison.Ordinal));
        }

        return cableSpecifications.Any();
    }

    private static string NormalizeModelTypeToBusductSpec(string modelType)
    {
        // Hyphens are removed before trimming and upper-casing, so the result matches the way
        // cable-spec rows are keyed.
        return modelType
            .Replace("-", string.Empty, StringComparison.Ordinal)
            .Trim()
            .ToUpperInvariant();
    }

    private static string NormalizeRatedCurrentToBusductSize(string? ratedCurrent)
    {
        return string.IsNullOrWhiteSpace(ratedCurrent)
            ? string.Empty
            : ratedCurrent.Replace("A", string.Empty, StringComparison.OrdinalIgnoreCase).Trim();
    }

    private static bool TryGetPhaseFromWiringMethod(string? wiringMethod, out string? phase)
    {
        phase = null;

        if (string.IsNullOrWhiteSpace(wiringMethod))
        {
            return false;
        }

        // A missing marker or one at the very start gives no phase. For "3φ4W" the phase is "3".
        var markerIndex = wiringMethod.IndexOf('φ');
        if (markerIndex <= 0)
        {
            return false;
        }

        phase = wiringMethod[..markerIndex].Trim();

        return !string.IsNullOrWhiteSpace(phase);
    }

    private static IReadOnlyList<string> EnsureEmptyOption(IReadOnlyList<string> options)
    {
        // The empty string is placed first and Distinct keeps the first occurrence, so it stays at
        // index 0. Blank and whitespace entries from the input are dropped.
        var result = new List<string> { string.Empty };
        result.AddRange(options.Where(option => !string.IsNullOrWhiteSpace(option) && !string.IsNullOrEmpty(option)));

        return result.Distinct(StringComparer.Ordinal).ToList();
    }

    private static int GetInputUnits(char character)
    {
        // Characters up to U+007F and the half-width katakana block U+FF61 to U+FF9F count as 1.
        // Every other character, including accented Latin letters, counts as 2.
        var isHalfWidth = character <= '\u007F' || character is >= '\uFF61' and <= '\uFF9F';

        return isHalfWidth ? 1 : 2;
    }
}
