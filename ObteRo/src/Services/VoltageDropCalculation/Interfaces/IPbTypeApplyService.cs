/*
 * Declares applying a PB type to a load, plus two rating lookups. Both lookups take an optional
 * bus spec that defaults to null.
 */
using ObteRo.Models.VoltageDropCalculation;

namespace ObteRo.Services.VoltageDropCalculation.Interfaces
{
    public interface IPbTypeApplyService
    {
        void ApplyPbType(LoadModel load);
        double GetMaxRating(string busSpec = null);
        double SelectRating(double loadCurrent, string busSpec = null);
    }
}
