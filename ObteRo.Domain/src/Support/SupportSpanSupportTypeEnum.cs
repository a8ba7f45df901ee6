/*
 * Support kinds for span work: hanger or seismic.
 */
namespace ObteRo.Domain.Support;

public enum SupportSpanSupportTypeEnum
{
    Hanger,
    Seismic,
}
