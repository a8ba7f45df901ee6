/*
 * Holds the two extra loads carried by additional systems, one based on the horizontal support
 * span and one on the seismic support span. The public constructor multiplies a unit weight by
 * each span total. Zero and Add go through the private constructor, which rejects NaN, infinite or
 * negative values, so a running total can start at Zero and chain Add.
 */
namespace ObteRo.Domain.Support;

public sealed record AdditionalSystemsLoadValueObject
{
    public static AdditionalSystemsLoadValueObject Zero { get; } = new(horizontalLoad: 0, seismicLoad: 0);
    public double HorizontalLoad { get; }
    public double SeismicLoad { get; }

    public AdditionalSystemsLoadValueObject(ObteRo.Domain.Instance.UnitWeightValueObject unitWeight, HorizontalSupportSpanForStrengthCalculationValueObject horizontalSupportSpan, SeismicSupportSpanForStrengthCalculationValueObject seismicSupportSpan)
    {
        ArgumentNullException.ThrowIfNull(unitWeight);
        ArgumentNullException.ThrowIfNull(horizontalSupportSpan); 
        ArgumentNullException.ThrowIfNull(seismicSupportSpan);

        // Both loads use the same unit weight; for example, unit weight 0.5 and a horizontal span
        // total of 3000 give a HorizontalLoad of 1500.
        this.HorizontalLoad = unitWeight.Value * horizontalSupportSpan.Total;
        this.SeismicLoad = unitWeight.Value * seismicSupportSpan.Total;
    }

    private AdditionalSystemsLoadValueObject(double horizontalLoad, double seismicLoad)
    {
        if (double.IsNaN(horizontalLoad) || double.IsInfinity(horizontalLoad) || horizontalLoad < 0)
            throw new ArgumentOutOfRangeException(nameof(horizontalLoad), "水平支持間隔ベースの追加荷重は0以上の有限値である必要があります。");
        if (double.IsNaN(seismicLoad) || double.IsInfinity(seismicLoad) || seismicLoad < 0)
            throw new ArgumentOutOfRangeException(nameof(seismicLoad), "耐震支持間隔ベースの追加荷重は0以上の有限値である必要があります。");
        this.HorizontalLoad = horizontalLoad;
        this.SeismicLoad = seismicLoad;
    }

    public AdditionalSystemsLoadValueObject Add(AdditionalSystemsLoadValueObject other)
    {
        ArgumentNullException.ThrowIfNull(other);
        return new(this.HorizontalLoad + other.HorizontalLoad, this.SeismicLoad + other.SeismicLoad);
    }
}
