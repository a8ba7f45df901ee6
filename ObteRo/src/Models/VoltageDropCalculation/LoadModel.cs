/*
 * Holds one electrical load for the voltage-drop calculation and derives its demand capacity and
 * load current from its stored values. The constructor checks the load capacity and the branch AF
 * value, adds a message to the matching list for each invalid one and stores NaN in its place,
 * then computes DemandCapacity. SetDemandFactor and UpdateEditableProperties recompute
 * DemandCapacity as well. LoadCurrent is filled only when CalculateLoadCurrent is called with the
 * supply voltage, phase and power factor. Only SetPbCapacityAf and SetLength raise
 * PropertyChanged.
 */
#nullable enable

using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.ComponentModel;


namespace ObteRo.Models.VoltageDropCalculation
{
    public class LoadModel : INotifyPropertyChanged
    {
        public int ID { get; private set; }
        public ElementId ElementId { get; private set; }
        public FloorModel Floor { get; private set; }
        public string LoadName { get; private set; }
        /// <summary>
        /// Every assignment in this class stores a number, so Capacity is never null once
        /// constructed; an invalid capacity is held as NaN.
        /// </summary>
        public double? Capacity { get; private set; } // null=未設定 / NaN=不正値 / 正値=有効
        public double ConnectorElevation { get; private set; }
        public double RouteLength { get; private set; }
        public double DemandFactor { get; private set; }
        public PowerCapacityType PowerCapacity { get; private set; }
        public TerminalPartModel TerminalPart { get; private set; }
        public List<string> CapacityValidationMessages { get; private set; } = new();
        public List<string> PbCapacityAfValidationMessages { get; private set; } = new();
        public List<string> DemandFactorValidationMessages { get; private set; } = new();
        public double PbCapacityAf { get; private set; } // NaN=不正値 / 正値=有効
        /// <summary>
        /// Starts as NaN and is overwritten by the constructor's call to CalculateDemandCapacity.
        /// </summary>
        public double DemandCapacity { get; private set; } = double.NaN; // = 定格 * 需要率 / 100
        /// <summary>
        /// Stays 0 after construction until CalculateLoadCurrent runs; NaN means the current could
        /// not be computed.
        /// </summary>
        public double LoadCurrent { get; private set; } // 負荷電流 = 負荷[kW] × 1000 ÷ (相・力率係数)
        public enum PowerCapacityType
        {
            Unknown,
            Watt,       //[kW]
            VoltAmpare, //[kVA]
        }

        public LoadModel(int id, ElementId elementId, FloorModel floorModel, string loadName,
            double capacity, double connectorElevation, double length, double demandFactor,
            TerminalPartModel terminalPartModel, PowerCapacityType capacityType, double pbCapacityAf)
        {
            ID = id;
            ElementId = elementId;
            Floor = floorModel;
            LoadName = loadName;
            ConnectorElevation = connectorElevation;
            RouteLength = length;
            DemandFactor = demandFactor;
            TerminalPart = terminalPartModel;
            // The separate NaN test is needed because NaN <= 0 is false, so a NaN capacity would
            // otherwise pass as valid.
            if (capacity <= 0 || double.IsNaN(capacity))
            {
                CapacityValidationMessages.Add(
                    $"{loadName}（ElementId: {elementId}） の負荷容量が不正です（未設定または0以下）");
                Capacity = double.NaN;
            }
            else
            {
                Capacity = capacity;
            }
            // Same rule as the capacity check: 0, negative values and NaN are replaced by NaN with
            // one message.
            if (pbCapacityAf <= 0 || double.IsNaN(pbCapacityAf))
            {
                PbCapacityAfValidationMessages.Add(
                    $"{loadName}（ElementId: {elementId}） の分岐容量（AF）が不正です（未設定または0以下）");
                PbCapacityAf = double.NaN;
            }
            else
            {
                PbCapacityAf = pbCapacityAf;
            }
            PowerCapacity = capacityType;
            // Must run after Capacity and DemandFactor are assigned, because it reads both; e.g.
            // capacity 10 and demand factor 80 give 10 × 80 / 100 = 8.
            CalculateDemandCapacity();
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        public void SetPbCapacityAf(double pbCapacityAf)
        {
            // Skips unchanged values to avoid a redundant notification; since NaN never equals
            // NaN, passing NaN always raises PropertyChanged. No range check is made here.
            if (PbCapacityAf == pbCapacityAf) return;
            PbCapacityAf = pbCapacityAf;
            OnPropertyChanged(nameof(PbCapacityAf));
        }
        public void SetDemandFactor(double demandFactor)
        {
            // Stored without a range check; callers can test the value with IsValidDemandFactor
            // first.
            DemandFactor = demandFactor;
            CalculateDemandCapacity();   // ← 再計算（DemandCapacity プロパティ）
        }
        /// <summary>
        /// Accepts values in (0, 100]: 100 passes, while 0, 100.5 and NaN fail.
        /// </summary>
        public static bool IsValidDemandFactor(double value)
            => !double.IsNaN(value) && value > 0 && value <= 100;

        public void SetLength(double routeLength)
        {
            RouteLength = routeLength;
            OnPropertyChanged(nameof(RouteLength));
        }
        public static PowerCapacityType ConvertToCapacityType(string capacityValue)
        {
            if (string.IsNullOrWhiteSpace(capacityValue))
                return PowerCapacityType.Unknown;

            // Matching is exact and case-sensitive, so "kw" or " kW" maps to Unknown.
            return capacityValue switch
            {
                "kW" => PowerCapacityType.Watt,
                "kVA" => PowerCapacityType.VoltAmpare,
                _ => PowerCapacityType.Unknown
            };
        }
        public void SetTerminalPart(TerminalPartModel terminal)
        {
            TerminalPart = terminal;
        }
        public void SetElementId(ElementId elementId)
        {
            ElementId = elementId;
        }
        public void SetConnectorElevation(double connectorElevation)
        {
            // Rounds to three decimals with midpoints away from zero, e.g. 0.0625 becomes 0.063.
            ConnectorElevation = Math.Round(connectorElevation, 3, MidpointRounding.AwayFromZero);
        }
        /// <summary>
        /// Replaces the user-editable fields in one step and raises no PropertyChanged; the
        /// capacity message uses the new load name and the current ElementId, and PbCapacityAf and
        /// its messages are left as they are.
        /// </summary>
        public void UpdateEditableProperties(FloorModel floor, string loadName,
            double? capacity, PowerCapacityType powerCapacity, double demandFactor)
        {
            Floor = floor;
            LoadName = loadName;
            PowerCapacity = powerCapacity;
            DemandFactor = demandFactor;
            // Old messages are cleared on every edit. An invalid one, null included, records one
            // message.
            CapacityValidationMessages.Clear();
            if (capacity.HasValue && !double.IsNaN(capacity.Value) && capacity.Value > 0)
            {
                Capacity = capacity;
            }
            else
            {
                CapacityValidationMessages.Add(
                    $"{loadName}（ElementId: {ElementId}） の負荷容量が不正です（未設定または0以下）");
                // Stored as NaN, as in the constructor.
                Capacity = double.NaN;
            }
            // Runs last so it uses the capacity and demand factor assigned above; a NaN capacity
            // gives a NaN DemandCapacity.
            CalculateDemandCapacity();
        }
        // Capacity と DemandFactor から DemandCapacity を計算
        private void CalculateDemandCapacity()
        {
            // どちらか NaN なら NaN
            DemandCapacity = Capacity.HasValue && !double.IsNaN(DemandFactor)
                ? Capacity.Value * DemandFactor / 100.0
                : double.NaN;
        }
        /// <summary>
        /// 電源電圧・相・力率より負荷電流 [A] を算出する
        /// 単相: I = P×1000 / (V × 2 × PF)
        /// 三相: I = P×1000 / (V × 1.732 × PF)
        /// </summary>
        public void CalculateLoadCurrent(double voltage, TerminalPartModel.PhaseType phase, double powerFactor)
        {
            // Picks the divisor factor for the phase: 2.0 for single phase, 1.732 for three phase,
            // NaN for Unknown.
            double phaseAwareRootValue = phase switch
            {
                TerminalPartModel.PhaseType.Single => 2.0,
                TerminalPartModel.PhaseType.Three => 1.732,
                _ => double.NaN
            };
            // An Unknown phase or a non-positive voltage yields NaN here; a NaN voltage or NaN
            // capacity passes this test but still produces NaN through the arithmetic below.
            if (double.IsNaN(phaseAwareRootValue) || !Capacity.HasValue || voltage <= 0)
            {
                LoadCurrent = double.NaN;
                return;
            }
            // kWの場合は力率を掛けて電流値を求める
            double voltagePowerFactorProduct = voltage * phaseAwareRootValue;
            // Only a kW capacity is also divided by the power factor; kVA and Unknown capacity
            // types use voltage × phase factor alone.
            if (PowerCapacity == PowerCapacityType.Watt)
            {
                voltagePowerFactorProduct *= powerFactor;
            }
            // Example: 10 kW, 200 V, three phase, power factor 0.85 gives 10000 / (200 × 1.732 ×
            // 0.85) = 10000 / 294.44 ≈ 33.96 A; 5 kVA, 100 V, single phase gives 5000 / (100 ×
            // 2.0) = 25 A.
            LoadCurrent = (Capacity.Value * 1000.0) / voltagePowerFactorProduct;
        }
    }
}
