/*
 * Computes a busduct's allowable seismic support spans in the horizontal and vertical directions,
 * plus a maximum span. It looks up the busduct's size definition by model, installation
 * environment, material, wiring system and rated current. It then picks a steel material from the
 * model value and loads that steel's definition. These inputs, with the seismic coefficients, go
 * to a span domain service that each instance creates itself. A direction's span is computed only
 * when its coefficient is supplied.
 */
using ObteRo.Domain.Busduct;
using ObteRo.Domain.Seismic;
using ObteRo.Domain.Support;

namespace ObteRo.Application.Support;

public sealed class SeismicAllowableSupportSpanCalculationApplicationService
{
    private readonly IBusductSizeDefinitionRepository _busductSizeDefinitionRepository;
    private readonly ISteelDefinitionRepository _steelDefinitionRepository;
    /// <summary>
    /// Created per service instance rather than injected, so no calculator state is shared between
    /// instances.
    /// </summary>
    private readonly AllowableSpanCalculationDomainService _calculator = new();

    public SeismicAllowableSupportSpanCalculationApplicationService(
        IBusductSizeDefinitionRepository busductSizeDefinitionRepository,
        ISteelDefinitionRepository steelDefinitionRepository)
    {
        ArgumentNullException.ThrowIfNull(busductSizeDefinitionRepository);
        ArgumentNullException.ThrowIfNull(steelDefinitionRepository);

        _busductSizeDefinitionRepository = busductSizeDefinitionRepository;
        _steelDefinitionRepository = steelDefinitionRepository;
    }

    /// <summary>
    /// A null horizontal coefficient gives a null X, and a null vertical coefficient gives a null
    /// Y. Max is always returned.
    /// </summary>
    public (AllowableSpanLsxValueObject? X, AllowableSpanLsyValueObject? Y, MaxAllowableSeismicSupportSpanLsValueObject
        Max) CalculateAllowableSpans(
            SeismicBusductEntity busduct,
            HorizontalSeismicCoefficientValueObject? horizontalSeismicCoefficient,
            VerticalSeismicCoefficientValueObject? verticalSeismicCoefficient)
    {
        ArgumentNullException.ThrowIfNull(busduct);

        BusductSizeDefinitionValueObject sizeDefinition =
            _busductSizeDefinitionRepository.FindDefinition(
                busduct.Model,
                busduct.InstallationEnvironment,
                busduct.Material,
                busduct.WiringSystem,
                busduct.RatedCurrent);

        // The steel choice depends only on the busduct model value, not on the coefficients or the
        // size definition.
        SteelMaterialValueObject steelMaterial =
            SteelMaterialValueObject.ResolveForAllowableSupportSpanCalculation(
                busduct.Model.Value);

        SteelDefinitionValueObject steelDefinition =
            _steelDefinitionRepository.FindDefinition(steelMaterial);

        AllowableSpanLsxValueObject? allowableSpanLsx =
            horizontalSeismicCoefficient is null
                ? null
                : _calculator.CalculateAllowableSpanLsx(
                    busduct.LayoutDirection,
                    sizeDefinition.SectionModulus,
                    steelDefinition,
                    horizontalSeismicCoefficient,
                    busduct.UnitWeight);

        AllowableSpanLsyValueObject? allowableSpanLsy =
            verticalSeismicCoefficient is null
                ? null
                : _calculator.CalculateAllowableSpanLsy(
                    busduct.LayoutDirection,
                    sizeDefinition.SectionModulus,
                    steelDefinition,
                    verticalSeismicCoefficient,
                    busduct.UnitWeight);

        // The maximum comes from the horizontal span alone, which is passed even when it is null.
        // The vertical span does not enter it.
        MaxAllowableSeismicSupportSpanLsValueObject maxAllowable =
            _calculator.CalculateMaxAllowableSpan(allowableSpanLsx);

        return (allowableSpanLsx, allowableSpanLsy, maxAllowable);
    }
}
