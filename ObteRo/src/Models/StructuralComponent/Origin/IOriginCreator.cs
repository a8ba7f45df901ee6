using Autodesk.Revit.DB;

namespace ObteRo.Models.StructuralComponent.Origin;

/// <summary>
/// 起点コンポーネントを生成するファクトリインターフェイス
/// </summary>
internal interface IOriginCreator
{
    /// <summary>
    /// 対象とするタイプ名（例: "BP12", "F48", "L44"）
    /// </summary>
    bool SupportsType(string type);

    /// <summary>
    /// ConnectorBase を生成して返す
    /// </summary>
    ConnectorBase Create(
        FamilyInstance familyInstance,
        XYZ position,
        Connector primaryConnector,
        Connector secondaryConnector);
}
