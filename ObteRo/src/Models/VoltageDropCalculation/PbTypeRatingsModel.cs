/*
 * Maps each spec key to its list of rating values; starts empty.
 */
using System.Collections.Generic;

namespace ObteRo.Models.VoltageDropCalculation
{
    public class PbTypeRatingsModel
    {
        public Dictionary<string, List<double>> RatingsBySpec { get; set; } = new();
    }
}
