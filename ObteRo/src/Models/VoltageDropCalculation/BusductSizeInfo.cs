/*
 * Immutable pair of a busduct size and its phase string, set once through the constructor.
 */
namespace ObteRo.Models.VoltageDropCalculation
{
    public class BusductSizeInfo
    {
        public BusductSizeInfo(double size, string phase)
        {
            Size = size;
            Phase = phase;
        }

        public double Size { get; private set; }
        public string Phase { get; private set; }
    }
}
