/*
 * Holds default route lengths in millimetres for create and stretch.
 */
namespace ObteRo.Models.Routing.Settings
{
    public class RouteLengthSettings
    {
        public double DefaultCreateRouteLengthMm { get; set; }
        public double DefaultStretchRouteLengthMm { get; set; }
    }

}
