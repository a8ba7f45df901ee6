/*
 * Returns 5.0 for circuit lengths up to 120.0, 6.0 up to 200.0 and 7.0 beyond; for example, 150
 * gives 6.0.
 */
namespace ObteRo.Utils
{
    public class VoltageDropLimit
    {
        public static double GetStandardLimit(double circuitLength)
        {
            if (circuitLength <= 120.0)
                return 5.0;
            else if (circuitLength <= 200.0)
                return 6.0;
            else
                return 7.0;
        }
    }
}
