/*
 * Reads and writes the seismic project parameters: it binds shared parameters, loads the current
 * values, seeds defaults and derived intensities, and updates each value one at a time.
 */
using ObteRo.Domain.Seismic;

namespace ObteRo.Domain.ProjectInfo;

public interface ISeismicProjectParameterRepository
{
    void EnsureSharedParametersBound();

    SeismicProjectParameterValuesValueObject Load();

    void InitializeDefaults(SeismicProjectParameterDefaultsValueObject defaults);

    /// <summary>
    /// Takes the standard, horizontal and vertical intensities together, while the Update methods
    /// below set each value on its own.
    /// </summary>
    void InitializeDerivedSeismicIntensities(
        StandardSeismicIntensityValueObject standard,
        HorizontalSeismicCoefficientValueObject horizontal,
        VerticalSeismicCoefficientValueObject vertical);

    void UpdateSeismicClass(SeismicClassEnum seismicClass);

    void UpdateRegionalCoefficient(RegionalCoefficientValueObject regionalCoefficient);

    void UpdateStandardSeismicIntensity(
        StandardSeismicIntensityValueObject standardSeismicIntensity);

    /// <summary>
    /// The horizontal and vertical intensity updates take coefficient value objects, the same types
    /// the derived-intensity initializer takes.
    /// </summary>
    void UpdateHorizontalSeismicIntensity(
        HorizontalSeismicCoefficientValueObject horizontalSeismicIntensity);

    void UpdateVerticalSeismicIntensity(
        VerticalSeismicCoefficientValueObject verticalSeismicIntensity);

    void UpdateBusductMaxHangingSpan(
        BusductMaxHangingSpanValueObject busductMaxHangingSpan);
}
