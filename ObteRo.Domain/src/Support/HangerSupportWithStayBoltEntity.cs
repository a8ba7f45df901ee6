/*
 * Support entity variant that only forwards id, position and color to the SupportEntity base
 * constructor and adds no members of its own.
 */
using ObteRo.Domain.Instance;

namespace ObteRo.Domain.Support;

/// <summary>
/// つり支持（控え付き）のSupportEntity。
/// <list type="bullet">
/// <item>追加支持部材データ</item>
/// </list>
/// </summary>
public sealed class HangerSupportWithStayBoltEntity : SupportEntity
{
    public HangerSupportWithStayBoltEntity(ElementIdValueObject id, PositionValueObject position, RgbColorValueObject color) : base(id, position, color) { }
}
