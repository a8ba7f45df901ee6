using static ObteRo.Models.VoltageDropCalculation.LoadModel;

namespace ObteRo.Models.VoltageDropCalculation.Export;


/// <summary>
/// CSV出力用の負荷データレコード
/// </summary>
/// <param name="LoadName">負荷名</param>
/// <param name="FloorName">階名</param>
/// <param name="Capacity">容量（数値のみ）</param>
/// <param name="CapacityUnit">容量単位</param>
/// <param name="DemandFactor">需要率</param>
public record LoadExportRecord(
    string LoadName,
    string FloorName,
    double Capacity,
    PowerCapacityType CapacityUnit,
    double DemandFactor);
