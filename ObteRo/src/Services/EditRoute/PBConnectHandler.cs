/*
 * Adds breaker units (branch boxes) to branch-box family elements, one placement per round, until
 * the user cancels, then hides the route pane. Each round picks a face, filtered by the pane's
 * chosen type, and looks up the symbol from that type and the AF capacity. If the picked element
 * belongs to one of the listed box families, it is turned 180° about its nearest connector, and
 * for a vertical instance its breaker direction is toggled. Otherwise a new instance is placed on
 * the nearest free connector, its parameters are set from the pane input, and its "PB" connector
 * is joined to the target's. Placed types are collected for the session log, which is closed in a
 * finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using ObteRo.DockablePanes;
using ObteRo.Utils;
using ObteRo.ViewModel;
using ObteRo.Infrastructure.Family;

namespace ObteRo.Services.EditRoute
{
    /// <summary>
    /// Manual mode: the handler opens and commits its own transaction.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    // ---------------------------
    //  「分岐ボックス」コマンド処理
    //  UIからの呼び出しはここに来る
    // ---------------------------
    class PBConnectHandler : IExternalEventHandler
    {
        /// <summary>
        /// Identifies this command in the session-log calls.
        /// </summary>
        private const string CommandName = "分岐ボックス";
        /// <summary>
        /// Pane input read by the placement logic, by the face filter and by the diagnostic text.
        /// </summary>
        private readonly PBConnectProperty _property; // UIから受け取った情報を格納

        /// <summary>
        /// Execute calls Hide on this, so it must be assigned before the external event runs.
        /// </summary>
        public RoutePaneManager PaneMgr = null;
        public string ViewManufacturer { get; set; }
        public int ViewAFCapa { get; set; }
        public int ViewATCapa { get; set; }
        public string ViewType { get; set; }
        public bool ViewIsForward { get; set; }

        /// <summary>
        /// ファミリ判定用のセット。PB族名を保持しているかの判定を行う。
        /// </summary>
        private readonly HashSet<string> FamPB = new HashSet<string>() { "E-BD_PSE", "E-BD_PXE", "SS-T_PIS" };

        /// <summary>
        /// コンストラクタでプロパティを受け取る 
        /// </summary>
        /// <param name="property">UIからの情報をまとめたプロパティ</param>
        public PBConnectHandler(PBConnectProperty property)
        {
            _property = property;
        }

        /// <summary>
        /// 「分岐ボックス」或いは「SST」ボタンから呼ばれるアクションメソッド
        /// </summary>
        /// <param name="uiapp">Revit上で操作中のドキュメントが格納されているオブジェクト</param>
        public void Execute(UIApplication uiapp)
        {
            // PBConnect handles its own exceptions, so the pane is hidden after a cancellation and
            // after a reported error alike.
            PBConnect(uiapp);
            PaneMgr.Hide();
        }

        /// <summary>
        /// 分岐ボックス配置・接続メソッド
        /// </summary>
        /// <param name="uiapp">Revit上で操作中のドキュメントが格納されているオブジェクト</param>
        private void PBConnect(UIApplication uiapp)
        {
            UIDocument uidoc = uiapp.ActiveUIDocument;
            Document doc = uidoc.Document;
            
            BD bd = new BD();
            var context = CommonLogContextFactory.Create(uiapp.Application.VersionNumber, uiapp.Application.Username);
            var sessionLoggingService = new ObteRo.Application.Logging.SessionLogApplicationService(
                new ObteRo.Infrastructure.Logging.InMemorySessionLogRepository(),
                new ObteRo.Application.Logging.UsageLogApplicationService(new ObteRo.Infrastructure.Logging.UsageLogGateway()));
            // The session is opened once for the whole run of placements, and the finally block
            // below closes it.
            Guid sessionId = sessionLoggingService.BeginCommand(CommandName, context);
            List<(string family, string type)> addedTypes = new List<(string family, string type)>();
            
            // Built once and reused by every pick. It reads the pane's type each time it judges a
            // candidate.
            PBFilter pbFilter = new PBFilter(doc, _property); // 挿入する部材で対象のフェイス種別が異なるので、条件分がけるため
            // Declared outside the try so the error report can name the element last picked.
            Element targetElement = null;
            try
            {
                // One transaction object serves every round. It is started at the top of the loop
                // and committed or rolled back at the end, so each placement is its own undo step.
                using (Transaction t = new Transaction(doc, "分岐ボックス追加"))
                {
                    try
                    {
                        while (true)
                        {
                            t.Start();

                            // 面取得
                            Reference pickedSurface = uidoc.Selection.PickObject(
                            ObjectType.Face, pbFilter,
                            "分岐ボックスを取り付ける面を選択してください");
                            // The value of the "ファミリ" parameter, read next, decides whether the
                            // element is rotated or gets a new instance placed on it.
                            targetElement = uidoc.Document.GetElement(pickedSurface);
                            string ElemInfo = targetElement.LookupParameter("ファミリ").AsValueString();
                            // elecon is the connector on the picked element, and sstcon is the
                            // connector of the newly placed instance; both are handed to BDconnect
                            // at the end of the round.
                            Element sst = null;
                            Connector elecon = null;
                            Connector sstcon = null;

                            // 挿入するファミリシンボルを取得
                            FamilySymbol sym = new FilteredElementCollector(doc)
                                .OfClass(typeof(FamilySymbol))
                                .OfCategory(BuiltInCategory.OST_ElectricalEquipment)
                                .Cast<FamilySymbol>()
                                .FirstOrDefault(sym => sym.FamilyName == (_property.ViewType) && sym.Name == (_property.ViewAFCapa.ToString() + "AF"));
                            // The lookup matches the family name to the pane type and the type
                            // name to the AF capacity plus "AF", for example 225 → "225AF". The
                            // check comes before the branch, so even the rotation path needs that
                            // symbol loaded.
                            if (sym == null)
                            {
                                TaskDialog.Show("Catch!!!", "ロードされていないファミリです！");
                                t.RollBack();
                                continue;
                            }

                            // 選択面に挿入する部材を置く

                            // 対象の部材がPBファミリならコネクタの向きに180度回転
                            if (FamPB.Contains(ElemInfo))
                            {
                                // All of the element's connectors are considered here, used or
                                // not.
                                ConnectorManager conmgr = bd.BD_get_connectormanager(targetElement);
                                XYZ ptsel = pickedSurface.GlobalPoint;
                                // The connector nearest the clicked point gives the axis for the
                                // flip.
                                elecon = BD.PB_get_nearestconnector(conmgr.Connectors, ptsel);
                                XYZ ptmo = elecon.Origin;
                                XYZ direction2 = elecon.CoordinateSystem.BasisZ;
                                // A line along the connector's facing direction through its
                                // origin: turning by π about it flips the element in place around
                                // that connector.
                                Line axisLine = Line.CreateUnbound(ptmo, direction2);
                                targetElement.Location.Rotate(axisLine, Math.PI);
                                FamilyInstance flinstance = targetElement as FamilyInstance;
                                // The transform is read after the rotation, and its BasisX decides
                                // whether the instance counts as vertical.
                                Transform tObj = flinstance.GetTransform();
                                XYZ v0 = tObj.BasisX;
                                // コネクタの向きによってパラメータを変更
                                if (IsVertical(v0))
                                {
                                    // Only a writable breaker-direction parameter with one of the
                                    // two values is toggled; a missing, read-only or differently
                                    // valued parameter is left as is.
                                    Parameter param = targetElement.LookupParameter("ブレーカー向き");
                                    if (param != null && !param.IsReadOnly)
                                    {
                                        if (param.AsValueString() == "正接続")
                                        {
                                            RevitUtilities.UpdateInstanceParam(flinstance, "ブレーカー向き", "逆接続");
                                        }
                                        else if (param.AsValueString() == "逆接続")
                                        {
                                            RevitUtilities.UpdateInstanceParam(flinstance, "ブレーカー向き", "正接続");
                                        }
                                    }
                                }
                            }
                            else // 対象の部材が分岐ボックスならば配置
                            {
                                ConnectorSet conss = BD.GetPBCons(targetElement, false);
                                // An empty set stops this round with the "no free plug-in hole"
                                // message and rolls back.
                                int nocons = conss.Size;
                                if (nocons == 0)
                                {
                                    TaskDialog.Show("Info", "空いているプラグインホールがありません！");
                                    t.RollBack();
                                    continue;
                                }
                                else
                                {
                                    XYZ pt = pickedSurface.GlobalPoint;
                                    // The free connector nearest the click point becomes the
                                    // mounting point.
                                    elecon = BD.PB_get_nearestconnector(conss, pt);
                                    // BasisY serves as the placement reference direction, and
                                    // BasisZ is later used to tell a horizontal install.
                                    XYZ d2 = elecon.CoordinateSystem.BasisY;
                                    XYZ d3 = elecon.CoordinateSystem.BasisZ;
                                    XYZ origin1 = elecon.Origin;
                                    // 接続方向に応じて配置向きを反転
                                    if ((_property.ViewIsForward == true && d2.IsAlmostEqualTo(new XYZ(0, 0, 1))) ||
                                        (_property.ViewIsForward == false && d2.IsAlmostEqualTo(new XYZ(0, 0, -1))))
                                    {
                                        // Flipped when forward is chosen and BasisY points
                                        // straight up, or reverse is chosen and it points straight
                                        // down. For example, forward with (0,0,1) places with
                                        // (0,0,−1); other orientations keep BasisY.
                                        d2 = -d2;
                                    }
                                    sym.Activate(); // 指定ファミリ配置(ロード済み)に使用する
                                    doc.Regenerate(); // シンボルが使えるように更新する
                                    // 該当部材の(PB用)接続コネクタに向きを合わせて対象部材を挿入
                                    sst = doc.Create.NewFamilyInstance(pickedSurface, origin1, d2, sym);
                                    // The placed type is logged only when its family and type
                                    // names can be resolved.
                                    if (RevitElementNameResolver.TryResolveFamilyAndTypeName(doc, sst.Id, out var family, out var type))
                                    {
                                        addedTypes.Add((family, type));
                                    }
                                    FamilyInstance fs = sst as FamilyInstance;
                                    RevitUtilities.UpdateInstanceParam(fs, "AT", _property.ViewATCapa.ToString()); // 許容電流確定(UIでAT値を参照)
                                    // 製造者名確定(UIで指定無しが選択されたらStringを空にして配置する 製造者名パラメータは専有なので表現方法を変更)
                                    if (_property.ViewManufacturer.Equals("指定なし"))
                                    {
                                        RevitUtilities.UpdateEmptyInstanceParam(fs, "ブレーカーメーカー");
                                    }
                                    else
                                    {
                                        RevitUtilities.UpdateInstanceParam(fs, "ブレーカーメーカー", _property.ViewManufacturer);
                                    }
                                    // 水平設置時はすべて正接続にする
                                    if (d3.IsAlmostEqualTo(new XYZ(0, 0, 1)) || d3.IsAlmostEqualTo(new XYZ(0, 0, -1)))
                                    {
                                        // A connector facing straight up or down is a horizontal
                                        // install. There the direction is always set to 正接続, with
                                        // a warning only if the user asked for 逆接続; otherwise the
                                        // pane choice is applied.
                                        if (!_property.ViewIsForward) TaskDialog.Show("注意", "水平設置時はすべて正接続になります");
                                        RevitUtilities.UpdateInstanceParam(fs, "ブレーカー向き", "正接続");
                                    }
                                    else
                                    {
                                        if (_property.ViewIsForward)
                                        {
                                            RevitUtilities.UpdateInstanceParam(fs, "ブレーカー向き", "正接続");
                                        }
                                        else
                                        {
                                            RevitUtilities.UpdateInstanceParam(fs, "ブレーカー向き", "逆接続");
                                        }
                                    }
                                    // タイプ名を取得して3W/4Wを判定
                                    if ((targetElement as FamilyInstance).Name.Contains("3W"))
                                    {
                                        // The pole count follows the target's type name: 3 when it
                                        // contains "3W", and 4 in every other case.
                                        RevitUtilities.UpdateInstanceParam(fs, "極数", "3");
                                    }
                                    else
                                    {
                                        RevitUtilities.UpdateInstanceParam(fs, "極数", "4");
                                    }
                                    RevitUtilities.UpdateInstanceParam(fs, "サービススペース", "0"); // 分岐ボックスパラメータ手直しのため
                                    // ボックス用コネクタ情報を取得
                                    sstcon = fs.MEPModel?.ConnectorManager?.Connectors.Cast<Connector>()
                                        .FirstOrDefault(c => c.Description == "PB");
                                    // Null when the instance has no MEP model, no connector
                                    // manager or no connector described "PB". The round is then
                                    // rolled back, removing the instance just placed.
                                    if (sstcon == null)
                                    {
                                        TaskDialog.Show("Error", "コネクタを取得できませんでした");
                                        t.RollBack();
                                        continue;
                                    }
                                }
                            }

                            doc.Regenerate(); //従来のRegenerate処理（ボックス回転遅延対策）
                            // PBまたはSSTコネクタ同士を接続
                            bd.BDconnect(sstcon, elecon);
                            
                            // Commits this placement; the next loop pass starts the same
                            // transaction object again.
                            t.Commit();
                        }
                    }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                    {
                        // Cancellation can only come from the face pick, after this round's Start
                        // and before any change, so this commits an empty transaction. The finally
                        // block still closes the session.
                        t.Commit();
                        return;
                    }
                    catch (Exception ex)
                    {
                        // The round's changes are rolled back, then the pending begin, the session
                        // end and the error report are logged, in that order.
                        TaskDialog.Show("Error", ex.ToString());
                        t.RollBack();
                        sessionLoggingService.RecordPendingBeginOnError(sessionId, context);
                        CommandSessionLogHelper.EndCommandWithComponents(sessionLoggingService, sessionId, CommandName, context, addedTypes);
                        // Cleared so the finally block's own end call receives an empty list.
                        addedTypes.Clear();
                        CommandSessionLogHelper.SendErrorLog(sessionLoggingService, context, sessionId, "分岐ボックス接続実行中", ex, BuildDiagnosticInfo(doc, targetElement));
                        return;
                    }
                }
            }
            finally
            {
                // Runs on every way out of the method: cancellation, handled error or any
                // exception escaping the catches.
                CommandSessionLogHelper.EndCommandWithComponents(sessionLoggingService, sessionId, CommandName, context, addedTypes);
            }
        }

        /// <summary>
        /// Combines the picked element (family/type and ElementId, or "未選択") with every pane input.
        /// For example, type T and 225 AF start the text with "T 225AF".
        /// </summary>
        private string BuildDiagnosticInfo(Document doc, Element targetElement)
        {
            string selectedElement = "未選択";
            if (targetElement != null && RevitElementNameResolver.TryResolveFamilyAndTypeName(doc, targetElement.Id, out var family, out var type))
            {
                selectedElement = $"{family}/{type}(ElementId:{targetElement.Id.Value})";
            }

            return $"挿入しようとした部材={_property.ViewType} {_property.ViewAFCapa}AF, 挿入先選択部材={selectedElement}, Pane入力値[型式={_property.ViewType}, AF容量={_property.ViewAFCapa}, AT容量={_property.ViewATCapa}, メーカー={_property.ViewManufacturer}, 接続方向={(_property.ViewIsForward ? "正接続" : "逆接続")}]";
        }

        /// <summary>
        /// プラグインが垂直向きか判定するメソッド 
        /// </summary>
        /// <param name="basisX">部材から取得したXYZ情報</param>
        private bool IsVertical(XYZ basisX)
        {
            // BasisX is a unit vector, so |Z| > 0.999 means the axis is within about 2.6° of
            // straight up or straight down.
            if(Math.Abs(basisX.Z) > 0.999)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Get method name
        /// </summary>
        /// <returns>method name</returns>
        public String GetName()
        {
            // A fixed name returned for the external event handler.
            return "PBConnectHandler";
        }

        /// <summary>
        /// プラグインハンドラーに発注するファミリー判定
        /// </summary>
        private class PBFilter : ISelectionFilter
        {
            /// <summary>
            /// E-BD_PJは、600AF用の分岐ボックスです。最大500Aまで接続できるので判定に記載。
            /// </summary>
            private readonly HashSet<string> FamFilterEBD = new HashSet<string>() { "E-BD_PSE", "E-BD_PXE", "SS-T_PIS", "E-BD_PJ" };
            /// <summary>
            /// Same as the EBD set except for its last family; AllowElement uses it only when the
            /// pane type is SS-T_PIS.
            /// </summary>
            private readonly HashSet<string> FamFilterSST = new HashSet<string>() { "E-BD_PSE", "E-BD_PXE", "SS-T_PIS", "SS-T_PJ" };
            /// <summary>
            /// Families listed here are accepted for any face in AllowReference, so connector-face
            /// checks never apply to them.
            /// </summary>
            private readonly HashSet<string> FamFilterPB = new HashSet<string>() { "E-BD_PSE", "E-BD_PXE", "SS-T_PIS" };
            private readonly Document _doc;
            private readonly PBConnectProperty _property;

            public PBFilter(Document doc, PBConnectProperty property)
            {
                _doc = doc;
                _property = property;
            }

            /// <summary>
            /// Only family instances can be picked. The pane type picks the family set: SS-T_PIS
            /// uses the SST set, and any other type uses the EBD set.
            /// </summary>
            public bool AllowElement(Element elem)
            {
                FamilyInstance fs = elem as FamilyInstance;
                if (fs != null)
                {
                    if (_property.ViewType.Equals("SS-T_PIS"))
                    {
                        return FamFilterSST.Contains(fs.Symbol.Family.Name);
                    }
                    else
                    {
                        return FamFilterEBD.Contains(fs.Symbol.Family.Name);
                    }
                }
                return false;
            }

            /// <summary>
            /// プラグインを挿入できない面を取得したら弾く
            /// </summary>
            public bool AllowReference(Reference reference, XYZ position)
            {
                // Listed box families pass at once. Any other element passes only with a planar
                // surface face whose centre sits on a "PB" connector.
                Element selectedElement = _doc.GetElement(reference.ElementId);
                if (selectedElement is FamilyInstance selectedInstance && FamFilterPB.Contains(selectedInstance.Symbol.Family.Name))
                {
                    return true;
                }

                var objGeom = selectedElement.GetGeometryObjectFromReference(reference);
                if (reference.ElementReferenceType != ElementReferenceType.REFERENCE_TYPE_SURFACE || !(objGeom is PlanarFace face))
                {
                    return false;
                }

                return IsConnectorFace(selectedElement, face);
            }

            private bool IsConnectorFace(Element elem, PlanarFace face)
            {
                FamilyInstance inst = elem as FamilyInstance;
                if (inst == null)
                {
                    return false;
                }

                ConnectorManager mgr = inst.MEPModel?.ConnectorManager;
                if (mgr == null)
                {
                    return false;
                }

                // The centre of the face's UV bounds is used; on a face that is not rectangular,
                // this point may not be its centroid.
                BoundingBoxUV bb = face.GetBoundingBox();
                // 面のUV境界ボックスの中央を求める
                UV center = new UV(
                    (bb.Min.U + bb.Max.U) / 2,
                    (bb.Min.V + bb.Max.V) / 2);
                XYZ facePoint = face.Evaluate(center);
                // The face point is treated as lying in the instance's own coordinates and is
                // moved into model coordinates before comparing with connector origins.
                XYZ worldPt = inst.GetTransform().OfPoint(facePoint);

                double tolMm = 5.0; // ± 5 mm Tolerance
                // 5 mm becomes about 0.0164 ft, Revit's internal length unit.
                double tolFeet = UnitUtils.ConvertToInternalUnits(tolMm, UnitTypeId.Millimeters); // mm to feet
                foreach (Connector conn in inst.MEPModel.ConnectorManager.Connectors)
                {
                    // Only connectors described "PB" count; the face passes if any of their
                    // origins lies strictly within the tolerance of the face centre.
                    if (conn.Description != "PB")
                    {
                        continue;
                    }

                    if (conn.Origin.DistanceTo(worldPt) < tolFeet)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

    }
}
