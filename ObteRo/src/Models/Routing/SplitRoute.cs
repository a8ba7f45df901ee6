/*
 * Splits a picked bus duct into consecutive segments whose lengths cycle through the
 * comma-separated millimetre values from getSplitLengthText, joining them with new connector
 * pieces. Execute loops over picks: it validates the element, loads family symbols for both
 * factories in one transaction, then in a second transaction builds segments and connectors,
 * deletes the original and links everything through BusDuctConnectorFactory. ParseSplitLength
 * converts the text to feet first. Cancelling a pick returns Succeeded, and any uncaught exception
 * shows a dialog and returns Failed.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using ObteRo.Models.StructuralComponent;
using ObteRo.Utils;
using System.Collections.Generic;
using System.Linq;

namespace ObteRo.Models.Routing;

internal class SplitRoute
{
    /// <summary>
    /// バスダクトを割付寸法で分割配置します。
    /// </summary>
    public Result Execute(Func<string> getSplitLengthText)
    {
        Document doc = RevitApi.Doc;
        UIDocument uidoc = RevitApi.Uidoc;

        // Each pass handles one pick; validation failures use continue to ask for another pick
        // instead of ending the command.
        while (true)
        {
            try
            {
                // The factories are rebuilt on every pass, so segments and connectors from an
                // earlier split are not reused.
                BusDuctFactory busDuctFactory = new BusDuctFactory();
                ConnectorFactory connectorFactory = new ConnectorFactory();
                BusDuctConnectorFactory busDuctConnector
                    = new BusDuctConnectorFactory(busDuctFactory, connectorFactory);

                Reference reference;
                try
                {
                    reference = uidoc.Selection.PickObject(ObjectType.Element);
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    return Result.Succeeded;
                }

                // 割付寸法をDockablePaneから取得してmm→ft換算
                string splitLengthString = getSplitLengthText();
                // The raw text is stored on RevitApi before parsing, even when it later proves
                // invalid.
                RevitApi.SplitLengthString = splitLengthString;
                var splitLengths = ParseSplitLength(splitLengthString);
                // An empty array covers blank input, text that fails to parse, and input whose
                // values are all zero or negative.
                if (splitLengths.Length == 0)
                {
                    TaskDialog.Show("エラー",
                        "割付寸法が設定されていないか、形式が不正です。\nDockablePane の割付寸法欄に値を入力してください。\n例: 1000,1200");
                    continue;
                }

                var element = doc.GetElement(reference);

                if (element.LookupParameter("形状")?.AsValueString() != "HD")
                {
                    TaskDialog.Show("注意", "バスダクトを選択してください。");
                    continue;
                }

                // Symbols are committed in their own transaction, so they are kept even if the
                // split transaction below is abandoned.
                using (var t = new Transaction(RevitApi.Doc, "SetFamilySymbols"))
                {
                    t.Start();

                    string selectedBusDuctTypeName = element.Name;

                    busDuctFactory.SetFamilySymbols(RevitUtilities.GetBusDuctFamilySymbols("E-BD", selectedBusDuctTypeName));
                    connectorFactory.SetFamilySymbols(RevitUtilities.GetBusDuctFamilySymbols("E-BD", selectedBusDuctTypeName));

                    t.Commit();
                }

                using (Transaction t = new Transaction(doc, "SplitRoute"))
                {
                    t.Start();

                    // A continue inside this using block leaves it without Commit, so nothing from
                    // this transaction is kept.
                    if (element is not FamilyInstance selectedDuctFamily)
                    {
                        TaskDialog.Show("注意", "指定したバスダクトのファミリが不正です。");
                        continue;
                    }

                    ConnectorSet connectors = selectedDuctFamily.MEPModel.ConnectorManager.Connectors;
                    // First throws when no connector matches, which the outer catch turns into
                    // Result.Failed.
                    Connector primaryBusDuctConnector = connectors.Cast<Connector>().First(c => c.GetMEPConnectorInfo().IsPrimary);
                    Connector secondaryBusDuctConnector = connectors.Cast<Connector>().First(c => !c.GetMEPConnectorInfo().IsPrimary);

                    // The neighbour is the first connector in AllRefs owned by another element, so
                    // both ends must already be connected.
                    Connector? startConnector = primaryBusDuctConnector?.AllRefs
                        .Cast<Connector>()
                        .FirstOrDefault(refConn => refConn.Owner.Id != primaryBusDuctConnector.Owner.Id);

                    Connector? endConnector = secondaryBusDuctConnector?.AllRefs
                        .Cast<Connector>()
                        .FirstOrDefault(refConn => refConn.Owner.Id != secondaryBusDuctConnector.Owner.Id);

                    if (startConnector == null || endConnector == null)
                    {
                        TaskDialog.Show("注意", "バスダクトと接続されているコネクタ要素が見つかりませんでした。");
                        continue;
                    }

                    var fullLength = startConnector.Origin.DistanceTo(endConnector.Origin);

                    // Only the first split length is compared, so a later value may still exceed
                    // the remaining length.
                    if (fullLength <= splitLengths[0])
                    {
                        TaskDialog.Show("注意", "バスダクトの長さが割付寸法以下です。");
                        continue;
                    }

                    double remainedLength = fullLength; // 残りの長さ
                    int i = 0;
                    double length = 0;
                    XYZ routeDirection = (endConnector.Origin - startConnector.Origin).Normalize();

                    connectorFactory.SetFirstSelectedConnector(startConnector);
                    connectorFactory.SetFinalSelectedConnector(endConnector);

                    // With "1000,1200" (3.2808 and 3.9370 ft) and a 10 ft run, segments of 3.2808
                    // and 3.9370 ft are placed, leaving 2.7822 ft, which is not more than the next
                    // 3.2808 ft, so the loop stops.
                    while (true)
                    {
                        length = splitLengths[i % splitLengths.Length];

                        if (remainedLength <= length)
                        {
                            break;
                        }

                        // Each new end point is measured along the run from the secondary
                        // connector of the latest connector.
                        XYZ point = connectorFactory.Connectors[^1].SecondaryConnector.CoordinateSystem.Origin + routeDirection * length;

                        if (busDuctFactory.Create(connectorFactory.Connectors[^1], point) == null)
                        {
                            break;
                        }

                        // The new connector faces back toward the start and takes its BasisY from
                        // the segment just built, keeping its rotation in line with the duct.
                        connectorFactory.CreatePJ(point, -routeDirection, busDuctFactory.BusDucts[^1].SecondaryConnector.CoordinateSystem.BasisY.Normalize());

                        remainedLength -= length;
                        i++;
                    }

                    // The last segment always runs to the original end point and takes whatever
                    // length remains.
                    busDuctFactory.Create(connectorFactory.Connectors[^1], endConnector.Origin);

                    doc.Delete(element.Id);

                    // The end connector is appended last so the list closes at the far neighbour
                    // before components are joined.
                    connectorFactory.Connectors.Add(connectorFactory.EndConnector);

                    busDuctConnector.ConnectComponent(busDuctFactory.BusDucts, connectorFactory.Connectors);

                    t.Commit();
                }
            }
            catch (Exception exception)
            {
                TaskDialog.Show("エラー", $"{exception.Message}");
                return Result.Failed;
            }
        }
    }


    /// <summary>
    /// 割付寸法文字列（カンマ区切り・mm単位）をRevitの内部単位（ft）に変換する。
    /// 例: "1000,1200" → [3.2808f, 3.9370f]
    /// </summary>
    private static double[] ParseSplitLength(string splitLengthString)
    {
        if (!string.IsNullOrWhiteSpace(splitLengthString))
        {
            try
            {
                var values = new List<double>();
                // A single unparsable entry, including an empty one such as in "1000,,1200",
                // throws and rejects the whole input.
                values.AddRange(
                    splitLengthString.Split(',')
                        .Select(s => double.Parse(s.Trim()))
                        .Where(mm => mm > 0)
                        .Select(mm => mm * 0.0032808398950131233)
                );
                return values.ToArray();
            }
            catch
            {
                // After this dialog the empty result makes Execute show its own error too.
                TaskDialog.Show("エラー", "割付寸法の入力形式が不正です。例: 1000,1200");
            }
        }

        return Array.Empty<double>();
    }
}
