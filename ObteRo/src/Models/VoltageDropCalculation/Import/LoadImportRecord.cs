namespace ObteRo.Models.VoltageDropCalculation.Import
{
    /// <summary>
    /// 負荷匯入介面用：對應匯入檔（CSV/Excel）一行內容的資料結構
    /// </summary>
    public record LoadImportRecord(
        string LoadName,
        string FloorName,
        double? Capacity,
        LoadModel.PowerCapacityType CapacityUnit,
        double? DemandFactor);
}
