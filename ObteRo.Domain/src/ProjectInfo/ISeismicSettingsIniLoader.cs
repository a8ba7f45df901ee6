/*
 * Loads the default seismic parameter values from an INI settings file.
 */
namespace ObteRo.Domain.ProjectInfo;

public interface ISeismicSettingsIniLoader
{
    SeismicProjectParameterDefaultsValueObject LoadIniFile();
}
