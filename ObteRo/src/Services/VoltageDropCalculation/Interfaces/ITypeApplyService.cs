/*
 * Declares applying types starting from a terminal part under the given options, returning an
 * ApplyTypeResult.
 */
using ObteRo.Models.VoltageDropCalculation;

namespace ObteRo.Services.VoltageDropCalculation.Interfaces
{
    public interface ITypeApplyService
    {
        ApplyTypeResult ApplyType(TerminalPartModel startTerminalPart,
                                  TypeApplyOptions options);
    }
}
