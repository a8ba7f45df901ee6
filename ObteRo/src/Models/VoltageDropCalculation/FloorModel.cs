/*
 * Floor name, defaulting to empty, with its elevation value.
 */
namespace ObteRo.Models.VoltageDropCalculation
{
    public class FloorModel
    {
        public string FloorName { get; set; } = "";
        public double Elevation { get; set; }
    }
}
