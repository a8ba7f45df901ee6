/*
 * Stretches Revit busducts by resolving the picked elements to busducts and walking their
 * connector chains in both directions. It checks that enough connectors exist, then hands the work
 * to one of two handlers, chosen by the application resource "RouteMode". Both handlers get this
 * service and call back into its helpers: guideline creation, allowed-axis rules, connection-point
 * building, alignment-plane picking, destination computation, deletion of affected parts, and
 * rebuilding along a path. TryCreateGuideLine and TryClearGuideLines open their own transactions.
 * DeleteComponents and CreateComponentFromStretchPath open none here.
 * CreateComponentFromStretchPath reads the start and end connectors already stored in the
 * connector factory.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using ObteRo.Models.Geometry;
using ObteRo.Models.Guideline;
using ObteRo.Models.StructuralComponent;
using ObteRo.SelectFilter;
using ObteRo.Utils;
using System.Collections;
using System.Windows.Media.Effects;
using static ObteRo.Models.StructuralComponent.ConnectorBase;
using static ObteRo.Models.StructuralComponent.Unit;

namespace ObteRo.Models.Routing.Stretch
{
    internal class BusductStretchService
    {


        /// <summary>
        /// Principal plane that a picked face or grid normal is projected onto. Default is the
        /// value the pick method sets before anything is classified, and it stays so when the pick
        /// fails.
        /// </summary>
        internal enum PrincipalPlaneType
        {
            XY,
            YZ,
            XZ,
            Default
        }




        private readonly BusDuctFactory _busDuctFactory;
        private readonly ComponentFactory  _componentFactory;
        private readonly ConnectorFactory _connectorFactory;
        private readonly BusDuctConnectorFactory _busDuctConnectorFactory;
        private readonly GuidelineFactory _guidlineFactory;
        /// <summary>
        /// Handler used when RouteMode is "GuideLine". It is built with this service so it can call
        /// the helpers below.
        /// </summary>
        private readonly GuideLineStretchService _guideHandler;
        /// <summary>
        /// Handler used for every other RouteMode value, including a missing resource or a missing
        /// application. It is also built with this service.
        /// </summary>
        private readonly SurfaceStretchService _refHandler;


        public BusductStretchService(
            BusDuctFactory busDuctFactory,
            ComponentFactory componentFactory,
            ConnectorFactory connectorFactory,
            BusDuctConnectorFactory busDuctConnectorFactory,
            GuidelineFactory guidlineFactory)
        {
            _busDuctFactory = busDuctFactory;
            _componentFactory = componentFactory;
            _connectorFactory = connectorFactory;
            _busDuctConnectorFactory = busDuctConnectorFactory;
            _guidlineFactory = guidlineFactory;

            // Both handlers are created after every factory field is assigned, so any callback
            // they make into this service sees initialized factories.
            _guideHandler = new GuideLineStretchService(this, _busDuctFactory, _connectorFactory);
            _refHandler = new SurfaceStretchService(this, _busDuctFactory, _connectorFactory);

          
        }





        /// <summary>
        ///  単一ストレッチ所属するバスダクトのストレッチを実行
        /// </summary>
        public bool ExecuteSingle(
    Element stretchElement,
    Func<bool> getIsClickMode,
    Func<double> getRouteLengthMm)
        {
            // ① Element → BusDuct を取得
            var busduct = _busDuctFactory.GetBusductByElement(stretchElement);
            // Each failed check shows a dialog and returns false before any handler runs, so no
            // model change is made on these paths.
            if (busduct == null)
            {
                TaskDialog.Show("注意", "指定したバスダクトが不正です。");
                return false;
            }

            // These are only the connectors directly above and below this one busduct. The full
            // chains come next.
            var upstreamConnector = GetFirstConnectorBase(busduct, true);
            var downstreamConnector = GetFirstConnectorBase(busduct, false);
            if (upstreamConnector == null || downstreamConnector == null)
            {
                TaskDialog.Show("注意", "選択したバスダクトに接続されている接続部材が見つかりませんでした。");
                return false;
            }

            var allUpstreamConnectorInfo = GetAllConnectorBases(busduct, true);
            var allDownstreamConnectorInfo = GetAllConnectorBases(busduct, false);
            // Each direction needs at least two connectors. For example, a busduct whose upstream
            // side ends at a single connector, with no busduct beyond it, fails here.
            if (allUpstreamConnectorInfo.Count < 2 || allDownstreamConnectorInfo.Count < 2)
            {
                TaskDialog.Show("注意", "ストレッチに必要な接続部材が不足しています。");
                return false;
            }

            bool success = true;
            // The `?.` and `as string` make a missing application or a non-string resource fall to
            // the surface handler rather than throw.
            if(System.Windows.Application.Current?.Resources["RouteMode"] as string == "GuideLine")
            {
                success = _guideHandler.ExecuteSingle(stretchElement, busduct, upstreamConnector, downstreamConnector, allUpstreamConnectorInfo, allDownstreamConnectorInfo, getIsClickMode, getRouteLengthMm); 
            }
            else
            {
                success = _refHandler.ExecuteSingle(stretchElement, busduct, upstreamConnector, downstreamConnector, allUpstreamConnectorInfo, allDownstreamConnectorInfo, getIsClickMode, getRouteLengthMm);
            }


            return success;

        }


        /// <summary>
        /// 複数ストレッチ用
        /// </summary>


        public bool ExecuteMultiple(
            IList<Element> stretchElements,
            Func<bool> getIsClickMode,
            Func<double> getRouteLengthMm)
        {
            // Any element that does not resolve to a busduct aborts the whole multi-stretch, even
            // if the others are valid.
            var selectedBusducts = new List<BusDuct>();

            foreach (var stretchElement in stretchElements)
            {
                // ① Element → BusDuct を取得
                var busduct = _busDuctFactory.GetBusductByElement(stretchElement);
                if (busduct == null)
                {
                    TaskDialog.Show("注意", "指定したバスダクトが不正です。");
                    return false;
                }

                selectedBusducts.Add(busduct);
            }



            // 対応したバスダクリストを取得
            var orderedBusductss = GetOrderedBudsuctsIfContinuous(selectedBusducts);

            // A null result means the selection is not one unbroken run along the chain through
            // the first selected busduct.
            if (orderedBusductss == null)
            {
                TaskDialog.Show("注意", "連続していない");
                return false;
            }



            // ② バスダクトのグループ分け
            var groupedBusducts = GetGroupedBusducts(orderedBusductss);

            // The ends of the run come from the ordered groups: the first busduct of the first
            // group and the last busduct of the last group. The upstream and downstream chains are
            // walked outward from those two.
            var firstBusduct = groupedBusducts[0][0];
            var lastBusductGroup = groupedBusducts[groupedBusducts.Count - 1];
            var lastBusduct = lastBusductGroup[lastBusductGroup.Count - 1];

            var upstreamConnector = GetFirstConnectorBase(firstBusduct, true);
            var downstreamConnector = GetFirstConnectorBase(lastBusduct, false);

            if (upstreamConnector == null || downstreamConnector == null)
            {
                TaskDialog.Show("注意", "選択したバスダクトに接続されている接続部材が見つかりませんでした。");
                return false;
            }

            var allUpstreamConnectorInfo = GetAllConnectorBases(firstBusduct, true);
            var allDownstreamConnectorInfo = GetAllConnectorBases(lastBusduct, false);
            if (allUpstreamConnectorInfo.Count < 2 || allDownstreamConnectorInfo.Count < 2)
            {
                TaskDialog.Show("注意", "ストレッチに必要な接続部材が不足しています。");
                return false;
            }


            bool success;

            if (System.Windows.Application.Current?.Resources["RouteMode"] as string == "GuideLine")
            {
                // The handlers receive both the selection in its original order and the ordered,
                // grouped busducts.
                success = _guideHandler.ExecuteMultiple(selectedBusducts, groupedBusducts, upstreamConnector, downstreamConnector, allUpstreamConnectorInfo, allDownstreamConnectorInfo, getIsClickMode, getRouteLengthMm);
            }
            else
            {
                success = _refHandler.ExecuteMultiple(selectedBusducts, groupedBusducts, upstreamConnector, downstreamConnector, allUpstreamConnectorInfo, allDownstreamConnectorInfo, getIsClickMode, getRouteLengthMm);
            }


            return success;
        }












        /// <summary>
        /// Clears the guidelines inside a transaction of its own. Any exception is shown in an
        /// error dialog and swallowed, so callers can use it on cleanup paths without further
        /// handling.
        /// </summary>
        internal void TryClearGuideLines()
        {
            try
            {
                using (var t = new Transaction(RevitApi.Doc, "ClearGuideLines (cleanup)"))
                {
                    t.Start();
                    _guidlineFactory.ClearGuideLines();
                    t.Commit();
                }
            }
            catch (Exception ex)
            {
                TaskDialog.Show("エラー", ex.Message);
            }
        }



        /// <summary>
        /// バスダクトをグループ分けする処理（PJ区切り）
        /// </summary>

        internal List<List<BusDuct>> GetGroupedBusducts(List<BusDuct> busducts)
        {

            // Splits an ordered run into groups. A busduct joins the current group only when the
            // connector directly above it is a PJ; any other upper connector, or none, starts a
            // new group. Example: [A, B, C] with a PJ above B and a non-PJ above C gives [[A, B],
            // [C]]. An empty input gives an empty list.
            var result = new List<List<BusDuct>>();
            var currentGroup = new List<BusDuct>();

            for (int i = 0; i < busducts.Count; i++)
            {
                var busduct = busducts[i];

                // 最初の要素はそのまま追加
                if (i == 0)
                {
                    currentGroup.Add(busduct);
                    continue;
                }

                var upperConnector = _componentFactory.GetUpperConnectorBase(busduct.PrimaryConnector);

                // 分岐（PJ）直後の場合は同じグループに追加
                if (upperConnector?.GetConnectorType() == ConnectorBaseType.PJ)
                {
                    currentGroup.Add(busduct);
                }
                else
                {
                    // 分岐以外ならグループを切る
                    result.Add(currentGroup);
                    // Collection expression: a new group holding just this busduct. The closed
                    // group was already added to the result.
                    currentGroup = [busduct];
                }
            }

            // 最後のグループを追加
            if (currentGroup.Count > 0)
            {
                result.Add(currentGroup);
            }

            return result;
        }

        /// <summary>
        /// 接続部材を取得（上流または下流）
        /// </summary>

        internal ConnectorBase GetFirstConnectorBase(BusDuct busDuct, bool isUpstream)
        {
            // Upstream uses the busduct's primary connector and downstream uses its secondary
            // connector. The same pairing is used by every chain walk below.
            if (isUpstream)
            {
                return _componentFactory.GetUpperConnectorBase(busDuct.PrimaryConnector);
            }
            else
            {
                return _componentFactory.GetLowerConnectorBase(busDuct.SecondaryConnector);
            }
        }
        /// <summary>
        /// 指定した方向でバスダクトの全接続部材を取得
        /// </summary>

        internal List<ConnectorBase> GetAllConnectorBases(BusDuct busDuct, bool isUpstream)
        {
            // Walks away from the busduct, taking the connector on the chosen side and then
            // stepping to the busduct beyond that connector, until no connector is found. The
            // result runs nearest first and includes a terminal connector that has no busduct
            // beyond it. Example: busduct → connector C1 → busduct → connector C2 → nothing gives
            // [C1, C2].
            var connectorBases = new List<ConnectorBase>();

            // The step expression reads the connector just added. The loop body either adds one or
            // breaks, so the list is never empty when this runs.
            for (var d = busDuct; d != null; d = isUpstream ? _componentFactory.GetUpperBusduct(connectorBases[connectorBases.Count - 1]!.PrimaryConnector) : _componentFactory.GetLowerBusduct(connectorBases[connectorBases.Count - 1]!.SecondaryConnector))
            {
                var connectorBase = isUpstream ?
                     _componentFactory.GetUpperConnectorBase(d.PrimaryConnector) :
                     _componentFactory.GetLowerConnectorBase(d.SecondaryConnector);

                if (connectorBase == null) break;

                connectorBases.Add(connectorBase);


            }

            return connectorBases;

        }

        internal List<ConnectorBase> GetConnectorBasesBetween(BusDuct upstreamBusduct, BusDuct downstreamBusduct)
        {
            // Collects the downstream connectors from upstreamBusduct up to, but not including,
            // the lower connector of downstreamBusduct, comparing busducts by element Id. If both
            // arguments are the same busduct, the result is empty. If downstreamBusduct is never
            // reached, the walk runs to the end of the chain.
            var connectorBases = new List<ConnectorBase>();

            for (var d = upstreamBusduct; d != null && d.FamilyInstance.Id != downstreamBusduct.FamilyInstance.Id; d = _componentFactory.GetLowerBusduct(connectorBases[connectorBases.Count - 1]!.SecondaryConnector))
            {
                var connectorBase = _componentFactory.GetLowerConnectorBase(d.SecondaryConnector);

                if (connectorBase == null) break;

                connectorBases.Add(connectorBase);


            }

            return connectorBases;

        }

        /// <summary>
        /// 指定した方向でバスダクトの全バスダクトを取得
        /// </summary>

        internal List<BusDuct> GetAllBusDucts(BusDuct busDuct, bool isUpstream)
        {
            // Collects the busducts beyond the given one, excluding the start, nearest first. It
            // stops when the side has no connector or the connector has no busduct beyond it, as
            // at a chain end.
            var busducts = new List<BusDuct>();

            for (var d = busDuct; d != null; d = busducts[busducts.Count - 1])
            {
                var connectorBase = isUpstream ?
                     _componentFactory.GetUpperConnectorBase(d.PrimaryConnector) :
                     _componentFactory.GetLowerConnectorBase(d.SecondaryConnector);

                if (connectorBase == null) break;

                // The busduct is found from the far side of the connector: primary going upstream,
                // secondary going downstream. The loop then continues from it.
                var busduct = isUpstream ? _componentFactory.GetUpperBusduct(connectorBase.PrimaryConnector) : _componentFactory.GetLowerBusduct(connectorBase.SecondaryConnector);

                if (busduct == null) break;

                busducts.Add(busduct);
            }

            return busducts;

        }

        /// <summary>
        /// バスダクトが連続しているかを判定する処理
        /// </summary>

        internal List<BusDuct>? GetOrderedBudsuctsIfContinuous(List<BusDuct> selectedBusducts)
        {
            // 最初のバスダクトを取得

            var firstSelectedBusduct = selectedBusducts.First();

            // Builds the whole line through the first selected busduct, from the far upstream end
            // to the far downstream end. The upstream list comes nearest first, so it is reversed
            // before the first busduct and the downstream list are appended. Example: upstream
            // [U1, U2] and downstream [D1] give [U2, U1, S, D1].
            var baseBusducts = new List<BusDuct>();

            // First() throws on an empty selection, so callers must pass at least one busduct.
            baseBusducts.AddRange(GetAllBusDucts(firstSelectedBusduct, true));
            baseBusducts.Reverse();

            baseBusducts.Add(firstSelectedBusduct);
            baseBusducts.AddRange(GetAllBusDucts(firstSelectedBusduct, false));

            // 選択されたバスダクトのIDセットを作成

            var selectedBusductIds = new HashSet<string>();

            // Ids are compared as strings in a set, so duplicate selections count once. The window
            // size below is the number of distinct busducts.
            foreach (var selectedId in selectedBusducts.Select(b => b.FamilyInstance.Id.ToString()))
            {
                selectedBusductIds.Add(selectedId);
            }

            // baseBusducts をスライディングウィンドウでスキャンして、一致チェック
            var selectedCount = selectedBusductIds.Count;

            // Slides a window as wide as the selection over the line and returns the first window
            // whose Id set equals the selection. The returned list is in line order, upstream to
            // downstream. Example: line [U2, U1, S, D1, D2] with selection {D1, S} matches at i =
            // 2 and returns [S, D1]. A gap in the selection never matches, so the result is null.
            for (int i = 0; i <= baseBusducts.Count - selectedCount; i++)
            {
                var candidateBusducts = new List<BusDuct>();

                candidateBusducts.AddRange(baseBusducts.Skip(i).Take(selectedCount));

                // 現在のウィンドウのIDセットを作成（順番不問）
                var candidateBusductIds = new HashSet<string>();

                foreach (var candidateId in candidateBusducts.Select(b => b.FamilyInstance.Id.ToString()))
                {
                    candidateBusductIds.Add(candidateId);
                }

                // IDのセットが完全一致するか判定
                if (selectedBusductIds.SetEquals(candidateBusductIds))
                {
                    return candidateBusducts; // 一致したインスタンス群
                }
            }

            return null;
        }
        /// <summary>
        /// 始点終点の指示でストレッチを実行する場合に変数に入れる変数を作成する処理
        /// </summary>

        internal List<ConnectorBase> GetPickConnectorBases(List<ConnectorBase> allConnectorBases)
        {
            // Takes connectors from the start of a chain until their connection points cover a
            // running target. The target starts at 3 and rises by one for each PJ or Unit met
            // after the first connector, while more than one point is still needed. Chains shorter
            // than two return an empty list.
            var pickedConnectorBases = new List<ConnectorBase>();

            if (allConnectorBases == null || allConnectorBases.Count < 2)
            {
                return [];
            }


            int currentCodeValue = 0;
            int totalCodeValue = 3;

            for (int i = 0; i < allConnectorBases.Count; i++)
            {
                var codeBetween = totalCodeValue - currentCodeValue;
                if (i > 0 && codeBetween > 1)
                {
                    // Example with every ConnectionPointCount equal to 1 and a PJ at index 1: the
                    // total becomes 4 there, and the loop stops after index 3 with four connectors
                    // picked.
                    if (allConnectorBases[i].GetConnectorType() == ConnectorBaseType.PJ || allConnectorBases[i] is Unit)
                    {
                        totalCodeValue++;
                    }

                }
                currentCodeValue += allConnectorBases[i].ConnectionPointCount;

                pickedConnectorBases.Add(allConnectorBases[i]);

                // If the chain runs out before the target is reached, every connector is returned.
                if (currentCodeValue >= totalCodeValue)
                {
                    break;
                }
            }

            return pickedConnectorBases;
        }

        internal bool CreateGuideLineSingleBusduct(BusDuct busduct, ConnectorBase upstreamConnectorBase, ConnectorBase downstreamConnectorBase)
        {

            // Only busducts placed by a point location can carry a guideline. Others return false
            // without opening a transaction.
            if (busduct.FamilyInstance.Location is not LocationPoint lp)
                return false;

            // The guideline passes through the busduct's location point and is oriented by its
            // primary connector's axes.
            return TryCreateGuideLine(lp.Point, busduct.PrimaryConnector.CoordinateSystem.BasisX, busduct.PrimaryConnector.CoordinateSystem.BasisY, busduct.PrimaryConnector.CoordinateSystem.BasisZ, upstreamConnectorBase, downstreamConnectorBase).Success;



        }


        internal (bool Success, List<ModelCurve> CreatedGuideLines) CreateGuideLineMultipleBusducts(List<BusDuct> busducts, ConnectorBase upstreamConnectorBase, ConnectorBase downstreamConnectorBase)
        {
            // Several busducts share one guideline through the average of their location points,
            // oriented by the first busduct's primary connector.
            var basePoint = CaluculateBusductsMidPoint(busducts);

            var primaryConnector = busducts[0].PrimaryConnector;
            var basisX = primaryConnector.CoordinateSystem.BasisX;
            var basisY = primaryConnector.CoordinateSystem.BasisY;
            var basisZ = primaryConnector.CoordinateSystem.BasisZ;

            return TryCreateGuideLine(basePoint, basisX, basisY, basisZ, upstreamConnectorBase, downstreamConnectorBase);


        }

        internal (bool Success, List<ModelCurve> CreatedGuideLines) TryCreateGuideLine(XYZ basePoint, XYZ directionX, XYZ directionY, XYZ directionZ, ConnectorBase upstreamConnectorBase, ConnectorBase downstreamConnectorBase)
        {


            var connectorBases = new List<ConnectorBase>();
            // The two connectors are sorted by type, so each unordered pair of types reaches one
            // case. The case tuples below are written in that sorted order, whichever end is
            // upstream.
            connectorBases.AddRange(new[] { upstreamConnectorBase, downstreamConnectorBase }.OrderBy(c => c.GetConnectorType()));



            var orderedConnectorBases = connectorBases.ToArray();


            var result = (orderedConnectorBases[0].GetConnectorType(), orderedConnectorBases[1].GetConnectorType());


            // The transaction is disposed in finally. It is committed only when the switch
            // completes, and it is committed whether success is true or false.
            var t = new Transaction(RevitApi.Doc, "CreateGuidline");
            try
            {

                t.Start();
                ConnectorBaseType tempUpstreamType = ConnectorBaseType.UNDEFINED;
                ConnectorBaseType tempDownstreamType = ConnectorBaseType.UNDEFINED;
                bool success = true;

                var createGuideLines = new List<ModelCurve>();

                switch (result)
                {
                    // Two PJs allow both axes, so one guideline is made along X and one along Y,
                    // both sharing Z.
                    case (ConnectorBaseType.PJ, ConnectorBaseType.PJ):
                        createGuideLines.Add(_guidlineFactory.CreateGuideLine(basePoint, directionX, directionZ));
                        createGuideLines.Add(_guidlineFactory.CreateGuideLine(basePoint, directionY, directionZ));
                        break;
                    case (ConnectorBaseType.PJ, ConnectorBaseType.HZ):
                    case (ConnectorBaseType.HL, ConnectorBaseType.HZ):
                    case (ConnectorBaseType.HL, ConnectorBaseType.PJ):
                    case (ConnectorBaseType.HL, ConnectorBaseType.HL):
                    case (ConnectorBaseType.HZ, ConnectorBaseType.HZ):
                        createGuideLines.Add(_guidlineFactory.CreateGuideLine(basePoint, directionX, directionZ));
                        break;
                    case (ConnectorBaseType.PJ, ConnectorBaseType.VZ):
                    case (ConnectorBaseType.VZ, ConnectorBaseType.VZ):
                    case (ConnectorBaseType.VL, ConnectorBaseType.VZ):
                    case (ConnectorBaseType.VL, ConnectorBaseType.PJ):
                    case (ConnectorBaseType.VL, ConnectorBaseType.VL):
                        createGuideLines.Add(_guidlineFactory.CreateGuideLine(basePoint, directionY, directionZ));
                        break;
                    // A PJ with an HLVL connector makes one guideline, along X or Y, depending on
                    // which face of the HLVL the run attaches to. IsMatchingHLVLPair only returns
                    // HL or VL, so the final else is not reached through it.
                    case (ConnectorBaseType.PJ, ConnectorBaseType.HLVLR):
                    case (ConnectorBaseType.PJ, ConnectorBaseType.HLVLL):
                        tempDownstreamType = IsMatchingHLVLPair(orderedConnectorBases[1], upstreamConnectorBase);
                        if (tempDownstreamType == ConnectorBaseType.HL)
                        {
                            createGuideLines.Add(_guidlineFactory.CreateGuideLine(basePoint, directionX, directionZ));
                        }
                        else if (tempDownstreamType == ConnectorBaseType.VL)
                        {
                            createGuideLines.Add(_guidlineFactory.CreateGuideLine(basePoint, directionY, directionZ));
                        }
                        else
                        {
                            success = false;
                        }
                        break;
                    case (ConnectorBaseType.HL, ConnectorBaseType.HLVLR):
                    case (ConnectorBaseType.HL, ConnectorBaseType.HLVLL):
                    case (ConnectorBaseType.HZ, ConnectorBaseType.HLVLR):
                    case (ConnectorBaseType.HZ, ConnectorBaseType.HLVLL):
                        // The X guideline is added in every case here. Success reports only
                        // whether the HLVL connector resolved to HL, matching the horizontal
                        // connector on the other end.
                        tempDownstreamType = IsMatchingHLVLPair(orderedConnectorBases[1], upstreamConnectorBase);
                        success = tempDownstreamType == ConnectorBaseType.HL;
                        createGuideLines.Add(_guidlineFactory.CreateGuideLine(basePoint, directionX, directionZ));
                        break;
                    case (ConnectorBaseType.VL, ConnectorBaseType.HLVLR):
                    case (ConnectorBaseType.VL, ConnectorBaseType.HLVLL):
                    case (ConnectorBaseType.VZ, ConnectorBaseType.HLVLR):
                    case (ConnectorBaseType.VZ, ConnectorBaseType.HLVLL):
                        // Same as the horizontal group, for vertical connectors. The Y guideline
                        // is always added, and success requires the HLVL connector to resolve to
                        // VL.
                        tempDownstreamType = IsMatchingHLVLPair(orderedConnectorBases[1], upstreamConnectorBase);
                        success = tempDownstreamType == ConnectorBaseType.VL;
                        createGuideLines.Add(_guidlineFactory.CreateGuideLine(basePoint, directionY, directionZ));
                        break;
                    case (ConnectorBaseType.HLVLR, ConnectorBaseType.HLVLR):
                    case (ConnectorBaseType.HLVLR, ConnectorBaseType.HLVLL):
                    case (ConnectorBaseType.HLVLL, ConnectorBaseType.HLVLL):
                        tempUpstreamType = IsMatchingHLVLPair(orderedConnectorBases[0], upstreamConnectorBase);
                        tempDownstreamType = IsMatchingHLVLPair(orderedConnectorBases[1], upstreamConnectorBase);
                        // Two HLVL connectors give a guideline only when both resolve to the same
                        // orientation. A mixed HL and VL result gives success false with no
                        // guideline.
                        switch ((tempUpstreamType, tempDownstreamType))
                        {
                            case (ConnectorBaseType.HL, ConnectorBaseType.HL):
                                createGuideLines.Add(_guidlineFactory.CreateGuideLine(basePoint, directionX, directionZ));
                                break;
                            case (ConnectorBaseType.VL, ConnectorBaseType.VL):
                                createGuideLines.Add(_guidlineFactory.CreateGuideLine(basePoint, directionY, directionZ));
                                break;
                            default:
                                success = false;
                                break;
                        }
                        break;
                    // Any other type pair, including UNDEFINED, gives success false with an empty
                    // list. The empty transaction is still committed.
                    default:
                        success = false;
                        break;
                }



                t.Commit();
                return (success, createGuideLines);
            }
            finally
            {
                t?.Dispose();
            }


        }

        internal XYZ CaluculateBusductsMidPoint(List<BusDuct> busducts)
        {
            // Busducts without a point location are skipped. If none has one, Average throws on
            // the empty sequence.
            var points = new List<XYZ>();
            foreach (var busduct in busducts)
            {
                if (busduct.FamilyInstance.Location is LocationPoint p)
                {
                    points.Add(p.Point);
                }
            }


            return new XYZ(
                points.Average(point => point.X),
                points.Average(point => point.Y),
                points.Average(point => point.Z)
            );
        }


        /// <summary>
        /// Applies the same pairing rules as TryCreateGuideLine but only reports which axes may
        /// stretch, with no model change. Unlisted pairs leave both flags false.
        /// </summary>
        internal (bool allowXAxisStretch, bool allowYAxisStretch) GetAllowedAxes(ConnectorBase upstreamConnectorBase, ConnectorBase downstreamConnectorBase)
        {
            var connectorBases = new List<ConnectorBase>();
            connectorBases.AddRange(new[] { upstreamConnectorBase, downstreamConnectorBase }.OrderBy(c => c.GetConnectorType()));



            var orderedConnectorBases = connectorBases.ToArray();


            var result = (orderedConnectorBases[0].GetConnectorType(), orderedConnectorBases[1].GetConnectorType());


            bool useXAxis = false;
            bool useYAxis = false;

            switch (result)
            {
                case (ConnectorBaseType.PJ, ConnectorBaseType.PJ):
                    useXAxis = true;
                    useYAxis = true;
                    break;
                case (ConnectorBaseType.PJ, ConnectorBaseType.HZ):
                case (ConnectorBaseType.HL, ConnectorBaseType.HZ):
                case (ConnectorBaseType.HL, ConnectorBaseType.PJ):
                case (ConnectorBaseType.HL, ConnectorBaseType.HL):
                case (ConnectorBaseType.HZ, ConnectorBaseType.HZ):
                    useXAxis = true;
                    break;
                case (ConnectorBaseType.PJ, ConnectorBaseType.VZ):
                case (ConnectorBaseType.VZ, ConnectorBaseType.VZ):
                case (ConnectorBaseType.VL, ConnectorBaseType.VZ):
                case (ConnectorBaseType.VL, ConnectorBaseType.PJ):
                case (ConnectorBaseType.VL, ConnectorBaseType.VL):
                    useYAxis = true;
                    break;
                case (ConnectorBaseType.PJ, ConnectorBaseType.HLVLR):
                case (ConnectorBaseType.PJ, ConnectorBaseType.HLVLL):
                    var hLVLType = IsMatchingHLVLPair(orderedConnectorBases[1], upstreamConnectorBase);
                    // At most one flag is set here, because the HLVL result is either HL or VL.
                    useXAxis = hLVLType == ConnectorBaseType.HL;
                    useYAxis = hLVLType == ConnectorBaseType.VL;
                    break;

                case (ConnectorBaseType.HL, ConnectorBaseType.HLVLR):
                case (ConnectorBaseType.HL, ConnectorBaseType.HLVLL):
                case (ConnectorBaseType.HZ, ConnectorBaseType.HLVLR):
                case (ConnectorBaseType.HZ, ConnectorBaseType.HLVLL):
                    hLVLType = IsMatchingHLVLPair(orderedConnectorBases[1], upstreamConnectorBase);
                    useXAxis = hLVLType == ConnectorBaseType.HL;
                    break;
                case (ConnectorBaseType.VL, ConnectorBaseType.HLVLR):
                case (ConnectorBaseType.VL, ConnectorBaseType.HLVLL):
                case (ConnectorBaseType.VZ, ConnectorBaseType.HLVLR):
                case (ConnectorBaseType.VZ, ConnectorBaseType.HLVLL):
                    hLVLType = IsMatchingHLVLPair(orderedConnectorBases[1], upstreamConnectorBase);
                    useYAxis = hLVLType == ConnectorBaseType.VL;
                    break;

                case (ConnectorBaseType.HLVLR, ConnectorBaseType.HLVLR):
                case (ConnectorBaseType.HLVLR, ConnectorBaseType.HLVLL):
                case (ConnectorBaseType.HLVLL, ConnectorBaseType.HLVLL):
                    var pair1Type = IsMatchingHLVLPair(orderedConnectorBases[0], upstreamConnectorBase);
                    var pair2Type = IsMatchingHLVLPair(orderedConnectorBases[1], upstreamConnectorBase);

                    // Both HLVL connectors must agree. Mixed results leave both axes disallowed.
                    useXAxis = pair1Type == ConnectorBaseType.HL && pair2Type == ConnectorBaseType.HL;
                    useYAxis = pair1Type == ConnectorBaseType.VL && pair2Type == ConnectorBaseType.VL;

                    break;

            }

            return (useXAxis, useYAxis);


        }

        /// <summary>
        /// 接続したHLVLVLとどちらの向きの面に接続しているかを特定する処理
        /// </summary>

        internal ConnectorBaseType IsMatchingHLVLPair(ConnectorBase connectorBase, ConnectorBase upstreamConnectorBase)
        {
            // The comparison depends on whether the connector is the upstream end. As upstream,
            // its secondary X axis is checked against its primary Y axis; otherwise its primary X
            // is checked against its secondary Y. Non-parallel axes give VL and parallel axes give
            // HL. No other value is returned.
            if (connectorBase == upstreamConnectorBase)
            {
                var normalizedBasisX = connectorBase.SecondaryConnector.CoordinateSystem.BasisX.Normalize();
                var normalizedBasisY = connectorBase.PrimaryConnector.CoordinateSystem.BasisY.Normalize();

                if (!normalizedBasisX.IsParallelTo(normalizedBasisY))
                {
                    return ConnectorBaseType.VL;
                }

                return ConnectorBaseType.HL;
            }
            else
            {
                var normalizedBasisX = connectorBase.PrimaryConnector.CoordinateSystem.BasisX.Normalize();
                var normalizedBasisY = connectorBase.SecondaryConnector.CoordinateSystem.BasisY.Normalize();

                if (!normalizedBasisX.IsParallelTo(normalizedBasisY))
                {
                    return ConnectorBaseType.VL;
                }

                return ConnectorBaseType.HL;
            }

        }



        internal (List<(ConnectorBaseType type, XYZ point)>, List<(ConnectorBaseType type, XYZ point)>) GetConnectionPoints(List<ConnectorBase> upstreamPickConnectorBases, List<ConnectorBase> downstreamPickConnectorBases, XYZ destination, List<ConnectorBase>? betweenAllConnectorBases = null, bool isUpStreamParallel = false, bool isDownStreamParallel = false)
        {
            // Builds the point lists that the upstream and downstream sides will follow. The
            // stretch displacement is applied only to each list's first point. The pick lists and
            // betweenAllConnectorBases are changed in place.
            var upstreamConnectionPoints = new List<(ConnectorBaseType, XYZ)>();


            // With a parallel upstream side, connectors move from the front of the between list to
            // the front of the pick list. The move covers PJs up to and including the first
            // non-PJ. Example: between [PJ1, PJ2, HL, PJ3] and picks [A] become picks [HL, PJ2,
            // PJ1, A] and between [PJ3].
            if (isUpStreamParallel && betweenAllConnectorBases != null)
            {
                int i = 0;
                while (i < betweenAllConnectorBases.Count)
                {
                    if (betweenAllConnectorBases[i].GetConnectorType() != ConnectorBaseType.PJ)
                    {
                        upstreamPickConnectorBases.Insert(0, betweenAllConnectorBases[i]);
                        betweenAllConnectorBases.RemoveAt(i);
                        break;

                    }
                    // After RemoveAt, the next item shifts into index i, so i does not need to
                    // increase.
                    upstreamPickConnectorBases.Insert(0, betweenAllConnectorBases[i]);
                    betweenAllConnectorBases.RemoveAt(i);

                }


            }


            foreach (var connectorBase in upstreamPickConnectorBases)
            {
                // Each connector type has its own strategy that appends its raw points to the
                // shared upstream list. The order of this loop therefore sets the point order.
                StretchStrategyFactory.GetUpstreamStrategy(connectorBase.GetConnectorType()).BuildRawPoints(upstreamConnectionPoints, connectorBase, isUpStreamParallel);
            }



            var downstreamConnectionPoints = new List<(ConnectorBaseType, XYZ)>();

            // Mirrors the upstream case from the end of the between list, taking trailing PJs and
            // then the last non-PJ. Run after the upstream step, it sees only what that step left.
            if (isDownStreamParallel && betweenAllConnectorBases != null)
            {
                int i = betweenAllConnectorBases.Count - 1;

                while (i >= 0)
                {
                    if (betweenAllConnectorBases[i].GetConnectorType() != ConnectorBaseType.PJ)
                    {
                        downstreamPickConnectorBases.Insert(0, betweenAllConnectorBases[i]);
                        betweenAllConnectorBases.RemoveAt(i);
                        break;

                    }

                    downstreamPickConnectorBases.Insert(0, betweenAllConnectorBases[i]);
                    betweenAllConnectorBases.RemoveAt(i);
                    i--;

                }


            }

            foreach (var connectorBase in downstreamPickConnectorBases)
            {
                StretchStrategyFactory.GetDownstreamStrategy(connectorBase.GetConnectorType()).BuildRawPoints(downstreamConnectionPoints, connectorBase, isDownStreamParallel);
            }





            // PJ points on the segment from the first point to its moved position are dropped
            // before the move, so the stretched segment does not keep PJs it passes over. Both
            // lists must be non-empty here.
            RemoveStretchBetweenPJ(upstreamConnectionPoints, upstreamConnectionPoints[0].Item2, upstreamConnectionPoints[0].Item2 + destination);


            // Destination is a displacement vector, as produced by TryComputeDestination, so it is
            // added to the point rather than replacing it.
            upstreamConnectionPoints[0] = (upstreamConnectionPoints[0].Item1, upstreamConnectionPoints[0].Item2 + destination);
            // A trailing Unit point is dropped from the list.
            if (_connectorFactory.IsUnit(upstreamConnectionPoints[upstreamConnectionPoints.Count - 1].Item1))
            {
                upstreamConnectionPoints.RemoveAt(upstreamConnectionPoints.Count - 1);
            }




            RemoveStretchBetweenPJ(downstreamConnectionPoints, downstreamConnectionPoints[0].Item2, downstreamConnectionPoints[0].Item2 + destination);
            downstreamConnectionPoints[0] = (downstreamConnectionPoints[0].Item1, downstreamConnectionPoints[0].Item2 + destination);
            if (_connectorFactory.IsUnit(downstreamConnectionPoints[downstreamConnectionPoints.Count - 1].Item1))
            {
                downstreamConnectionPoints.RemoveAt(downstreamConnectionPoints.Count - 1);
            }


            return (upstreamConnectionPoints, downstreamConnectionPoints);
        }



        internal void RemoveStretchBetweenPJ(List<(ConnectorBaseType type, XYZ point)> points, XYZ start, XYZ end)
        {

            // Only PJ-typed points are removed, and only those lying on the start-to-end segment
            // as judged by the geometry helper. All other points are kept.
            points.RemoveAll(p => p.type == ConnectorBaseType.PJ && GeometryUtils.IsPointOnSegment(start, end, p.point));

        }

        internal void CreateComponentFromStretchPath(List<XYZ> stretchPath)
        {
            // Requires at least two path points, the connector factory, its end connector and at
            // least one start connector. Each missing piece shows a dialog and returns before
            // anything is created.
            if (stretchPath == null || stretchPath.Count < 2)
            {
                TaskDialog.Show("注意", "ストレッチ経路の点が不足しています。");
                return;
            }

            if (_connectorFactory == null)
            {
                TaskDialog.Show("エラー", "_connectorFactory が初期化されていません。");
                return;
            }

            if (_connectorFactory.EndConnector == null)
            {
                TaskDialog.Show("注意", "終端コネクタが未設定です。内部で SetFinalSelectedConnector が呼ばれているか確認してください。");
                return;
            }

            // stretchPath から重複点を除去してパスを作成
            var destinations = new List<XYZ>();
            // Only consecutive duplicates within 1e-6 are dropped, so a path that returns to an
            // earlier point keeps that point.
            foreach (var p in stretchPath)
            {
                if (destinations.Count == 0 || !AlmostEqual(destinations[destinations.Count - 1], p))
                {
                    destinations.Add(p);
                }
            }

            if (destinations.Count < 2)
            {
                TaskDialog.Show("注意", "有効なストレッチ経路がありません（同一点のみ）。");
                return;
            }



            if (_connectorFactory.Connectors == null || _connectorFactory.Connectors.Count == 0)
            {
                TaskDialog.Show("注意", "開始側コネクタが未設定です。内部で SetFirstSelectedConnector が呼ばれているか確認してください。");
                return;
            }


            // destinations[0] seeds the fixed points. The first busduct starts at the secondary
            // origin of the last stored connector, not at destinations[0], and runs to
            // destinations[1].
            var fixedPoints = new List<XYZ> { destinations[0] };
            _busDuctConnectorFactory.CreateBusDuctAndPJ(_connectorFactory.Connectors[_connectorFactory.Connectors.Count - 1].SecondaryConnector.Origin, destinations[1], fixedPoints, null, true);


            for (int i = 2; i < destinations.Count; i++)
            {


                // The comparison uses the last fixed point as it stands after the factory calls. A
                // destination equal to it creates nothing.
                if (!AlmostEqual(fixedPoints[fixedPoints.Count - 1], destinations[i]))
                {


                    // Each later point gets a joiner from the last fixed point to it, and the
                    // factory converts the part at that point. Every point except the final one
                    // also gets a busduct and PJ from the last connector.
                    _connectorFactory.CreateJoiner(fixedPoints[fixedPoints.Count - 1], destinations[i]);
                    _busDuctConnectorFactory.ConvertUnit(destinations[i]);

                    if (i != destinations.Count - 1)
                    {
                        _busDuctConnectorFactory.CreateBusDuctAndPJ(_connectorFactory.Connectors[_connectorFactory.Connectors.Count - 1].SecondaryConnector.Origin, destinations[i], fixedPoints, null, true);
                    }



                }


            }


            // The path always closes with a busduct from the last stored connector to the end
            // connector's primary origin, whatever the final path point was.
            _busDuctConnectorFactory.CreateBusDuctAndPJ(_connectorFactory.Connectors[_connectorFactory.Connectors.Count - 1].SecondaryConnector.Origin, _connectorFactory.EndConnector.PrimaryConnector.Origin, fixedPoints, null, true);

        }

        // 比較用の近似判定（浮動小数誤差対策）
        private bool AlmostEqual(XYZ point1, XYZ point2, double tol = 1e-6)
        {
            // A null point is never equal to anything, so it is always kept in the deduplicated
            // path.
            return point1 != null && point2 != null && point1.DistanceTo(point2) <= tol;
        }



        /// <summary>
        ///  指定したストレッチで影響を受けるバスダクト・PJ・Unitを削除する。
        ///  上部は upstreamPickConnectorBases のうち入力範囲の最上部 PJ以外を削除。
        ///  下部は downstreamPickConnectorBases のうち入力範囲の最上部 PJ以外を削除。
        ///  収集方向固有の座標調整は不要（ConnectorBase が各位置情報を保持）。
        /// </summary>
        /// <param name="upstreamPickConnectorBases">上部ピック（PJ → … → … の順）</param>
        /// <param name="downstreamPickConnectorBases">下部ピック（下 → … → PJ の順）</param>
        internal void DeleteComponents(List<ConnectorBase> upstreamPickConnectorBases, List<ConnectorBase> downstreamPickConnectorBases)
        {
            // 上部：先頭(0)〜最上部PJの直前(index-1) までを削除
            // （最上部は「参照側の最下PJ」なので、削除しない）



            for (int i = 0; i < upstreamPickConnectorBases.Count - 1; i++)
            {

                // The list's last element is never visited, so it stays in the model.
                var connectorBase = upstreamPickConnectorBases[i];
                // The busduct above is found before the connector is deleted, because the lookup
                // goes through that connector.
                BusDuct? upperBusduct = _componentFactory.GetUpperBusduct(connectorBase.PrimaryConnector);



                var type = connectorBase.GetConnectorType();
                bool isPj;

                // PJSZ and UNDEFINED connectors are kept. Every other type is deleted, while the
                // busduct beside it is deleted either way.
                if (type is ConnectorBaseType.PJSZ or ConnectorBaseType.UNDEFINED)
                {
                    isPj = true;

                }
                else
                {
                    isPj = false;
                }

                if (!isPj)
                {

                    _connectorFactory.Delete(connectorBase);


                }



                if (upperBusduct != null)
                {
                    _busDuctFactory.Delete(upperBusduct);
                }



            }

            for (int i = 0; i < downstreamPickConnectorBases.Count - 1; i++)
            {
                var connectorBase = downstreamPickConnectorBases[i];
                // Same order as the upstream loop: the busduct below is found through the
                // connector before the connector can be deleted.
                var lowerBusDuct = _componentFactory.GetLowerBusduct(connectorBase.SecondaryConnector);

                var type = connectorBase.GetConnectorType();

                bool isPj;
                if (type is ConnectorBaseType.PJSZ or ConnectorBaseType.UNDEFINED)
                {
                    isPj = true;

                }
                else
                {
                    isPj = false;
                }

                if (!isPj)
                {

                    _connectorFactory.Delete(connectorBase);


                }

                if (lowerBusDuct != null)
                {
                    _busDuctFactory.Delete(lowerBusDuct);
                }

            }
        }





        internal PrincipalPlaneType ClassifyPrincipalPlaneFromNormal(XYZ targetRaw)
        {
            // The plane is chosen by the largest absolute component of the normal. Ties favor XY,
            // then YZ. Example: (0.6, 0, 0.8) gives XY, (0.8, 0.6, 0) gives YZ, and (0.6, 0.8, 0)
            // gives XZ.
            var targetNorm = targetRaw.Normalize();
            var absX = Math.Abs(targetNorm.DotProduct(XYZ.BasisX));
            var absY = Math.Abs(targetNorm.DotProduct(XYZ.BasisY));
            var absZ = Math.Abs(targetNorm.DotProduct(XYZ.BasisZ));

            if (absZ >= absX && absZ >= absY)
            {
                // Z方向法線の面はXY平面に投影する
                return PrincipalPlaneType.XY;
            }
            else if (absX >= absY)
            {
                return PrincipalPlaneType.YZ;
            }
            else
            {
                return PrincipalPlaneType.XZ;
            }
        }




        /// <summary>
        /// 通芯（Grid）用：通芯から求めた法線ベクトルで主平面を分類する。
        /// </summary>
        internal PrincipalPlaneType ClassifyPrincipalPlaneFromNormalForGrid(XYZ targetRaw)
        {
            // The same dominant-component rule as ClassifyPrincipalPlaneFromNormal, applied to the
            // horizontal normal built from a grid line. Such a normal has no Z part, so the result
            // is YZ or XZ.
            var targetNorm = targetRaw.Normalize();
            var absX = Math.Abs(targetNorm.DotProduct(XYZ.BasisX));
            var absY = Math.Abs(targetNorm.DotProduct(XYZ.BasisY));
            var absZ = Math.Abs(targetNorm.DotProduct(XYZ.BasisZ));

            if (absZ >= absX && absZ >= absY)
            {
                // Z方向法線の面はXY平面に投影する
                return PrincipalPlaneType.XY;
            }
            else if (absX >= absY)
            {
                return PrincipalPlaneType.YZ;
            }
            else
            {
                return PrincipalPlaneType.XZ;
            }
        }




        /// <summary>
        ///  指定した要素のワールド変換行列を取得する。
        /// </summary>
        internal Transform GetWorldTransform(Element element)
        {
            // Elements that are not instances are treated as already in world coordinates.
            return (element as Instance)?.GetTransform() ?? Transform.Identity;
        }

        /// <summary>
        /// 指定した変換の各軸と法線ベクトルを比較し、主平面を分類する。
        /// </summary>
        internal PrincipalPlaneType ClassifyPrincipalPlaneFromNormalInLocal(XYZ worldNormal, Transform busductransform)
        {
            // Like the world classification, but measured against the transform's axes, such as a
            // busduct's connector frame. The 1e-6 tolerance lets near ties go to XY, then YZ, as
            // in the world version.
            var worldNorm = worldNormal.Normalize();

            // 変換の各軸方向と法線の内積で判定する
            var xRaw = busductransform.BasisX;
            var yRaw = busductransform.BasisY;
            var zRaw = busductransform.BasisZ;

            var xAxis = xRaw.Normalize();
            var yAxis = yRaw.Normalize();
            var zAxis = zRaw.Normalize();

            var absX = Math.Abs(worldNorm.DotProduct(xAxis));
            var absY = Math.Abs(worldNorm.DotProduct(yAxis));
            var absZ = Math.Abs(worldNorm.DotProduct(zAxis));
            const double tol = 1e-6;
            if (absZ >= absX - tol && absZ >= absY - tol)
                return PrincipalPlaneType.XY;
            else if (absX >= absY - tol)
                return PrincipalPlaneType.YZ;
            else
                return PrincipalPlaneType.XZ;
        }




        internal bool TryComputeDestination(
                XYZ basePoint,      // ストレッチ開始点
                XYZ normalTarget,   // 参照面の「外向き法線」またはGridの線方向
                XYZ planePoint,     // 参照面上の任意の点、またはGridの中点
                XYZ xAxisRaw,       // ローカルX軸
                XYZ yAxisRaw,       // ローカルY軸
                bool allowXVector,
                bool allowYVector,
                out XYZ destination,
                out string failReason)
        {
            // On success, destination is a displacement along one allowed axis, not a point.
            // GetConnectionPoints adds it to the first point of each side.
            destination = XYZ.Zero;
            failReason = string.Empty;
            double Tol = 1e-9;

            // ----- 1) ターゲット法線を正規化 -----
            var normalTargetN = normalTarget.Normalize();

            // ----- 2) 両方の座標軸を正規化して、ストレッチする方向を決める -----
            var xAxisN = xAxisRaw.Normalize();
            var yAxisN = yAxisRaw.Normalize();

            // ----- 3) ターゲット平面に対して、basePoint がどれだけ手前／向こう側にあるかを numerator に入れる -----
            var basePointToPlane = planePoint - basePoint;
            // Numerator is the signed distance from basePoint to the plane along the unit normal.
            var numerator = normalTargetN.DotProduct(basePointToPlane);

            // A base point already on the plane gives a zero displacement and success, even when
            // no axis is allowed.
            if (Math.Abs(numerator) < Tol)
            {
                destination = XYZ.Zero;
                return true;
            }

            // ----- 4) 各ストレッチ軸が、参照面に対してどれだけ直交しているか（＝内積絶対値）を調べる -----
            var candidates = new List<(
                string axis,
                XYZ axisVector,
                bool isAllowed,
                double dot)>
            {
                ("X", xAxisN,  allowXVector, Math.Abs(normalTargetN.DotProduct(xAxisN))),
                ("Y", yAxisN,  allowYVector, Math.Abs(normalTargetN.DotProduct(yAxisN))),
            };

            // ----- 5) allowX=true または allowY=true の候補だけを残す -----
            var available = candidates.Where(x => x.isAllowed).ToList();
            // When neither axis is allowed, the method fails before any geometry is tried.
            if (available.Count == 0)
            {
                failReason = "ストレッチ可能な軸がありません。";
                return false;
            }

            // ----- 6) 方向ベクトルを dot 大きい順（＝面に直交している）に並び替える -----
            var sortedByPerpendicularity = available
                .OrderByDescending(orderedValue => orderedValue.dot)
                .ToList();

            // ----- 7) 並び替えた各候補を順番に試す -----
            foreach (var candidate in sortedByPerpendicularity)
            {
                var directionVector = candidate.axisVector;

                // ターゲット平面の法線と方向ベクトルの内積を計算
                var denominator = normalTargetN.DotProduct(directionVector);

                // もし内積がTol以下になったら、並行に近づき過ぎたので計算中止
                if (Math.Abs(denominator) < Tol)
                {
                    // 内積がほぼ 0 だと並行すぎて計算できないので、次の候補へ
                    continue;
                }

                // numerator (平面との距離) を denominator (投影距離) で除算してスケールを求める
                double t = numerator / denominator;

                // スケールをかけて、移動先ベクトルを計算
                XYZ intersection = directionVector * t;

                // 最初に「計算できたベクトル」を採用して終了
                destination = intersection;
                return true;
            }

            // ここまで来たら、どの軸も「平行」か「許可されていない」ため計算できなかった
            failReason = "選択した参照面とストレッチ軸が平行のため位置合わせできません。";
            return false;
        }





        internal bool TryPickAlignmentPlaneOrGrid(
            out XYZ planePoint,
            out XYZ planeNormal,
            out PrincipalPlaneType planeType)
        {
            // Defaults are set first so every false return leaves defined out values.
            planePoint = XYZ.Zero;
            planeNormal = XYZ.BasisZ;
            planeType = PrincipalPlaneType.Default;

            // 1st: 通芯 / Reference優先

            Reference reference;
            Element element;
            GeometryObject geo;

            try
            {
                // The first pick accepts a point on a face or a grid. Cancelling returns false
                // without offering the face-only pick below.
                reference = RevitApi.Uidoc.Selection.PickObject(
                    ObjectType.PointOnElement,
                    new FaceOrGridSelectionFilter(RevitApi.Doc),
                    "位置合わせする参照面を選択");

                element = RevitApi.Doc.GetElement(reference);
                if (element == null) return false;

                geo = element.GetGeometryObjectFromReference(reference);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return false;
            }

            // PlanarFace
            if (geo is PlanarFace selectedFace)
            {
                // For a surface reference, the clicked global point lies on the face. For other
                // references, the face origin is moved into world space.
                planePoint = reference.ElementReferenceType == ElementReferenceType.REFERENCE_TYPE_SURFACE
                    ? reference.GlobalPoint
                    : GetWorldTransform(element).OfPoint(selectedFace.Origin);

                // 要素のトランスフォームを考慮して法線ベクトルをワールド座標系に変換し、主平面を分類する。
                var worldTransform = GetWorldTransform(element);
                // The face normal is in the element's own space, so it is rotated by the element
                // transform before classification.
                planeNormal = worldTransform.OfVector(selectedFace.FaceNormal).Normalize();

                planeType = ClassifyPlaneTypeForElement(element, planeNormal);

                return true;
            }


            // 通芯（直線から法線を算出して面と同じ形で返す）
            if (element is Grid grid)
            {
                if (grid.Curve is not Line gridLine)
                {
                    TaskDialog.Show("注意", "通芯は直線のみ対応です。直線の通芯を選択してください。");
                    return false;
                }

                // 通芯を面に見立てて法線を取得する処理
                var planePointFromGrid = gridLine.Evaluate(0.5, true);

                var direction = gridLine.Direction.Normalize();
                // Crossing with Z gives a horizontal normal perpendicular to the grid. For a grid
                // parallel to Z both cross products vanish, and the pick is rejected.
                var normal = direction.CrossProduct(XYZ.BasisZ);
                if (normal.GetLength() < 1e-9)
                {
                    normal = XYZ.BasisZ.CrossProduct(direction);
                }
                if (normal.GetLength() < 1e-9)
                {
                    TaskDialog.Show("注意", "通芯の法線を特定できませんでした。別の通芯を選択してください。");
                    return false;
                }

                planePoint = planePointFromGrid;
                planeNormal = normal.Normalize();

                planeType = ClassifyPrincipalPlaneFromNormalForGrid(planeNormal);

                return true;
            }

            // 代替: 面選択（面をピック→法線を変換）
            try
            {
                // Reached when the first pick hit something that is neither a planar face nor a
                // grid. A second pick then asks for a planar face only.
                var selectedElement = RevitApi.Uidoc.Selection.PickObject(
                    ObjectType.Face,
                    new PlanarFaceOnlySelectionFilter(RevitApi.Doc),
                    "位置合わせする面を選択（面クリック）");

                var pickedElement = RevitApi.Doc.GetElement(selectedElement);
                if (pickedElement == null) return false;

                var face = pickedElement.GetGeometryObjectFromReference(selectedElement) as PlanarFace;
                if (face == null) return false;

                planePoint = GetWorldTransform(pickedElement).OfPoint(face.Origin);

                // 要素のトランスフォームを考慮して法線ベクトルをワールド座標系に変換し、主平面を分類する。
                var worldTransform = GetWorldTransform(pickedElement);
                planeNormal = worldTransform.OfVector(face.FaceNormal).Normalize();

                planeType = ClassifyPlaneTypeForElement(pickedElement, planeNormal);

                return true;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return false;
            }
        }








        /// <summary>
        ///  要素のタイプに応じて法線ベクトルをローカル座標系に変換し、主平面を分類する。
        /// </summary>

        private PrincipalPlaneType ClassifyPlaneTypeForElement(Element element, XYZ faceNormalWorld)
        {
            // A face on a busduct is classified in that busduct's primary connector frame, so XY,
            // YZ and XZ follow the busduct's own axes. Any other element, or any exception during
            // lookup, falls back to world axes.
            try
            {
                var ductTmp = _busDuctFactory.GetBusductByElement(element);
                if (ductTmp != null)
                {
                    var busductransform = ductTmp.PrimaryConnector.CoordinateSystem;
                    return ClassifyPrincipalPlaneFromNormalInLocal(faceNormalWorld, busductransform);
                }
                else
                {
                    return ClassifyPrincipalPlaneFromNormal(faceNormalWorld);
                }
            }
            catch
            {
                return ClassifyPrincipalPlaneFromNormal(faceNormalWorld);
            }
        }


    }
}
