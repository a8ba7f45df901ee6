/*
 * Checks that each settings reader loads its file embedded in the add-in and yields known values.
 * The theory reads each file through Read, which turns the loaded settings into one short string
 * per file name. Meanwhile XDG_CONFIG_HOME points at a fresh temporary directory. The two facts
 * compute a seismic support span and a cable voltage drop from the embedded definitions and
 * compare each with its formula written out in the assertion.
 */
using System.Globalization;
using Autodesk.Revit.DB;
using ObteRo.Application.Support;
using ObteRo.Domain.Busduct;
using ObteRo.Domain.Geometry;
using ObteRo.Domain.Instance;
using ObteRo.Domain.Seismic;
using ObteRo.Domain.StructuralComponent;
using ObteRo.Domain.Support;
using ObteRo.Infrastructure.Busduct;
using ObteRo.Infrastructure.Support;
using ObteRo.Models.VoltageDropCalculation;
using ObteRo.Services.EPSAutoModeling;
using ObteRo.Services.Routing.Settings;
using ObteRo.Services.VoltageDropCalculation;
using ObteRo.Tests.TestSupport;
using Xunit;

namespace ObteRo.Tests.Data;

// The user-copy stores seed %APPDATA% (XDG_CONFIG_HOME here), which is process-wide.
[Collection("RevitHost")]
public class SettingsTests
{
    // The add-in is always loaded in Revit; the scanning readers look for the files in it.
    public SettingsTests() => _ = typeof(ObteRo.AddinInitializer).Assembly;

    // Each reader loads its embedded file as the program does: the add-in's own resources
    // (RouteLength, VoltageDrop, Header, PbTypeRatings) or the scan of loaded assemblies (the rest).
    [Theory]
    [InlineData("RouteLengthSettings.ini", "4000/4000")]
    [InlineData("VoltageDropSettings.ini", "3/100/0.9")]
    [InlineData("HeaderSettings.ini", "LoadName=負荷名称,Floor=フロア,LoadCapacity=負荷容量,Unit=単位,DemandFactor=需要率")]
    [InlineData("PbTypeRatings.json", "EBD=50,100,225,400,600;SST=50,100,225,400")]
    [InlineData("BusductCableSpec.json", "180/40/3φ4W=CVQ")]
    [InlineData("BusductCableSpec.json (EPS)", "180/3")]
    [InlineData("BusductCableSpec.json (EPS feed-in sizes)", "41/8mm²x1")]
    [InlineData("EPSAutoModelingSettings.json", "SS-T,E-BD/400/6000/100/0.90")]
    [InlineData("BusductModelInfo.json", "300/2700/3000")]
    [InlineData("SplitRouteSettings.json", "False/")]
    [InlineData("DockablePaneCommon.json", "True")]
    public void SettingsReaderLoadsItsEmbeddedFile(string file, string expected)
    {
        // The previous value is kept, even if it is null, and put back in finally, so later tests
        // see the variable as it was even when the assertion fails.
        var home = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        // A new empty directory for each case, so no user copy left by another case is found.
        var appData = Directory.CreateTempSubdirectory();
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", appData.FullName);
        try
        {
            Assert.Equal(expected, Read(file));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
            // Deleted recursively, together with anything written into it.
            appData.Delete(true);
        }
    }

    // The seismic view model's span service over the real 003 repositories: an indoor SST Al-Al
    // 3φ3W 1000 A run (Zx 19, Zy 34.2 cm³) on aluminium steel (σ 1120 kgf/cm²), w = 30 kgf/m.
    [Fact]
    public void SeismicSpanOfAnSstBusductComesFromTheEmbeddedDefinitions()
    {
        // The unit weight of 30 kgf/m appears in the expected formulas below as 0.3 kgf/cm.
        var busduct = new SeismicBusductEntity(
            new ElementIdValueObject(1), 3.0, null, 10.0, new BusductLayoutDirectionValueObject(DirectionEnum.Horizontal),
            BusductModelValueObject.FromParameterText("SS-T"), new WiringSystemValueObject("3φ3W"),
            BusductInstallationEnvironmentValueObject.FromParameterText("屋内"), new MaterialValueObject("Al-Al"),
            new RatedCurrentValueObject("1000"), new UnitWeightValueObject(30), new RgbColorValueObject(0, 0, 0));
        var service = new SeismicAllowableSupportSpanCalculationApplicationService(new BusductSizeDefinitionRepository(), new SteelDefinitionRepository());

        // The horizontal coefficient is 1.0 and the vertical is 0.5; the y formula below divides
        // by 0.5·w and the x formula by w.
        var (x, y, max) = service.CalculateAllowableSpans(busduct, new HorizontalSeismicCoefficientValueObject(1.0), new VerticalSeismicCoefficientValueObject(0.5));

        // x = √(8·Zx·σ / w) in cm, divided by 100 to give metres: √(8·19·1120/0.3) ≈ 753.3 cm,
        // about 7.53 m.
        Assert.Equal(Math.Sqrt(8 * 19.0 * 1120 / 0.3) / 100, x!.Value, 9);
        // √(8·34.2·1120/0.15) ≈ 1429.3 cm, about 14.29 m.
        Assert.Equal(Math.Sqrt(8 * 34.2 * 1120 / (0.5 * 0.3)) / 100, y!.Value, 9);
        // The test expects max to equal the x span, which is the smaller of the two here.
        Assert.Equal(x.Value, max.Value, 9);
    }

    // A three-phase cable feed-in row on the 100 mm² × 2 cable of BusductCableSpec.json (R 180,
    // X 86 mΩ/km) at the default power factor of VoltageDropSettings.ini: 200 A over 50 m, shared by
    // the two cables.
    [Fact]
    public void VoltageDropOfACableRowComesFromTheEmbeddedCableSpec()
    {
        // The power factor read here is 0.9 per the theory above; the expected value writes it out
        // as 0.9 and as 0.81 under the root.
        var powerFactor = new VoltageDropSettingsIniLoader().LoadIniFile().DefaultPowerFactor;
        // Single fails the test unless exactly one entry carries this label.
        var cable = new BusductCableSpecJsonLoader().LoadBusductCableSpec().SizeToLabelMap.Single(c => c.Label == "100mm²x2");
        var doc = new Document();
        var terminal = new TerminalPartModel(null!, "1", "TR1", XYZ.Zero, new ElementId(1), null, true, null, powerFactor, 100, "SST", "1000",
            72, 16, new FamilyInstance(RevitModel.BusductSymbol(doc), Transform.Identity), null, TerminalPartModel.PhaseType.Three,
            true, null, null, double.NaN, double.NaN);
        var row = new VoltageDropRowModel { TerminalPart = terminal, IsFeedInBox = true, SelectedCableEntry = cable, Length = 50, BusLoadCurrent = 200 };

        row.CalculateVoltageDrop();

        // √3·I·L·(R·cosφ + X·sinφ), with R and X in mΩ/km and L in m, times 1e-6 to give volts,
        // then halved for the two cables. That is 17320·(162 + 86·0.436)·1e-6/2 ≈ 1.73.
        Assert.Equal(1.732 * 200 * 50 * (180 * 0.9 + 86 * Math.Sqrt(1 - 0.81)) * 1e-6 / 2, row.VoltageDrop, 12);
    }

    private static string Read(string file)
    {
        // Each case builds a new loader and formats only the values the theory compares; any name
        // not listed, here DockablePaneCommon.json, falls to default.
        switch (file)
        {
            case "RouteLengthSettings.ini":
                var route = new RouteLengthSettingsIniLoader().Get();
                return Invariant($"{route.DefaultCreateRouteLengthMm}/{route.DefaultStretchRouteLengthMm}");
            case "VoltageDropSettings.ini":
                var drop = new VoltageDropSettingsIniLoader().LoadIniFile();
                return Invariant($"{drop.AllowableVoltageDropRate}/{drop.DefaultDemandFactor}/{drop.DefaultPowerFactor}");
            case "HeaderSettings.ini":
                var header = new HeaderSettingsIniLoader().LoadIniFile();
                // Keys come out in the loader's key order, which the expected string fixes.
                return string.Join(",", header.Keys.Select(k => $"{k}={header[k]}"));
            case "PbTypeRatings.json":
                return string.Join(";", new PbTypeRatingsJsonLoader().LoadPbTypeRatings().RatingsBySpec.Select(r => $"{r.Key}={string.Join(",", r.Value)}"));
            case "BusductCableSpec.json":
                var cables = new BusductCableSpecJsonLoader().LoadBusductCableSpec();
                // WiringCableType[1] is the second entry, so the spec needs at least two wiring
                // entries for this to succeed.
                return $"{cables.CableSpecifications.Count}/{cables.SizeToLabelMap.Count}/{cables.WiringCableType[1].Wiring}={cables.WiringCableType[1].CableType}";
            case "BusductCableSpec.json (EPS)":
                var epsCables = new EPSAutoModelingBusductCableSpecJsonLoader().Load();
                return $"{epsCables.CableSpecifications.Count}/{epsCables.WiringCableType.Count}";
            case "BusductCableSpec.json (EPS feed-in sizes)":
                var sizes = new EpsAutoModelingCableFeedInWireSizeOptionProvider().GetOptions();
                // sizes[1] is the second option, so at least two options are needed.
                return $"{sizes.Count}/{sizes[1]}";
            case "EPSAutoModelingSettings.json":
                var eps = new EPSAutoModelingSettingsJsonLoader().Load();
                return $"{string.Join(",", eps.BusductModel.ModelTypes)}/{eps.Pitch.DefaultMm}/{eps.SupportLayout.AdditionalSpringSupportThresholdMm}/{eps.DefaultDemandFactor}/{eps.DefaultPowerFactor}";
            case "BusductModelInfo.json":
                var rule = new BusductModelInfoJsonStore().GetRule(ObteRo.Domain.StructuralComponent.ComponentModel.SST);
                // The SST rule as minimum, fixed and maximum length in mm.
                return Invariant($"{rule.MinLengthMm}/{rule.FixedLengthMm}/{rule.MaxLengthMm}");
            case "SplitRouteSettings.json":
                var split = new SplitRouteSettingsJsonStore().Load();
                // SplitLengthText is empty in the expected value, so the string ends with the
                // slash.
                return $"{split.IsSplitOnce}/{split.SplitLengthText}";
            default:
                return new DockablePaneCommonSettingsJsonStore().Load().IsRouteAllocationEnabled.ToString();
        }
    }

    /// <summary>
    /// Formats with the invariant culture, so a value such as 0.9 keeps its dot whatever the
    /// machine's culture is.
    /// </summary>
    private static string Invariant(FormattableString text) => text.ToString(CultureInfo.InvariantCulture);
}
