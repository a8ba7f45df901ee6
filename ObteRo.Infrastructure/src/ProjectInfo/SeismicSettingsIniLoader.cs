/*
 * Builds the seismic default values from an embedded ini resource. It loads the text through
 * LoadFromEmbeddedResourceShiftJis, takes the SeismicSettings section, and passes the seismic
 * class text plus two parsed doubles to the defaults value object.
 */
using ObteRo.Domain.ProjectInfo;
using ObteRo.Infrastructure.Ini;

namespace ObteRo.Infrastructure.ProjectInfo;

/// <summary>
/// 埋め込みリソースのiniから耐震条件の既定値を読み込む。
/// </summary>
public class SeismicSettingsIniLoader : ISeismicSettingsIniLoader
{
    private const string DefaultResourceName = "ObteRo.Data.Settings.SeismicSettings.ini";
    private const string SectionName = "SeismicSettings";
    private const string KeySeismicClass = "SeismicClass";
    private const string KeyRegionalCoefficient = "RegionalCoefficient";
    private const string KeyBusductMaxHangingSpan = "BusductMaxHangingSpan";

    /// <summary>
    /// A missing resource, section or key, or a value the defaults value object rejects, throws.
    /// </summary>
    public SeismicProjectParameterDefaultsValueObject LoadIniFile()
    {
        // The assembly holding the resource is found from the resource name through
        // ResolveResourceAssembly, so the same name is used for both lookup and loading.
        var iniText = IniResourceLoader.LoadFromEmbeddedResourceShiftJis(
            IniResourceLoader.ResolveResourceAssembly(DefaultResourceName),
            DefaultResourceName);
        var settings = IniValueParser.ParseSection(iniText, SectionName);

        // Each key's name is passed to ParseDouble together with its value. The arguments follow
        // the defaults constructor's order: seismic class, regional coefficient, then busduct
        // maximum hanging span.
        return new SeismicProjectParameterDefaultsValueObject(
            IniValueParser.RequireValue(settings, KeySeismicClass),
            IniValueParser.ParseDouble(IniValueParser.RequireValue(settings, KeyRegionalCoefficient), KeyRegionalCoefficient),
            IniValueParser.ParseDouble(IniValueParser.RequireValue(settings, KeyBusductMaxHangingSpan), KeyBusductMaxHangingSpan));
    }
}
