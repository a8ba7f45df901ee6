/*
 * Creates, tracks and deletes bus duct family instances through Doc, and rebuilds bus duct objects
 * from picked elements or connectors. Create places an instance centred between the secondary
 * origin of the newest connector and the target point and sets its length. It then rotates the
 * instance twice: first so it lies along the route, then about the axis of its primary connector
 * to match the connector's horizontal angle. Runs from Create and Add go into BusDucts. Objects
 * rebuilt from elements or connectors are returned without being added. Family symbols must be set
 * before Create, which looks up the HD entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ObteRo.Extensions;
using static ObteRo.Utils.RevitApi;

namespace ObteRo.Models.StructuralComponent
{
    internal class BusDuctFactory
    {
        /// <summary>
        /// Keyed by family type name. SetFamilySymbols replaces it with the caller's dictionary
        /// instance.
        /// </summary>
        private Dictionary<string, FamilySymbol> _familySymbols;
        /// <summary>
        /// Upper run length, passed to segmentation as maxLengthFt when route allocation is on.
        /// </summary>
        public const double MaxLength = 9.84251968503937;

        // 単位変換により継手を移動させる際の最小長さ（430mm、内部単位フィート）
        public const double UnitConversionMinLength = 1.410761154855643;
        /// <summary>
        /// Other code reads the last and second-to-last entries, so the order must follow creation
        /// order.
        /// </summary>
        public List<IBusductComponent> BusDucts { get; private set; }

        public BusDuctFactory()
        {
            BusDucts = new List<IBusductComponent>();
            _familySymbols = new Dictionary<string, FamilySymbol>();
        }

        public void SetFamilySymbols(Dictionary<string, FamilySymbol> familySymbols)
        {
            _familySymbols = familySymbols;
        }

        // バスダクトを作成する。
        public BusDuct Create(ConnectorBase newestConnector, XYZ end)
        {
            // The run always begins on the secondary side of the newest connector. A gap of 1e-6
            // or less returns null to the caller and adds nothing to BusDucts.
            var start = newestConnector.SecondaryConnector.Origin;

            // バスダクトの逆側のコネクタが入力点の xy 座標と一致する場合なにもしない
            if (start.DistanceTo(end) <= 1e-6)
                return null!;

            // ファミリタイプをアクティブ化
            var busDuctFamilySymbol = _familySymbols["HD"];
            // The dictionary indexer throws KeyNotFoundException if no HD type was set. An
            // inactive type is activated first because Revit requires an active symbol before
            // placing instances.
            if (!busDuctFamilySymbol.IsActive)
                busDuctFamilySymbol.Activate();

            // ファミリインスタンスを作成
            var newFamilyInstance = CreateFamilyInstance(
                start, end, busDuctFamilySymbol);

            // コネクタを取得
            var connectorSet = newFamilyInstance.MEPModel.ConnectorManager.Connectors;
            // Connectors are told apart by IsPrimary. First throws if the family lacks either
            // kind.
            var primaryConnector = connectorSet.Cast<Connector>().First(c => c.GetMEPConnectorInfo().IsPrimary);
            var secondaryConnector = connectorSet.Cast<Connector>().First(c => !c.GetMEPConnectorInfo().IsPrimary);

            // 回転
            var newBusDuct = new BusDuct(start, end, newFamilyInstance, primaryConnector, secondaryConnector);
            // Rotation uses the stored Start and End of the new run, so they must be set before
            // the instance is turned.
            Rotate(newBusDuct, newestConnector);

            BusDucts.Add(newBusDuct);
            return newBusDuct;
        }

        // バスダクトを削除する。
        public void Delete(IBusductComponent busduct)
        {
            // A missing or invalid instance leaves both the document and the list unchanged.
            // Otherwise the element is deleted and every list entry that is this same object is
            // dropped.
            if (busduct?.FamilyInstance != null && busduct.FamilyInstance.IsValidObject)
            {
                var id = busduct.FamilyInstance.Id;
                Doc.Delete(id);
                BusDucts.RemoveAll(b => b == busduct);
            }
        }

        //　外部で作成したbusDuctを追加する。
        public void Add(IBusductComponent busduct)
        {
            BusDucts.Add(busduct);
        }

        // 指定した要素よりBusDuctオブジェクトを取得する。
        public BusDuct? GetBusductByElement(Element element)
        {
            // Shows a warning and returns null for anything other than a family instance. A result
            // takes Start from the primary connector and End from the secondary connector.
            if (element is not FamilyInstance familyInstance)
            {
                TaskDialog.Show("注意", "指定したバスダクトのファミリが不正です。");
                return null; // 不正な場合
            }

            var connectorSet = familyInstance.MEPModel.ConnectorManager.Connectors;
            var primaryConnector = connectorSet.Cast<Connector>().First(c => c.GetMEPConnectorInfo().IsPrimary);
            var secondaryConnector = connectorSet.Cast<Connector>().First(c => !c.GetMEPConnectorInfo().IsPrimary);

            var start = primaryConnector.Origin;
            var end = secondaryConnector.Origin;
            return new BusDuct(start, end, familyInstance, primaryConnector, secondaryConnector);
        }

        // 指定したコネクタよりBusDuctオブジェクトを取得する。
        public IBusductComponent? GetBusductByConnector(Connector busductConnector)
        {
            if (busductConnector == null)
            {
                TaskDialog.Show("注意", "指定されたコネクタが null です。");
                return null;
            }

            if (busductConnector.Owner is not FamilyInstance familyInstance)
            {
                TaskDialog.Show("注意", "指定したバスダクトのファミリが不正です。");
                return null;
            }

            // A null anywhere in the MEP model chain yields null here, which leads to the warning
            // below.
            var connectorSet = familyInstance.MEPModel?.ConnectorManager?.Connectors;
            if (connectorSet == null)
            {
                TaskDialog.Show("注意", "コネクタ情報を取得できません。");
                return null;
            }

            var allConnectors = connectorSet.Cast<Connector>().ToList();

            // 配管継手のコネクタを除外する（Primary/Secondary は配管継手にも設定されているため字面判定では除外できない）
            var connectors = allConnectors
                .Where(c => !string.Equals(c.Description, "PB", StringComparison.OrdinalIgnoreCase))
                .ToList();

            // 片端コネクタ（シングルファミリ）の場合の処理
            if (connectors.Count == 1)
            {
                // With one non-PB connector left, the owner is treated as single-ended whichever
                // connector was picked.
                var singleConnector = connectors[0];
                return new SingleEndedBusduct(singleConnector.Origin, familyInstance, singleConnector);
            }

            // 通常のバスダクト（ダブルファミリ）の処理
            var selectedConnector = busductConnector;
            // The first remaining connector with a different Id becomes the start and primary, and
            // the picked connector becomes the end and secondary, regardless of their IsPrimary
            // flags. If no connectors remain, the warning below is shown.
            var matching = connectors.FirstOrDefault(c => 
                c.Id != busductConnector.Id);

            if (matching == null)
            {
                TaskDialog.Show("注意", "もう片方のコネクタを特定できません。");
                return null;
            }

            var start = matching.Origin;
            var end = selectedConnector.Origin;
            return new BusDuct(start, end, familyInstance, matching, selectedConnector);
        }

        // ファミリインスタンスを作成
        private FamilyInstance CreateFamilyInstance(XYZ start, XYZ end, FamilySymbol familySymbol)
        {
            // The instance is placed at the midpoint and Length1 is set to the span. For example,
            // start (0,0,0) and end (0,6,0) give location (0,3,0) and length 6.
            var length = start.DistanceTo(end);
            var location = (start + end) / 2.0;
            var newFamilyInstance = Doc.Create.NewFamilyInstance(
                location, familySymbol, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
            newFamilyInstance.SetNumericParameter("Length1", length);
            return newFamilyInstance;
        }

        // 回転する
        private void Rotate(BusDuct busDuct, ConnectorBase newestConnector)
        {
            // The order matters: the run axis is aligned first, and the later roll about the
            // primary connector's Z axis then sets only the orientation around the run.
            RotateStartEnd(busDuct);
            RotateConnectorBasisZ(busDuct, newestConnector);
        }

        // 始点から終点に向かう方向に回転する
        private void RotateStartEnd(BusDuct busDuct)
        {
            // Compares the family's current primary-to-secondary direction with the requested
            // direction from Start to End.
            var axisBusduct = (busDuct.SecondaryConnector.Origin - busDuct.PrimaryConnector.Origin).Normalize();
            var axisNewBusduct = (busDuct.End - busDuct.Start).Normalize();

            var angle = axisBusduct.AngleTo(axisNewBusduct);
            if (!angle.IsAlmostEqualTo(0.0, 1e-9)) // ねじれ継手回避処理
            {
                var cross = axisBusduct.CrossProduct(axisNewBusduct);
                XYZ dirAxis;
                // After the angle check, a zero cross product means the directions are opposite. Z
                // is then used as the axis, or Y when the run is vertical. For example, a family
                // along +X and a route along -X turn 180 degrees about a vertical axis.
                if (cross.IsZeroLength())
                {
                    dirAxis = XYZ.BasisZ;
                    if (axisBusduct.IsAlmostEqualTo(XYZ.BasisZ) || axisBusduct.IsAlmostEqualTo(-XYZ.BasisZ))
                    {
                        dirAxis = XYZ.BasisY; // BasisZの場合、Y軸回りに回転する
                    }
                }
                else
                    dirAxis = cross.Normalize();

                // Rotating about a line through the midpoint keeps the instance at the location
                // where CreateFamilyInstance placed it.
                var local = (busDuct.Start + busDuct.End) / 2.0;
                Line axis = Line.CreateBound(local, local + dirAxis);
                busDuct.FamilyInstance.Location.Rotate(axis, angle);
            }
        }

        // コネクタの向きを合わせる。　メモ：こちらが合っていればXでもYでもファミリは正確に配置される。
        private void RotateConnectorBasisZ(BusDuct busDuct, ConnectorBase newestConnector)
        {
            var busductSystem = busDuct.PrimaryConnector.CoordinateSystem;
            var connectorSystem = newestConnector.SecondaryConnector.CoordinateSystem;

            // 水平下向きを原点として水平角度を取得（反時計回り）
            var angle1 = GetConnectorHorizontalAngle(busductSystem, 1e-6);
            var angle2 = GetConnectorHorizontalAngle(connectorSystem, 1e-6);
            // Wrapping into the range -pi..pi picks the shorter turn. For example, angle1 of 170
            // degrees and angle2 of -170 degrees give -340 degrees, which wraps to +20.
            var diff = angle2 - angle1;

            // 角度差の補正
            while (diff > Math.PI) diff -= 2 * Math.PI;
            while (diff < -Math.PI) diff += 2 * Math.PI;

            // 計算誤差程度の僅かな回転を防ぐ
            if (Math.Abs(diff) < 1e-6)
                return;

            // The turn is about the primary connector's own Z axis through its origin, so it keeps
            // that end in place while changing the roll.
            var axis = Line.CreateBound(
                busDuct.PrimaryConnector.Origin,
                busDuct.PrimaryConnector.Origin + busductSystem.BasisZ);
            busDuct.FamilyInstance.Location.Rotate(axis, diff);
        }

        // コネクタの水平角度を返す。
        private double GetConnectorHorizontalAngle(Autodesk.Revit.DB.Transform coordinateSystem,
            double tolerance = 1e-6)
        {
            // Uses the angle of BasisX in the XY plane. When BasisX is nearly vertical, the angle
            // of BasisY plus pi/2 is used instead. For example, BasisX (0,0,1) with BasisY (1,0,0)
            // gives pi/2.
            return Math.Abs(coordinateSystem.BasisX.X) + Math.Abs(coordinateSystem.BasisX.Y) > tolerance
                ? Math.Atan2(coordinateSystem.BasisX.Y, coordinateSystem.BasisX.X)
                : Math.Atan2(coordinateSystem.BasisY.Y, coordinateSystem.BasisY.X) + Math.PI / 2;
        }
    }
}
