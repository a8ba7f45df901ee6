/*
 * Abstraction over a bus duct placed as a Revit family instance, exposing its endpoints and two
 * connectors, with operations to move its end, get its direction and fit its length.
 */
using Autodesk.Revit.DB;

namespace ObteRo.Models.StructuralComponent;

public interface IBusductComponent
{
    XYZ Start { get; }
    XYZ End { get; }
    FamilyInstance FamilyInstance { get; }
    Connector PrimaryConnector { get; }
    Connector SecondaryConnector { get; }

    /// <summary>
    /// ダクトの末端を移動します。必要に応じて長さと配置を更新します。
    /// </summary>
    void SetEnd(XYZ newEnd);

    /// <summary>
    /// ダクトの始点→終点の方向ベクトルを取得します。
    /// </summary>
    XYZ GetDirection();

    /// <summary>
    /// 基準となるコネクタの反対側に位置座標を合わせ、長さを調整します。
    /// </summary>
    void AdjustLength(XYZ targetPosition, Connector basisConnector);
}
