/*
 * Draws a pair of coloured square-section bars along a chain of connected MEP family instances so
 * their sequence can be checked, then removes the bars. Execute runs DisplayPhaseSequence, which
 * handles element picks in one reused transaction until the user cancels. It then runs
 * DeleteDirectShapes, which deletes every DirectShape tagged "PhaseSequence". For each pick,
 * connectors are followed to collect the chain, and SortFromEnd turns it into an ordered walk with
 * backtrack steps at branches. That walk drives shared colour state (linecolor, switchcolor, the
 * previous instance and its state), which IsColorSwitch updates. Picking a DirectShape instead
 * swaps the colours of the two bar materials.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using ObteRo.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObteRo.Models.PhaseSequence
{
    /// <summary>
    /// Its only field is the readonly FamBranch name set, besides two name constants. All walk
    /// state lives in locals of DisplayPhaseSequence and reaches the helpers as arguments.
    /// </summary>
    internal class PhaseSequenceCheck
    {
        /// <summary>
        /// The two calls run in sequence, so bars drawn during the pick session stay visible only
        /// until the user cancels, and then DeleteDirectShapes removes them. If
        /// DisplayPhaseSequence throws, the catch below shows the error and the cleanup call is
        /// skipped. Bars committed by earlier picks then stay in the model.
        /// </summary>
        public void Execute()
        {
            try
            {
                DisplayPhaseSequence();
                DeleteDirectShapes();
            }
            catch (Exception ex)
            {
                // ex.ToString() includes the exception type, message and stack trace, so the
                // dialog shows the full error text rather than only the message.
                TaskDialog.Show("Error", ex.ToString());
            }
        }

        //DirectShapeを削除する--------------------------------------------------------
        private void DeleteDirectShapes()
        {
            Document doc = RevitApi.Doc;

            // Collects every DirectShape in the document, but only those whose ApplicationId
            // equals the tag written by CreateDirectShapeLine are deleted. DirectShapes made with
            // any other ApplicationId are left in place.
            FilteredElementCollector collector
                = new FilteredElementCollector(doc)
                .OfClass(typeof(DirectShape));

            List<ElementId> delList = new List<ElementId>();

            foreach (DirectShape ds in collector)
            {
                if (ds.ApplicationId == "PhaseSequence")
                {
                    delList.Add(ds.Id);
                }
            }

            // When nothing carries the tag, the method returns before a transaction is started, so
            // there is nothing to commit.
            if (delList.Count == 0)
                return;

            // Deleting needs an open transaction. All tagged ids go to a single Delete call, so
            // they are removed in one committed step.
            using (Transaction trans = new Transaction(doc, "Delete DirectShapes"))
            {
                trans.Start();
                doc.Delete(delList);
                trans.Commit();
            }
        }

        /// <summary>
        /// Material for bars drawn red; CreateDirectShapeLine switches to MaterialName2 whenever
        /// the bar colour has Blue 255. The DirectShape-pick branch of DisplayPhaseSequence finds
        /// both materials by these exact names to swap their colours.
        /// </summary>
        private const string MaterialName1 = "PhaseSequenceMat1";
        /// <summary>
        /// Material for bars drawn blue. Both names must already exist for a colour swap to commit;
        /// CreateMaterial creates them the first time a bar of that colour is drawn.
        /// </summary>
        private const string MaterialName2 = "PhaseSequenceMat2";

        //特定ファミリのスイッチ用
        private readonly HashSet<string> FamBranch = new HashSet<string>
        {
            "E-BD_VTU",
            "E-BD_NHTU",
            "E-BD_HTUR",
            "E-BD_HTUL",
            "SH-V_HT",
        };

        //線の順番を表示させる------------------------------------------------------
        private void DisplayPhaseSequence()
        {
            //phaseSequence間の差をずらす値
            double offsetLength;

            //例外処理
            HashSet<string> hdList = new HashSet<string>
            {
                "E-BD_HD",
                "SS-T_HD",
                "SH-V_HD"
            };

            //色逆
            HashSet<string> pjList = new HashSet<string>
            {
                "E-BD_PJ",
                "SS-T_PJ",
                "SH-V_JOINT"
            };

            //色保持
            HashSet<string> ptList = new HashSet<string>
            {
                "SS-T_PT",
                "E-BD_PT",
                "SH-V_PT"
            };

            // Picks are handled one at a time in an endless loop. Each iteration starts the shared
            // transaction, waits for a pick, and ends with a commit or a rollback. Only cancelling
            // the pick leaves the loop normally. Of the local name sets, pjList families are
            // ignored, hdList families are the only ones drawn, and every other family only
            // updates the colour state. A ptList family flips both colours for the next drawn
            // element.
            Document doc = RevitApi.Doc;
            UIDocument uidoc = RevitApi.Uidoc;
            // preFi and preFs describe the last drawn instance, and branchFi the last passed
            // instance whose family is in FamBranch. All of them are cleared after each pick so
            // one chain's state does not carry into the next.
            FamilyInstance preFi = null;
            FamilyState preFs = null;
            FamilyInstance branchFi = null;
            List<BranchList> branches = new List<BranchList>();
            string prevFamName = string.Empty;
            // linecolor is flipped only by the ptList rule. switchcolor decides which side gets
            // red: true draws the +offset bar red and the -offset bar blue. Both start as true for
            // every pick.
            bool linecolor = true;
            bool switchcolor = true;

            // One Transaction object is started at the top of every iteration. Each branch below
            // ends it with Commit or RollBack before it loops, continues or returns, so the next
            // Start finds it closed.
            using (Transaction trans = new Transaction(doc, "PhaseSequenceCheck"))
            {
                try
                {
                    while (true)
                    {
                        trans.Start();

                        // Pressing Esc makes PickObject throw OperationCanceledException. The
                        // catch below turns that into the normal end of the session.
                        Reference pick = uidoc.Selection.PickObject(ObjectType.Element, "要素を選択してください");
                        // The Reference is resolved against the active document, giving the
                        // element the user clicked.
                        Element pickedElem = doc.GetElement(pick);

                        //DirectShapeの削除--------------------------
                        if (pickedElem is DirectShape ds)
                        {
                            // Both materials are looked up by exact name. They exist only once
                            // CreateMaterial has made them for an earlier bar.
                            Material mat1 =
                                new FilteredElementCollector(doc)
                                    .OfClass(typeof(Material))
                                    .Cast<Material>()
                                    .FirstOrDefault(m => m.Name == MaterialName1);

                            Material mat2 =
                                new FilteredElementCollector(doc)
                                    .OfClass(typeof(Material))
                                    .Cast<Material>()
                                    .FirstOrDefault(m => m.Name == MaterialName2);

                            if (mat1 != null && mat2 != null)
                            {
                                // Swaps the two materials' colours so every bar using them changes
                                // colour at once. The test reads only Red: if MaterialName1 has
                                // Red 255 it becomes blue and MaterialName2 red, otherwise the
                                // reverse. Any DirectShape pick triggers this, whatever its
                                // ApplicationId.
                                if (mat1.Color.Red == 255)
                                {
                                    mat1.Color = new Color(0, 0, 255);
                                    mat2.Color = new Color(255, 0, 0);
                                }
                                else
                                {
                                    mat1.Color = new Color(255, 0, 0);
                                    mat2.Color = new Color(0, 0, 255);
                                }

                                // The colour change is committed on its own, so the swap survives
                                // until a later bar is drawn. CreateMaterial resets each material
                                // to its own colour whenever a bar is drawn.
                                trans.Commit();
                            }
                            else
                            {
                                // If either material is missing there is nothing to swap. The
                                // unchanged transaction is rolled back and the loop waits for the
                                // next pick.
                                trans.RollBack();
                            }
                        }
                        //-----------------------------------------
                        else
                        {
                            // Returns an empty list when the pick is not a FamilyInstance. The
                            // walk is then empty and nothing is drawn for this pick.
                            List<Element> connectedElements = GetConnectedElements(pickedElem);

                            // 順番を端部から決定
                            List<ElementStep> orderedElements = SortFromEnd(connectedElements, doc);

                            // The picked element's type alone supplies the offset. Every bar pair
                            // in this pick is spread by the same distance, even where connected
                            // instances belong to other types.
                            ElementType type = doc.GetElement(pickedElem.GetTypeId()) as ElementType;

                            if (type == null)
                            {
                                TaskDialog.Show("相順確認", "ファミリの幅を取得できません");
                                trans.RollBack();
                                // A missing type skips only this pick: the transaction is rolled
                                // back and the loop asks for another element.
                                continue;
                            }

                            //幅を取得してセットする
                            offsetLength = SetOffsetLength(type);

                            // Steps arrive in walk order, and a branch element is repeated as a
                            // backtrack step after each side branch. The colour state carried from
                            // one step to the next is why this order matters.
                            foreach (ElementStep ele in orderedElements)
                            {
                                if (ele.Element is FamilyInstance fi)
                                {
                                    // The family name of the instance selects its handling from
                                    // the name sets.
                                    var name = fi.Symbol.Family.Name;
                                    //色変えしないリストのファミリは飛ばす
                                    if (pjList.Contains(name))
                                    {
                                        // pjList families neither draw nor touch any state. The
                                        // step after them sees the same previous instance and
                                        // colours as the step before.
                                        continue;
                                    }

                                    //処理を行うファミリリストと一緒なら処理をスキップしてすぐに描画
                                    // フラグが制御
                                    if (hdList.Contains(name))
                                    {
                                        // hdList families are drawn only on their forward visit.
                                        // Their backtrack step would redraw the same bars, so it
                                        // is skipped.
                                        if (ele.IsBacktrack)
                                        {
                                            continue;
                                        }
                                    }
                                    else
                                    {
                                        // On the first visit to a branch element, the colour state
                                        // as it stands on arrival is saved. Each side branch and
                                        // the final path can then start from the same colours.
                                        if (ele.IsBranch && !ele.IsBacktrack)
                                        {
                                            // 分岐時点の色の記憶を保持
                                            if (preFi != null && preFs != null)
                                            {
                                                // No snapshot is saved while preFi or preFs is still
                                                // null, for example at a branch before the first
                                                // drawn element. A later backtrack to that branch
                                                // then finds nothing to restore and keeps the
                                                // current state.
                                                branches.Add(new BranchList(preFi, preFs, ele.Element, linecolor, switchcolor));
                                            }
                                        }
                                        else if (ele.IsBranch && ele.IsBacktrack)
                                        {
                                            // Find returns the earliest snapshot saved for this
                                            // element id. Restoring it replaces whatever the side
                                            // branch just walked changed: previous instance,
                                            // previous state and both colour flags.
                                            BranchList bl = branches.Find(x => x.branchElem.Id == ele.Element.Id);
                                            if (bl != null)
                                            {
                                                preFi = bl.preElem as FamilyInstance;
                                                preFs = bl.preFs;
                                                linecolor = bl.lColor;
                                                switchcolor = bl.sColor;
                                            }
                                        }

                                        // Every family passed without drawing records its name
                                        // here. When several are passed in a row, only the last
                                        // one decides the colour rule for the next drawn element.
                                        prevFamName = fi.Symbol.Family.Name;

                                        //特定のタイプなら
                                        if (FamBranch.Contains(name))
                                        {
                                            // Kept so IsColorSwitch can read this instance's
                                            // orientation. prevFamName is set in the same step, so
                                            // whenever prevFamName is a FamBranch name, branchFi
                                            // is the instance that carries it.
                                            branchFi = fi;                                        
                                        }

                                        continue; // 他のファミリは代表接続線描画のため飛ばす
                                    }

                                    //コネクタの情報を取得
                                    List < Connector > cons = GetConnectorList(fi, preFi);

                                    // A drawn element needs at least two connectors to form a
                                    // segment. With fewer, this pick is rolled back and the whole
                                    // session ends here. Execute then deletes the bars committed
                                    // by earlier picks.
                                    if (cons.Count < 2)
                                    {
                                        TaskDialog.Show("Info", "Connectorが不足しています");
                                        trans.RollBack();
                                        return;
                                    }

                                    //代表点、角度の取得
                                    FamilyState fs = GetFamilyState(fi, cons);

                                    // Every unordered connector pair i<j gives one segment with
                                    // two bars. Two connectors give 1 pair (2 bars) and three
                                    // connectors give 3 pairs (6 bars).
                                    for (int i = 0; i < cons.Count - 1; i++)
                                    {
                                        for (int j = i + 1; j < cons.Count; j++)
                                        {
                                            XYZ start = cons[i].Origin;
                                            XYZ end = cons[j].Origin;

                                            // Coincident connector origins give a zero-length
                                            // segment with no direction to normalise, so the pair
                                            // is skipped.
                                            if (start.DistanceTo(end) < 1e-6)
                                                continue;

                                            // Builds a frame around the segment. up starts as
                                            // global Z, but becomes global X when the segment is
                                            // within about 8 degrees of vertical (|dot| > 0.99),
                                            // so the cross product below does not collapse.
                                            XYZ direction = (end - start).Normalize();
                                            XYZ up = XYZ.BasisZ;

                                            // direction と up が平行に近い場合の対策
                                            if (Math.Abs(direction.DotProduct(up)) > 0.99)
                                                up = XYZ.BasisX;

                                            // right is perpendicular to the segment, and
                                            // horizontal whenever up is Z. up is then re-derived
                                            // so it is exactly perpendicular to both. Example:
                                            // direction (1,0,0) with up (0,0,1) gives right
                                            // (0,-1,0) and up (0,0,1).
                                            XYZ right = direction.CrossProduct(up).Normalize();
                                            up = right.CrossProduct(direction).Normalize();

                                            //線種の方向をずらす向きのベクトル
                                            XYZ offset = fs.isStanding ? right : up;

                                            //立っているファミリの向きを書き換え
                                            if (fs.isVertical == true)
                                            {
                                                // For vertical instances the choice between up and
                                                // right is swapped. A standing vertical instance
                                                // also negates the offset when its first sorted
                                                // connector is higher than its second, so the red
                                                // and blue sides follow which connector is higher.
                                                offset = fs.isStanding ? up : right;

                                                if (fs.isStanding)
                                                {
                                                    if (cons[0].Origin.Z > cons[1].Origin.Z)
                                                        offset = -offset;
                                                }
                                            }


                                            //色を変える対象の条件
                                            if (ptList.Contains(prevFamName))
                                            {
                                                // When the family passed just before this element is
                                                // in ptList, both flags flip, which swaps the
                                                // colours of this element's bars. This runs once per
                                                // connector pair, so an element with three pairs
                                                // flips three times.
                                                linecolor = !linecolor;
                                                switchcolor = !switchcolor;
                                            }
                                            else if (preFs != null)
                                            {
                                                // Unless the ptList rule applied, IsColorSwitch is
                                                // consulted only when the direction differs from the
                                                // previous drawn instance; a straight continuation
                                                // keeps switchcolor. On the first drawn element of a
                                                // pick preFs is null and nothing changes.
                                                if (fs.direction != preFs.direction)
                                                {
                                                    // Only switchcolor is replaced. The result is always
                                                    // linecolor or its inverse, so this call can also
                                                    // pull switchcolor back into line with linecolor.
                                                    switchcolor = IsColorSwitch(linecolor, switchcolor,fs ,preFs, prevFamName, branchFi);
                                                }
                                            }

                                            // 各ラインを描画
                                            CreateDirectShapeLine(
                                                doc,
                                                start + offset * offsetLength,
                                                end + offset * offsetLength,
                                                switchcolor ? new Color(255, 0, 0) : new Color(0, 0, 255)
                                            );

                                            // The mirror bar on the -offset side always takes the
                                            // other colour, so each segment shows one red and one
                                            // blue bar whose sides swap when switchcolor flips.
                                            // The two bars are 2 × offsetLength apart, centre to
                                            // centre.
                                            CreateDirectShapeLine(
                                                doc,
                                                start - offset * offsetLength,
                                                end - offset * offsetLength,
                                                switchcolor ? new Color(0, 0, 255) : new Color(255, 0, 0)
                                            );

                                        }
                                    }     
                                    
                                    //一回終わったらリセット
                                    preFi = fi;
                                    // This instance becomes the reference for the next drawn one.
                                    // prevFamName is cleared so a name passed before this element
                                    // no longer applies.
                                    preFs = fs;
                                    prevFamName = string.Empty;
                                }
                            }

                            // All bars created for this pick are committed together.
                            trans.Commit();


                            // Resets the per-pick state so the next pick starts again with red on
                            // the +offset side and no previous instance.
                            preFi = null;
                            preFs = null;
                            linecolor = true;
                            switchcolor = true;
                            prevFamName = string.Empty;
                            branchFi = null;

                        }

                    }
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    // Cancelling happens while the transaction started at the loop top is open
                    // with no changes in it. Committing it just closes it before the method
                    // returns.
                    trans.Commit();
                    return;
                }
                catch
                {
                    // Any other failure discards the current pick's changes and rethrows to
                    // Execute. Execute reports the error and skips the cleanup.
                    trans.RollBack();
                    throw;
                }
            }
        }

        //取得線をコネクタでたどって一つのリストにする
        private List<Element> GetConnectedElements(Element picked)
        {
            // Starts a depth-first walk from the picked instance. The shared visited set stops
            // loops in the connector graph from recursing forever, and the first element in the
            // result is the pick itself.
            List<Element> result = new List<Element>();
            HashSet<ElementId> visited = new HashSet<ElementId>();

            if (!(picked is FamilyInstance fi)) return result;

            Traverse(fi, visited, result);
            return result;
        }

        //要素から要素をたどっていく
        private void Traverse(FamilyInstance fi, HashSet<ElementId> visited, List<Element> result)
        {
            // Adds each instance once, in depth-first pre-order; a second route to the same
            // instance returns here.
            if (fi == null || visited.Contains(fi.Id)) return;

            visited.Add(fi.Id);
            result.Add(fi);

            // An instance without an MEPModel or connector manager stays in the result but ends
            // the walk on that side.
            var conns = fi.MEPModel?.ConnectorManager?.Connectors;
            if (conns == null) return;

            foreach (Connector c in conns)
            {
                // Only connectors reported as connected are followed; AllRefs then gives the
                // connectors on the other side.
                if (!c.IsConnected) continue;

                foreach (Connector other in c.AllRefs)
                {
                    // Only FamilyInstance owners are followed. An element of any other class
                    // connected in between, such as a MEPCurve, ends the walk on that side.
                    if (!(other.Owner is FamilyInstance owner)) continue;
                    if (owner.Id == fi.Id) continue;

                    // Recursion depth grows by one frame per instance along the deepest route.
                    Traverse(owner, visited, result); // 再帰的に探索
                }
            }
        }

        //リストを並べ替えて始点から終点に向かうリストにする
        private List<ElementStep> SortFromEnd(List<Element> elements, Document doc)
        {
            // Turns the unordered set into a walk in five stages. It builds a neighbour map
            // limited to the set, picks a start at the lowest end and an end at the highest other
            // end, finds a path between them, and then walks depth-first, leaving that path for
            // last.
            List<ElementStep> result = new List<ElementStep>();

            // An empty or null set yields an empty walk, so the caller draws nothing.
            if (elements == null || elements.Count == 0)
                return result;

            //順序作成用
            var neighborDict = new Dictionary<ElementId, List<ElementId>>();

            // Neighbour ids are de-duplicated, so an element joined to the same neighbour through
            // two connectors still counts that neighbour once. An end candidate is any element
            // with exactly one neighbour.
            foreach (var el in elements)
            {
                neighborDict[el.Id] = GetElements(el, elements)
                    .Select(x => x.Id)
                    .Distinct()
                    .ToList();
            }

            // 端部（接続1つ）を検出
            var endCandidates = neighborDict
                .Where(x => x.Value.Count == 1)
                .Select(x => x.Key)
                .ToList();

            // 並び順の優先を指定
            ElementId startId = endCandidates.Count > 0
            ? endCandidates
                .OrderBy(id => GetElementPoint(doc.GetElement(id))?.Z ?? double.MaxValue)
                .ThenBy(id => GetElementPoint(doc.GetElement(id))?.Y ?? double.MaxValue)
                .ThenBy(id => GetElementPoint(doc.GetElement(id))?.X ?? double.MaxValue)
                .First()
            : elements.First().Id;

            // The start is the end candidate with the smallest Z, with ties broken by Y and then
            // X. Elements without a location sort last through double.MaxValue. With no end
            // candidates, as for a single element or a closed loop, the first collected element
            // (the pick) is the start.
            ElementId endId = startId;
            List<ElementId> rest = endCandidates.Where(id => id != startId).ToList();

            // The end is the remaining candidate with the largest Z, then Y, then X;
            // double.MinValue puts location-less ones last. Example: ends at Z 0, 3 and 10 give a
            // start at Z 0 and an end at Z 10. With no other candidate, the end stays equal to the
            // start.
            if (rest.Count > 0)
            {
                endId = rest
                    .OrderByDescending(id => GetElementPoint(doc.GetElement(id))?.Z ?? double.MinValue)
                    .ThenByDescending(id => GetElementPoint(doc.GetElement(id))?.Y ?? double.MinValue)
                    .ThenByDescending(id => GetElementPoint(doc.GetElement(id))?.X ?? double.MinValue)
                    .First();
            }

            // FindPath returns the first route its depth-first search meets, which is not
            // necessarily the shortest. When start and end are the same, the path is just the
            // start.
            List<ElementId> path = FindPath(startId, endId, neighborDict);

            if (path == null || path.Count == 0)
            {
                // An unreachable end leaves an empty path and this single-element fallback. Every
                // neighbour of the start is then handled as an ordinary side branch.
                path = new List<ElementId> { startId }; // fallback
            }

            HashSet<ElementId> visited = new HashSet<ElementId>();
            // The walk starts with no parent (InvalidElementId) and fills result in place.
            BuildNaturalWalkSteps(startId, ElementId.InvalidElementId, neighborDict, doc, visited, result, path);

            return result;
        }

        //接続している要素のうち対象リストに含まれるもの
        private List<Element> GetElements(Element elem, List<Element> targets)
        {
            // Lists the set members joined to elem through any connector, looking at the far side
            // of each connection reference.
            List<Element> connectedElements = new List<Element>();

            if (!(elem is FamilyInstance fi))
                return connectedElements;

            var connMgr = fi.MEPModel?.ConnectorManager;
            if (connMgr == null)
                return connectedElements;

            // Membership is tested against a HashSet of ids, so each check is a hash lookup rather
            // than a scan of targets.
            HashSet<ElementId> targetIds = new HashSet<ElementId>(targets.Select(x => x.Id));

            foreach (Connector conn in connMgr.Connectors)
            {
                foreach (Connector linked in conn.AllRefs)
                {
                    // A reference that reports itself unconnected is ignored.
                    if (!linked.IsConnected)
                        continue;

                    Element neighbor = linked.Owner;

                    // References owned by elem itself are dropped, so an element is never its own
                    // neighbour.
                    if (neighbor.Id == elem.Id)
                        continue;

                    if (targetIds.Contains(neighbor.Id))
                    {
                        connectedElements.Add(neighbor);
                    }
                }
            }

            // 重複を排除して返す
            List<Element> distinctList = new List<Element>();

            // GroupBy keeps the first element seen for each id, in connector order.
            distinctList.AddRange(connectedElements
                .GroupBy(x => x.Id)
                .Select(g => g.First()));

            return distinctList;
        }

        //XYZ値-------------------------------------------------------------------
        private XYZ GetElementPoint(Element e)
        {
            // Gives the point used to order elements: the insertion point for point-based
            // elements, or the curve midpoint (normalised parameter 0.5) for curve-based ones.
            if (e.Location is LocationPoint lp)
                return lp.Point;
            if (e.Location is LocationCurve lc)
                return lc.Curve.Evaluate(0.5, true); // 中点
            // Returning null lets callers push such elements to the end of their Z-Y-X ordering.
            return null;
        }

        /// <summary>
        /// Wraps the search with fresh visited and path lists; FindPathDfs fills the path in place.
        /// </summary>
        List<ElementId> FindPath(ElementId startId, ElementId targetId, Dictionary<ElementId, List<ElementId>> graph)
        {
            List<ElementId> path = new List<ElementId>();
            HashSet<ElementId> visited = new HashSet<ElementId>();

            if (FindPathDfs(startId, targetId, graph, visited, path))
            {
                return path;
            }
            // An empty list tells SortFromEnd to fall back to a path holding only the start.
            return new List<ElementId>(); // パスが見つかりませんでした
        }

        /// <summary>
        /// Each node is marked visited on entry and never unmarked, so no dead end is explored
        /// twice. Each node and edge is handled at most once, and the route found depends on
        /// neighbour order.
        /// </summary>
        bool FindPathDfs(ElementId currentId, ElementId targetId, Dictionary<ElementId, List<ElementId>> graph,
                         HashSet<ElementId> visited, List<ElementId> path)
        {
            visited.Add(currentId);
            path.Add(currentId);

            if (currentId == targetId)
            {
                return true; // 目的地に到達
            }

            // Neighbours are tried in the order GetElements produced them.
            if (graph.TryGetValue(currentId, out List<ElementId> neighbors))
            {
                foreach (var neighborId in neighbors)
                {
                    if (!visited.Contains(neighborId))
                    {
                        if (FindPathDfs(neighborId, targetId, graph, visited, path))
                        {
                            return true;
                        }
                    }
                }
            }

            // このパスが失敗した場合、現在のノードをパスから削除して戻る
            path.RemoveAt(path.Count - 1);
            // Reached after the node has been popped off path, so path always holds exactly the
            // route from the start to the node being explored.
            return false;
        }

        //白い線のフローの配列を得る-----------------------------------------------
        private void BuildNaturalWalkSteps(
            ElementId currentId,
            ElementId parentId,
            Dictionary<ElementId, List<ElementId>> graph,
            Document doc,
            HashSet<ElementId> visited,
            List<ElementStep> result,
            List<ElementId> finalPath
        )
        {
            // Adds a forward step on first entry, recurses into side neighbours in Z-Y-X order,
            // then recurses into the next node of finalPath. Example: chain A-B-C with D also on
            // B, start A, path A,B,C. The steps are A, B, D, B (backtrack), C.
            visited.Add(currentId);
            Element current = doc.GetElement(currentId);
            result.Add(new ElementStep(current, IsBranchElement(current), false));

            // A node without a neighbour entry, or with a null list, ends the walk after its own
            // step.
            if (!graph.TryGetValue(currentId, out var children) || children == null)
                return;

            // 最終経路で次に行くべき子
            ElementId finalChild = ElementId.InvalidElementId;
            // IndexOf finds the node on the final path. Nodes off the path, and the path's last
            // node, get no preferred child.
            int currentIndex = finalPath.IndexOf(currentId);
            if (currentIndex >= 0 && currentIndex < finalPath.Count - 1)
            {
                finalChild = finalPath[currentIndex + 1];
            }

            // 子のうち最終経路以外を処理
            foreach (var childId in children
                .Where(id => id != parentId && !visited.Contains(id) && id != finalChild)
                .OrderBy(id => GetElementPoint(doc.GetElement(id))?.Z ?? double.MaxValue)
                .ThenBy(id => GetElementPoint(doc.GetElement(id))?.Y ?? double.MaxValue)
                .ThenBy(id => GetElementPoint(doc.GetElement(id))?.X ?? double.MaxValue))
            {
                // After each side branch a backtrack step for the current element is added,
                // carrying the same IsBranch value. DisplayPhaseSequence uses that step to restore
                // its colour snapshot. A side neighbour already reached by another route is
                // skipped.
                BuildNaturalWalkSteps(childId, currentId, graph, doc, visited, result, finalPath);
                // 分岐先から戻って、再びこの点を通過する
                result.Add(new ElementStep(current, IsBranchElement(current), true));
            }

            // 最後に finalChild を処理（最終経路に乗る）
            if (finalChild != ElementId.InvalidElementId && !visited.Contains(finalChild))
            {
                // The path neighbour comes last so the walk ends on the chosen end. It is skipped
                // if a side branch already reached it through a loop.
                BuildNaturalWalkSteps(finalChild, currentId, graph, doc, visited, result, finalPath);
            }

            

        }


        //分岐点かどうか
        private bool IsBranchElement(Element elem)
        {
            // A branch is an instance whose connector manager holds three or more connectors,
            // counted whether connected or not. Instances of the two listed families are excluded,
            // so their steps carry IsBranch false.
            HashSet<string> exList = new HashSet<string>
            {
                "E-BD_PJ",
                "SS-T_PJ",
            };

            if (!(elem is FamilyInstance fi))
                return false;

            var connMgr = fi.MEPModel?.ConnectorManager;
            if (connMgr == null)
                return false;

            // 3つ以上の接続があれば分岐点とみなす
            return connMgr.Connectors.Size >= 3 && 
                !exList.Contains(fi.Symbol.Family.Name);
        }

        //線を書く場所をずらす値を決定する
        private double SetOffsetLength(ElementType type)
        {
            // Distance from the run's centre line to each bar: 40 mm plus half of the type's 幅
            // parameter when it exists. AsDouble returns internal units, so the two values add
            // directly. Example: 幅 of 100 mm gives 40 + 50 = 90 mm, about 0.295 ft.
            double offsetLength = UnitUtils.ConvertToInternalUnits(40, UnitTypeId.Millimeters); //ファミリ幅

            // LookupParameter matches by name, and a type without this parameter keeps the 40 mm
            // base.
            var param = type.LookupParameter("幅");
            if (param != null)
            {
                double wid = param.AsDouble();
                offsetLength += (wid / 2);
            }

            return offsetLength;
        }

        //色を変えるかどうかを見て色を保持
        private bool IsColorSwitch(bool color, bool switchcolor, FamilyState curFs, FamilyState preFs, string prevFamName, FamilyInstance braFi)
        {
            //色は変わらない
            HashSet<string> lvdSet = new HashSet<string>
            {
                "E-BD_HLJ",
                "SS-T_HLJ",
                "SH-V_HL",
            };

            //色は変わる
            HashSet<string> lvsSet = new HashSet<string>
            {
                "E-BD_VLJ",
                "SS-T_VLJ",
                "SH-V_VL",
                "E-BD_VTU",
                "SH-V_VT"
            };

            // IsColorSwitch returns the new switchcolor, and every return is color or !color. The
            // rule comes from the family passed just before: lvdSet, lvsSet, highSet and lowSet
            // are checked in that order, then the FamBranch tables that also read braFi's
            // orientation. A name held by several sets, such as one in both lvsSet and FamBranch,
            // is settled by the first. Anything unmatched returns color.
            HashSet<string> highSet = new HashSet<string>
            {
                "E-BD_HLVLUR",
                "SS-T_HLVLUR",
                "SH-V_HLVLR"
            };

            HashSet<string> lowSet = new HashSet<string>
            {
                "E-BD_HLVLUL",
                "SS-T_HLVLUL",
                "SH-V_HLVLL"
            };

            //特定のルールありの接続口
            HashSet<string> tkRuleLeftRight = new HashSet<string>
            {
                "E-BD_NHTU",
                "E-BD_HTUR"
            };

            // tkRuleLeftRight and tkRuleUpDown split the FamBranch names between the two
            // orientation tables at the end of this method.
            HashSet<string> tkRuleUpDown = new HashSet<string>
            {
                "E-BD_HTUL",
                "SH-V_HT"
            };


            //ファミリのタイプによって色替え
            if (FamBranch.Contains(prevFamName))
            {
                //次が水平垂直なら色が同じ
                if ((preFs.direction == curFs.direction))
                {
                    return color;
                }
            }


            if (lvdSet.Contains(prevFamName))
            {
                FamDirection pre = preFs.direction;
                FamDirection cur = curFs.direction;
                // sameColor says whether the two flags agree. Returning !color when they agree
                // flips switchcolor, returning !color when they differ leaves it unchanged, and
                // returning color when they differ brings it back to linecolor. Example: color
                // true, switchcolor true, previous Up, current Right returns false, so the next
                // bars swap sides.
                bool sameColor = (color == switchcolor);

                switch (pre)
                {
                    case FamDirection.Up:
                        switch (cur)
                        {
                            case FamDirection.Right when sameColor: return !color;
                            case FamDirection.Left when !sameColor: return !color;
                            case FamDirection.Forward when sameColor: return !color;
                            case FamDirection.Back when !sameColor: return !color;
                        }
                        break;

                    case FamDirection.Down:
                        switch (cur)
                        {
                            case FamDirection.Left when !sameColor: return !color;
                            case FamDirection.Right when sameColor: return !color;
                            case FamDirection.Forward when sameColor: return !color;
                            case FamDirection.Back when !sameColor: return !color;
                        }
                        break;

                    case FamDirection.Right:
                        switch (cur)
                        {
                            case FamDirection.Up when sameColor: return !color;
                            case FamDirection.Down when sameColor: return !color;
                        }
                        break;

                    case FamDirection.Left:
                        switch (cur)
                        {
                            case FamDirection.Up when !sameColor: return !color;
                            case FamDirection.Down when !sameColor: return !color;
                        }
                        break;

                    case FamDirection.Forward:
                        switch (cur)
                        {
                            case FamDirection.Up when sameColor: return !color;
                            case FamDirection.Down when sameColor: return !color;
                        }
                        break;

                    case FamDirection.Back:
                        switch (cur)
                        {
                            case FamDirection.Up when !sameColor: return !color;
                            case FamDirection.Down when !sameColor: return !color;
                        }
                        break;
                }

                // 両方立っている状態での条件
                if (preFs.isStanding && curFs.isStanding)
                {
                    // Direction pairs the table does not match fall through to here. With both
                    // instances standing and the flags differing, the difference is kept; in every
                    // other case switchcolor is set back to color.
                    if (color != switchcolor) return !color;
                }
                else
                {
                    return color;
                }
                //条件に間当てはまらない場合
                return color;
            }

            // Same shape as the lvdSet rule with its own direction pairs. Its fall-through keeps a
            // difference only when both instances are lying, rather than both standing.
            if (lvsSet.Contains(prevFamName))
            {
                FamDirection pre = preFs.direction;
                FamDirection cur = curFs.direction;
                bool sameColor = (color == switchcolor);

                switch (pre)
                {
                    case FamDirection.Up:
                        switch (cur)
                        {
                            case FamDirection.Right when sameColor: return !color;
                            case FamDirection.Left when !sameColor: return !color;
                            case FamDirection.Back when sameColor: return !color;
                            case FamDirection.Forward when !sameColor: return !color;
                        }
                        break;

                    case FamDirection.Down:
                        switch (cur)
                        {
                            case FamDirection.Left when sameColor: return !color;
                            case FamDirection.Right when !sameColor: return !color;
                            case FamDirection.Forward when sameColor: return !color;
                            case FamDirection.Back when !sameColor: return !color;
                        }
                        break;

                    case FamDirection.Right:
                        switch (cur)
                        {
                            case FamDirection.Up when sameColor: return !color;
                            case FamDirection.Down when !sameColor: return !color;
                        }
                        break;

                    case FamDirection.Left:
                        switch (cur)
                        {
                            case FamDirection.Up when !sameColor: return !color;
                            case FamDirection.Down when sameColor: return !color;
                        }
                        break;

                    case FamDirection.Forward:
                        switch (cur)
                        {
                            case FamDirection.Up when !sameColor: return !color;
                            case FamDirection.Down when sameColor: return !color;
                        }
                        break;

                    case FamDirection.Back:
                        switch (cur)
                        {
                            case FamDirection.Up when sameColor: return !color;
                            case FamDirection.Down when !sameColor: return !color;
                        }
                        break;
                }

                // 両方寝かし状態での条件
                if (!preFs.isStanding && !curFs.isStanding)
                {
                    if (color != switchcolor) return !color;
                }
                else
                {
                    return color;
                }
                //条件に間当てはまらない場合
                return color;
            }


            //---------------------------------------------

            if (highSet.Contains(prevFamName))
            {
                // preStand and curStand come from IsStanding and split each direction pair
                // further.
                FamDirection pre = preFs.direction;
                bool preStand = preFs.isStanding;
                FamDirection cur = curFs.direction;
                bool curStand = curFs.isStanding;
                bool sameColor = (color == switchcolor);

                switch (pre)
                {
                    // A case guarded by "when !preStand" catches a lying previous instance. The
                    // unguarded case with the same direction just below it therefore only sees a
                    // standing one, because case labels are tested in order.
                    case FamDirection.Right when !preStand: // 寝かせ
                        switch (cur)
                        {
                            case FamDirection.Forward when curStand && sameColor: return !color;
                            case FamDirection.Back when curStand && sameColor: return !color;
                            case FamDirection.Up when !curStand && !sameColor: return !color;
                            case FamDirection.Down when !curStand && sameColor: return !color;
                        }
                        break;

                    case FamDirection.Right: // 立ち
                        switch (cur)
                        {
                            case FamDirection.Forward when !curStand && !sameColor:
                            case FamDirection.Back when !curStand && !sameColor:
                            case FamDirection.Up when curStand && sameColor:
                            case FamDirection.Down when curStand && sameColor:
                                return !color;
                        }
                        break;

                    case FamDirection.Left when !preStand:
                        switch (cur)
                        {
                            case FamDirection.Forward when curStand && sameColor: return !color;
                            case FamDirection.Back when curStand && sameColor: return !color;
                            case FamDirection.Up when !curStand && sameColor: return !color;
                            case FamDirection.Down when !curStand && !sameColor: return !color;
                        }
                        break;

                    case FamDirection.Left:
                        switch (cur)
                        {
                            case FamDirection.Forward when !curStand && !sameColor:
                            case FamDirection.Back when !curStand && !sameColor:
                            case FamDirection.Up when curStand && !sameColor:
                            case FamDirection.Down when curStand && !sameColor:
                                return !color;
                        }
                        break;

                    case FamDirection.Forward when !preStand:
                        switch (cur)
                        {
                            case FamDirection.Right when curStand && sameColor: return !color;
                            case FamDirection.Left when curStand && sameColor: return !color;
                            case FamDirection.Up when curStand && sameColor: return !color;
                            case FamDirection.Down when curStand && !sameColor: return !color;
                        }
                        break;

                    case FamDirection.Forward:
                        switch (cur)
                        {
                            case FamDirection.Right when !curStand && !sameColor:
                            case FamDirection.Left when !curStand && !sameColor:
                            case FamDirection.Up when !curStand && sameColor:
                            case FamDirection.Down when !curStand && sameColor:
                                return !color;
                        }
                        break;

                    case FamDirection.Back when !preStand:
                        switch (cur)
                        {
                            case FamDirection.Right when curStand && sameColor: return !color;
                            case FamDirection.Left when curStand && sameColor: return !color;
                            case FamDirection.Up when curStand && !sameColor: return !color;
                            case FamDirection.Down when curStand && sameColor: return !color;
                        }
                        break;

                    case FamDirection.Back:
                        switch (cur)
                        {
                            case FamDirection.Right when !curStand && !sameColor:
                            case FamDirection.Left when !curStand && !sameColor:
                            case FamDirection.Up when !curStand && !sameColor:
                            case FamDirection.Down when !curStand && !sameColor:
                                return !color;
                        }
                        break;

                    // The Up rows are split the other way round: the guard tests preStand, so the
                    // first case is the standing one and the next the lying one.
                    case FamDirection.Up when preStand:
                        switch (cur)
                        {
                            case FamDirection.Right when curStand && !sameColor: return !color;
                            case FamDirection.Left when curStand && sameColor: return !color;
                            case FamDirection.Forward when !curStand && !sameColor: return !color;
                            case FamDirection.Back when !curStand && sameColor: return !color;
                        }
                        break;

                    case FamDirection.Up:
                        switch (cur)
                        {
                            case FamDirection.Right when !curStand && sameColor:
                            case FamDirection.Left when !curStand && !sameColor:
                            case FamDirection.Forward when curStand && !sameColor:
                            case FamDirection.Back when curStand && sameColor:
                                return !color;
                        }
                        break;

                    case FamDirection.Down when !preStand:
                        switch (cur)
                        {
                            case FamDirection.Right when !curStand && !sameColor: return !color;
                            case FamDirection.Left when !curStand && sameColor: return !color;
                            case FamDirection.Forward when curStand && !sameColor: return !color;
                            case FamDirection.Back when curStand && sameColor: return !color;
                        }
                        break;

                    case FamDirection.Down:
                        switch (cur)
                        {
                            case FamDirection.Right when curStand && !sameColor: return !color;
                            case FamDirection.Left when curStand && sameColor: return !color;
                            case FamDirection.Forward when !curStand && sameColor: return !color;
                            case FamDirection.Back when !curStand && !sameColor: return !color;
                        }
                        break;
                }

                //条件に間当てはまらない場合
                return color;
            }

            // Same layout as the highSet rule with its own pairs; here both the Up and the Down
            // rows guard on !preStand.
            if (lowSet.Contains(prevFamName))
            {
                FamDirection pre = preFs.direction;
                bool preStand = preFs.isStanding;
                FamDirection cur = curFs.direction;
                bool curStand = curFs.isStanding;
                bool sameColor = (color == switchcolor);

                switch (pre)
                {
                    case FamDirection.Right when !preStand: // 寝かせ
                        switch (cur)
                        {
                            case FamDirection.Forward when curStand && !sameColor: return !color;
                            case FamDirection.Back when curStand && !sameColor: return !color;
                            case FamDirection.Up when !curStand && sameColor: return !color;
                            case FamDirection.Down when !curStand && !sameColor: return !color;
                        }
                        break;

                    case FamDirection.Right: // 立ち
                        switch (cur)
                        {
                            case FamDirection.Forward when !curStand && sameColor:
                            case FamDirection.Back when !curStand && sameColor:
                            case FamDirection.Up when curStand && !sameColor:
                            case FamDirection.Down when curStand && !sameColor:
                                return !color;
                        }
                        break;

                    case FamDirection.Left when !preStand:
                        switch (cur)
                        {
                            case FamDirection.Forward when curStand && !sameColor: return !color;
                            case FamDirection.Back when curStand && !sameColor: return !color;
                            case FamDirection.Up when !curStand && !sameColor: return !color;
                            case FamDirection.Down when !curStand && sameColor: return !color;
                        }
                        break;

                    case FamDirection.Left:
                        switch (cur)
                        {
                            case FamDirection.Forward when !curStand && sameColor:
                            case FamDirection.Back when !curStand && sameColor:
                            case FamDirection.Up when curStand && sameColor:
                            case FamDirection.Down when curStand && sameColor:
                                return !color;
                        }
                        break;

                    case FamDirection.Forward when !preStand:
                        switch (cur)
                        {
                            case FamDirection.Right when curStand && !sameColor: return !color;
                            case FamDirection.Left when curStand && !sameColor: return !color;
                            case FamDirection.Up when curStand && !sameColor: return !color;
                            case FamDirection.Down when curStand && sameColor: return !color;
                        }
                        break;

                    case FamDirection.Forward:
                        switch (cur)
                        {
                            case FamDirection.Right when !curStand && sameColor:
                            case FamDirection.Left when !curStand && sameColor:
                            case FamDirection.Up when !curStand && !sameColor:
                            case FamDirection.Down when !curStand && !sameColor:
                                return !color;
                        }
                        break;

                    case FamDirection.Back when !preStand:
                        switch (cur)
                        {
                            case FamDirection.Right when curStand && !sameColor: return !color;
                            case FamDirection.Left when curStand && !sameColor: return !color;
                            case FamDirection.Up when curStand && sameColor: return !color;
                            case FamDirection.Down when curStand && !sameColor: return !color;
                        }
                        break;

                    case FamDirection.Back:
                        switch (cur)
                        {
                            case FamDirection.Right when !curStand && sameColor:
                            case FamDirection.Left when !curStand && sameColor:
                            case FamDirection.Up when !curStand && sameColor:
                            case FamDirection.Down when !curStand && sameColor:
                                return !color;
                        }
                        break;

                    case FamDirection.Up when !preStand:
                        switch (cur)
                        {
                            case FamDirection.Right when !curStand && !sameColor: return !color;
                            case FamDirection.Left when !curStand && sameColor: return !color;
                            case FamDirection.Forward when curStand && sameColor: return !color;
                            case FamDirection.Back when curStand && !sameColor: return !color;
                        }
                        break;

                    case FamDirection.Up:
                        switch (cur)
                        {
                            case FamDirection.Right when curStand && sameColor:
                            case FamDirection.Left when curStand && !sameColor:
                            case FamDirection.Forward when !curStand && sameColor:
                            case FamDirection.Back when !curStand && !sameColor:
                                return !color;
                        }
                        break;

                    case FamDirection.Down when !preStand:
                        switch (cur)
                        {
                            case FamDirection.Right when !curStand && sameColor: return !color;
                            case FamDirection.Left when !curStand && !sameColor: return !color;
                            case FamDirection.Forward when curStand && sameColor: return !color;
                            case FamDirection.Back when curStand && !sameColor: return !color;
                        }
                        break;

                    case FamDirection.Down:
                        switch (cur)
                        {
                            case FamDirection.Right when curStand && sameColor: return !color;
                            case FamDirection.Left when curStand && !sameColor: return !color;
                            case FamDirection.Forward when !curStand && !sameColor: return !color;
                            case FamDirection.Back when !curStand && sameColor: return !color;
                        }
                        break;
                }

                //条件に間当てはまらない場合
                return color;
            }

            //分岐の点線設定なら
            if (FamBranch.Contains(prevFamName))
            {
                //特定のルールあり
                // プロパティ取得
                VisualOrientation athro = GetVisualOrientation(braFi);

                // For these names the result also depends on braFi's VisualOrientation. For a
                // given previous and current direction and a given sameColor, exactly two of the
                // 24 orientations lead to !color; all others fall through to return color.
                if (tkRuleLeftRight.Contains(prevFamName))
                {
                    FamDirection pre = preFs.direction;
                    FamDirection cur = curFs.direction;
                    bool sameColor = (color == switchcolor);

                    switch (pre)
                    {
                        case FamDirection.Right:
                            switch (cur)
                            {
                                case FamDirection.Forward:
                                    if (!sameColor)
                                    {
                                        // Example: previous Right, current Forward, flags
                                        // differing, branch instance at X_Forward. This returns
                                        // !color, which already equals switchcolor, so the colours
                                        // stay. At X_Back the case falls out and switchcolor is
                                        // reset to color.
                                        if (athro == VisualOrientation.X_Forward ||
                                            athro == VisualOrientation.Y_Left_Flipped)
                                            return !color;
                                    }
                                    else
                                    {
                                        if (athro == VisualOrientation.X_Forward_Flipped ||
                                            athro == VisualOrientation.Y_Left)
                                            return !color;
                                    }
                                    break;

                                case FamDirection.Back:
                                    if (sameColor)
                                    {
                                        if (athro == VisualOrientation.X_Back ||
                                            athro == VisualOrientation.Y_Left_Flipped)
                                            return !color;
                                    }
                                    else
                                    {
                                        if (athro == VisualOrientation.X_Back_Flipped ||
                                            athro == VisualOrientation.Y_Left)
                                            return !color;
                                    }
                                    break;

                                case FamDirection.Up:
                                    if (!sameColor)
                                    {
                                        if (athro == VisualOrientation.X_Up ||
                                            athro == VisualOrientation.Z_Left_Flipped)
                                            return !color;
                                    }
                                    else
                                    {
                                        if (athro == VisualOrientation.X_Up_Flipped ||
                                            athro == VisualOrientation.Z_Left)
                                            return !color;
                                    }
                                    break;

                                case FamDirection.Down:
                                    if (sameColor)
                                    {
                                        if (athro == VisualOrientation.X_Down ||
                                            athro == VisualOrientation.Z_Left_Flipped)
                                            return !color;
                                    }
                                    else
                                    {
                                        if (athro == VisualOrientation.X_Down_Flipped ||
                                            athro == VisualOrientation.Z_Left)
                                            return !color;
                                    }
                                    break;
                            }
                            break;

                        case FamDirection.Left:
                            switch (cur)
                            {
                                case FamDirection.Forward:
                                    if (sameColor)
                                    {
                                        if (athro == VisualOrientation.X_Forward ||
                                            athro == VisualOrientation.Y_Right_Flipped)
                                            return !color;
                                    }
                                    else
                                    {
                                        if (athro == VisualOrientation.X_Forward_Flipped ||
                                            athro == VisualOrientation.Y_Right)
                                            return !color;
                                    }
                                    break;

                                case FamDirection.Back:
                                    if (!sameColor)
                                    {
                                        if (athro == VisualOrientation.X_Back ||
                                            athro == VisualOrientation.Y_Right_Flipped)
                                            return !color;
                                    }
                                    else
                                    {
                                        if (athro == VisualOrientation.X_Back_Flipped ||
                                            athro == VisualOrientation.Y_Right)
                                            return !color;
                                    }
                                    break;

                                case FamDirection.Up:
                                    if (!sameColor)
                                    {
                                        if (athro == VisualOrientation.X_Up ||
                                            athro == VisualOrientation.Z_Right_Flipped)
                                            return !color;
                                    }
                                    else
                                    {
                                        if (athro == VisualOrientation.X_Up_Flipped ||
                                            athro == VisualOrientation.Z_Right)
                                            return !color;
                                    }
                                    break;

                                case FamDirection.Down:
                                    if (sameColor)
                                    {
                                        if (athro == VisualOrientation.X_Down ||
                                            athro == VisualOrientation.Z_Right_Flipped)
                                            return !color;
                                    }
                                    else
                                    {
                                        if (athro == VisualOrientation.X_Down_Flipped ||
                                            athro == VisualOrientation.Z_Right)
                                            return !color;
                                    }
                                    break;
                            }
                            break;

                        case FamDirection.Back:
                            switch (cur)
                            {
                                case FamDirection.Right:
                                    if (sameColor)
                                    {
                                        if (athro == VisualOrientation.X_Forward ||
                                            athro == VisualOrientation.Y_Right_Flipped)
                                            return !color;
                                    }
                                    else
                                    {
                                        if (athro == VisualOrientation.X_Forward_Flipped ||
                                            athro == VisualOrientation.Y_Right)
                                            return !color;
                                    }
                                    break;

                                case FamDirection.Left:
                                    if (!sameColor)
                                    {
                                        if (athro == VisualOrientation.X_Forward ||
                                            athro == VisualOrientation.Y_Left_Flipped)
                                            return !color;
                                    }
                                    else
                                    {
                                        if (athro == VisualOrientation.X_Forward_Flipped ||
                                            athro == VisualOrientation.Y_Left)
                                            return !color;
                                    }
                                    break;

                                case FamDirection.Up:
                                    if (sameColor)
                                    {
                                        if (athro == VisualOrientation.Y_Up ||
                                            athro == VisualOrientation.Z_Forward_Flipped)
                                            return !color;
                                    }
                                    else
                                    {
                                        if (athro == VisualOrientation.Y_Up_Flipped ||
                                            athro == VisualOrientation.Z_Forward)
                                            return !color;
                                    }
                                    break;

                                case FamDirection.Down:
                                    if (!sameColor)
                                    {
                                        if (athro == VisualOrientation.Y_Down ||
                                            athro == VisualOrientation.Z_Forward_Flipped)
                                            return !color;
                                    }
                                    else
                                    {
                                        if (athro == VisualOrientation.Y_Down_Flipped ||
                                            athro == VisualOrientation.Z_Forward)
                                            return !color;
                                    }
                                    break;
                            }
                            break;

                        case FamDirection.Forward:
                            switch (cur)
                            {
                                case FamDirection.Right:
                                    if (!sameColor)
                                    {
                                        if (athro == VisualOrientation.X_Back ||
                                            athro == VisualOrientation.Y_Right_Flipped)
                                            return !color;
                                    }
                                    else
                                    {
                                        if (athro == VisualOrientation.X_Back_Flipped ||
                                            athro == VisualOrientation.Y_Right)
                                            return !color;
                                    }
                                    break;

                                case FamDirection.Left:
                                    if (sameColor)
                                    {
                                        if (athro == VisualOrientation.X_Back ||
                                            athro == VisualOrientation.Y_Left_Flipped)
                                            return !color;
                                    }
                                    else
                                    {
                                        if (athro == VisualOrientation.X_Back_Flipped ||
                                            athro == VisualOrientation.Y_Left)
                                            return !color;
                                    }
                                    break;

                                case FamDirection.Up:
                                    if (sameColor)
                                    {
                                        if (athro == VisualOrientation.Y_Up ||
                                            athro == VisualOrientation.Z_Back_Flipped)
                                            return !color;
                                    }
                                    else
                                    {
                                        if (athro == VisualOrientation.Y_Up_Flipped ||
                                            athro == VisualOrientation.Z_Back)
                                            return !color;
                                    }
                                    break;

                                case FamDirection.Down:
                                    if (!sameColor)
                                    {
                                        if (athro == VisualOrientation.Y_Down ||
                                            athro == VisualOrientation.Z_Back_Flipped)
                                            return !color;
                                    }
                                    else
                                    {
                                        if (athro == VisualOrientation.Y_Down_Flipped ||
                                            athro == VisualOrientation.Z_Back)
                                            return !color;
                                    }
                                    break;
                            }
                            break;

                        case FamDirection.Down:
                            switch (cur)
                            {
                                case FamDirection.Right:
                                    if (sameColor)
                                    {
                                        if (athro == VisualOrientation.X_Up ||
                                            athro == VisualOrientation.Z_Right_Flipped)
                                            return !color;
                                    }
                                    else
                                    {
                                        if (athro == VisualOrientation.X_Up_Flipped ||
                                            athro == VisualOrientation.Z_Right)
                                            return !color;
                                    }
                                    break;

                                case FamDirection.Left:
                                    if (sameColor)
                                    {
                                        if (athro == VisualOrientation.X_Up ||
                                            athro == VisualOrientation.Z_Left_Flipped)
                                            return !color;
                                    }
                                    else
                                    {
                                        if (athro == VisualOrientation.X_Up_Flipped ||
                                            athro == VisualOrientation.Z_Left)
                                            return !color;
                                    }
                                    break;

                                case FamDirection.Forward:
                                    if (!sameColor)
                                    {
                                        if (athro == VisualOrientation.Y_Up ||
                                            athro == VisualOrientation.Z_Forward_Flipped)
                                            return !color;
                                    }
                                    else
                                    {
                                        if (athro == VisualOrientation.Y_Up_Flipped ||
                                            athro == VisualOrientation.Z_Forward)
                                            return !color;
                                    }
                                    break;

                                case FamDirection.Back:
                                    if (!sameColor)
                                    {
                                        if (athro == VisualOrientation.Y_Up ||
                                            athro == VisualOrientation.Z_Back_Flipped)
                                            return !color;
                                    }
                                    else
                                    {
                                        if (athro == VisualOrientation.Y_Up_Flipped ||
                                            athro == VisualOrientation.Z_Back)
                                            return !color;
                                    }
                                    break;
                            }
                            break;


                        case FamDirection.Up:
                            switch (cur)
                            {
                                case FamDirection.Right:
                                    if (!sameColor)
                                    {
                                        if (athro == VisualOrientation.X_Down ||
                                            athro == VisualOrientation.Z_Right_Flipped)
                                            return !color;
                                    }
                                    else
                                    {
                                        if (athro == VisualOrientation.X_Down_Flipped ||
                                            athro == VisualOrientation.Z_Right)
                                            return !color;
                                    }
                                    break;

                                case FamDirection.Left:
                                    if (!sameColor)
                                    {
                                        if (athro == VisualOrientation.X_Down ||
                                            athro == VisualOrientation.Z_Left_Flipped)
                                            return !color;
                                    }
                                    else
                                    {
                                        if (athro == VisualOrientation.X_Down_Flipped ||
                                            athro == VisualOrientation.Z_Left)
                                            return !color;
                                    }
                                    break;

                                case FamDirection.Forward:
                                    if (sameColor)
                                    {
                                        if (athro == VisualOrientation.Y_Down ||
                                            athro == VisualOrientation.Z_Forward_Flipped)
                                            return !color;
                                    }
                                    else
                                    {
                                        if (athro == VisualOrientation.Y_Down_Flipped ||
                                            athro == VisualOrientation.Z_Forward)
                                            return !color;
                                    }
                                    break;

                                case FamDirection.Back:
                                    if (sameColor)
                                    {
                                        if (athro == VisualOrientation.Y_Down ||
                                            athro == VisualOrientation.Z_Back_Flipped)
                                            return !color;
                                    }
                                    else
                                    {
                                        if (athro == VisualOrientation.Y_Down_Flipped ||
                                            athro == VisualOrientation.Z_Back)
                                            return !color;
                                    }
                                    break;
                            }
                            break;
                    }
                    // Direction pairs outside this table, such as previous Up with current Down,
                    // end here.
                    return color;
                }




                // Same direction pairs and the same orientation pairs as the tkRuleLeftRight
                // table, but in each case the sameColor test is inverted.
                if (tkRuleUpDown.Contains(prevFamName))
                {
                    FamDirection pre = preFs.direction;
                    FamDirection cur = curFs.direction;
                    bool sameColor = (color == switchcolor);

                    switch (pre)
                    {
                        case FamDirection.Right:
                            switch (cur)
                            {
                                case FamDirection.Forward:
                                    if (sameColor)
                                    {
                                        if (athro == VisualOrientation.X_Forward ||
                                            athro == VisualOrientation.Y_Left_Flipped)
                                            return !color;
                                    }
                                    else
                                    {
                                        if (athro == VisualOrientation.X_Forward_Flipped ||
                                            athro == VisualOrientation.Y_Left)
                                            return !color;
                                    }
                                    break;

                                case FamDirection.Back:
                                    if (!sameColor)
                                    {
                                        if (athro == VisualOrientation.X_Back ||
                                            athro == VisualOrientation.Y_Left_Flipped)
                                            return !color;
                                    }
                                    else
                                    {
                                        if (athro == VisualOrientation.X_Back_Flipped ||
                                            athro == VisualOrientation.Y_Left)
                                            return !color;
                                    }
                                    break;

                                case FamDirection.Up:
                                    if (sameColor)
                                    {
                                        if (athro == VisualOrientation.X_Up ||
                                            athro == VisualOrientation.Z_Left_Flipped)
                                            return !color;
                                    }
                                    else
                                    {
                                        if (athro == VisualOrientation.X_Up_Flipped ||
                                            athro == VisualOrientation.Z_Left)
                                            return !color;
                                    }
                                    break;

                                case FamDirection.Down:
                                    if (!sameColor)
                                    {
                                        if (athro == VisualOrientation.X_Down ||
                                            athro == VisualOrientation.Z_Left_Flipped)
                                            return !color;
                                    }
                                    else
                                    {
                                        if (athro == VisualOrientation.X_Down_Flipped ||
                                            athro == VisualOrientation.Z_Left)
                                            return !color;
                                    }
                                    break;
                            }
                            break;

                        case FamDirection.Left:
                            switch (cur)
                            {
                                case FamDirection.Forward:
                                    if (!sameColor)
                                    {
                                        if (athro == VisualOrientation.X_Forward ||
                                            athro == VisualOrientation.Y_Right_Flipped)
                                            return !color;
                                    }
                                    else
                                    {
                                        if (athro == VisualOrientation.X_Forward_Flipped ||
                                            athro == VisualOrientation.Y_Right)
                                            return !color;
                                    }
                                    break;

                                case FamDirection.Back:
                                    if (sameColor)
                                    {
                                        if (athro == VisualOrientation.X_Back ||
                                            athro == VisualOrientation.Y_Right_Flipped)
                                            return !color;
                                    }
                                    else
                                    {
                                        if (athro == VisualOrientation.X_Back_Flipped ||
                                            athro == VisualOrientation.Y_Right)
                                            return !color;
                                    }
                                    break;

                                case FamDirection.Up:
                                    if (sameColor)
                                    {
                                        if (athro == VisualOrientation.X_Up ||
                                            athro == VisualOrientation.Z_Right_Flipped)
                                            return !color;
                                    }
                                    else
                                    {
                                        if (athro == VisualOrientation.X_Up_Flipped ||
                                            athro == VisualOrientation.Z_Right)
                                            return !color;
                                    }
                                    break;

                                case FamDirection.Down:
                                    if (!sameColor)
                                    {
                                        if (athro == VisualOrientation.X_Down ||
                                            athro == VisualOrientation.Z_Right_Flipped)
                                            return !color;
                                    }
                                    else
                                    {
                                        if (athro == VisualOrientation.X_Down_Flipped ||
                                            athro == VisualOrientation.Z_Right)
                                            return !color;
                                    }
                                    break;
                            }
                            break;

                        case FamDirection.Back:
                            switch (cur)
                            {
                                case FamDirection.Right:
                                    if (!sameColor)
                                    {
                                        if (athro == VisualOrientation.X_Forward ||
                                            athro == VisualOrientation.Y_Right_Flipped)
                                            return !color;
                                    }
                                    else
                                    {
                                        if (athro == VisualOrientation.X_Forward_Flipped ||
                                            athro == VisualOrientation.Y_Right)
                                            return !color;
                                    }
                                    break;

                                case FamDirection.Left:
                                    if (sameColor)
                                    {
                                        if (athro == VisualOrientation.X_Forward ||
                                            athro == VisualOrientation.Y_Left_Flipped)
                                            return !color;
                                    }
                                    else
                                    {
                                        if (athro == VisualOrientation.X_Forward_Flipped ||
                                            athro == VisualOrientation.Y_Left)
                                            return !color;
                                    }
                                    break;

                                case FamDirection.Up:
                                    if (!sameColor)
                                    {
                                        if (athro == VisualOrientation.Y_Up ||
                                            athro == VisualOrientation.Z_Forward_Flipped)
                                            return !color;
                                    }
                                    else
                                    {
                                        if (athro == VisualOrientation.Y_Up_Flipped ||
                                            athro == VisualOrientation.Z_Forward)
                                            return !color;
                                    }
                                    break;

                                case FamDirection.Down:
                                    if (sameColor)
                                    {
                                        if (athro == VisualOrientation.Y_Down ||
                                            athro == VisualOrientation.Z_Forward_Flipped)
                                            return !color;
                                    }
                                    else
                                    {
                                        if (athro == VisualOrientation.Y_Down_Flipped ||
                                            athro == VisualOrientation.Z_Forward)
                                            return !color;
                                    }
                                    break;
                            }
                            break;

                        case FamDirection.Forward:
                            switch (cur)
                            {
                                case FamDirection.Right:
                                    if (sameColor)
                                    {
                                        if (athro == VisualOrientation.X_Back ||
                                            athro == VisualOrientation.Y_Right_Flipped)
                                            return !color;
                                    }
                                    else
                                    {
                                        if (athro == VisualOrientation.X_Back_Flipped ||
                                            athro == VisualOrientation.Y_Right)
                                            return !color;
                                    }
                                    break;

                                case FamDirection.Left:
                                    if (!sameColor)
                                    {
                                        if (athro == VisualOrientation.X_Back ||
                                            athro == VisualOrientation.Y_Left_Flipped)
                                            return !color;
                                    }
                                    else
                                    {
                                        if (athro == VisualOrientation.X_Back_Flipped ||
                                            athro == VisualOrientation.Y_Left)
                                            return !color;
                                    }
                                    break;

                                case FamDirection.Up:
                                    if (!sameColor)
                                    {
                                        if (athro == VisualOrientation.Y_Up ||
                                            athro == VisualOrientation.Z_Back_Flipped)
                                            return !color;
                                    }
                                    else
                                    {
                                        if (athro == VisualOrientation.Y_Up_Flipped ||
                                            athro == VisualOrientation.Z_Back)
                                            return !color;
                                    }
                                    break;

                                case FamDirection.Down:
                                    if (sameColor)
                                    {
                                        if (athro == VisualOrientation.Y_Down ||
                                            athro == VisualOrientation.Z_Back_Flipped)
                                            return !color;
                                    }
                                    else
                                    {
                                        if (athro == VisualOrientation.Y_Down_Flipped ||
                                            athro == VisualOrientation.Z_Back)
                                            return !color;
                                    }
                                    break;
                            }
                            break;

                        case FamDirection.Down:
                            switch (cur)
                            {
                                case FamDirection.Right:
                                    if (!sameColor)
                                    {
                                        if (athro == VisualOrientation.X_Up ||
                                            athro == VisualOrientation.Z_Right_Flipped)
                                            return !color;
                                    }
                                    else
                                    {
                                        if (athro == VisualOrientation.X_Up_Flipped ||
                                            athro == VisualOrientation.Z_Right)
                                            return !color;
                                    }
                                    break;

                                case FamDirection.Left:
                                    if (!sameColor)
                                    {
                                        if (athro == VisualOrientation.X_Up ||
                                            athro == VisualOrientation.Z_Left_Flipped)
                                            return !color;
                                    }
                                    else
                                    {
                                        if (athro == VisualOrientation.X_Up_Flipped ||
                                            athro == VisualOrientation.Z_Left)
                                            return !color;
                                    }
                                    break;

                                case FamDirection.Forward:
                                    if (sameColor)
                                    {
                                        if (athro == VisualOrientation.Y_Up ||
                                            athro == VisualOrientation.Z_Forward_Flipped)
                                            return !color;
                                    }
                                    else
                                    {
                                        if (athro == VisualOrientation.Y_Up_Flipped ||
                                            athro == VisualOrientation.Z_Forward)
                                            return !color;
                                    }
                                    break;

                                case FamDirection.Back:
                                    if (sameColor)
                                    {
                                        if (athro == VisualOrientation.Y_Up ||
                                            athro == VisualOrientation.Z_Back_Flipped)
                                            return !color;
                                    }
                                    else
                                    {
                                        if (athro == VisualOrientation.Y_Up_Flipped ||
                                            athro == VisualOrientation.Z_Back)
                                            return !color;
                                    }
                                    break;
                            }
                            break;


                        case FamDirection.Up:
                            switch (cur)
                            {
                                case FamDirection.Right:
                                    if (sameColor)
                                    {
                                        if (athro == VisualOrientation.X_Down ||
                                            athro == VisualOrientation.Z_Right_Flipped)
                                            return !color;
                                    }
                                    else
                                    {
                                        if (athro == VisualOrientation.X_Down_Flipped ||
                                            athro == VisualOrientation.Z_Right)
                                            return !color;
                                    }
                                    break;

                                case FamDirection.Left:
                                    if (sameColor)
                                    {
                                        if (athro == VisualOrientation.X_Down ||
                                            athro == VisualOrientation.Z_Left_Flipped)
                                            return !color;
                                    }
                                    else
                                    {
                                        if (athro == VisualOrientation.X_Down_Flipped ||
                                            athro == VisualOrientation.Z_Left)
                                            return !color;
                                    }
                                    break;

                                case FamDirection.Forward:
                                    if (!sameColor)
                                    {
                                        if (athro == VisualOrientation.Y_Down ||
                                            athro == VisualOrientation.Z_Forward_Flipped)
                                            return !color;
                                    }
                                    else
                                    {
                                        if (athro == VisualOrientation.Y_Down_Flipped ||
                                            athro == VisualOrientation.Z_Forward)
                                            return !color;
                                    }
                                    break;

                                case FamDirection.Back:
                                    if (!sameColor)
                                    {
                                        if (athro == VisualOrientation.Y_Down ||
                                            athro == VisualOrientation.Z_Back_Flipped)
                                            return !color;
                                    }
                                    else
                                    {
                                        if (athro == VisualOrientation.Y_Down_Flipped ||
                                            athro == VisualOrientation.Z_Back)
                                            return !color;
                                    }
                                    break;
                            }
                            break;
                    }
                    return color;
                }



            }

            // 上記の条件に当てはまらない場合は色を変えない
            return color;
        }

        // Createdirectshapeでラインを作る-----------------------------------------
        private void CreateDirectShapeLine(Document doc, XYZ p1, XYZ p2, Color color)
        {
            // Builds a square-section solid from p1 to p2 and places it as a tagged DirectShape.
            // The caller must have a transaction open and pass distinct points, since a
            // zero-length segment has no direction.
            XYZ direction = (p2 - p1).Normalize();
            double length = p1.DistanceTo(p2);

            // 1. 断面の半幅
            double a = UnitUtils.ConvertToInternalUnits(25, UnitTypeId.Millimeters); //OFFSETの値に注意

            // 2. 線の方向と直交する軸を計算
            // 外積を使うことで、明示的な角度計算（Math.Cos/Sin/Tan）を使わずに直交ベクトルを導く
            XYZ axisX;

            XYZ axisY;
            // The section is 2a = 50 mm square. The helper axis is Z unless the segment is within
            // about 26 degrees of vertical (|dot| >= 0.9); then X is used so the cross product
            // stays well away from zero.
            if (Math.Abs(direction.DotProduct(XYZ.BasisZ)) < 0.9)
            {
                //ほとんど平行でないなら
                axisY = XYZ.BasisZ; // Z軸
            }
            else
            {
                axisY = XYZ.BasisX; // X軸
            }

            // If the cross product is still near zero length, the method returns and nothing is
            // created for this segment.
            axisX = direction.CrossProduct(axisY);
            // 外積結果がゼロベクトルになる場合は作成しない
            if (axisX.GetLength() < 1e-6)
            {
                return;
            }
            axisX = axisX.Normalize();

            // 線の方向と axisX に直交するベクトル
            XYZ axisYNorm = axisX.CrossProduct(direction).Normalize();

            // 3. 断面の4つの頂点（座標）を算定して CurveLoop を作成
            XYZ pt1 = p1 + axisX * a + axisYNorm * a;
            XYZ pt2 = p1 - axisX * a + axisYNorm * a;
            XYZ pt3 = p1 - axisX * a - axisYNorm * a;
            XYZ pt4 = p1 + axisX * a - axisYNorm * a;

            // Corners pt1 to pt4 sit at ±a along both section axes around p1 and are listed so
            // consecutive ones are adjacent. The four lines therefore form one closed loop for the
            // extrusion.
            CurveLoop curveLoop = new CurveLoop();
            curveLoop.Append(Line.CreateBound(pt1, pt2));
            curveLoop.Append(Line.CreateBound(pt2, pt3));
            curveLoop.Append(Line.CreateBound(pt3, pt4));
            curveLoop.Append(Line.CreateBound(pt4, pt1));

            List<CurveLoop> loops = new List<CurveLoop> { curveLoop };
            // The colour picks the material: Blue 255 means MaterialName2, anything else
            // MaterialName1. CreateMaterial then resets that material to the passed colour, which
            // undoes an earlier colour swap for every bar sharing it.
            string matName = MaterialName1;
            if(color.Blue == 255) matName = MaterialName2;

            // 4. Solidの押し出し作成 
            ElementId matId = CreateMaterial(doc, matName, color);
            SolidOptions solidOptions = new SolidOptions(matId, matId);


            // Extruding the loop at p1 along the unit direction by the full p1-p2 distance makes
            // the bar end at p2.
            Solid sweptSolid = GeometryCreationUtilities.CreateExtrusionGeometry(loops, direction, length, solidOptions);

            // 5. DirectShape の生成
            DirectShape dShape = DirectShape.CreateElement(doc, new ElementId(BuiltInCategory.OST_CableTray));
            // The shape goes into the cable tray category. The ApplicationId tag set next is what
            // DeleteDirectShapes matches on.
            dShape.SetShape(new List<GeometryObject> { sweptSolid });

            // -------------------------------------------------

            dShape.ApplicationId = "PhaseSequence";

            Parameter p = dShape.get_Parameter(BuiltInParameter.ELEM_CATEGORY_PARAM);

            if (p != null && !p.IsReadOnly)
            {
                p.Set(matId);
            }

        }

        /// <summary>
        /// Finds a material by exact name or creates it, then sets its colour and makes it opaque
        /// in both cases. Each call therefore overwrites the colour of an existing material of that
        /// name, and it must run inside an open transaction.
        /// </summary>
        private ElementId CreateMaterial(Document doc, string name,Color color)
        {
            Material mat =
            new FilteredElementCollector(doc)
                .OfClass(typeof(Material))
                .Cast<Material>()
                .FirstOrDefault(m => m.Name == name);

            if (mat == null)
            {
                ElementId matId = Material.Create(doc, name);
                mat = doc.GetElement(matId) as Material;

                // Throws if the new id does not resolve to a Material. The exception rolls back
                // the pick and ends up in Execute's dialog.
                if(mat == null)
                {
                    throw new Exception("マテリアル情報が取得できませんでした");
                }

                mat.Color = color;
                mat.Transparency = 0;
            }
            else
            {
                mat.Color = color;
                mat.Transparency = 0;
            }

            return mat.Id;
        }

        //上下左右前後の向いてるベクトル
        public enum FamDirection
        {
            /// <summary>
            /// GetDirection maps +X to Right, -X to Left, +Y to Forward, -Y to Back, +Z to Up and
            /// -Z to Down.
            /// </summary>
            Forward,
            Back,
            Right,
            Left,
            Up,
            Down
        }

        //ファミリの状態管理クラス
        class FamilyState
        {
            /// <summary>
            /// True when the instance's local X axis lies along global Z, as decided by IsVertical.
            /// </summary>
            public bool isVertical;
            public bool isXAxisAligned;
            /// <summary>
            /// Result of IsStanding, which reads FacingOrientation differently for vertical and
            /// non-vertical instances.
            /// </summary>
            public bool isStanding;
            /// <summary>
            /// Dominant axis of the vector from the first to the second connector in
            /// GetConnectorList's order.
            /// </summary>
            public FamDirection direction;
        }

        //分岐時点の状態をリストに持たせる
        class BranchList
        {
            /// <summary>
            /// Snapshot taken on the first visit to a branch element: the previously drawn
            /// instance, its state and both colour flags. A backtrack step finds it again by
            /// branchElem's id.
            /// </summary>
            public Element preElem;
            public FamilyState preFs;
            public Element branchElem;
            public bool lColor;
            public bool sColor;

            public BranchList(Element pre, FamilyState fs, Element branch, bool linecolor, bool switchcolor)
            {
                preElem = pre;
                preFs = fs;
                branchElem = branch;
                lColor = linecolor;
                sColor = switchcolor;
            }
        }

        /// <summary>
        /// One entry of the walk built by BuildNaturalWalkSteps: the element, whether
        /// IsBranchElement holds for it, and whether this is a repeat visit after returning from a
        /// side branch.
        /// </summary>
        class ElementStep
        {
            public Element Element { get; set; }
            public bool IsBranch { get; set; }
            public bool IsBacktrack { get; set; }

            public ElementStep(Element element, bool isBranch, bool isBacktrack)
            {
                Element = element;
                IsBranch = isBranch;
                IsBacktrack = isBacktrack;
            }
        }

        //判断に使う
        private FamilyState GetFamilyState(FamilyInstance fi, List<Connector> cons)
        {
            // Builds the state from the instance transform and from the connector list already
            // sorted by GetConnectorList. The caller has checked that at least two connectors
            // exist.
            var transform = fi.GetTransform();
            Autodesk.Revit.DB.XYZ basisX = transform.BasisX;

            bool vertical = IsVertical(basisX);
            bool alignment = IsXAxisAligned(fi);

            //立っているかの判定
            bool stand = IsStanding(fi, vertical);

            // Direction runs from cons[0] to cons[1]. With a previous instance, cons[0] is the
            // connector nearest to it, so the direction points away from that instance.
            XYZ direction = (cons[1].Origin - cons[0].Origin).Normalize();
            FamDirection dir = GetDirection(direction); 

            return new FamilyState
            {
                isVertical = vertical,
                isXAxisAligned = alignment,
                isStanding = stand,
                direction = dir
            };
        }

        // 鉛直状態か判定（XZ平面と垂直のベクトルか？）
        private bool IsVertical(Autodesk.Revit.DB.XYZ basisX)
        {
            // GlobalZ との内積（絶対値）が1に近ければ鉛直状態
            if (Math.Abs(basisX.Z) > 0.999) return true;
            // Vertical means basisX is within about 2.6 degrees of ±Z (|Z| > 0.999).
            return false;
        }

        // FacingOrientation / HandOrientation から X 軸沿いかどうか判定
        private bool IsXAxisAligned(FamilyInstance fi)
        {
            // When the hand direction is near ±Z, alignment is judged from the facing direction.
            // Otherwise it depends on whether the hand direction leans more towards X than towards
            // Y.
            var facing = fi.FacingOrientation;
            var handg = fi.HandOrientation;

            if (Math.Abs(handg.Z) > 0.999)
            {

                // 両方とも Y 軸方向に向いているなら、「X軸と整列していない」判定
                return Math.Abs(facing.X) < Math.Abs(facing.Y);
            }
            else
            {
                return Math.Abs(handg.X) > Math.Abs(handg.Y);
            }
        }

        // 90度回転してるか判定
        private bool IsStanding(FamilyInstance fi, bool isvertical)
        {
            // 水平のファミリ
            var facing = fi.FacingOrientation;

            // A non-vertical instance counts as standing unless its facing points along ±Z. A
            // vertical one counts as standing when its facing leans more towards X than towards Y.
            if (isvertical == false)
            {
                return (Math.Abs(facing.Z) > 0.999) ? false : true;
            }
            else
            {
                // 縦のファミリ
                return (Math.Abs(facing.X) > Math.Abs(facing.Y)) ? true : false;
            }
        }

        //ベクトル方向に向き付け
        private FamDirection GetDirection(XYZ v)
        {
            // Picks the axis with the largest absolute component, and a zero component counts as
            // positive. Example: (0.6, 0.8, 0) gives Forward, and (0.5, 0.5, 0.7) gives Up.
            v = v.Normalize();  // 向きだけ取得

            double ax = Math.Abs(v.X);
            double ay = Math.Abs(v.Y);
            double az = Math.Abs(v.Z);

            // Ties go to X first.
            if (ax >= ay && ax >= az)
                return (v.X >= 0) ? FamDirection.Right : FamDirection.Left;

            // Y also wins a tie with Z, so Z is chosen only when it is strictly the largest.
            if (ay >= ax && ay >= az)
                return (v.Y >= 0) ? FamDirection.Forward : FamDirection.Back;

            // それ以外は Z 軸優勢
            return (v.Z >= 0) ? FamDirection.Up : FamDirection.Down;
        }

        //ファミリからコネクタを一つで終わらないように追加
        private List<Connector> GetConnectorList(FamilyInstance fi,FamilyInstance prefi)
        {
            // Returns all connectors in an order that fixes cons[0] and cons[1]. That order feeds
            // GetFamilyState's direction and the offset flip in DisplayPhaseSequence.
            List<Connector> cons = new List<Connector>();

            ConnectorSet consSet = fi.MEPModel?.ConnectorManager?.Connectors;
            if (consSet == null) return cons;

            foreach (Connector c in consSet)
            {
                cons.Add(c);
            }

            // 一つ前のファミリが取れないとき
            if (prefi == null)
            {
                // Without a previous instance a LocationPoint is required; an instance placed
                // another way throws and ends the session.
                XYZ p = (fi.Location as LocationPoint)?.Point;
                if (p == null)
                {
                    throw new Exception("ファミリの位置取得に失敗しました。");
                }

                var transform = fi.GetTransform();
                Autodesk.Revit.DB.XYZ basisX = transform.BasisX;

                bool vertical = IsVertical(basisX);
                bool alignment = IsXAxisAligned(fi);

                //XYが判定的に合ってそう
                if (cons.All(c => c.IsConnected))
                {
                    // When every connector is connected, they are sorted by Z, then Y, then X
                    // ascending, so the lowest one comes first.
                    List<Connector> preSortedCons = new List<Connector>();

                    //Z-Y-X昇順に並び替え
                    preSortedCons.AddRange(cons
                        .OrderBy(c => c.Origin.Z)
                        .ThenBy(c => c.Origin.Y)
                        .ThenBy(c => c.Origin.X));
                    return preSortedCons;
                }
                else
                {
                    // Otherwise OrderBy on the bool puts unconnected connectors (false) first.
                    // OrderBy is stable, so the rest keep their original order.
                    List<Connector> sortedCons = new List<Connector>();
                    // 未接続のコネクタをチェック
                    sortedCons.AddRange(cons.OrderBy(c => c.IsConnected));

                    return sortedCons;
                }
            };

            
            // The previous instance must also be point-based, otherwise this throws and ends the
            // session.
            XYZ preP = (prefi.Location as LocationPoint)?.Point;
            if (preP == null)
            {
                throw new Exception("ファミリの位置取得に失敗しました。");
            }
            XYZ prePoint = preP;

            List<Connector> sortedConsB = new List<Connector>();
            // Sorted by distance to the previous instance's location point, nearest first.
            // Example: connectors 1 ft and 3 ft away make the 1 ft one cons[0].
            sortedConsB.AddRange(cons.OrderBy(c => c.Origin.DistanceTo(prePoint)));

            return sortedConsB;
        }

        //T字の判定用
        public enum VisualOrientation
        {
            /// <summary>
            /// 24 values in three groups of eight, produced by GetVisualOrientation. IsColorSwitch
            /// compares braFi's value against them in its FamBranch tables.
            /// </summary>
            X_Forward,
            X_Back,
            X_Up,
            X_Down,
            X_Forward_Flipped,
            X_Back_Flipped,
            X_Up_Flipped,
            X_Down_Flipped,

            Y_Right,
            Y_Left,
            Y_Up,
            Y_Down,
            Y_Right_Flipped,
            Y_Left_Flipped,
            Y_Up_Flipped,
            Y_Down_Flipped,

            Z_Right,
            Z_Left,
            Z_Forward,
            Z_Back,
            Z_Right_Flipped,
            Z_Left_Flipped,
            Z_Forward_Flipped,
            Z_Back_Flipped
        }

        /// <summary>
        /// Classifies an instance by its transform's BasisX (faceDir) and BasisY (handDir). If
        /// faceDir is within about 26 degrees of vertical, a Z_ value comes from handDir's dominant
        /// horizontal axis and sign. Otherwise faceDir's horizontal projection picks the X_ or Y_
        /// group, and handDir's Z part or horizontal sign picks the rest. _Flipped means faceDir ×
        /// handDir points against the tested axis. Example: an identity transform gives X_Back.
        /// </summary>
        public static VisualOrientation GetVisualOrientation(FamilyInstance fi)
        {
            Transform tr = fi.GetTransform();
            XYZ faceDir = tr.BasisX;      // 表面方向
            XYZ handDir = tr.BasisY;      // 縦方向

            // 平面向き： 
            // 寝ている（XY平面上）か立っているか（Z方向に向いている）
            XYZ planeVec = new XYZ(faceDir.X, faceDir.Y, 0);

            // A fully vertical faceDir projects to a zero vector and stays unnormalised. That case
            // always takes the standing branch below before isXOriented is used.
            if (!planeVec.IsZeroLength()) planeVec = planeVec.Normalize();

            //XかYどっち向きか決める
            bool isXOriented = Math.Abs(planeVec.DotProduct(XYZ.BasisX)) > Math.Abs(planeVec.DotProduct(XYZ.BasisY));

            if (Math.Abs(faceDir.Z) > 0.9) // 立っている
            {
                if (Math.Abs(handDir.X) > Math.Abs(handDir.Y)) // 寝かせZ
                {
                    // handDir.X > 0 maps to the Left names and anything else to Right. crossZ
                    // picks the _Flipped form when faceDir × handDir has a negative Y part.
                    bool crossZ = faceDir.CrossProduct(handDir).DotProduct(XYZ.BasisY) < 0;

                    if (handDir.X > 0)
                        return crossZ ? VisualOrientation.Z_Left_Flipped : VisualOrientation.Z_Left;
                    else
                        return crossZ ? VisualOrientation.Z_Right_Flipped : VisualOrientation.Z_Right;
                }
                else
                {
                    bool crossW = faceDir.CrossProduct(handDir).DotProduct(XYZ.BasisX) < 0;

                    // handDir.Y > 0 gives the Back names, otherwise Forward. crossW tests faceDir
                    // × handDir against global X.
                    if (handDir.Y > 0)
                        return crossW ? VisualOrientation.Z_Back_Flipped : VisualOrientation.Z_Back;
                    else
                        return crossW ? VisualOrientation.Z_Forward_Flipped : VisualOrientation.Z_Forward;
                }
            }

            // 横向き（X方向に伸ばす向き）
            if (isXOriented)
            {
                //縦が立っているかどうか
                double verticalComponent = handDir.DotProduct(XYZ.BasisZ);

                // A Z part beyond 0.7 means handDir is within about 46 degrees of ±Z. Positive Z
                // maps to the Down names and negative Z to the Up names.
                if (Math.Abs(verticalComponent) > 0.7) // 立っている
                {
                    bool cross = faceDir.CrossProduct(handDir).DotProduct(XYZ.BasisY) < 0;
                    if (verticalComponent > 0)
                        return cross ? VisualOrientation.X_Down_Flipped : VisualOrientation.X_Down;
                    else
                        return cross ? VisualOrientation.X_Up_Flipped : VisualOrientation.X_Up;
                }
                else // 寝かせ
                {
                    // Lying X group: handDir.Y > 0 gives X_Back, otherwise X_Forward. It is
                    // flipped when faceDir × handDir points downward.
                    bool cross = faceDir.CrossProduct(handDir).DotProduct(XYZ.BasisZ) < 0;
                    if (handDir.Y  > 0)
                        return cross ? VisualOrientation.X_Back_Flipped : VisualOrientation.X_Back;
                    else
                        return cross ? VisualOrientation.X_Forward_Flipped : VisualOrientation.X_Forward;
                }
            }
            else
            {
                double verticalComponent = handDir.DotProduct(XYZ.BasisZ);

                if (Math.Abs(verticalComponent) > 0.7) // 立っている
                {
                    bool cross = faceDir.CrossProduct(handDir).DotProduct(XYZ.BasisX) < 0;
                    // Standing Y group: positive Z in handDir maps to the Down names and negative
                    // Z to Up. It is flipped when faceDir × handDir has a negative X part.
                    if (verticalComponent > 0)
                        return cross ? VisualOrientation.Y_Down_Flipped : VisualOrientation.Y_Down;
                    else
                        return cross ? VisualOrientation.Y_Up_Flipped : VisualOrientation.Y_Up;
                }
                else // 寝かせ
                {
                    // Lying Y group: handDir.X > 0 gives Y_Left, otherwise Y_Right. It is flipped
                    // when faceDir × handDir points downward.
                    bool cross = faceDir.CrossProduct(handDir).DotProduct(XYZ.BasisZ) < 0;

                    if (handDir.X > 0)
                        return cross ? VisualOrientation.Y_Left_Flipped : VisualOrientation.Y_Left;
                    else
                        return cross ? VisualOrientation.Y_Right_Flipped : VisualOrientation.Y_Right;
                }
            }
        }

    }


}
