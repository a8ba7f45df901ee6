/*
 * Describes one TR with its id, name, floor, elevation, location, voltage and power factor, and
 * collects validation messages. The full constructor checks the voltage and places the label at
 * Top. The parameterless one leaves voltage and elevation at 0 and location null.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;

namespace ObteRo.Models.VoltageDropCalculation
{
    public class TrDefinition
    {
        public ElementId ElementId { get; set; }

        /// <summary>
        /// TRの系統番号（例："TR-350"）
        /// </summary>
        public string TrId { get; private set; }

        public string TrName { get; private set; }

        public string FloorName { get; private set; }

        /// <summary>
        /// フロア基準レベルからのElevation
        /// </summary>
        public double Elevation { get; private set; }

        public double PowerFactor
        {
            // 小数第2位で四捨五入
            get => _powerFactor;
            // Rounds to two decimals with midpoints away from zero, e.g. 0.856 becomes 0.86; the
            // 0.85 default is set on the field and does not pass through this rounding.
            set => _powerFactor = System.Math.Round(value, 2, System.MidpointRounding.AwayFromZero);
        }

        public double Voltage { get; set; }

        public XYZ Location { get; set; }

        public TrLabelPosition LabelPosition { get; set; }

        public List<string> ValidationMessages { get; private set; } = new();

        private double _powerFactor = 0.85;

        public TrDefinition()
        {
            ElementId = ElementId.InvalidElementId;
            TrId = string.Empty;
            TrName = string.Empty;
            FloorName = string.Empty;
        }

        public TrDefinition(
            ElementId elementId,
            string trId,
            string trName,
            string floorName,
            double elevation,
            double? voltage,
            XYZ location)
        {
            ElementId = elementId;
            TrId = trId;
            TrName = trName;
            FloorName = floorName;
            Elevation = elevation;
            Location = location;
            LabelPosition = TrLabelPosition.Top;
            // Null needs its own test because null <= 0 is false; null, zero and negative voltages
            // become NaN with one message, and that NaN carries through
            // LoadModel.CalculateLoadCurrent to a NaN current.
            if (voltage == null || voltage <= 0)
            {
                ValidationMessages.Add(
                    $"{trName}（ElementId: {elementId}）の電圧が不正です（未設定または0以下）");
                Voltage = double.NaN;
            }
            else
            {
                Voltage = (double)voltage;
            }
        }
    }
}
