/*
 * Drives an interactive stretch loop in Revit. In each round the user picks elements, which are
 * sorted by their タイプ parameter into ducts, joiners and units. Any picked duct sends the round to
 * BusductStretchService inside one transaction group: symbols are set, the stretch runs,
 * guidelines are cleared and, on success, ducts and connectors are connected. A single joiner or
 * single unit only gets a notice. Factories are rebuilt at the start of each round, and canceling
 * the pick or an uncaught exception ends the loop.
 */
#nullable enable
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using ObteRo.Models.Guideline;
using ObteRo.Models.StructuralComponent;
using ObteRo.Models.StructuralComponent.Interfaces;
using ObteRo.Utils;
using System;
using System.Collections.Generic;

namespace ObteRo.Models.Routing.Stretch
{
    /// <summary>
    /// ダクト入力のパス再構築ストレッチのルート統括クラスです。
    /// </summary>
    internal class StretchRoute
    {
        /// <summary>
        /// These fields are shared between the stretch service call and the connection step that
        /// follows it. Execute reassigns them at the start of every round.
        /// </summary>
        private ComponentFactory _componentFactory;
        private BusDuctFactory _busDuctFactory;
        private ConnectorFactory _connectorFactory;
        private BusDuctConnectorFactory _busDuctConnectorFactory;
        private IUnitConversionService _unitConversionService;
        private GuidelineFactory _guidlineFactory;

        public StretchRoute()
        {
        }

        /// <summary>
        /// Uses its own transaction and catches every exception, showing it in a dialog instead of
        /// rethrowing, so a failed cleanup does not abort the calling round. It builds a fresh
        /// GuidelineFactory rather than using the _guidlineFactory field.
        /// </summary>
        public void TryClearGuideLines()
        {
            try
            {
                using Transaction guideClearTransaction = new Transaction(RevitApi.Doc, "ClearGuideLines (cleanup)");
                guideClearTransaction.Start();
                var factory = new GuidelineFactory();
                factory.ClearGuideLines();
                guideClearTransaction.Commit();
            }
            catch (Exception ex)
            {
                TaskDialog.Show("エラー", ex.Message);
            }
        }

        /// <summary>
        /// ストレッチのエントリーポイントです。
        /// 選択された要素の種類に応じてストレッチを実行します。
        /// </summary>
        public void Execute(Func<bool> getIsClickMode, Func<double> getRouteLengthMm)
        {
            // Duct rounds, unsupported notices and the combination error all return here for a new
            // pick. Only a canceled pick or an exception caught below leaves the loop.
            while (true)
            {
                try
                {
                    // New instances each round keep symbols, ducts and connectors from one round
                    // out of the next. The conversion service and the bus duct connector factory
                    // are built on these same _busDuctFactory and _connectorFactory instances, so
                    // they share their state.
                    _componentFactory = new ComponentFactory();
                    _busDuctFactory = new BusDuctFactory();
                    _connectorFactory = new ConnectorFactory();
                    IUpstreamConnectorResolver upstreamResolver = new UpstreamConnectorResolver();
                    _unitConversionService = new UnitConversionService(_busDuctFactory, _connectorFactory, upstreamResolver);
                    _busDuctConnectorFactory = new BusDuctConnectorFactory(_busDuctFactory, _connectorFactory, _unitConversionService);
                    _guidlineFactory = new GuidelineFactory();

                    //　選択要素の取得
                    IList<Reference> references;
                    try
                    {
                        references = RevitApi.Uidoc.Selection.PickObjects(ObjectType.Element);
                    }

                    // ユーザーが選択をキャンセルした場合
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                    {
                        // A canceled pick ends the whole command, not only this round.
                        break;
                    }

                    // ダクト、ジョイナー、ユニットを取得
                    List<Element> busDucts = new List<Element>();
                    List<Element> joiners = new List<Element>();
                    List<Element> units = new List<Element>();

                    // 参照から要素を取得
                    foreach (Reference fi in references)
                    {
                        Element elem = RevitApi.Doc.GetElement(fi);
                        // The display string of the parameter named タイプ decides the bucket. An
                        // element without that parameter yields null and is skipped by
                        // IsValidType.
                        string? type = elem
                            .LookupParameter("タイプ")
                            ?.AsValueString();

                        if (!IsValidType(type))
                        {
                            continue;
                        }

                        switch (type)
                        {
                            case "DUCT":
                                busDucts.Add(elem);
                                break;
                            case "JOINER":
                                joiners.Add(elem);
                                break;
                            case "UNIT":
                                units.Add(elem);
                                break;
                            default:
                                break;
                        }
                    }

                    // ダクトが選択されていればダクトのストレッチを実行
                    if (busDucts.Count > 0)
                    {
                        // Ducts take priority: when at least one is picked, joiners and units in
                        // the same selection are ignored. The group gathers every transaction of
                        // the round.
                        using (TransactionGroup tg = new TransactionGroup(RevitApi.Doc, "Stretch Route (DUCT)"))
                        {
                            tg.Start();

                            // ①：ファミリ設定
                            using (Transaction transaction01 = new Transaction(RevitApi.Doc, "SetFamilySymbols"))
                            {
                                transaction01.Start();
                                // Symbols for both factories are looked up with the first picked
                                // duct's Name only, even when several ducts are picked.
                                string ductType = busDucts[0].Name;
                                _busDuctFactory.SetFamilySymbols(RevitUtilities.GetBusDuctFamilySymbols("E-BD", ductType));
                                _connectorFactory.SetFamilySymbols(RevitUtilities.GetBusDuctFamilySymbols("E-BD", ductType));
                                transaction01.Commit();
                            }

                            // ②：ストレッチ処理を実行
                            var service = new BusductStretchService(_busDuctFactory, _componentFactory, _connectorFactory, _busDuctConnectorFactory, _guidlineFactory);
                            bool success;
                            // Exactly one duct goes to ExecuteSingle. Two or more pass the whole
                            // list to ExecuteMultiple.
                            if (busDucts.Count == 1)
                            {
                                // 単独ダクトの場合
                                success = service.ExecuteSingle(busDucts[0], getIsClickMode, getRouteLengthMm);
                            }
                            else
                            {
                                // 複数ダクトの場合
                                success = service.ExecuteMultiple(busDucts, getIsClickMode, getRouteLengthMm);
                            }

                            // ③：ガイドラインを削除
                            TryClearGuideLines();

                            // 成功時にコネクタ接続を確定
                            if (success)
                            {
                                // 終端コネクタを追加して接続を確定
                                using Transaction finish = new Transaction(RevitApi.Doc, "confirm");
                                finish.Start();
                                // EndConnector is appended to Connectors before ConnectComponent,
                                // so the end connector is in the list joined to BusDucts.
                                _connectorFactory.Connectors.Add(_connectorFactory.EndConnector);
                                _busDuctConnectorFactory.ConnectComponent(_busDuctFactory.BusDucts, _connectorFactory.Connectors);
                                finish.Commit();
                            }

                            // Assimilate merges the round's transactions into one undo entry. It
                            // runs whether or not success is true, so anything the round committed
                            // is kept.
                            tg.Assimilate();
                        }
                        // Skips the joiner and unit checks and returns to a new pick.
                        continue;
                    }

                    // ジョイナーが選択されていれば、ジョイナー専用ストレッチを実行
                    if (joiners.Count == 1 && units.Count == 0)
                    {
                        // Accepted only for exactly one joiner with no units, or exactly one unit
                        // with no joiners. Any other mix, including a selection with no valid
                        // elements, shows the combination error and the loop continues.
                        StretchJoiner();
                    }
                    // ユニットが選択されていれば、ユニットストレッチを実行
                    else if (joiners.Count == 0 && units.Count == 1)
                    {
                        StretchUnit();
                    }
                    else
                    {
                        TaskDialog.Show("エラー", "選択した要素の組み合わせが不正です");
                    }
                }
                catch (Exception e)
                {
                    // Any other exception, including one from the duct transactions, is shown and
                    // ends the loop.
                    TaskDialog.Show("エラー", e.Message);
                    break;
                }
            }
        }

        private void StretchJoiner()
        {
            // Only shows a notice dialog and does not change the model.
            TaskDialog.Show("注意", "ジョイナのストレッチは未対応です");
        }

        private void StretchUnit()
        {
            TaskDialog.Show("注意", "ユニットのストレッチは未対応です");
        }

        /// <summary>
        /// Uses exact, case-sensitive comparison, so null or any other text returns false.
        /// </summary>
        private bool IsValidType(string? type)
        {
            if (type == "DUCT" || type == "JOINER" || type == "UNIT")
            {
                return true;
            }
            return false;
        }
    }
}
