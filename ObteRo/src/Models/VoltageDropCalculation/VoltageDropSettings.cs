/*
 * Plain holder for defaults: allowable drop rate, demand factor and power factor.
 */
namespace ObteRo.Models.VoltageDropCalculation
{
    public class VoltageDropSettings
    {
        public double AllowableVoltageDropRate { get; set; }
        public double DefaultDemandFactor { get; set; }

        // 功率因子
        public double DefaultPowerFactor { get; set; }
    }

}
