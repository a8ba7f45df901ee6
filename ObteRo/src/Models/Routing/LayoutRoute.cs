/*
 * Places bus ducts and joiner fittings along an electrical circuit's path, choosing the family
 * type from the requested model, wiring method, material and current rating. An instance keeps
 * state per circuit: the element ids placed by the last run, which are deleted before the next
 * placement, and an orientation flag that flips on each call for the same circuit. Execute uses
 * separate transactions to delete the old elements, load symbols, build the route and set the
 * outdoor parameter, then records the new ids. Building goes start joiner, first duct, then a
 * joiner and duct for each later path point, and finally connects all ducts to the fittings.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using ObteRo.Models.StructuralComponent;
using ObteRo.Models.StructuralComponent.Interfaces;
using ObteRo.Utils;
using System.Collections.Generic;
using System.Linq;

namespace ObteRo.Models.Routing;

/// <summary>
/// 引数の値を元にファミリインスタンスのタイプを特定し、
/// 回路パスに沿ってファミリインスタンスを配置する処理をまとめたクラス
/// </summary>
internal class LayoutRoute
{
    // ElectricalSystemごとにElementIdのリストを保持する辞書
    private readonly Dictionary<ElectricalSystem, List<ElementId>> _elementIdsBySystem = new Dictionary<ElectricalSystem, List<ElementId>>();
    // ElectricalSystemごとにフラグを保持する辞書
    private readonly Dictionary<ElectricalSystem, bool> _angleAdjustmentFlags = new Dictionary<ElectricalSystem, bool>();

    public LayoutRoute() { }

    /// <summary>
    /// 指定したファミリインスタンスとパラメータ情報から,配置するファミリインスタンスのタイプを特定し、回路パスに沿って配置する
    /// </summary>
    public bool Execute(ElectricalSystem circuit, string modelType, string wiringMethod, string material, string currentRating, bool isOutdoor)
    {
        // A null type name means no symbol matched; the user is told here, and nothing in the
        // model has changed yet.
        string? TypeName = GetTypeName(modelType, wiringMethod, material, currentRating);

        // タイプが見つからなかった場合
        if (TypeName == null)
        {
            TaskDialog.Show("未一致", "条件に一致するタイプが見つかりませんでした。");
            return false;
        }

        // The first call for a circuit sets true, and each repeat inverts the flag (true, false,
        // true, and so on), so rerunning for the same circuit alternates the start joiner's
        // orientation in FirstCreatePJ.
        if (_angleAdjustmentFlags.ContainsKey(circuit))
        {
            _angleAdjustmentFlags[circuit] = !_angleAdjustmentFlags[circuit];
        }
        else
        {
            _angleAdjustmentFlags[circuit] = true;
        }

        // ------------------------------
        // 新規の配置処理
        // ------------------------------
        // 既存の配置を削除する
        if (_elementIdsBySystem.ContainsKey(circuit))
        {
            // Ids from the previous run for this circuit are deleted in their own transaction and
            // dropped from the map, so a rerun replaces the route instead of adding a second copy.
            var eIds = _elementIdsBySystem[circuit];

            using (var t = new Transaction(RevitApi.Doc, "DeletePreviousComponents"))
            {
                t.Start();
                foreach (var eId in eIds)
                {
                    RevitApi.Doc.Delete(eId);
                }
                t.Commit();
            }
            _elementIdsBySystem.Remove(circuit);
        }

        // コンポーネントの配置に必要なオブジェクトを初期化
        var componentFactory = new ComponentFactory();
        var busDuctFactory = new BusDuctFactory();
        var connectorFactory = new ConnectorFactory();
        var upstreamConnectorResolver = new UpstreamConnectorResolver();
        // The converter and the combined factory share the same duct and connector factory
        // instances that later supply BusDucts and Connectors for connecting and for the outdoor
        // update.
        var unitConverter = new UnitConversionService(busDuctFactory, connectorFactory, upstreamConnectorResolver);
        var busDuctConnectorFactory = new BusDuctConnectorFactory(busDuctFactory, connectorFactory, unitConverter);
        var connectionPoints = new List<XYZ>();

        // バスダクト・プラグインジョイナのファミリシンボルを設定
        using (var t = new Transaction(RevitApi.Doc, "SetFamilySymbols"))
        {
            t.Start();
            // Symbols are found by the matched type name and committed before the placement
            // transaction starts.
            busDuctFactory.SetFamilySymbols(RevitUtilities.GetBusDuctFamilySymbols("E-BD", TypeName));
            connectorFactory.SetFamilySymbols(RevitUtilities.GetBusDuctFamilySymbols("E-BD", TypeName));
            t.Commit();
        }

        // 配置処理
        using (var t = new Transaction(RevitApi.Doc, "CreateLayoutRoute"))
        {
            t.Start();

            IList<XYZ> circuitPath = circuit.GetCircuitPath();
            // At least three points are needed because FirstCreatePJ reads indices 0 to 2;
            // returning inside the using block skips Commit, so the started transaction is
            // discarded.
            if (circuitPath == null || circuitPath.Count < 3)
            {
                TaskDialog.Show("失敗", "有効な回路パスが取得できませんでした。");
                return false;
            }

            // connectionPoints is seeded with the path start, and CreateComponents reads its last
            // entry as the start of each joiner.
            connectionPoints.Add(circuitPath[0]);

            // 配線始点への接続部材の配置
            FirstCreatePJ(circuitPath, connectorFactory, _angleAdjustmentFlags[circuit]);

            // 配線始点へのバスダクトの配線
            FirstCreateBusduct(circuitPath, busDuctConnectorFactory, connectionPoints);

            // 中間点、終点への接続部材、バスダクトの配置
            CreateComponents(circuitPath, connectorFactory, busDuctConnectorFactory, connectionPoints);

            // バスダクトと接続部材の接続情報の取得
            busDuctConnectorFactory.ConnectComponent(busDuctFactory.BusDucts, connectorFactory.Connectors);

            t.Commit();
        }

        // 屋外仕様の設定
        using (Transaction t = new Transaction(RevitApi.Doc, "SetOutdoorParameter"))
        {
            t.Start();
            try
            {
                // Every duct and fitting from this run gets the same outdoor value; if any update
                // throws, the rollback discards all of them and the exception still reaches the
                // caller.
                foreach (var duct in busDuctFactory.BusDucts)
                {
                    componentFactory.UpdateOutdoorParameter(duct.FamilyInstance, isOutdoor);
                }

                foreach (var connector in connectorFactory.Connectors)
                {
                    componentFactory.UpdateOutdoorParameter(connector.FamilyInstance, isOutdoor);
                }

                t.Commit();
            }
            catch
            {
                t.RollBack();
                throw;
            }
        }

        // ダクトと接続部材のIdを登録する
        var elementIds = new List<ElementId>();
        elementIds.AddRange(busDuctFactory.BusDucts.Select(b => b.FamilyInstance.Id));
        elementIds.AddRange(connectorFactory.Connectors.Select(c => c.FamilyInstance.Id));
        // The stored ids let the next Execute for this circuit delete what this run placed.
        _elementIdsBySystem[circuit] = elementIds;

        return true;
    }

    /// <summary>
    /// ファミリシンボルの指定パラメータの値が期待値と一致するかを判定する
    /// </summary>
    private bool MatchesParameter(FamilySymbol symbol, string paramName, string expectedValue)
    {
        var param = symbol.LookupParameter(paramName);
        // A missing parameter counts as no match, and the comparison uses the displayed value
        // string, so the expected text must match that formatting exactly.
        return param != null && param.AsValueString() == expectedValue;
    }

    /// <summary>
    /// タイプの名称を取得する
    /// </summary>
    private string? GetTypeName(string modelType, string wiringMethod, string material, string currentRating)
    {
        // 引数で特定したいファミリタイプを持つファミリを探す
        Document doc = RevitApi.Doc;

        // ファミリ名は機種名 + "_HD"
        string familyName = modelType + "_HD";

        // The candidates are all family types in the document; the family must be modelType plus
        // _HD, and the first type that matches all three parameters wins. Only the type name is
        // returned, not the family name.
        var collector = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).WhereElementIsElementType();
        // fs.FamilyName -> ファミリ名を取得  fs.Name ->ファミリタイプ名を取得
        FamilySymbol? matchedSymbol = collector
            .Cast<FamilySymbol>()
            .Where(fs => fs.FamilyName == familyName)
            .FirstOrDefault(fs =>
                MatchesParameter(fs, "配線方式", wiringMethod) &&
                MatchesParameter(fs, "材質", material) &&
                MatchesParameter(fs, "定格電流", currentRating)
            );

        // 合致するファミリシンボルが取得できなかった場合はnullを返す(アラートは呼び出し元で表示する)
        // シンボルの取得に成功した場合はシンボル名を返す
        return matchedSymbol?.Name;
    }

    /// <summary>
    /// 始点に沿った位置と角度でプラグインジョイナを配置する
    /// </summary>
    /// <param name="circuitPath">回路パス点群</param>
    /// <param name="connectorFactory">接続部材ファクトリ</param>
    /// <param name="angleFlag">角度フラグ</param>
    private void FirstCreatePJ(IList<XYZ> circuitPath, ConnectorFactory connectorFactory, bool angleFlag)
    {
        // 座標[配線始点、分岐点、中間点or終点]
        XYZ pointA = circuitPath[0];
        // The joiner sits at the path start and points away from the second point, while its plane
        // reference comes from the direction toward the third point.
        XYZ pointB = circuitPath[1];
        XYZ pointC = circuitPath[2];

        // ベクトル算出
        XYZ vectorToPointA = (pointA - pointB).Normalize();
        XYZ basePlaneVector = (pointC - pointB).Normalize();

        // angleFlagに応じてbasePlaneVectorを調整
        if (!angleFlag)
        {
            // Example: A (0,0,0), B (10,0,0) and C (10,5,0) give vectorToPointA (-1,0,0) and
            // basePlaneVector (0,1,0); with the flag false, the cross product replaces it with
            // (0,0,-1), the normal of the plane through the three points.
            basePlaneVector = vectorToPointA.CrossProduct(basePlaneVector).Normalize();
        }

        connectorFactory.CreatePJ(pointA, vectorToPointA, basePlaneVector);
    }

    /// <summary>
    /// 配線始点を経由して、同一タイプのバスダクトを作成する処理
    /// </summary>
    private void FirstCreateBusduct(IList<XYZ> circuitPath, BusDuctConnectorFactory busDuctConnectorFactory, List<XYZ> connectionPoints)
    {
        // 次の開始座標と終了座標
        XYZ startPoint = circuitPath[0];
        XYZ endPoint = circuitPath[1];

        // Only the first segment, from path[0] to path[1], is built here, with the same null and
        // true arguments that CreateComponents passes.
        busDuctConnectorFactory.CreateBusDuctAndPJ(startPoint, endPoint, connectionPoints, null, true);
    }

    /// <summary>
    /// 経路端点の分岐点、中間点、終点にに接続部材、バスダクトを配置する処理
    /// </summary>
    private void CreateComponents(IList<XYZ> circuitPath, ConnectorFactory connectorFactory, BusDuctConnectorFactory busDuctConnectorFactory, List<XYZ> connectionPoints)
    {
        // 次の開始座標と終了座標
        for (int i = 2; i < circuitPath.Count; i++)
        {
            // For each path point i from 2 onward, a joiner is created from the last recorded
            // connection point toward path[i], and then a duct runs from the secondary connector
            // origin of the last entry in Connectors to path[i]. For a four-point path, this loop
            // runs twice, for points 2 and 3.
            connectorFactory.CreateJoiner(connectionPoints[connectionPoints.Count - 1], circuitPath[i]);
            busDuctConnectorFactory.ConvertUnit(circuitPath[i]);
            busDuctConnectorFactory.CreateBusDuctAndPJ(connectorFactory.Connectors[^1].SecondaryConnector!.Origin, circuitPath[i], connectionPoints, null, true);
        }
    }
}
