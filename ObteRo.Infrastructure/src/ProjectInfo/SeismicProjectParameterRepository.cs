/*
 * Reads and writes seismic conditions stored as shared parameters on the document's project
 * information element. EnsureSharedParametersBound adds any missing parameter definitions. The
 * Load, Initialize and Update methods then find parameters by name, and a write to a parameter
 * that is not bound throws InvalidOperationException from RequireParameter. Every write goes
 * through ProjectInformationParameters.Modify, which joins a transaction that is already open or
 * else opens and commits its own named one.
 */
using Autodesk.Revit.DB;
using ObteRo.Domain.ProjectInfo;
using ObteRo.Domain.Seismic;

namespace ObteRo.Infrastructure.ProjectInfo;

/// <summary>
/// 耐震条件をプロジェクト情報の共有パラメータとして読み書きするリポジトリ。
/// </summary>
public class SeismicProjectParameterRepository : ISeismicProjectParameterRepository
{
    /// <summary>
    /// Name of the group created in the temporary shared parameter file during binding. Reads and
    /// writes look parameters up by name only, not by group.
    /// </summary>
    private const string SharedParameterGroupName = "KYTEC耐震";
    private const string SeismicClassParameterName = "耐震クラス";
    private const string RegionalCoefficientParameterName = "地域係数";
    private const string StandardSeismicIntensityParameterName = "標準震度";
    private const string HorizontalSeismicIntensityParameterName = "水平震度";
    private const string VerticalSeismicIntensityParameterName = "鉛直震度";
    /// <summary>
    /// Stored as a plain number in metres, like the value object, not as a Revit length.
    /// </summary>
    private const string BusductMaxHangingSpanParameterName = "バスダクト最大吊り支持間隔";

    /// <summary>
    /// The seismic class is text; every other parameter is a number.
    /// </summary>
    private static readonly (string Name, Guid Guid, ForgeTypeId Type)[] SharedParameters =
    {
        (SeismicClassParameterName, new Guid("1a73251d-3fa5-480c-a9b3-43698f6bd793"), SpecTypeId.String.Text),
        (RegionalCoefficientParameterName, new Guid("a667f312-26e3-40c8-ae9a-230c442c15fc"), SpecTypeId.Number),
        (StandardSeismicIntensityParameterName, new Guid("1f384085-756d-4c88-8ee2-8e084d1c08a7"), SpecTypeId.Number),
        (HorizontalSeismicIntensityParameterName, new Guid("3a4a980a-c802-4acf-b074-c188a2eb9015"), SpecTypeId.Number),
        (VerticalSeismicIntensityParameterName, new Guid("4977028c-e15c-4dcf-ad7f-1d00c8d713d7"), SpecTypeId.Number),
        (BusductMaxHangingSpanParameterName, new Guid("0a9a00f8-b3eb-42e8-9d43-17dabe144762"), SpecTypeId.Number),
    };

    /// <summary>
    /// The only state the repository holds. Every lookup reads this document's ProjectInformation
    /// afresh, so values written by one method are seen by the next.
    /// </summary>
    private readonly Document _document;

    public SeismicProjectParameterRepository(Document document)
    {
        ArgumentNullException.ThrowIfNull(document);

        _document = document;
    }

    /// <summary>
    /// BindMissing skips parameters that already exist by name, so repeated calls only bind what is
    /// still missing.
    /// </summary>
    public void EnsureSharedParametersBound()
    {
        ProjectInformationParameters.BindMissing(_document, SharedParameterGroupName, "耐震共有パラメータを登録", SharedParameters);
    }

    /// <summary>
    /// An unbound or empty parameter reads as null; the value object also turns 0 into null.
    /// </summary>
    public SeismicProjectParameterValuesValueObject Load()
    {
        // Each property is read on its own, and the null-conditional leaves it null when its
        // parameter is not found. The seismic class is read with AsString and the rest with
        // AsDouble, matching the spec types they are bound with.
        return new SeismicProjectParameterValuesValueObject
        {
            SeismicClass = FindParameter(SeismicClassParameterName)?.AsString(),
            RegionalCoefficient = FindParameter(RegionalCoefficientParameterName)?.AsDouble(),
            BusductMaxHangingSpan = FindParameter(BusductMaxHangingSpanParameterName)?.AsDouble(),
            StandardSeismicIntensity = FindParameter(StandardSeismicIntensityParameterName)?.AsDouble(),
            HorizontalSeismicIntensity = FindParameter(HorizontalSeismicIntensityParameterName)?.AsDouble(),
            VerticalSeismicIntensity = FindParameter(VerticalSeismicIntensityParameterName)?.AsDouble(),
        };
    }

    /// <summary>
    /// Only values that are missing are written, so values the user has already set are kept.
    /// </summary>
    public void InitializeDefaults(SeismicProjectParameterDefaultsValueObject defaults)
    {
        ArgumentNullException.ThrowIfNull(defaults);

        // Presence is checked on values read before the write starts. Because a stored 0 loads as
        // null, such a value counts as missing and is replaced by the default.
        var current = Load();
        Modify("耐震条件の初期値を設定", () =>
        {
            // Only three of the six parameters have defaults here. The three intensities are
            // written by InitializeDerivedSeismicIntensities instead.
            if (current.SeismicClass is null)
            {
                SetValue(SeismicClassParameterName, defaults.SeismicClass);
            }

            if (current.RegionalCoefficient is null)
            {
                SetValue(RegionalCoefficientParameterName, defaults.RegionalCoefficient);
            }

            if (current.BusductMaxHangingSpan is null)
            {
                SetValue(BusductMaxHangingSpanParameterName, defaults.BusductMaxHangingSpan);
            }
        });
    }

    /// <summary>
    /// The horizontal and vertical values may be null when no regional coefficient is set; those
    /// are left unchanged.
    /// </summary>
    public void InitializeDerivedSeismicIntensities(
        StandardSeismicIntensityValueObject standard,
        HorizontalSeismicCoefficientValueObject horizontal,
        VerticalSeismicCoefficientValueObject vertical)
    {
        ArgumentNullException.ThrowIfNull(standard);

        // Unlike InitializeDefaults, this writes without reading first, so the standard intensity
        // always overwrites any stored value.
        Modify("耐震条件の震度を設定", () =>
        {
            // All writes share one Modify call, so when Modify opens its own transaction, they
            // commit together in it.
            SetValue(StandardSeismicIntensityParameterName, standard.Value);
            if (horizontal is not null)
            {
                SetValue(HorizontalSeismicIntensityParameterName, horizontal.Value);
            }

            if (vertical is not null)
            {
                SetValue(VerticalSeismicIntensityParameterName, vertical.Value);
            }
        });
    }

    public void UpdateSeismicClass(SeismicClassEnum seismicClass)
    {
        // The enum member's name is stored as text, and Load later returns that same name as
        // SeismicClass.
        Modify("耐震クラスを更新", () => SetValue(SeismicClassParameterName, seismicClass.ToString()));
    }

    public void UpdateRegionalCoefficient(RegionalCoefficientValueObject regionalCoefficient)
    {
        // Each Update method writes one parameter in its own Modify call and overwrites whatever
        // is stored there.
        Modify("地域係数を更新", () => SetValue(RegionalCoefficientParameterName, regionalCoefficient.Value));
    }

    public void UpdateStandardSeismicIntensity(
        StandardSeismicIntensityValueObject standardSeismicIntensity)
    {
        Modify("標準震度を更新", () => SetValue(StandardSeismicIntensityParameterName, standardSeismicIntensity.Value));
    }

    public void UpdateHorizontalSeismicIntensity(
        HorizontalSeismicCoefficientValueObject horizontalSeismicIntensity)
    {
        Modify("水平震度を更新", () => SetValue(HorizontalSeismicIntensityParameterName, horizontalSeismicIntensity.Value));
    }

    public void UpdateVerticalSeismicIntensity(
        VerticalSeismicCoefficientValueObject verticalSeismicIntensity)
    {
        Modify("鉛直震度を更新", () => SetValue(VerticalSeismicIntensityParameterName, verticalSeismicIntensity.Value));
    }

    public void UpdateBusductMaxHangingSpan(
        BusductMaxHangingSpanValueObject busductMaxHangingSpan)
    {
        Modify("最大吊り支持間隔を更新", () => SetValue(BusductMaxHangingSpanParameterName, busductMaxHangingSpan.Value));
    }

    /// <summary>
    /// Every write passes this document and a named transaction; Revit shows that name in its undo
    /// list when the transaction is this method's own.
    /// </summary>
    private void Modify(string transactionName, Action action)
    {
        ProjectInformationParameters.Modify(_document, transactionName, action);
    }

    /// <summary>
    /// Returns null when the project information has no parameter with that name. Load relies on
    /// this to produce null values.
    /// </summary>
    private Parameter? FindParameter(string name)
    {
        return _document.ProjectInformation.LookupParameter(name);
    }

    /// <summary>
    /// The string overload serves the seismic class, and the double overload below serves the
    /// numeric parameters. The overload is chosen by the static type of the value.
    /// </summary>
    private void SetValue(string name, string value)
    {
        RequireParameter(name).Set(value);
    }

    private void SetValue(string name, double value)
    {
        RequireParameter(name).Set(value);
    }

    private Parameter RequireParameter(string name)
    {
        // Writes fail with a message naming the parameter, rather than silently skipping a
        // parameter that is not bound.
        return FindParameter(name)
            ?? throw new InvalidOperationException($"プロジェクト情報に共有パラメータ「{name}」がありません。");
    }
}
