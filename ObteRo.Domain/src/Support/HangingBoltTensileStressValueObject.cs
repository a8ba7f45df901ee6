/*
 * Computes hanging-bolt tensile stress as static plus seismic load divided by the bolts' combined
 * cross-sectional area, and rejects results that are not finite or not positive.
 */
using ObteRo.Domain.SupportPart;

namespace ObteRo.Domain.Support;

/// <summary>
/// 吊りボルトの引張応力度を表すValueObject。
/// </summary>
/// <remarks>
/// <para>公式な公開フィールド</para>
/// </remarks>
public sealed record HangingBoltTensileStressValueObject
{
    public double Value { get; }

    /// <summary>
    /// 静的荷重と地震荷重から応力度オブジェクトを作成します。
    /// </summary>
    public HangingBoltTensileStressValueObject(StaticLoadValueObject staticLoad, HorizontalMemberSeismicLoadValueObject seismicLoad, HangingBoltEntity hangingBolt)
    {
        ArgumentNullException.ThrowIfNull(staticLoad);
        ArgumentNullException.ThrowIfNull(seismicLoad);
        ArgumentNullException.ThrowIfNull(hangingBolt);

        // For example, two bolts of area 50 give 100, and a combined load of 800 then gives a
        // stress of 8. A zero area makes the division yield infinity or NaN, which the check below
        // rejects.
        double area = hangingBolt.Spec.CrossSectionalArea * hangingBolt.Count;
        double stress = (seismicLoad.Value + staticLoad.Value) / area;

        if (double.IsNaN(stress) || double.IsInfinity(stress))
            throw new ArgumentOutOfRangeException(nameof(Value), "吊りボルト引張応力は有限の値である必要があります。");
        if (stress <= 0)
            throw new ArgumentOutOfRangeException(nameof(Value), "吊りボルト引張応力は0より大きい必要があります。");

        this.Value = stress;
    }
}
