/*
 * Reads and updates the seismic project parameters held by a repository, and fills them from
 * ini-file defaults when needed. Before a seismic check, PrepareForSeismicCheck binds the shared
 * parameters and loads the current values. It writes ini defaults only when the seismic class, the
 * regional coefficient or the busduct max hanging span is missing.
 * InitializeDerivedSeismicIntensitiesIfUnset asks a domain service for derived intensities from
 * the loaded values and the installation location, and writes them back only when it gets a
 * result. Each Update method passes one value straight to the repository.
 */
using ObteRo.Domain.ProjectInfo;
using ObteRo.Domain.Seismic;

namespace ObteRo.Application.ProjectInfo;

/// <summary>
/// KYTEC耐震共有パラメータの用途を扱うアプリケーションサービスです。
/// </summary>
public class SeismicProjectParameterApplicationService
{
    /// <summary>
    /// Every method here reads or writes through this one repository; the service keeps no
    /// parameter values of its own.
    /// </summary>
    private readonly ISeismicProjectParameterRepository _repository;

    /// <summary>
    /// アプリケーションサービスを初期化します。
    /// </summary>
    public SeismicProjectParameterApplicationService(ISeismicProjectParameterRepository repository)
    {
        ArgumentNullException.ThrowIfNull(repository);
        _repository = repository;
    }

    /// <summary>
    /// 耐震チェック前共有パラメータ状態を初期化します。
    /// </summary>
    public void PrepareForSeismicCheck(ISeismicSettingsIniLoader settingsLoader)
    {
        ArgumentNullException.ThrowIfNull(settingsLoader);
        // Binding runs first, so the Load below happens only after EnsureSharedParametersBound has
        // returned.
        _repository.EnsureSharedParametersBound();

        var current = _repository.Load();
        // Defaults are written only if at least one of the three checked values is unset; when all
        // three are present, the ini file is not read at all.
        if (!NeedsDefaultParameterInitialization(current))
        {
            return;
        }

        var defaults = settingsLoader.LoadIniFile();
        // InitializeDefaults receives the whole ini result, not just the missing fields; which
        // fields it writes is up to the repository.
        _repository.InitializeDefaults(defaults);
    }

    private static bool NeedsDefaultParameterInitialization(SeismicProjectParameterValuesValueObject currentValues)
    {
        ArgumentNullException.ThrowIfNull(currentValues);

        // A seismic class that is null, empty or only whitespace counts as unset, as does a null
        // regional coefficient or a null busduct span; any single one of these triggers
        // initialization.
        return string.IsNullOrWhiteSpace(currentValues.SeismicClass)
               || currentValues.RegionalCoefficient == null
               || currentValues.BusductMaxHangingSpan == null;
    }

    /// <summary>
    /// 耐震プロジェクトパラメータを取得します。
    /// </summary>
    public SeismicProjectParameterValuesValueObject LoadProjectParameters()
    {
        return _repository.Load();
    }

    /// <summary>
    /// iniファイルから求めた耐震パラメータの既定値を取得します。
    /// </summary>
    public SeismicProjectParameterValuesValueObject LoadDefaultParameters(ISeismicSettingsIniLoader settingsLoader)
    {
        ArgumentNullException.ThrowIfNull(settingsLoader);

        var defaults = settingsLoader.LoadIniFile();
        // Only the three fields that the ini result supplies are copied into a new value object;
        // the other fields keep their defaults, and nothing is written to the repository here.
        return new SeismicProjectParameterValuesValueObject
        {
            SeismicClass = defaults.SeismicClass,
            RegionalCoefficient = defaults.RegionalCoefficient,
            BusductMaxHangingSpan = defaults.BusductMaxHangingSpan
        };
    }

    /// <summary>
    /// 地震力と保有水平耐力の派生地震強さを、未設定の場合だけ初期化します。
    /// </summary>
    public SeismicProjectParameterValuesValueObject InitializeDerivedSeismicIntensitiesIfUnset(
        InstallationLocationEnum? installationLocation)
    {
        var current = _repository.Load();
        // A null from Derive means there is nothing to initialize, and the values already loaded
        // are returned without a second read.
        var derived = new SeismicIntensityDerivationDomainService().Derive(current, installationLocation);
        if (derived is null)
        {
            return current;
        }

        _repository.InitializeDerivedSeismicIntensities(
            derived.StandardSeismicIntensity,
            derived.HorizontalSeismicIntensity,
            derived.VerticalSeismicIntensity);
        // Reloading after the write returns what the repository now holds, rather than the locally
        // derived values.
        return _repository.Load();
    }

    /// <summary>
    /// 耐震クラスを更新します。
    /// </summary>
    public void UpdateSeismicClass(SeismicClassEnum seismicClass)
    {
        _repository.UpdateSeismicClass(seismicClass);
    }

    /// <summary>
    /// 地域係数を更新します。
    /// </summary>
    public void UpdateRegionalCoefficient(RegionalCoefficientValueObject regionalCoefficient)
    {
        ArgumentNullException.ThrowIfNull(regionalCoefficient);
        _repository.UpdateRegionalCoefficient(regionalCoefficient);
    }

    /// <summary>
    /// 標準地震強さを更新します。
    /// </summary>
    public void UpdateStandardSeismicIntensity(StandardSeismicIntensityValueObject standardSeismicIntensity)
    {
        ArgumentNullException.ThrowIfNull(standardSeismicIntensity);
        _repository.UpdateStandardSeismicIntensity(standardSeismicIntensity);
    }

    /// <summary>
    /// 水平地震強さを更新します。
    /// </summary>
    public void UpdateHorizontalSeismicIntensity(HorizontalSeismicCoefficientValueObject horizontalSeismicIntensity)
    {
        ArgumentNullException.ThrowIfNull(horizontalSeismicIntensity);
        _repository.UpdateHorizontalSeismicIntensity(horizontalSeismicIntensity);
    }

    /// <summary>
    /// 垂直地震強さを更新します。
    /// </summary>
    public void UpdateVerticalSeismicIntensity(VerticalSeismicCoefficientValueObject verticalSeismicIntensity)
    {
        ArgumentNullException.ThrowIfNull(verticalSeismicIntensity);
        _repository.UpdateVerticalSeismicIntensity(verticalSeismicIntensity);
    }

    /// <summary>
    /// ブスダクトの最大吊りスパンを更新します。
    /// </summary>
    public void UpdateBusductMaxHangingSpan(BusductMaxHangingSpanValueObject busductMaxHangingSpan)
    {
        ArgumentNullException.ThrowIfNull(busductMaxHangingSpan);
        _repository.UpdateBusductMaxHangingSpan(busductMaxHangingSpan);
    }
}
