/*
 * Lets the user pick a start and an end bus duct connector and fills the gap with bus duct runs
 * and joiners. Execute runs four transactions in order: pick the start, pick an end of the same
 * element type, build the route, then append the end connector and connect all pieces. The route
 * shape is chosen by comparing the two connectors' origins and coordinate axes, from a straight
 * run through one right-angle bend to two bends with or without a twist. Each bent shape has a
 * Fill method that computes the bend points. Parts accumulate in the shared BusDuctFactory and
 * ConnectorFactory.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;
using System;
using System.Linq;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using ObteRo.Models.StructuralComponent;
using ObteRo.Models.StructuralComponent.Interfaces;
using ObteRo.Utils;

namespace ObteRo.Models.Routing;

/// <summary>
/// FillRouteコマンドのメインロジックを実行するクラス
/// </summary>
internal class FillRoute
{
    #region コンストラクタ

    /// <summary>
    /// コンストラクタ
    /// </summary>
    public FillRoute()
    {

    }

    #endregion

    #region メソッド

    /// <summary>
    /// ルートフィルを実行する
    /// </summary>
    /// <returns>コマンド実行結果</returns>
    public Result Execute(Func<bool> getIsRouteAllocationEnabled)
    {
        ArgumentNullException.ThrowIfNull(getIsRouteAllocationEnabled);

        ComponentFactory componentFactory = new ComponentFactory();
        BusDuctFactory busDuctFactory = new BusDuctFactory();
        ConnectorFactory connectorFactory = new ConnectorFactory();
        IUpstreamConnectorResolver upstreamConnectorResolver = new UpstreamConnectorResolver();
        // The same busDuctFactory and connectorFactory instances are passed into the conversion
        // service and into busDuctConnectorFactory, so the family symbols and connectors stored on
        // them below are what those services work with.
        IUnitConversionService unitConversionService = new UnitConversionService(busDuctFactory, connectorFactory, upstreamConnectorResolver);
        BusDuctConnectorFactory busDuctConnectorFactory = new BusDuctConnectorFactory(busDuctFactory, connectorFactory, unitConversionService);

        // Receives the start connector's origin first and is then passed to every
        // CreateBusDuctAndPJ call for the rest of the command.
        List<XYZ> connectionPoints = new List<XYZ>();

        // バスダクトの種類を統一し、汎用性を高めるための名前保存用変数
        string componentName = null;

        // スタートコネクタを選択
        using (Transaction trans = new Transaction(RevitApi.Doc, "SelectStartConnector"))
        {
            trans.Start();

            // マウスでオブジェクトを選択し、該当する要素・基準点取得
            Reference selectedObject = RevitApi.Uidoc.Selection.PickObject(ObjectType.Element);
            Element selectedComponent = RevitApi.Doc.GetElement(selectedObject);
            XYZ selectedPoint = selectedObject.GlobalPoint;

            // 要素の選択部分からコネクタ情報を取得、リストに格納
            Connector selectedConnector = componentFactory.GetNearestConnerctorPoint(selectedComponent, selectedPoint);
            // The connector closest to the clicked point is used. When the element has none,
            // returning inside the using block disposes the started transaction without Commit, so
            // Revit rolls it back.
            if (selectedConnector == null)
            {
                TaskDialog.Show("Oops!", "選択した要素に有効なコネクタが見つかりませんでした。");
                return Result.Cancelled;
            }

            // 選択したバスダクトの名前を保存しておく
            componentName = selectedComponent.Name;
            connectionPoints.Add(selectedConnector.Origin);

            // バスダクトの情報・スタートコネクタをそれぞれの Factory に格納
            busDuctFactory.SetFamilySymbols(RevitUtilities.GetBusDuctFamilySymbols("E-BD", componentName));
            connectorFactory.SetFamilySymbols(RevitUtilities.GetBusDuctFamilySymbols("E-BD", componentName));
            connectorFactory.SetFirstSelectedConnector(selectedConnector);

            trans.Commit();
        }

        // エンドコネクタを選択。スタートコネクタと同じタイプの部材のみ
        using (Transaction trans = new Transaction(RevitApi.Doc, "SelectEndConnector"))
        {
            trans.Start();

            Reference selectedObject = RevitApi.Uidoc.Selection.PickObject(ObjectType.Element);
            Element selectedComponent = RevitApi.Doc.GetElement(selectedObject);
            XYZ selectedPoint = selectedObject.GlobalPoint;

            // 最初に選択された要素と新規に選択された要素が同一か確認
            Connector selectedConnector = componentFactory.GetNearestConnerctorPoint(selectedComponent, selectedPoint);
            if (selectedConnector == null)
            {
                TaskDialog.Show("Oops!", "選択した要素に有効なコネクタが見つかりませんでした。");
                return Result.Cancelled;
            }

            // Names are compared with ordinary string equality, so a different type, or a name
            // differing only in letter case, cancels the command.
            if (componentName != selectedComponent.Name)
            {
                TaskDialog.Show("Oops!", "最初に選択した接続部材と同じタイプを選択してください。");
                return Result.Cancelled;
            }

            // エンドコネクタを格納
            connectorFactory.SetFinalSelectedConnector(selectedConnector);

            trans.Commit();
        }

        // 作成処理を実行
        using (Transaction trans = new Transaction(RevitApi.Doc, "FillRoute"))
        {
            trans.Start();

            // スタートとエンドのコネクタのOriginをそれぞれ格納
            List<ConnectorBase> connectors = connectorFactory.Connectors;
            // The start is the last entry of Connectors, not the picked Connector itself; an empty
            // list would make this index -1 and throw.
            ConnectorBase startConnector = connectors[connectors.Count - 1];
            ConnectorBase endConnector = connectorFactory.EndConnector;
            // The callback is invoked once here, after both picks, and that single value is used
            // for every segment created below.
            bool isRouteAllocationEnabled = getIsRouteAllocationEnabled();

            FillType fillType = CaluculateFillType(startConnector, endConnector);


            switch (fillType)
            {
                // A straight fill needs only one run, from the start's secondary origin to the
                // end's primary origin.
                case FillType.NoBend:
                    busDuctConnectorFactory.CreateBusDuctAndPJ(startConnector.SecondaryConnector.Origin, endConnector.PrimaryConnector.Origin, connectionPoints, null, isRouteAllocationEnabled);
                    break;
                case FillType.OneBend:
                    FillOneBend(busDuctConnectorFactory, connectorFactory, startConnector, endConnector, connectionPoints, isRouteAllocationEnabled);
                    break;
                case FillType.TwoBendTwistless:
                    FillTwoBendTwistless(busDuctConnectorFactory, connectorFactory, startConnector, endConnector, connectionPoints, isRouteAllocationEnabled);
                    break;
                case FillType.TwoBendTwisted:
                    FillTwoBendTwisted(busDuctConnectorFactory, connectorFactory, startConnector, endConnector, connectionPoints, isRouteAllocationEnabled);
                    break;
                case FillType.Impossible:
                    TaskDialog.Show("Oops!", "補完できるルートが見つかりませんでした。");
                    break;
            }

            trans.Commit();
        }

        // 接続処理を実行
        using (Transaction trans = new Transaction(RevitApi.Doc, "confirm"))
        {
            trans.Start();

            // EndConnector is appended only now. Adding it earlier would make it the last entry,
            // which the fill step reads as the start connector. ConnectComponent then receives
            // every bus duct and the connector list with the end connector last.
            connectorFactory.Connectors.Add(connectorFactory.EndConnector);
            busDuctConnectorFactory.ConnectComponent(busDuctFactory.BusDucts, connectorFactory.Connectors);

            trans.Commit();
        }

        return Result.Succeeded;
    }

    /// <summary>
    /// 補完の形状を判断する
    /// </summary>
    /// <param name="startConnector">スタートコネクタ情報</param>
    /// <param name="endConnector">エンドコネクタ情報</param>
    /// <returns>補完の形状を示したもの（enum）</returns>
    private FillType CaluculateFillType(ConnectorBase startConnector, ConnectorBase endConnector)
    {
        // Tests run from simplest to most complex and the first match wins. Order matters because
        // a straight, antiparallel pair whose BasisY axes are also aligned passes
        // IsTwoBendTwistless too, and it must stay NoBend.
        if (IsNoBend(startConnector, endConnector))
        {
            return FillType.NoBend;
        }
        else if (IsOneBend(startConnector, endConnector))
        {
            return FillType.OneBend;
        }
        else if (IsTwoBendTwistless(startConnector, endConnector))
        {
            return FillType.TwoBendTwistless;
        }
        else if (IsTwoBendTwisted(startConnector, endConnector))
        {
            return FillType.TwoBendTwisted;
        }

        return FillType.Impossible;
    }


    #region IsType群

    /// <summary>
    /// ※曲がりなしで補完できるか判定
    /// </summary>
    ///	<param name="startConnector">スタートコネクタ情報</param>
    ///	<param name="endConnector">エンドコネクタ情報</param>
    private bool IsNoBend(ConnectorBase startConnector, ConnectorBase endConnector)
    {
        XYZ originStart = startConnector.SecondaryConnector.Origin;
        // Only the Z axes are compared here; BasisY orientation is ignored.
        XYZ directionStart = startConnector.SecondaryConnector.CoordinateSystem.BasisZ.Normalize();
        XYZ originEnd = endConnector.PrimaryConnector.Origin;
        XYZ directionEnd = endConnector.PrimaryConnector.CoordinateSystem.BasisZ.Normalize();
        XYZ vectorStartToEnd = originEnd - originStart;

        // ベクトルデータから判定
        double cosTheta = directionStart.DotProduct(vectorStartToEnd.Normalize());
        double directionDot = directionStart.DotProduct(directionEnd);
        // With the 1E-6 tolerances the end must lie almost exactly on the start's axis and ahead
        // of it, and the two axes must point at each other.
        bool isZDirectionCorrect = 1 - cosTheta < 1E-6;
        bool isAntiParallel = directionDot + 1 < 1E-6;
        return isZDirectionCorrect && isAntiParallel;
    }

    /// <summary>
    /// ※直角一回曲がりで補完できるか判定
    /// </summary>
    /// <param name="startConnector">スタートコネクタ情報</param>
    /// <param name="endConnector">エンドコネクタ情報</param>
    private bool IsOneBend(ConnectorBase startConnector, ConnectorBase endConnector)
    {
        XYZ startPoint = startConnector.SecondaryConnector.Origin;
        XYZ startDirection = startConnector.SecondaryConnector.CoordinateSystem.BasisZ.Normalize();
        XYZ endPoint = endConnector.PrimaryConnector.Origin;
        XYZ endDirection = endConnector.PrimaryConnector.CoordinateSystem.BasisZ.Normalize();

        // 始点から終点へのベクトル
        var pointToPointVector = endPoint - startPoint;
        // The two axis lines start + t·startDirection and end + u·endDirection are intersected.
        // Their cross product is the common normal, and for unit vectors its squared length is
        // sin² of the angle between them, so a value ≤1E-6 treats near-parallel axes as having no
        // single bend.
        var crossProductResult = startDirection.CrossProduct(endDirection);

        // 交差積が0だと平行になっていると判断し、処理を終了する。
        var denominator = crossProductResult.DotProduct(crossProductResult);
        if (denominator <= 1E-6)
            return false;

        // 2直線が交差する点を算出
        var t = pointToPointVector.DotProduct(endDirection.CrossProduct(crossProductResult)) / denominator;
        var u = pointToPointVector.DotProduct(startDirection.CrossProduct(crossProductResult)) / denominator;

        // 値が正しいか判定
        if (t < 0 || u < 0)
            return false;

        // 各々のStartとEndについてのOriginから、クロス積を行う直線上に存在する点を算出
        var pointStart = startPoint + startDirection.Multiply(t);
        // A negative t or u was rejected because the bend would sit behind a connector. In the
        // example both lines give (5,0,0); for skew lines the two points differ, and the distance
        // test rejects them.
        var pointEnd = endPoint + endDirection.Multiply(u);

        // pointStartとpointEndの点の誤差が距離で1E-6未満のとき、pointStartとpointEndが一致する点とみなす。
        if (pointStart.DistanceTo(pointEnd) >= 1E-6)
            return false;

        // StartとEndの直線が直交していることを判定する。
        return Math.Abs(startDirection.DotProduct(endDirection)) < 1E-6;
    }

    /// <summary>
    /// ※ねじれなしの二回曲がりで補完できるか判定
    /// </summary>
    /// <param name="startConnector">スタートコネクタ情報</param>
    /// <param name="endConnector">エンドコネクタ情報</param>
    private bool IsTwoBendTwistless(ConnectorBase startConnector, ConnectorBase endConnector)
    {
        // 情報を取得
        XYZ originStart = startConnector.SecondaryConnector.Origin;
        XYZ directionStart = startConnector.SecondaryConnector.CoordinateSystem.BasisZ.Normalize();
        XYZ orientationStart = startConnector.SecondaryConnector.CoordinateSystem.BasisY.Normalize();
        XYZ originEnd = endConnector.PrimaryConnector.Origin;
        XYZ directionEnd = endConnector.PrimaryConnector.CoordinateSystem.BasisZ.Normalize();
        XYZ orientationEnd = endConnector.PrimaryConnector.CoordinateSystem.BasisY.Normalize();
        XYZ endToEndVector = originEnd - originStart;

        // 判定
        bool isAntiParallel = Math.Abs(directionStart.DotProduct(directionEnd) + 1) < 1E-6;
        // Twistless means antiparallel Z axes plus BasisY axes that are parallel or antiparallel
        // (|dot|≈1), so the route can offset sideways without rotating the duct. The end must also
        // lie strictly ahead along the start's Z axis.
        double orientationDotProduct = orientationStart.DotProduct(orientationEnd);
        bool isOrientationAligned = 1 - Math.Abs(orientationDotProduct) < 1E-6;
        // Example: start (0,0,0) facing (1,0,0) and end (10,3,0) facing (-1,0,0), both with BasisY
        // (0,0,1), pass all three tests. IsNoBend failed because the end is off the start axis,
        // and IsOneBend failed because the axes are parallel.
        bool isZDirectionCorrectForBusDuct = endToEndVector.DotProduct(directionStart) > 1E-6;

        return isAntiParallel && isOrientationAligned && isZDirectionCorrectForBusDuct;
    }

    /// <summary>
    /// ※ねじれありの二回曲がりで補完できるか判定
    /// </summary>
    ///	<param name="startConnector">スタートコネクタ情報</param>
    ///	<param name="endConnector">エンドコネクタ情報</param>
    private bool IsTwoBendTwisted(ConnectorBase startConnector, ConnectorBase endConnector)
    {
        // 情報を取得
        XYZ originStart = startConnector.SecondaryConnector.Origin;
        XYZ directionStart = startConnector.SecondaryConnector.CoordinateSystem.BasisZ.Normalize();
        XYZ orientationStart = startConnector.SecondaryConnector.CoordinateSystem.BasisY.Normalize();
        XYZ originEnd = endConnector.PrimaryConnector.Origin;
        XYZ directionEnd = endConnector.PrimaryConnector.CoordinateSystem.BasisZ.Normalize();
        XYZ orientationEnd = endConnector.PrimaryConnector.CoordinateSystem.BasisY.Normalize();
        XYZ startToEndVector = originEnd - originStart;
        XYZ endToStartVector = originStart - originEnd;

        // 判定
        bool isPerpendicular = Math.Abs(orientationStart.DotProduct(orientationEnd)) < 1E-6;
        bool isZDirectionCorrectForBusDuct = startToEndVector.DotProduct(directionStart) > 1E-6;
        bool isZDirectionCorrectForBranch = endToStartVector.DotProduct(directionEnd) > 1E-6;

        return isPerpendicular && isZDirectionCorrectForBusDuct && isZDirectionCorrectForBranch;
    }

    #endregion

    #region Fill群

    /// <summary>
    /// 一回曲がり用の配管を作成する。
    /// </summary>
    /// <param name="busDuctConnectorFactory">バスダクト配管構築用のFactoryを格納した変数</param>
    /// <param name="connectorFactory">コネクタ保存用のFactory</param>
    /// <param name="startConnector">スタートポイントを格納したFactory</param>
    /// <param name="endConnector">エンドポイントを格納したFactory</param>
    /// <param name="connectionPoints">接続後のデータ格納用の変数</param>
    /// <param name="isRouteAllocationEnabled">ルート割当を有効にするかどうか</param>
    private void FillOneBend(BusDuctConnectorFactory busDuctConnectorFactory, ConnectorFactory connectorFactory, ConnectorBase startConnector, ConnectorBase endConnector, List<XYZ> connectionPoints, bool isRouteAllocationEnabled)
    {
        // スタートポイントのOriginの取得、ベクトルの正規化
        var originStart = startConnector.SecondaryConnector.Origin;
        var directionStart = startConnector.SecondaryConnector.CoordinateSystem.BasisZ.Normalize();
        var originEnd = endConnector.PrimaryConnector.Origin;
        var directionEnd = endConnector.PrimaryConnector.CoordinateSystem.BasisZ.Normalize();

        // 始点から終点へのベクトル 
        var pointToPointVector = originEnd - originStart;
        var pointToPointVector_rev = originStart - originEnd;

        // These give the closest points between the two axis lines, solved from the 2×2 normal
        // equations with a = d = 1 for normalized directions. The denominator 1 - b² is about 1
        // because IsOneBend already required perpendicular axes.
        double a = 1;
        double b = directionStart.DotProduct(directionEnd);
        double d = 1;
        double e = directionStart.DotProduct(pointToPointVector);
        double f = directionEnd.DotProduct(pointToPointVector_rev);

        double denominator = a * d - b * b;
        // Example: start (0,0,0) facing (1,0,0) and end (5,5,0) facing (0,-1,0) give b = 0, e = 5
        // and f = 5, so s = 5, t = 5, and both points are (5,0,0).
        double s = (e * d - b * f) / denominator;
        double t = (a * f - b * e) / denominator;

        XYZ pointStart = originStart + s * directionStart;
        XYZ pointEnd = originEnd + t * directionEnd;

        // Averaging absorbs the tiny gap IsOneBend allowed (under 1E-6) and gives the corner where
        // the joiner is placed.
        XYZ proj = (pointStart + pointEnd) / 2;

        // The order is a run from the start to the corner, a joiner at the corner, then a run from
        // the newest connector's secondary origin to the end's primary origin. Reading the last
        // entry of Connectors is what chains the second run to the joiner.
        busDuctConnectorFactory.CreateBusDuctAndPJ(startConnector.SecondaryConnector.Origin, proj, connectionPoints, null, isRouteAllocationEnabled);
        connectorFactory.CreateJoiner(proj, endConnector.Position);
        busDuctConnectorFactory.CreateBusDuctAndPJ(connectorFactory.Connectors[connectorFactory.Connectors.Count - 1].SecondaryConnector.Origin, endConnector.PrimaryConnector.Origin, connectionPoints, null, isRouteAllocationEnabled);
    }

    /// <summary>
	/// ねじれなしの二回曲がり用の配管を作成する。
	/// </summary>
	/// <param name="busDuctConnectorFactory">バスダクト配管構築用のFactoryを格納した変数</param>
	/// <param name="connectorFactory">コネクタ保存用のFactory</param>
	/// <param name="startConnector">スタートポイントを格納したFactory</param>
	/// <param name="endConnector">エンドポイントを格納したFactory</param>
	/// <param name="connectionPoints">接続後のデータ格納用の変数</param>
	/// <param name="isRouteAllocationEnabled">ルート割当を有効にするかどうか</param>
	private void FillTwoBendTwistless(BusDuctConnectorFactory busDuctConnectorFactory, ConnectorFactory connectorFactory, ConnectorBase startConnector, ConnectorBase endConnector, List<XYZ> connectionPoints, bool isRouteAllocationEnabled)
	{
		XYZ originStart = startConnector.SecondaryConnector.Origin;
		XYZ originEnd = endConnector.PrimaryConnector.Origin;
		Transform transformStart = startConnector.SecondaryConnector.CoordinateSystem;
		Transform transformEnd = endConnector.PrimaryConnector.CoordinateSystem;
		XYZ directionStart = transformStart.BasisZ;
		XYZ directionEnd = transformEnd.BasisZ;
		// The start origin is projected onto the plane through the end origin normal to the end's
		// Z axis, and MidPoint lies halfway; the end side is mirrored, placing both bends at half
		// the distance. Example: start (0,0,0) facing (1,0,0) and end (10,3,0) facing (-1,0,0)
		// give StartProj (10,0,0), MidPoint (5,0,0), EndProj (0,3,0) and MidPoint2 (5,3,0).
		double startProj = (originStart - originEnd).DotProduct(directionEnd);
		XYZ StartProj = originStart - startProj * directionEnd;
		XYZ MidPoint = (originStart + StartProj) / 2.0;
		double endProj = (originEnd - originStart).DotProduct(directionStart);
		XYZ EndProj = originEnd - endProj * directionStart;
		XYZ MidPoint2 = (originEnd + EndProj) / 2.0;
		// The route is built as run, joiner, run, joiner, run. Each run after the first starts
		// from the secondary origin of the last connector in the list.
		busDuctConnectorFactory.CreateBusDuctAndPJ(startConnector.SecondaryConnector.Origin, MidPoint, connectionPoints, null, isRouteAllocationEnabled);
		connectorFactory.CreateJoiner(MidPoint, MidPoint2);
		busDuctConnectorFactory.CreateBusDuctAndPJ(connectorFactory.Connectors[connectorFactory.Connectors.Count - 1].SecondaryConnector.Origin, MidPoint2, connectionPoints, null, isRouteAllocationEnabled);
		connectorFactory.CreateJoiner(MidPoint2, originEnd);
		// ConvertUnit is called with the end origin after the second joiner and before the final
		// run to that origin, at the same point as in the twisted fill.
		busDuctConnectorFactory.ConvertUnit(endConnector.PrimaryConnector.Origin);
		busDuctConnectorFactory.CreateBusDuctAndPJ(connectorFactory.Connectors[connectorFactory.Connectors.Count - 1].SecondaryConnector.Origin, originEnd, connectionPoints, null, isRouteAllocationEnabled);
    }

	/// <summary>
	/// ねじれありの二回曲がり用の配管を作成する。
	/// </summary>
	/// <param name="busDuctConnectorFactory">バスダクト配管構築用のFactoryを格納した変数</param>
	/// <param name="connectorFactory">コネクタ保存用のFactory</param>
	/// <param name="startConnector">スタートポイントを格納したFactory</param>
	/// <param name="endConnector">エンドポイントを格納したFactory</param>
	/// <param name="connectionPoints">接続後のデータ格納用の変数</param>
	/// <param name="isRouteAllocationEnabled">ルート割当を有効にするかどうか</param>
	private void FillTwoBendTwisted(BusDuctConnectorFactory busDuctConnectorFactory, ConnectorFactory connectorFactory, ConnectorBase startConnector, ConnectorBase endConnector, List<XYZ> connectionPoints, bool isRouteAllocationEnabled)
	{
		XYZ originStart = startConnector.SecondaryConnector.Origin;
		XYZ originEnd = endConnector.PrimaryConnector.Origin;

		Transform transformStart = startConnector.SecondaryConnector.CoordinateSystem;
		Transform transformEnd = endConnector.PrimaryConnector.CoordinateSystem;

		List<XYZ> startConnectorCandidates = new List<XYZ>();

		XYZ p1_YBasisEnd;
		// Each candidate is where the start's Z axis meets the plane through the end origin whose
		// normal is the end's Y or X axis. An axis perpendicular to the start direction yields no
		// point.
		if (CalculateConnectorPosition(originStart, originEnd, transformStart.BasisZ, transformEnd.BasisY, out p1_YBasisEnd))
		{
			if (p1_YBasisEnd != null)
			{
				startConnectorCandidates.Add(p1_YBasisEnd);
			}
		}

		XYZ p2_XBasisEnd;
		if (CalculateConnectorPosition(originStart, originEnd, transformStart.BasisZ, transformEnd.BasisX, out p2_XBasisEnd))
		{
			if (p2_XBasisEnd != null)
			{
				startConnectorCandidates.Add(p2_XBasisEnd);
			}
		}

		// When neither axis gives a hit, the route cannot be filled and nothing is created.
		if (startConnectorCandidates.Count == 0)
		{
			TaskDialog.Show("Oops!", "補完できるルートが見つかりませんでした。");
			return;
		}
		// Of the possible bend points, the one nearer the start origin is used, which keeps the
		// first straight run the shorter of the two choices.
		XYZ startConnectorPosition = SelectClosestPosition(originStart, startConnectorCandidates);

		List<XYZ> endConnectorCandidates = new List<XYZ>();

		XYZ p1_YBasisStart;
		// This is the same construction mirrored. Example: start (0,0,0) facing (1,0,0) with
		// BasisY (0,0,1), and end (10,4,3) facing (0,0,-1) with BasisY (1,0,0), both with BasisX
		// (0,1,0). Only the Y axes give points: (10,0,0) for the start and (10,4,0) for the end.
		if (CalculateConnectorPosition(originEnd, originStart, transformEnd.BasisZ, transformStart.BasisY, out p1_YBasisStart))
		{
			if (p1_YBasisStart != null)
			{
				endConnectorCandidates.Add(p1_YBasisStart);
			}
		}

		XYZ p2_XBasisStart;
		if (CalculateConnectorPosition(originEnd, originStart, transformEnd.BasisZ, transformStart.BasisX, out p2_XBasisStart))
		{
			if (p2_XBasisStart != null)
			{
				endConnectorCandidates.Add(p2_XBasisStart);
			}
		}

		if (endConnectorCandidates.Count == 0)
		{
			TaskDialog.Show("Oops!", "補完できるルートが見つかりませんでした。");
			return;
		}
		XYZ endConnectorPosition = SelectClosestPosition(originEnd, endConnectorCandidates);

		// The route runs start → startConnectorPosition → endConnectorPosition → end, with a
		// joiner at each bend. In the example that is (0,0,0), (10,0,0), (10,4,0), (10,4,3).
		busDuctConnectorFactory.CreateBusDuctAndPJ(startConnector.SecondaryConnector.Origin, startConnectorPosition, connectionPoints, null, isRouteAllocationEnabled);
		connectorFactory.CreateJoiner(startConnectorPosition, endConnectorPosition);
		busDuctConnectorFactory.CreateBusDuctAndPJ(connectorFactory.Connectors[connectorFactory.Connectors.Count - 1].SecondaryConnector.Origin, endConnectorPosition, connectionPoints, null, isRouteAllocationEnabled);
		connectorFactory.CreateJoiner(endConnectorPosition, originEnd);
		busDuctConnectorFactory.ConvertUnit(endConnector.PrimaryConnector.Origin);
		busDuctConnectorFactory.CreateBusDuctAndPJ(connectorFactory.Connectors[connectorFactory.Connectors.Count - 1].SecondaryConnector.Origin, originEnd, connectionPoints, null, isRouteAllocationEnabled);
	}

	/// <summary>
	/// Axisに対して垂直なベクトルを算出
	/// </summary>
	private bool CalculateConnectorPosition(XYZ origin, XYZ target, XYZ direction, XYZ axis, out XYZ projection)
    {
        // Finds the point origin − distance·direction that lies on the plane through target with
        // normal axis, since (point − target)·axis is then zero. A direction nearly perpendicular
        // to axis never meets that plane, so false is returned with a null point.
        double dotProduct = direction.DotProduct(axis);
        if (Math.Abs(dotProduct) < 1E-6)
        {
            projection = null;
            return false;
        }

        // Example: origin (0,0,0), target (10,4,3), direction (1,0,0) and axis (1,0,0) give a
        // distance of -10, so the point is (10,0,0).
        double distance = (origin - target).DotProduct(axis) / dotProduct;
        projection = origin - distance * direction;
        return true;
    }

    /// <summary>
    /// 各ベクトルからOriginまでの距離を算出して、一番近くの点を取得
    /// </summary>
    private XYZ SelectClosestPosition(XYZ origin, List<XYZ> candidates)
    {
        if (candidates == null || candidates.Count == 0)
        {
            throw new InvalidOperationException("有効な交点が見つかりませんでした。");
        }

        // OrderBy is stable, so when distances are equal the earlier candidate, the one from the Y
        // axis, is returned.
        return candidates.OrderBy(p => (origin - p).GetLength()).First();
    }

	#endregion

	#endregion

	#region enum

	/// <summary>
	/// FillTypeで定義されている補完の形状
	/// </summary>
	private enum FillType
    {
        NoBend,
        OneBend,
        TwoBendTwistless,
        TwoBendTwisted,
        /// <summary>
        /// Impossible is the result when none of the four geometric tests match.
        /// </summary>
        Impossible
    }

    #endregion
}
