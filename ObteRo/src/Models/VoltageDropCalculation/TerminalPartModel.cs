/*
 * Holds one terminal part of the voltage-drop model: its floor, system number, location, Revit
 * instance and connector, its TR and EPS links, and its bus and cable electrical values. The full
 * constructor requires a family instance and checks the phase; an Unknown phase records a message
 * and stops before any cable data is stored. The parameterless constructor builds a placeholder
 * with an invalid ElementId, a null location and instance, and NaN for power factor, demand
 * factor, R and X. ReplaceElement rebinds the model to another instance, and only SetLength raises
 * PropertyChanged.
 */
#nullable enable

using Autodesk.Revit.DB;
using ObteRo.Utils;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;


namespace ObteRo.Models.VoltageDropCalculation
{
    /// <summary>
    /// 端末部（TerminalPart）のドメインモデルクラス
    /// 端末部に関する情報（名称、座標、系統番号等）を保持し、
    /// 抵抗値・リアクタンス値、電線サイズ情報の管理にも対応
    /// </summary>
    public class TerminalPartModel : INotifyPropertyChanged
    {
        /// <summary>端末部がどのフロアに属しているか</summary>
        public FloorModel Floor { get; private set; }

        /// <summary>端末部の系統番号（パラメータから取得）</summary>
        public string SystemNumber { get; private set; }

        /// <summary>端末部のグループ（CEP/Plugxなど）</summary>
        public string GroupName { get; private set; }

        /// <summary>端末部の座標情報</summary>
        public XYZ Location { get; private set; }

        /// <summary>端末部のElementId</summary>
        public ElementId ElementId { get; private set; }

        /// <summary>この端末部が接続しているTR定義（スタートの場合にnull入り可）</summary>
        public TrDefinition? TrDefinition { get; private set; }

        /// <summary>この端末部が起点（最初のトレース開始）かどうか</summary>
        public bool IsStart { get; private set; }

        /// <summary>EPS（分電盤）情報（トレース結果などから設定）</summary>
        public EpsModel? Eps { get; private set; }

        /// <summary>力率設定値（0.0～1.0の範囲）</summary>
        public double PowerFactor { get; private set; }

        /// <summary>バス規格(Spec)</summary>
        public string? BusSpec { get; set; }

        /// <summary>バス規格(Size)</summary>
        public string? BusSize { get; set; }

        /// <summary>抵抗値（Row mΩ/km）R値</summary>
        public double R { get; set; }

        /// <summary>リアクタンス値（Row mΩ/km）X値</summary>
        public double X { get; set; }

        /// <summary>インスタンス</summary>
        public FamilyInstance FamilyInstance { get; private set; }

        /// <summary>プライマリコネクタ</summary>
        public Connector? PrimaryConnector { get; private set; }

        /// <summary>
        /// 相
        /// 1=単相,
        /// 3=三相,
        /// </summary>
        public enum PhaseType
        {
            /// <summary>
            /// These are the numbers ConvertToPhaseType maps from; LoadModel.CalculateLoadCurrent
            /// gives NaN for Unknown.
            /// </summary>
            Unknown = 0,
            Single = 1,
            Three = 3,
        }

        /// <summary>相</summary>
        public PhaseType Phase { get; private set; }

        /// <summary>ケーブル[mΩ/km]R値</summary>
        public double CableR { get; set; }

        /// <summary>ケーブル[mΩ/km]X値</summary>
        public double CableX { get; set; }

        /// <summary>ケーブルのラベル表記</summary>
        public string CableSizeLabel { get; set; }

        /// <summary>ケーブルサイズ</summary>
        public double CableSize { get; set; }

        /// <summary>ケーブル並列数</summary>
        public double CableCount { get; set; }

        /// <summary>ケーブル仕様タグ</summary>
        public string CableSpec { get; set; }

        /// <summary>Cableの判定(1: Cable)</summary>
        public bool IsCable { get; private set; }

        /// <summary>需要率</summary>
        public double DemandFactor { get; private set; }

        /// <summary>相が不正の場合のメッセージ</summary>
        public List<string> ValidationMessages { get; private set; } = new();

        /// <summary>導電材料。CSVのMaterialフィールド（"COPPER"/"ALUMINUM"等）</summary>
        public string Material { get; init; } = string.Empty;

        // 経路長 [m] (初期値はNaN)
        public double RouteLength { get; private set; } = double.NaN;

        /// <summary>ケーブル用コンストラクタ.</summary>
        /// <param name="cableR"><see cref="double?"/> 。省略可能</param>
        /// <param name="cableX"><see cref="double?"/> 。省略可能</param>
        public TerminalPartModel(
            FloorModel floor,
            string systemNumber,
            string groupName,
            XYZ location,
            ElementId elementId,
            TrDefinition? trDefinition,
            bool isStart,
            EpsModel? eps,
            double powerFactor,
            double demandFactor,
            string? busSpec,
            string? busSize,
            double r,
            double x,
            FamilyInstance familyInstance,
            Connector? primaryConnector,
            PhaseType phase,
            bool isCable,
            string? cableSizeLabel,
            string? cableSpec,
            double cableSize,
            double cableCount,
            double? cableR = null,
            double? cableX = null)
        {
            Floor = floor;
            SystemNumber = systemNumber;
            GroupName = groupName;
            Location = location;
            ElementId = elementId;
            TrDefinition = trDefinition;
            IsStart = isStart;
            Eps = eps;
            // Power factor and demand factor are stored unchecked; IsValidPowerFactor and
            // IsValidDemandFactor are separate static tests.
            PowerFactor = powerFactor;
            DemandFactor = demandFactor;
            BusSpec = busSpec;
            BusSize = busSize;
            R = r;
            X = x;
            // Checked before the phase, so a null instance throws even when the phase is also
            // Unknown.
            FamilyInstance = familyInstance ?? throw new ArgumentNullException(nameof(familyInstance));
            PrimaryConnector = primaryConnector;

            // With an Unknown phase, IsCable stays false, CableSizeLabel stays null, and
            // CableSize, CableCount, CableR and CableX stay 0 whatever arguments were given.
            if (phase == PhaseType.Unknown)
            {
                ValidationMessages.Add($"ElementId: {elementId}）の相が不正です（単相/3相以外");
                Phase = phase;
                CableSpec = "Unknown";
                return; // 相が不正な場合は以下の処理を行わず終了
            }
            Phase = phase;
            
            IsCable = isCable;
            // An empty label leaves CableSizeLabel null.
            if (!string.IsNullOrEmpty(cableSizeLabel)) CableSizeLabel = cableSizeLabel;
            if (!string.IsNullOrEmpty(cableSpec)) CableSpec = cableSpec;

            CableSize = cableSize;
            CableCount = cableCount;
            // Net result: a non-empty cableSpec is stored as given, and a null or empty one
            // becomes "Unknown".
            if (!string.IsNullOrEmpty(cableSpec))
                CableSpec = cableSpec;
            else
                CableSpec = "Unknown";


            // When cableR or cableX is omitted the property stays 0.
            if (cableR.HasValue)
                CableR = cableR.Value;

            if (cableX.HasValue)
                CableX = cableX.Value;
        }

        /// <summary>
        /// Placeholder with no Revit element; Location and FamilyInstance are null despite their
        /// non-nullable types, so code reading them must check first. Phase is Unknown and
        /// ValidationMessages stays empty, because no phase check runs here.
        /// </summary>
        public TerminalPartModel()
        {
            SystemNumber = string.Empty;
            GroupName = string.Empty;
            Location = null!;
            ElementId = ElementId.InvalidElementId;
            TrDefinition = null;
            IsStart = false;
            Eps = null;
            PowerFactor = double.NaN;
            BusSpec = string.Empty;
            BusSize = string.Empty;
            R = double.NaN;
            X = double.NaN;
            FamilyInstance = null!;
            PrimaryConnector = null;
            CableSpec = string.Empty;
            DemandFactor = double.NaN;
        }

        /// <summary>起点を設定</summary>
        public void SetAsStart()
        {
            IsStart = true;
        }

        /// <summary>Epsモデルを設定</summary>
        public void SetEpsModel(EpsModel epsModel)
        {
            Eps = epsModel;
        }

        /// <summary>力率を設定</summary>
        public void SetPowerFactor(double value)
        {
            // Stored without a range check; IsValidPowerFactor tests the (0, 1] range separately.
            PowerFactor = value;
        }

        /// <summary>
        /// E.g. 0.85 and 1.0 pass; 0, 1.2 and NaN fail.
        /// </summary>
        public static bool IsValidPowerFactor(double value)
            => !double.IsNaN(value) && value > 0 && value <= 1.0;

        /// <summary>
        /// 相値をPhaseType列挙型に変換
        /// </summary>
        /// <param name="phaseValue">相値（nullの場合はUnknownを返す）</param>
        /// <returns>PhaseType列挙値.</returns>
        public static PhaseType ConvertToPhaseType(int? phaseValue)
        {
            // Only 1 and 3 are recognised; null, 2 or any other value gives Unknown.
            if (phaseValue == null)
                return PhaseType.Unknown;

            return phaseValue switch
            {
                1 => PhaseType.Single,
                3 => PhaseType.Three,
                _ => PhaseType.Unknown
            };
        }
        public void SetLength(double routeLength)
        {
            // RouteLength is NaN until this is called.
            RouteLength = routeLength;
            OnPropertyChanged(nameof(RouteLength));
        }
        public void SetDemandFactor(double demandFactor)
        {
            // No notification and no range check here; IsValidDemandFactor accepts (0, 100].
            DemandFactor = demandFactor;
        }
        public static bool IsValidDemandFactor(double value)
            => !double.IsNaN(value) && value > 0 && value <= 100;

        public void ReplaceElement(FamilyInstance newInstance)
        {
            // Each step can throw; if the primary connector lookup fails, FamilyInstance and
            // ElementId already point to the new instance while PrimaryConnector and Location keep
            // their old values.
            FamilyInstance = newInstance ?? throw new ArgumentNullException(nameof(newInstance));
            ElementId = newInstance.Id;
            PrimaryConnector = Utils.RevitUtilities.GetPrimaryConnector(newInstance)
                ?? throw new InvalidOperationException("主コネクタが取得できません。");
            // An instance not placed by a point gets a null Location.
            Location = (newInstance.Location as LocationPoint)?.Point;
        }
        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
