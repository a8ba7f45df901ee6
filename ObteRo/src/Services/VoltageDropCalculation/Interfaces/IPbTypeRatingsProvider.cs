/*
 * Supplies ratings for one bus spec or for all specs, and the names of the available specs.
 */
using System.Collections.Generic;

namespace ObteRo.Services.VoltageDropCalculation.Interfaces
{
    public interface IPbTypeRatingsProvider
    {
        List<double> GetRatings(string busSpec);
        List<double> GetAllRatings();
        List<string> GetAvailableSpecs();
    }
}
