/*
 * Loads and picks BD fitting types, splits connectors by whether their Description is "PB", walks
 * chains of connected pieces, recolors elements, copies two element-id parameters, swaps a
 * straight piece for a cable tray and back, and lays out new runs. BDrootfill drives the layout:
 * it turns two connectors into corner points, createBDbypointlist places pieces along those
 * points, and BDfitting and BDconnect join the ends. No fields are kept, so all state lives in the
 * Revit document. Getfamily can start transactions of its own and so runs while none is open.
 * Placing, painting and parameter writes need a transaction the caller has already started.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows;
using View = Autodesk.Revit.DB.View;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Plumbing;
using System.Collections;
using System.Security.Permissions;
using System.Runtime.ConstrainedExecution;
using ObteRo.Utils;

namespace ObteRo
{
    /// <summary>
    /// BD has no fields. Every member works only on its arguments and the document they reach, so
    /// one instance can be shared or a new one made per command.
    /// </summary>
    public class BD
    {
        //--------------------BDtoolsために使うツールたち--------------------

        public double Ro(double n)                                                      //小数点の処理
        {
            // Rounds to nine decimal places so that dot products and angles off from 1, -1, 0 or π
            // only by floating noise compare exactly in the placement code. For example,
            // 0.99999999996 becomes 1, and -0.0000000001 becomes a value that compares equal to 0.
            return Math.Round(n * 1000000000) / 1000000000;
        }

        // ①ファミリをロードして取得する関数
        public void BD_LoadFamily(Document doc, string familyName)
        {
            // 既にドキュメント内にファミリが存在するか確認
            FilteredElementCollector collector = new FilteredElementCollector(doc);
            // If a Family with exactly this name is already in the document, nothing else happens,
            // and that includes the type activation further down.
            Family loadedFamily = collector.OfClass(typeof(Family)).FirstOrDefault(e => e.Name.Equals(familyName)) as Family;

            // ローカルに保存されているファミリのパス
            if (loadedFamily == null)
            {
                // The file is looked for in a Families folder next to the add-in assembly, named
                // familyName plus .rfa. If that file is missing, the method returns silently and
                // the family stays unloaded.
                string location = Path.GetDirectoryName(ObteRo.Utils.FilePathHolder.Instance.AssemblyPath);
                var NAME_STRIPPED = familyName + ".rfa";
                string PathAndName = Path.Combine(location, "Families", NAME_STRIPPED);

                if (File.Exists(PathAndName))
                {
                    // ファミリのロード
                    using (Transaction trans = new Transaction(doc, "Load Family"))
                    {
                        // Loading runs in its own transaction, and Revit throws if another
                        // transaction is already open on doc. This method therefore has to run
                        // before a command starts its own transaction.
                        trans.Start();
                        doc.LoadFamily(PathAndName, out loadedFamily);
                        trans.Commit();
                    }

                    // Only the first type of the loaded family found in the cable tray fitting
                    // category is checked here. Other types of the same family keep their state,
                    // and createBDbypointlist activates the types it places.
                    FamilySymbol symbol = new FilteredElementCollector(doc)
                                            .OfClass(typeof(FamilySymbol))
                                            .OfCategory(BuiltInCategory.OST_CableTrayFitting)
                                            .Cast<FamilySymbol>()
                                            .FirstOrDefault(sym => sym.FamilyName == familyName);

                    if (symbol != null && !symbol.IsActive)
                    {
                        using (Transaction t2 = new Transaction(doc, "Activate Family"))
                        {
                            // Activation and Regenerate run in a second transaction, so the type
                            // can be placed right after this method returns.
                            t2.Start();
                            symbol.Activate(); // ファミリの有効化
                            doc.Regenerate();
                            t2.Commit();
                        }
                    }
                }
            }
        }

        //必要なファミリの読解

        //ファミリタイプ("HD","HL"など)とタイプ名をもとにファミリシンボル取得
        public Dictionary<string, FamilySymbol> Getfamily(UIDocument uidoc, string type, string symbol = "")
        {
            // Each of these holds the family name for one piece kind. They stay null when type is
            // none of the three codes handled below, and then no type can match in the lookup, so
            // every dictionary value comes back null.
            string HD = null;
            string HL = null;
            string VL = null;
            string PJ = null;
            string TF = null;
            string PB = null;
            string CF = null;
            string TL = null;
            string PT = null;
            string HZ = null;
            string VZ = null;
            string HLVLL = null;
            string HLVLR = null;

            // type selects a family set, and each of EBD, SST and PT maps all thirteen names. SST
            // and PT share every name except HD, HL, VL and PT, while EBD and SST share only the
            // PT name.
            if (type == "EBD")
            {
                HD = "E-BD_HD";
                HL = "E-BD_HLJ";
                VL = "E-BD_VLJ";
                PJ = "E-BD_PJ";
                TF = "E-BD_TF";
                PB = "E-BD_PB";
                CF = "E-BD_CF";
                TL = "E-BD_TL";
                PT = "E-BD_PT";
                HZ = "E-BD_HZU";
                VZ = "E-BD_VZU";
                HLVLR = "E-BD_HLVLR";
                HLVLL = "E-BD_HLVLL";
            }
            else if (type == "SST")
            {
                HD = "E-BD 標準仕様 HD";
                HL = "E-BD 標準仕様 HL";
                VL = "E-BD 標準仕様 VL";
                PJ = "E-BD 標準仕様 PJ";
                TF = "E-BD 標準仕様 TF";
                PB = "E-BD 標準仕様 PB";
                CF = "E-BD 標準仕様 CF";
                TL = "E-BD 標準仕様 TL";
                PT = "E-BD_PT";
                HZ = "E-BD 標準仕様 HZU";
                VZ = "E-BD 標準仕様 VZU";
                HLVLR = "E-BD 標準仕様 HLVLR";
                HLVLL = "E-BD 標準仕様 HLVLL";
            }
            else if (type == "PT")
            {
                HD = "phaseL";
                HL = "phaseH";
                VL = "phaseV";
                PJ = "E-BD 標準仕様 PJ";
                TF = "E-BD 標準仕様 TF";
                PB = "E-BD 標準仕様 PB";
                CF = "E-BD 標準仕様 CF";
                TL = "E-BD 標準仕様 TL";
                PT = "phaseP";
                HZ = "E-BD 標準仕様 HZU";
                VZ = "E-BD 標準仕様 VZU";
                HLVLR = "E-BD 標準仕様 HLVLR";
                HLVLL = "E-BD 標準仕様 HLVLL";
            }

            FamilySymbol samplehd = null;
            FamilySymbol samplehl = null;
            FamilySymbol samplevl = null;
            FamilySymbol samplepj = null;
            FamilySymbol sampletf = null;
            FamilySymbol samplepb = null;
            FamilySymbol samplecf = null;
            FamilySymbol sampletl = null;
            FamilySymbol samplept = null;
            FamilySymbol sampletz = null;
            FamilySymbol samplevz = null;
            FamilySymbol samplehlvll = null;
            FamilySymbol samplehlvlr = null;

            // Every family of the set is loaded first, so the collector below can see types of
            // families that were absent. These loads run before the try, so an exception from
            // loading, such as starting a transaction while another is open, is not caught here.
            foreach (string fam in new List<string> { HD, HL, VL, PJ, TF, PB, CF, TL, PT, HZ, VZ, HLVLR, HLVLL })
            {
                BD_LoadFamily(uidoc.Document, fam);
            }
            // Any exception in the lookup makes the whole method return null instead of a partial
            // dictionary. That includes a null symbol argument reaching symbol.Equals.
            try
            {
                FilteredElementCollector collector = new FilteredElementCollector(uidoc.Document);
                // Only family types in the cable tray fitting category are candidates. A family
                // with the right name in another category is never picked.
                IList<Element> typeList = collector.OfClass(typeof(FamilySymbol)).OfCategory(BuiltInCategory.OST_CableTrayFitting).ToElements();

                // When a type name is given, only types with exactly that name are considered.
                // With the default empty string, the first type of each family in collector order
                // is taken instead.
                if (!symbol.Equals(string.Empty))
                {
                    foreach (var elem in typeList.Cast<FamilySymbol>().Where(e => e.Name.Equals(symbol)).ToList())
                    {
                        string famname = elem.FamilyName;
                        // Each family name keeps only its first matching type, and the null checks
                        // ignore later types of the same family.
                        if (famname == HD)
                        {
                            if (samplehd == null)                                   //新たに配置する型枠
                            {
                                samplehd = elem;
                            }
                        }
                        else if (famname == HL)
                        {
                            if (samplehl == null)
                            {
                                samplehl = elem;
                            }
                        }
                        else if (famname == VL)
                        {
                            if (samplevl == null)
                            {
                                samplevl = elem;
                            }
                        }
                        else if (famname == PJ)
                        {
                            if (samplepj == null)
                            {
                                samplepj = elem;
                            }
                        }
                        else if (famname == TF)
                        {
                            if (sampletf == null)
                            {
                                sampletf = elem;
                            }
                        }
                        else if (famname == PB)
                        {
                            if (samplepb == null)
                            {
                                samplepb = elem;
                            }
                        }
                        else if (famname == CF)
                        {
                            if (samplecf == null)
                            {
                                samplecf = elem;
                            }
                        }
                        else if (famname == TL)
                        {
                            if (sampletl == null)
                            {
                                sampletl = elem;
                            }
                        }
                        else if (famname == PT)
                        {
                            if (samplept == null)
                            {
                                samplept = elem;
                            }
                        }
                        else if (famname == HZ)
                        {
                            if (sampletz == null)
                            {
                                sampletz = elem;
                            }
                        }
                        else if (famname == VZ)
                        {
                            if (samplevz == null)
                            {
                                samplevz = elem;
                            }
                        }
                        else if (famname == HLVLR)
                        {
                            if (samplehlvlr == null)
                            {
                                samplehlvlr = elem;
                            }
                        }
                        else if (famname == HLVLL)
                        {
                            if (samplehlvll == null)
                            {
                                samplehlvll = elem;
                            }
                        }
                    }
                }
                else
                {
                    foreach (var elem in typeList)
                    {
                        // The collector was filtered by class, so every element here is a
                        // FamilySymbol.
                        string famname = ((FamilySymbol)elem).FamilyName;
                        if (famname == HD)
                        {
                            if (samplehd == null)                                   //新たに配置する型枠
                            {
                                samplehd = (FamilySymbol)elem;
                            }
                        }
                        else if (famname == HL)
                        {
                            if (samplehl == null)
                            {
                                samplehl = (FamilySymbol)elem;
                            }
                        }
                        else if (famname == VL)
                        {
                            if (samplevl == null)
                            {
                                samplevl = (FamilySymbol)elem;
                            }
                        }
                        else if (famname == PJ)
                        {
                            if (samplepj == null)
                            {
                                samplepj = (FamilySymbol)elem;
                            }
                        }
                        else if (famname == TF)
                        {
                            if (sampletf == null)
                            {
                                sampletf = (FamilySymbol)elem;
                            }
                        }
                        else if (famname == PB)
                        {
                            if (samplepb == null)
                            {
                                samplepb = (FamilySymbol)elem;
                            }
                        }
                        else if (famname == CF)
                        {
                            if (samplecf == null)
                            {
                                samplecf = (FamilySymbol)elem;
                            }
                        }
                        else if (famname == TL)
                        {
                            if (sampletl == null)
                            {
                                sampletl = (FamilySymbol)elem;
                            }
                        }
                        else if (famname == PT)
                        {
                            if (samplept == null)
                            {
                                samplept = (FamilySymbol)elem;
                            }
                        }
                        else if (famname == HZ)
                        {
                            if (sampletz == null)
                            {
                                sampletz = (FamilySymbol)elem;
                            }
                        }
                        else if (famname == VZ)
                        {
                            if (samplevz == null)
                            {
                                samplevz = (FamilySymbol)elem;
                            }
                        }
                        else if (famname == HLVLR)
                        {
                            if (samplehlvlr == null)
                            {
                                samplehlvlr = (FamilySymbol)elem;
                            }
                        }
                        else if (famname == HLVLL)
                        {
                            if (samplehlvll == null)
                            {
                                samplehlvll = (FamilySymbol)elem;
                            }
                        }
                    }
                }

                // Keys are piece codes, not family names, and all thirteen keys are always
                // present. A value is null when no matching type was found, so calling Activate on
                // such an entry throws. The HZ key carries sampletz.
                return new Dictionary<string, FamilySymbol>
                {
                    { "HD", samplehd },
                    { "HL", samplehl },
                    { "VL", samplevl },
                    { "PJ", samplepj },
                    { "TF", sampletf },
                    { "PB", samplepb },
                    { "CF", samplecf },
                    { "TL", sampletl },
                    { "PT", samplept },
                    { "HZ", sampletz },
                    { "VZ", samplevz },
                    { "HLVLL", samplehlvll },
                    { "HLVLR", samplehlvlr }
                };
            }
            catch (Exception e)
            {
                // The exception is dropped without a message, so callers see only null.
                return null;
            }
        }

        //————————————————BDTools関数群————————————————

        //一覧化設計に使用されているファミリはPCケーブルと色々別種が混在しているため、明示的に電線管かどうか判定する必要がある。

        public MEPModel GetBDMepmodel(Element elem)
        {
            try
            {
                // Only elements whose category display name equals this exact string qualify.
                // Other categories and elements without a category return null with no message.
                // Category names are localized, so the match depends on the UI language producing
                // this text.
                if (elem.Category != null && elem.Category.Name == "ケーブル ラック継手") // 明示的に配管継手かどうかで処理を判定する必要がある。
                {
                    // Reading the connector set makes an instance without a connector manager
                    // throw, which lands in the catch and shows the element id.
                    MEPModel mepmodel = (elem as FamilyInstance).MEPModel;
                    ConnectorSet connectorSet = mepmodel.ConnectorManager.Connectors;
                    return mepmodel;
                }
                else return null;
            }
            catch (Exception e)
            {
                MessageBox.Show(elem.Id.ToString() + "をMEPmodelにできませんでした");
                return null;
            }
        }

        /// <summary>
        /// Returns the non-PB connectors of elem, either all of them or only the unused ones. The
        /// category display name decides which API object supplies the connector manager.
        /// Connectors whose Description is "PB" are left to GetPBCons, so the routing,
        /// nearest-connector and primary-connector searches never see them. An element of any other
        /// category yields an empty set, and a null Category throws because nothing here catches.
        /// </summary>
        public ConnectorSet GetCons(Element elem, bool all)
        {
            // Both sets are filled on every call and one is discarded, so the work is the same for
            // either value of all.
            ConnectorSet Cons = new ConnectorSet();
            ConnectorSet UCons = new ConnectorSet();
            // These are independent ifs rather than else-ifs. A category has one name, so at most
            // one block runs.
            if (elem.Category.Name == "ケーブル ラック継手")
            {
                // For fittings and electrical equipment the connectors come from the family
                // instance's MEPModel. An element with this category name that is not a
                // FamilyInstance throws here.
                MEPModel mepmodel = (elem as FamilyInstance).MEPModel;
                foreach (var obj in mepmodel.ConnectorManager.Connectors)
                {
                    if (((Connector)obj).Description != "PB") Cons.Insert(((Connector)obj));
                }
                foreach (var obj in mepmodel.ConnectorManager.UnusedConnectors)
                {
                    if (((Connector)obj).Description != "PB") UCons.Insert(((Connector)obj));
                }
            }
            if (elem.Category.Name == "ケーブル ラック")
            {
                CableTray cablemodel = elem as CableTray;
                foreach (var obj in cablemodel.ConnectorManager.Connectors)
                {
                    if (((Connector)obj).Description != "PB") Cons.Insert((Connector)obj);
                }
                foreach (var obj in cablemodel.ConnectorManager.UnusedConnectors)
                {
                    if (((Connector)obj).Description != "PB") UCons.Insert((Connector)obj);
                }
            }
            if (elem.Category.Name == "MEP 製造用収納部品")
            {
                FabricationPart fabmodel = elem as FabricationPart;
                foreach (var obj in fabmodel.ConnectorManager.Connectors)
                {
                    if (((Connector)obj).Description != "PB") Cons.Insert((Connector)obj);
                }
                foreach (var obj in fabmodel.ConnectorManager.UnusedConnectors)
                {
                    if (((Connector)obj).Description != "PB") UCons.Insert((Connector)obj);
                }
            }
            if (elem.Category.Name == "電気回路")
            {
                ElectricalSystem elecsystem = elem as ElectricalSystem;
                foreach (var obj in elecsystem.ConnectorManager.Connectors)
                {
                    if (((Connector)obj).Description != "PB") Cons.Insert((Connector)obj);
                }
                foreach (var obj in elecsystem.ConnectorManager.UnusedConnectors)
                {
                    if (((Connector)obj).Description != "PB") UCons.Insert((Connector)obj);
                }
            }
            if (elem.Category.Name == "電気設備")
            {
                MEPModel mepmodel = (elem as FamilyInstance).MEPModel;
                foreach (var obj in mepmodel.ConnectorManager.Connectors)
                {
                    if (((Connector)obj).Description != "PB") Cons.Insert(((Connector)obj));
                }
                foreach (var obj in mepmodel.ConnectorManager.UnusedConnectors)
                {
                    if (((Connector)obj).Description != "PB") UCons.Insert(((Connector)obj));
                }
            }
            if (all) return Cons;
            else return UCons;
        }

        /// <summary>
        /// Static mirror of GetCons that keeps only connectors whose Description is exactly "PB",
        /// with the same category handling and the same choice between all and unused. Together the
        /// two methods split each element's connectors into disjoint sets.
        /// </summary>
        public static ConnectorSet GetPBCons(Element elem, bool all)
        {
            ConnectorSet Cons = new ConnectorSet();
            ConnectorSet UCons = new ConnectorSet();
            if (elem.Category.Name == "ケーブル ラック継手")
            {
                MEPModel mepmodel = (elem as FamilyInstance).MEPModel;
                foreach (var obj in mepmodel.ConnectorManager.Connectors)
                {
                    if (((Connector)obj).Description == "PB") Cons.Insert(((Connector)obj));
                }
                foreach (var obj in mepmodel.ConnectorManager.UnusedConnectors)
                {
                    if (((Connector)obj).Description == "PB") UCons.Insert(((Connector)obj));
                }
            }
            if (elem.Category.Name == "ケーブル ラック")
            {
                CableTray cablemodel = elem as CableTray;
                foreach (var obj in cablemodel.ConnectorManager.Connectors)
                {
                    if (((Connector)obj).Description == "PB") Cons.Insert((Connector)obj);
                }
                foreach (var obj in cablemodel.ConnectorManager.UnusedConnectors)
                {
                    if (((Connector)obj).Description == "PB") UCons.Insert((Connector)obj);
                }
            }
            if (elem.Category.Name == "MEP 製造用収納部品")
            {
                FabricationPart fabmodel = elem as FabricationPart;
                foreach (var obj in fabmodel.ConnectorManager.Connectors)
                {
                    if (((Connector)obj).Description == "PB") Cons.Insert((Connector)obj);
                }
                foreach (var obj in fabmodel.ConnectorManager.UnusedConnectors)
                {
                    if (((Connector)obj).Description == "PB") UCons.Insert((Connector)obj);
                }
            }
            if (elem.Category.Name == "電気回路")
            {
                ElectricalSystem elecsystem = elem as ElectricalSystem;
                foreach (var obj in elecsystem.ConnectorManager.Connectors)
                {
                    if (((Connector)obj).Description == "PB") Cons.Insert((Connector)obj);
                }
                foreach (var obj in elecsystem.ConnectorManager.UnusedConnectors)
                {
                    if (((Connector)obj).Description == "PB") UCons.Insert((Connector)obj);
                }
            }
            if (elem.Category.Name == "電気設備")
            {
                MEPModel mepmodel = (elem as FamilyInstance).MEPModel;
                foreach (var obj in mepmodel.ConnectorManager.Connectors)
                {
                    if (((Connector)obj).Description == "PB") Cons.Insert(((Connector)obj));
                }
                foreach (var obj in mepmodel.ConnectorManager.UnusedConnectors)
                {
                    if (((Connector)obj).Description == "PB") UCons.Insert(((Connector)obj));
                }
            }
            if (all) return Cons;
            else return UCons;
        }

        /// <summary>
        /// Collects the owners of the connectors that elem's connectors reference. For fittings, PB
        /// connectors are skipped because GetCons is used; for the other four categories every
        /// connector, PB included, is scanned. Owners are inserted as found, with no filter
        /// removing elem itself. An unlisted category returns null rather than an empty set.
        /// </summary>
        public ElementSet GetRefelems(Element elem)
        {
            if (elem.Category.Name == "ケーブル ラック継手")
            {
                ConnectorSet cons = GetCons(elem, true);
                ElementSet refs = new ElementSet();
                foreach (Connector connector in cons)
                {
                    foreach (Connector c in connector.AllRefs)
                    {
                        refs.Insert(c.Owner);
                    }
                }
                return refs;
            }

            if (elem.Category.Name == "ケーブル ラック")
            {
                ConnectorSet connectorSet = (elem as CableTray).ConnectorManager.Connectors;
                ElementSet refs = new ElementSet();
                foreach (Connector connector in connectorSet)
                {
                    foreach (Connector c in connector.AllRefs)
                    {
                        refs.Insert(c.Owner);
                    }
                }
                return refs;
            }

            if (elem.Category.Name == "MEP 製造用収納部品")
            {
                ConnectorSet connectorSet = (elem as FabricationPart).ConnectorManager.Connectors;
                ElementSet refs = new ElementSet();
                foreach (Connector connector in connectorSet)
                {
                    foreach (Connector c in connector.AllRefs)
                    {
                        refs.Insert(c.Owner);
                    }
                }
                return refs;
            }

            if (elem.Category.Name == "電気回路")
            {
                ConnectorSet connectorSet = (elem as ElectricalSystem).ConnectorManager.Connectors;
                ElementSet refs = new ElementSet();
                foreach (Connector connector in connectorSet)
                {
                    foreach (Connector c in connector.AllRefs)
                    {
                        refs.Insert(c.Owner);
                    }
                }
                return refs;
            }
            if (elem.Category.Name == "電気設備")
            {
                ConnectorSet connectorSet = (elem as FamilyInstance).MEPModel.ConnectorManager.Connectors;
                ElementSet refs = new ElementSet();
                foreach (Connector connector in connectorSet)
                {
                    foreach (Connector c in connector.AllRefs)
                    {
                        refs.Insert(c.Owner);
                    }
                }
                return refs;
            }
            return null;
        }

        public void BDconnect(Connector con1, Connector con2)                                      //コネクトされていなければ接続する
        {
            try
            {
                // Both ends must be non-null. Any exception from ConnectTo is swallowed, so the
                // caller cannot tell whether a link was made.
                if (con1 != null && con2 != null)
                    con1.ConnectTo(con2);
            }
            catch (Exception e)
            {

            }
        }

        public Connector BD_get_connectedconnector(Connector con)                                  //コネクタにもっとも近いつながっているコネクタを取得
        {
            try
            {
                // Among the connectors referenced by con that belong to another element, the one
                // whose origin is closest to con's origin wins. Owners are compared through their
                // id strings, so con's own element is never returned. References at a distance of
                // 9999 or more are ignored, and null is returned when none qualifies.
                double limit = 9999;
                double length = limit;
                Connector connected_con = null;
                foreach (Connector c in con.AllRefs)
                {
                    if (c.Owner.Id.ToString() != con.Owner.Id.ToString())
                    {
                        // The test is strictly less-than, so ties keep the connector enumerated
                        // first. For example, two references both at distance 0.0 return the first
                        // one.
                        length = c.Origin.DistanceTo(con.Origin);
                        if (length < limit)
                        {
                            limit = length;
                            connected_con = c;
                        }
                    }
                }
                // BDrouteselect and the other walkers read .Owner on this result directly, so a
                // null here shows up as an exception inside their own catch.
                return connected_con;
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
                return null;
            }
        }

        public ConnectorManager BD_get_connectormanager(Element elem)
        {
            // Covers the same five category names as GetCons. Null-conditional access turns a
            // wrong element type or a missing MEPModel into a null result instead of an exception,
            // and a null element or category returns null at once.
            if (elem?.Category == null) return null;
            try
            {
                if (elem.Category.Name == "ケーブル ラック継手")
                {
                    var familyInstance = elem as FamilyInstance;
                    return familyInstance?.MEPModel?.ConnectorManager;
                }
                if (elem.Category.Name == "ケーブル ラック")
                {
                    var cableTray = elem as CableTray;
                    return cableTray?.ConnectorManager;
                }
                if (elem.Category.Name == "MEP 製造用収納部品")
                {
                    var fabricationPart = elem as FabricationPart;
                    return fabricationPart?.ConnectorManager;
                }
                if (elem.Category.Name == "電気回路")
                {
                    var electricalSystem = elem as ElectricalSystem;
                    return electricalSystem?.ConnectorManager;
                }
                if (elem.Category.Name == "電気設備")
                {
                    var familyInstance = elem as FamilyInstance;
                    return familyInstance?.MEPModel?.ConnectorManager;
                }
                return null;
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
                return null;
            }
        }


        public Connector BD_get_unusedconnector(ConnectorSet connectors)                           //コネクタを受け取り未接続コネクタを返す
        {
            // Returns the first connector in enumeration order whose IsConnected is false. It
            // returns null when every connector is connected or the set is empty.
            foreach (Connector c in connectors)
            {
                if (c.IsConnected == false)
                {
                    return c;
                }
            }
            return null;
        }

        public Connector BD_get_nearestconnector(ConnectorSet cons, XYZ point)                     //コネクタの配列と特定の座標を受け取り、最近のコネクタを返す
        {
            try
            {
                // Skips PB connectors and keeps the smallest origin distance to point, with strict
                // less-than so the first of equal distances stays. A connector at 9999 or farther
                // is never chosen, and an empty set returns null. Example: origins at distances
                // 3.0 and 1.5 return the second connector.
                double leng_min = 9999;
                double leng = leng_min;
                Connector near_connector = null;
                foreach (Connector c in cons)
                {
                    if (c.Description != "PB")
                    {
                        leng = c.Origin.DistanceTo(point);
                        if (leng < leng_min)
                        {
                            leng_min = leng;
                            near_connector = c;
                        }
                    }

                }
                return near_connector;
            }
            catch (Exception e)
            {
                MessageBox.Show("最近のコネクタをゲットできませんでした");
                return null;
            }
        }

        public Connector BD_get_farthestconnector(ConnectorSet cons, XYZ point)                     //コネクタの配列と特定の座標を受け取り、最も遠いコネクタを返す
        {
            // The bound starts at 0 and the test is strictly greater-than. A connector lying
            // exactly on point is therefore never chosen, and a set whose non-PB origins all sit
            // on point returns null. Example: distances 0.0, 2.0 and 2.0 return the first
            // connector at 2.0.
            double leng_max = 0;
            double leng = leng_max;
            Connector far_connector = null;
            foreach (Connector c in cons)
            {
                if (c.Description != "PB")
                {
                    leng = c.Origin.DistanceTo(point);
                    if (leng > leng_max)
                    {
                        leng_max = leng;
                        far_connector = c;
                    }
                }

            }
            return far_connector;
        }

        public static Connector PB_get_nearestconnector(ConnectorSet cons, XYZ point)
        {                    //コネクタの配列と特定の座標を受け取り、最近のコネクタを返す
            try
            {
                // Same bound and tie rule as BD_get_nearestconnector, but only PB connectors
                // count. Null means no PB connector lies closer than 9999.
                double leng_min = 9999;
                double leng = leng_min;
                Connector near_connector = null;
                foreach (Connector c in cons)
                {
                    if (c.Description == "PB")
                    {
                        leng = c.Origin.DistanceTo(point);
                        if (leng < leng_min)
                        {
                            leng_min = leng;
                            near_connector = c;
                        }
                    }

                }
                return near_connector;
            }
            catch (Exception e)
            {
                MessageBox.Show("最近のコネクタをゲットできませんでした");
                return null;
            }
        }

        public Connector BD_get_primaryconnector(ConnectorSet cons, bool PorS)                     //コネクタの配列を受け取りプライマリ(またはセカンダリ)コネクタを返す
        {
            // true picks the first non-PB connector whose MEP connector info is marked primary,
            // and false picks the first non-PB one that is not. On a piece with several
            // non-primary connectors, false returns whichever comes first in the set. Null comes
            // back when no connector fits. The placement code uses this pair as the two ends of a
            // straight piece or fitting.
            if (PorS)
            {
                return cons.OfType<Connector>().FirstOrDefault(x => x.Description != "PB" && x.GetMEPConnectorInfo().IsPrimary);
            }
            else
            {
                return cons.OfType<Connector>().FirstOrDefault(x => x.Description != "PB" && !x.GetMEPConnectorInfo().IsPrimary);
            }
        }

        public void BDfitting(Element el, Connector con, XYZ poi)                                  //配管継手などをフィッティングさせる(位置は一致させない)
        {
            // Turns el in two steps so that its primary connector's Z axis points against con's Z
            // axis and its Y axis is parallel to con's, then joins the two. Any failure, including
            // el lying outside the five handled categories, ends in a message naming the element
            // id.
            try
            {
                // A category that BD_get_connectormanager does not handle gives a null manager,
                // which throws on the next line and lands in the catch.
                ConnectorManager cm = BD_get_connectormanager(el);
                ConnectorSet cons = cm.Connectors;
                Connector PorO = BD_get_primaryconnector(cons, true);
                Connector SorO = BD_get_primaryconnector(cons, false);

                Line line = null;
                // Both values go through Ro so that parallel and opposite axes compare exactly as
                // 1 or -1 below.
                double angle = Ro(PorO.CoordinateSystem.BasisZ.AngleTo(con.CoordinateSystem.BasisZ)); //hdの座標系のZ軸ベクトルと、com1のⅩ軸ベクトルがオフセット方向だと考えて、なす角を求める。ただし、ヨーは無視。
                double ZtBiZ = Ro(PorO.CoordinateSystem.BasisZ.DotProduct(con.CoordinateSystem.BasisZ));
                // A dot product of 1 means the two Z axes point the same way, so a half turn about
                // the primary connector's Y axis through poi reverses it. A dot product of -1
                // means they already face each other, so nothing turns.
                if (ZtBiZ == 1)
                {
                    line = Line.CreateBound(poi, poi + PorO.CoordinateSystem.BasisY);
                    el.Location.Rotate(line, Math.PI);
                }
                else if (ZtBiZ == -1)
                {

                }
                else
                {
                    // Here the axes are neither parallel nor opposite, so their cross product is
                    // non-zero and serves as the rotation axis. Turning by angle would lay the
                    // primary Z onto con's Z, while turning by angle - π lays it onto the opposite
                    // direction. Example: axes 90° apart give a turn of -90° about the cross
                    // product.
                    XYZ axis = PorO.CoordinateSystem.BasisZ.CrossProduct(con.CoordinateSystem.BasisZ).Normalize();
                    line = Line.CreateBound(poi, poi + axis);
                    el.Location.Rotate(line, angle - Math.PI);
                }
                // The second step compares Y axes. After Ro, an angle of 0 or π counts as aligned,
                // so the piece may keep its Y axis reversed relative to con's.
                angle = Ro(PorO.CoordinateSystem.BasisY.AngleTo(con.CoordinateSystem.BasisY));
                if (angle == Ro(Math.PI) || angle == 0) { }
                else
                {
                    XYZ axis = PorO.CoordinateSystem.BasisY.CrossProduct(con.CoordinateSystem.BasisY).Normalize();
                    // This rotation axis passes through con's origin, not through poi.
                    line = Line.CreateBound(con.Origin, con.Origin + axis);
                    el.Location.Rotate(line, angle);
                }
                // con is joined to the primary connector, whether or not the two origins coincide.
                BDconnect(con, PorO);
            }
            catch (Exception e)
            {
                MessageBox.Show(el.Id.ToString() + "のfittingに失敗しました");
            }
        }

        //経路取得
        public List<Element> BDrouteselect(Element el)
        {
            try
            {
                // Collects the chain of connected pieces through el, walking out first from el's
                // primary connector and then from its secondary one. Each step moves to the
                // element on the far side of the current connector. It continues from that
                // element's non-PB connector whose Z axis is not opposite the incoming one, which
                // for a straight piece is its other end. The list runs from the far end on the
                // secondary side, through el, to the far end on the primary side, and is null
                // after any exception.
                List<Element> routeel = new List<Element>();                                            //リターン用の配列
                Connector poriginal = BD_get_primaryconnector(GetCons(el, true), true);                  //起点となるコネクト
                Connector soriginal = BD_get_primaryconnector(GetCons(el, true), false);
                Element elem = el;                                                                      //途中のエレメント
                routeel.Add(elem);
                Connector cnt = poriginal;                                                                       //ループに使うコネクタ
                Connector new_cnt = null;                                                                   //新しいコネクタ
                ConnectorSet new_cons = null;                                                                //新しいコネクタの家族
                // a counts the steps of both walks together. The combined walk therefore stops
                // after at most 99 steps, even when the pieces form a closed ring.
                int a = 1;
                while (a < 100)                                                                          //プライマリの接続部から始まって
                {
                    // A null primary connector throws here, and the method ends in the catch with
                    // a message.
                    if (cnt.IsConnected)                                                                    //つながっていれば、
                    {
                        elem = BD_get_connectedconnector(cnt).Owner;                                        //つながっているオブジェクトの末端コネクタを記憶し
                        routeel.Add(elem);                                                                  //オブジェクトを配列に記録し
                        new_cons = GetCons(elem, true);                                                        //オブジェクト全体のコネクタを後で使うために入れて
                        Connector new_con = null;
                        foreach (Connector i in new_cons)                                                      //その接続オブジェクトのコネクタから向き合っている側を探して新しいコネクタとして記憶する
                        {
                            // The connector that mates with cnt has its Z axis opposite cnt's,
                            // giving a dot of -1 after Ro, so it is skipped. Any other connector
                            // qualifies and the last one enumerated wins, so at a piece with
                            // several outlets only one branch is followed. Example: an elbow's
                            // outlet sits at 90°, gives a dot of 0, and is taken.
                            if (Ro(i.CoordinateSystem.BasisZ.DotProduct(cnt.CoordinateSystem.BasisZ)) != -1)
                            {
                                new_con = i;
                            }
                        }
                        if (new_con == null) { break; }
                        else { cnt = new_con; }                                                              //次のループでは記憶した新しいコネクタを使って記憶したオブジェクトと繋がっているオブジェクトを探す
                    }
                    else { break; }
                    a++;
                }
                // The secondary walk reuses a, so steps spent on the primary side shorten it.
                cnt = soriginal;
                while (a < 100)
                {
                    if (cnt == null || !cnt.IsConnected) { break; }
                    elem = BD_get_connectedconnector(cnt).Owner;
                    // Inserting at index 0 keeps the list in path order, with the element farthest
                    // out on the secondary side ending up first.
                    routeel.Insert(0, elem);
                    new_cons = GetCons(elem, true);
                    Connector new_con = null;
                    foreach (Connector i in new_cons)                                                      //その接続オブジェクトのコネクタから向き合っている側を探して新しいコネクタとして記憶する
                    {
                        if (Ro(i.CoordinateSystem.BasisZ.DotProduct(cnt.CoordinateSystem.BasisZ)) != -1)
                        {
                            new_con = i;
                        }
                    }
                    if (new_con == null) { break; }
                    else { cnt = new_con; }                                                              //次のループでは記憶した新しいコネクタを使って記憶したオブジェクトと繋がっているオブジェクトを探す
                    a++;
                }
                return routeel;
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
                return null;
            }
        }

        public List<Element> BDrouteselectcondition(Element el)
        {
            // Same two-way walk as BDrouteselect, with one difference in what is kept. It records
            // only pieces whose family is E-BD 標準仕様 HD and passes through E-BD 標準仕様 PJ pieces
            // without recording them. It stops at the first piece of any other family. The start
            // element is recorded only if it is itself an HD piece, and the result is null after
            // an exception.
            try
            {
                List<Element> routeel = new List<Element>();                                            //リターン用の配列
                Connector poriginal = BD_get_primaryconnector(GetCons(el, true), true);                  //起点となるコネクト
                Connector soriginal = BD_get_primaryconnector(GetCons(el, true), false);
                if (poriginal.Origin.Z != soriginal.Origin.Z) { MessageBox.Show(""); }
                Element elem = el;                                                                      //途中のエレメント
                string elemtype = "";
                if (elem is FamilyInstance startInstance)
                {
                    elemtype = startInstance.Symbol.Family.Name;
                }
                if (elemtype == "E-BD 標準仕様 HD") routeel.Add(elem);
                                                                           //ループに使うコネクタ
                Connector new_cnt = null;                                                                   //新しいコネクタ
                ConnectorSet new_cons = null;                                                                //新しいコネクタの家族
                Connector cnt = poriginal;
                int a = 1;
                while (a < 100)                                                                          //プライマリの接続部から始まって
                {
                    if (cnt.IsConnected)
                    {                                                                    //つながっていれば、
                        elem = BD_get_connectedconnector(cnt).Owner;
                        if (elem is FamilyInstance nextInstance)
                        {
                            elemtype = nextInstance.Symbol.Family.Name;
                        }                                       //つながっているオブジェクトの末端コネクタを記憶し
                        // Any family other than HD or PJ ends the walk on this side, so a
                        // different kind of fitting bounds the collected run.
                        if (!(elemtype == "E-BD 標準仕様 HD" || elemtype == "E-BD 標準仕様 PJ")) { break; }                                 //式集2号に載っている材料でなければループを抜ける
                        if (elemtype == "E-BD 標準仕様 HD") { routeel.Add(elem); }                         //オブジェクトを配列に記録し
                        new_cons = GetCons(elem, true);                                                        //オブジェクト全体のコネクタを後で使うために入れて
                        Connector new_con = null;
                        foreach (Connector i in new_cons)                                                      //その接続オブジェクトのコネクタから向き合っている側を探して新しいコネクタとして記憶する
                        {
                            if (Ro(i.CoordinateSystem.BasisZ.DotProduct(cnt.CoordinateSystem.BasisZ)) != -1)
                            {
                                new_con = i;
                            }
                        }
                        if (new_con == null) { break; }
                        else { cnt = new_con; }                                                              //次のループでは記憶した新しいコネクタを使って記憶したオブジェクトと繋がっているオブジェクトを探す
                    }
                    else { break; }
                    a++;
                }
                cnt = soriginal;
                while (a < 100)
                {
                    if (cnt == null || !cnt.IsConnected) { break; }
                    elem = BD_get_connectedconnector(cnt).Owner;
                    if (elem is FamilyInstance prevInstance)
                    {
                        elemtype = prevInstance.Symbol.Family.Name;
                    }                                       //つながっているオブジェクトの末端コネクタを記憶し
                    if (!(elemtype == "E-BD 標準仕様 HD" || elemtype == "E-BD 標準仕様 PJ")) { break; }                                 //式集2号に載っている材料でなければループを抜ける
                    // Inserted at the front, so the recorded HD pieces stay in path order starting
                    // from the secondary side.
                    if (elemtype == "E-BD 標準仕様 HD") { routeel.Insert(0, elem); }
                    new_cons = GetCons(elem, true);
                    Connector new_con = null;
                    foreach (Connector i in new_cons)                                                      //その接続オブジェクトのコネクタから向き合っている側を探して新しいコネクタとして記憶する
                    {
                        if (Ro(i.CoordinateSystem.BasisZ.DotProduct(cnt.CoordinateSystem.BasisZ)) != -1)
                        {
                            new_con = i;
                        }
                    }
                    if (new_con == null) { break; }
                    else { cnt = new_con; }                                                              //次のループでは記憶した新しいコネクタを使って記憶したオブジェクトと繋がっているオブジェクトを探す
                    a++;
                }
                return routeel;
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
                return null;
            }
        }

        public List<ElementId> BDrouteselectbetween(Element el1, Element el2)                      //2つのエレメントを受け取り、その間の配管部品を返す。
        {
            // Returns the ids on el1's chain from el1 to el2 inclusive, in chain order. It lists
            // el1's whole chain with BDrouteselect and finds both ids, then swaps the indexes so
            // that a is not larger than b. It removes everything after b, then everything before
            // a; removing from the back keeps the lower indexes valid. Example: chain [s, el1, p1,
            // el2, p2] gives a = 1 and b = 3, and returns [el1, p1, el2].
            try
            {
                List<Element> l = BDrouteselect(el1);
                List<ElementId> routeel = new List<ElementId>();
                foreach (Element el in l)
                {
                    routeel.Add(el.Id);
                }
                int a = routeel.IndexOf(el1.Id);
                // When el2 is not on the chain, IndexOf gives -1 and the swap makes a = -1 and b
                // the index of el1. The result is then the chain from its start up to and
                // including el1.
                int b = routeel.IndexOf(el2.Id);
                if (a > b)
                {
                    int c = a;
                    a = b;
                    b = c;
                }
                for (int i = routeel.Count - 1; i > b; i--)
                {
                    routeel.RemoveAt(i);
                }
                for (int i = a - 1; i >= 0; i--)
                {
                    routeel.RemoveAt(i);
                }
                return routeel;
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
                return null;
            }
        }

        public void BDsolidpaint(UIDocument uidoc, Element el, Autodesk.Revit.DB.Color col)
        {
            // Replaces all of el's overrides in the active view with a fresh settings object that
            // sets only the surface foreground pattern color. Earlier overrides, such as a line
            // color, are therefore dropped. Writing view overrides needs an open transaction. Any
            // failure, including a missing transaction, shows the element and color text instead
            // of throwing.
            try
            {
                OverrideGraphicSettings Ogs = new OverrideGraphicSettings();
                Ogs.SetSurfaceForegroundPatternColor(col);
                uidoc.ActiveView.SetElementOverrides(el.Id, Ogs);
            }
            catch (Exception e)
            {
                MessageBox.Show(el?.ToString() + ", " + col.ToString());
            }
        }

        public void BDlinepaint(UIDocument uidoc, Element el, Autodesk.Revit.DB.Color col)
        {
            // Works like BDsolidpaint but sets only the projection line color. Each of the two
            // calls replaces the other's overrides instead of adding to them.
            try
            {
                OverrideGraphicSettings Ogs = new OverrideGraphicSettings();
                Ogs.SetProjectionLineColor(col);
                uidoc.ActiveView.SetElementOverrides(el.Id, Ogs);
            }
            catch (Exception e)
            {
                MessageBox.Show(el?.ToString() + ", " + col.ToString());
            }
        }

        public void BDunpaint(UIDocument uidoc, Element el)
        {
            // Applies a settings object whose foreground color is that object's own default. This
            // replaces every override el had in the active view, and a failure reports only the
            // element id.
            try
            {
                OverrideGraphicSettings Ogs = new OverrideGraphicSettings();
                Autodesk.Revit.DB.Color col = Ogs.SurfaceForegroundPatternColor;
                Ogs.SetSurfaceForegroundPatternColor(col);
                uidoc.ActiveView.SetElementOverrides(el.Id, Ogs);
            }
            catch (Exception e)
            {
                MessageBox.Show(el.Id.ToString());
            }
        }

        public List<string> BDgetparam(Element e)                                                       //関連付けられた配線経路、MARK文字を取得
        {
            List<string> res = new List<string>();
            // Returns the two element-id parameters as integer text, in the order BDsetparam reads
            // them back. Both are read before either is added, so if e lacks one of them the
            // exception is dropped and the list comes back empty, never with a single entry.
            try
            {
                ElementId btId = e.get_Parameter(BuiltInParameter.RBS_CABLETRAY_RELATED_BOARD_TRANSITION_PARAM).AsElementId();
                ElementId txtId = e.get_Parameter(BuiltInParameter.RBS_CABLETRAY_RELATED_RACEWAY_TRANSITION_PARAM).AsElementId();
                res.Add(btId.ToString());
                res.Add(txtId.ToString());
                return res;
            }
            catch (Exception e2)
            {
                return res;
            }
        }

        /// <summary>
        /// Reads element ids as integers at indexes 0 and 1 of pl, as BDgetparam writes them. A shorter list, text that is not
        /// an integer or a missing parameter is swallowed. A failure after the first Set leaves
        /// that first value written.
        /// </summary>
        public void BDsetparam(Element e, List<string> pl)                                                       //関連付けられた配線経路、MARK文字を設定
        {
            try
            {
                // int.Parse accepts only plain integer text that fits in an int. An empty list
                // from BDgetparam fails here, before any parameter is changed.
                ElementId btId = new ElementId(int.Parse(pl[0]));
                e.get_Parameter(BuiltInParameter.RBS_CABLETRAY_RELATED_BOARD_TRANSITION_PARAM).Set(btId);
                ElementId txtId = new ElementId(int.Parse(pl[1]));
                e.get_Parameter(BuiltInParameter.RBS_CABLETRAY_RELATED_RACEWAY_TRANSITION_PARAM).Set(txtId);
            }
            catch (Exception e2)
            {

            }
        }

        public List<Element> passList(UIApplication uiapp)
        {
            // Lists every ElectricalSystem element in the active document in collector order. A
            // model without any gives an empty list.
            UIDocument uidoc = uiapp.ActiveUIDocument;
            List<Element> res = new List<Element>();
            FilteredElementCollector col = new FilteredElementCollector(uidoc.Document).OfClass(typeof(ElectricalSystem));
            foreach (Element elem in col)
            {
                res.Add(elem);
            }
            return res;
        }

        public double ro(double n)                                                      //小数点の処理
        {
            // Identical to Ro. The placement methods below call this spelling.
            return Math.Round(n * 1000000000) / 1000000000;
        }

        public List<Element> createBDbypointlist(UIApplication uiapp, List<XYZ> Pl, double BDW, double BDH, string BDtype, string famtype, XYZ vec, Element palamelem)
        {
            // Places a run of straight HD pieces along the polyline Pl, with a corner piece at
            // each inner point, and returns them in placement order: HD, corner, HD, corner, HD.
            // Each HD is centered on its segment, sized through Length1, turned so its primary Z
            // points along the segment and its Y matches the running up vector, and given
            // palamelem's two id parameters. Types come from the BDtype set, named famtype.
            // Everything runs in the caller's transaction, and with fewer than two points the
            // result is empty.
            UIDocument uidoc = uiapp.ActiveUIDocument;
            Autodesk.Revit.DB.Structure.StructuralType stType = Autodesk.Revit.DB.Structure.StructuralType.NonStructural;
            XYZ pos = null;
            XYZ fwd = null;
            var ficol = new FilteredElementCollector(uidoc.Document);
            // Getfamily would throw if it had to load a family while the caller's transaction is
            // open, so callers load the set beforehand, as BDrootfill does. A null result from
            // Getfamily makes the first fams index below throw.
            var fams = Getfamily(uidoc, BDtype, famtype);
            double BDlength = 0;
            // usever is the Y direction each new HD is turned to. It starts as vec and is replaced
            // by the outgoing Y axis of every corner piece, so the run's orientation carries
            // across each turn.
            var usever = vec;
            Connector iscon1 = null;
            Connector iscon2 = null;
            XYZ vec1 = null;
            XYZ vec2 = null;
            Connector cons1 = null;
            Connector cons2 = null;
            FamilyInstance eHD = null;
            FamilyInstance eiscon = null;
            Line line = null;
            double ang = 0;
            double dotX = 0;
            double dotY = 0;
            double dotZ = 0;
            List<Element> res = new List<Element>();
            List<(ElementId, string, double, Element)> ids = new List<(ElementId, string, double, Element)>();
            for (int i = 1; i < Pl.Count; i++)
            {
                fwd = Pl[i];
                pos = Pl[i - 1];
                // From the second segment on, a corner piece goes at the shared point before the
                // next HD is placed. Which piece is used depends on how the new direction lines up
                // with the previous HD's primary connector axes.
                if (i != 1)
                {
                    dotX = iscon1.CoordinateSystem.BasisX.Normalize().DotProduct((fwd - pos).Normalize());
                    dotY = iscon1.CoordinateSystem.BasisY.Normalize().DotProduct((fwd - pos).Normalize());
                    dotZ = iscon1.CoordinateSystem.BasisZ.Normalize().DotProduct((fwd - pos).Normalize());
                    dotX = iscon1.CoordinateSystem.BasisX.Normalize().DotProduct((fwd - pos).Normalize());
                    dotY = iscon1.CoordinateSystem.BasisY.Normalize().DotProduct((fwd - pos).Normalize());
                    dotZ = iscon1.CoordinateSystem.BasisZ.Normalize().DotProduct((fwd - pos).Normalize());
                    // The dot products are not rounded, so only a direction exactly along one of
                    // those axes picks a piece: X gives HL, Y gives VL and Z gives PJ. Any other
                    // direction shows a dialog and places no new corner piece.
                    if (dotX == 1 || dotX == -1)
                    {
                        fams["HL"].Activate();
                        uidoc.Document.Regenerate();
                        eiscon = uidoc.Document.Create.NewFamilyInstance(pos, fams["HL"], stType);
                        // The previous HD was placed at full segment length, so it is shortened by
                        // 2.5 / 304.803764 and moved half that distance along its secondary
                        // connector's Z. This keeps one of its ends in place and pulls the other
                        // back. Example: a piece spanning 0 to 10 and shortened by 2 spans 1 to 9
                        // while centered, then 0 to 8 or 2 to 10 after the half shift.
                        eHD.LookupParameter("Length1").Set(BDlength - 2.5 / 304.803764);
                        eHD.Location.Move(iscon2.CoordinateSystem.BasisZ * (2.5 / 304.803764) / 2);
                    }
                    else if (dotY == 1 || dotY == -1)
                    {
                        fams["VL"].Activate();
                        uidoc.Document.Regenerate();
                        eiscon = uidoc.Document.Create.NewFamilyInstance(pos, fams["VL"], stType);
                        // For a VL corner the cut-back is BDH / 2 + 100 / 304.803764, so it grows
                        // with the run's height BDH. The previous HD is moved by half of it in the
                        // same way.
                        eHD.LookupParameter("Length1").Set(BDlength - (BDH / 2 + 100 / 304.803764));
                        eHD.Location.Move(iscon2.CoordinateSystem.BasisZ * (BDH / 2 + 100 / 304.803764) / 2);
                    }
                    else if (dotZ == 1 || dotZ == -1)
                    {
                        fams["PJ"].Activate();
                        uidoc.Document.Regenerate();
                        // A PJ corner leaves the previous HD at full length.
                        eiscon = uidoc.Document.Create.NewFamilyInstance(pos, fams["PJ"], stType);
                    }
                    else
                    {
                        TaskDialog.Show("!", "未定義の接続方向");
                    }
                    res.Add(eiscon);
                    // The first turn below lays cons1's Z axis along the new segment. The second
                    // turns the piece until cons2's Z points opposite the previous HD's primary
                    // connector, so those two face each other.
                    cons1 = BD_get_primaryconnector(GetCons(eiscon, true), true);
                    cons2 = BD_get_primaryconnector(GetCons(eiscon, true), false);
                    XYZ c1o = cons1.Origin;
                    XYZ c2o = cons2.Origin;
                    ang = ro(cons1.CoordinateSystem.BasisZ.AngleTo(fwd - pos));
                    // When the directions are already parallel or opposite, their cross product
                    // would be zero, so cons2's Z axis through pos serves as the turning axis
                    // instead. With ang at 0 that turn does nothing.
                    if (ang == ro(Math.PI) || ang == 0)
                    {
                        line = Line.CreateBound(pos, pos + cons2.CoordinateSystem.BasisZ);
                    }
                    else
                    {
                        XYZ axis = cons1.CoordinateSystem.BasisZ.CrossProduct(fwd - pos).Normalize();
                        line = Line.CreateBound(pos, pos + axis);
                    }
                    eiscon.Location.Rotate(line, ang);
                    XYZ cons1o = cons1.Origin;
                    XYZ cons2o = cons2.Origin;
                    ang = ro(iscon1.CoordinateSystem.BasisZ.AngleTo(cons2.CoordinateSystem.BasisZ));
                    if (ang == ro(Math.PI) || ang == 0)
                    {
                        line = Line.CreateBound(pos, pos + cons1.CoordinateSystem.BasisZ);
                    }
                    else
                    {
                        XYZ axis = iscon1.CoordinateSystem.BasisZ.CrossProduct(cons2.CoordinateSystem.BasisZ).Normalize();
                        line = Line.CreateBound(pos, pos + axis);
                    }
                    // Turning by π - ang about iscon1.Z × cons2.Z moves cons2's Z further from
                    // iscon1's Z until they are π apart. Example: axes 90° apart get a further 90°
                    // turn.
                    eiscon.Location.Rotate(line, Math.PI - ang);
                    usever = cons1.CoordinateSystem.BasisY;
                    // The next HD starts at cons1's origin as read after the first turn, not at
                    // the corner point itself. The straight piece therefore begins where the
                    // corner piece ends.
                    pos = cons1o;
                    // The previous HD's primary end is joined to the corner's secondary end here.
                    // The corner's primary end is joined to the next HD once that HD exists.
                    BDconnect(iscon1, cons2);
                    ids.Add((eiscon.Id, eiscon.Symbol.LookupParameter("形状").AsValueString(), 0, eiscon));

                }
                // Each type is activated and the document regenerated right before
                // NewFamilyInstance, so the placement never uses an inactive type.
                fams["HD"].Activate();
                uidoc.Document.Regenerate();
                // BDlength is recomputed only after the corner block. While a corner is handled,
                // it still holds the previous segment's length, which the shortening there depends
                // on.
                BDlength = (fwd - pos).GetLength();
                eHD = uidoc.Document.Create.NewFamilyInstance((fwd + pos) / 2, fams["HD"], stType);
                eHD.LookupParameter("Length1").Set(BDlength);
                res.Add(eHD);
                // The two id parameters are copied from palamelem through the text form that
                // BDgetparam produces.
                BDsetparam(eHD, BDgetparam(palamelem));
                iscon1 = BD_get_primaryconnector(GetCons(eHD, true), true);
                iscon2 = BD_get_primaryconnector(GetCons(eHD, true), false);
                vec1 = iscon1.Origin;
                vec2 = iscon2.Origin;
                // Uses the same facing logic as BDfitting, aimed at pos - fwd. A dot of 1 gets a
                // half turn about the vertical through the piece center, and -1 is left alone.
                // Otherwise a turn of ang - π about the cross product leaves the primary Z
                // pointing from pos toward fwd.
                ang = ro(iscon1.CoordinateSystem.BasisZ.AngleTo(pos - fwd));
                var DotZ = ro(iscon1.CoordinateSystem.BasisZ.DotProduct((pos - fwd).Normalize()));
                if (DotZ == 1)
                {
                    line = Line.CreateBound((vec2 + vec1) / 2, (vec2 + vec1) / 2 + XYZ.BasisZ);
                    eHD.Location.Rotate(line, Math.PI);
                }
                else if (DotZ == -1)
                {

                }
                else
                {
                    XYZ axis = iscon1.CoordinateSystem.BasisZ.CrossProduct(pos - fwd).Normalize();
                    line = Line.CreateBound((vec2 + vec1) / 2, (vec2 + vec1) / 2 + axis);
                    eHD.Location.Rotate(line, ang - Math.PI);
                }
                // The Y axis is then turned onto usever unless, after rounding, it is already
                // parallel or opposite to it.
                ang = ro(iscon1.CoordinateSystem.BasisY.AngleTo(usever));
                if (ang == ro(Math.PI) || ang == 0) { }
                else
                {
                    XYZ axis = iscon1.CoordinateSystem.BasisY.CrossProduct(usever).Normalize();
                    line = Line.CreateBound(pos, pos + axis);
                    eHD.Location.Rotate(line, ang);
                }
                ids.Add((eHD.Id, "HD", (fwd - pos).GetLength() * RevitUnitConstants.FeetToMillimeter, eHD));
                if (i != 1)
                {
                    // The new HD's secondary end is joined to the corner piece placed before it.
                    BDconnect(iscon2, cons1);
                }
            }
            return res;
        }

        public void convertBDtoCR(UIApplication uiapp, Element elem)                                 //BDをKA配線ルートに置き換える
        {
            // Inside its own transaction, swaps a piece whose ファミリ parameter reads E-BD 標準仕様 HD
            // for a cable tray of the type named みぞ形ケーブル ラック between the same end points. It then
            // deletes the piece and reconnects the neighbors. Any other element leaves the model
            // unchanged. Because the method starts a transaction, it must be called with none
            // open.
            UIDocument uidoc = uiapp.ActiveUIDocument;
            string BDname = "E-BD 標準仕様 HD";
            string CRname = "みぞ形ケーブル ラック";
            FilteredElementCollector col = new FilteredElementCollector(uidoc.Document)
                                                    .WhereElementIsElementType()
                                                    .OfCategory(BuiltInCategory.OST_CableTray);
            Element elist = elem;
            using (Transaction tran = new Transaction(uidoc.Document, "KYlib-BDtoCR"))
            {
                tran.Start();
                if (elist.LookupParameter("ファミリ").AsValueString() == BDname)
                {
                    ConnectorSet ecs = GetCons(elist, true);
                    Connector ec1 = null;
                    Connector ec2 = null;
                    Connector con1 = null;
                    Connector con2 = null;
                    XYZ vec1 = null;
                    XYZ vec2 = null;
                    // Each connector is sorted by its primary flag, and if several share a flag
                    // the last one enumerated is kept.
                    foreach (Connector c in ecs)
                    {
                        if (c.GetMEPConnectorInfo().IsPrimary)
                        {
                            ec1 = c;
                        }
                        else
                        {
                            ec2 = c;
                        }
                    }
                    vec1 = ec1.Origin;
                    vec2 = ec2.Origin;
                    // The neighbor's connector is found by skipping references owned by this
                    // piece, and the last such reference wins.
                    foreach (Connector c in ec1.AllRefs)
                    {
                        if (elist.Id != c.Owner.Id)
                        {

                            con1 = c;
                        }
                    }
                    foreach (Connector c in ec2.AllRefs)
                    {
                        if (elist.Id != c.Owner.Id)
                        {

                            con2 = c;
                        }
                    }
                    // An unconnected piece only triggers a dialog. The swap still goes ahead, and
                    // the null-conditional calls below skip the reconnection.
                    if (con1 == null && con2 == null)
                    {
                        TaskDialog.Show("Catch!!!", "端部がコネクタに接続されていません");
                    }
                    // Only the first cable tray type with exactly this name is used. If none
                    // exists, the piece stays and nothing changes.
                    foreach (Element e in col)
                    {
                        if (e.Name == CRname)
                        {
                            // The tray runs from the primary end's origin to the secondary end's
                            // origin, on the active view's level.
                            CableTray newCRT = CableTray.Create(uidoc.Document, e.Id, vec1, vec2, uidoc.Document.ActiveView.LevelId);
                            // Width and height depend on which axis of the primary connector is
                            // vertical: a vertical Y keeps them, a vertical X swaps them, and a
                            // vertical Z is settled by the width. The comparisons against 1 and -1
                            // are exact. Any other orientation shows a dialog and leaves the width
                            // and height as created.
                            double d = ec1.CoordinateSystem.BasisY.Normalize().Z;
                            if (d == 1 || d == -1)
                            {
                                newCRT.get_Parameter(BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM).Set(ec1.Width);
                                newCRT.get_Parameter(BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM).Set(ec1.Height);
                            }
                            else
                            {
                                d = ec1.CoordinateSystem.BasisX.Normalize().Z;
                                if (d == 1 || d == -1)
                                {
                                    newCRT.get_Parameter(BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM).Set(ec1.Height);
                                    newCRT.get_Parameter(BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM).Set(ec1.Width);
                                }
                                else
                                {
                                    d = ec1.CoordinateSystem.BasisZ.Normalize().Z;
                                    if (d == 1 || d == -1)
                                    {
                                        // When the width converted with FeetToMillimeter equals
                                        // 80, 100 or 120, width and height are kept. The tray is
                                        // then turned about its own axis by the angle between the
                                        // connector's Y and the global Y. Any other width swaps
                                        // them and uses the connector's X instead.
                                        d = ec1.Width * RevitUnitConstants.FeetToMillimeter;
                                        if (d == 80 || d == 100 || d == 120)
                                        {
                                            newCRT.get_Parameter(BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM).Set(ec1.Width);
                                            newCRT.get_Parameter(BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM).Set(ec1.Height);
                                            var ang = ec1.CoordinateSystem.BasisY.AngleTo(XYZ.BasisY);
                                            Line l = Line.CreateBound(vec1, vec2);
                                            newCRT.Location.Rotate(l, ang);
                                        }
                                        else
                                        {
                                            newCRT.get_Parameter(BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM).Set(ec1.Height);
                                            newCRT.get_Parameter(BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM).Set(ec1.Width);
                                            var ang = ec1.CoordinateSystem.BasisX.AngleTo(XYZ.BasisY);
                                            Line l = Line.CreateBound(vec1, vec2);
                                            newCRT.Location.Rotate(l, ang);
                                        }

                                    }
                                    else
                                    {
                                        TaskDialog.Show("Catch!!!", "!!!!!!未定義エラー!!!!!!");
                                    }
                                }
                            }
                            // The end origins and neighbor connectors were captured before this
                            // delete, and none of the piece's own connectors is read afterwards.
                            uidoc.Document.Delete(elist.Id);
                            ecs = GetCons(newCRT, true);
                            // Each neighbor joins the new tray's non-PB connector nearest to the
                            // end it was attached to.
                            con1?.ConnectTo(BD_get_nearestconnector(ecs, vec1));
                            con2?.ConnectTo(BD_get_nearestconnector(ecs, vec2));
                            break;
                        }
                    }
                }
                tran.Commit();
            }
        }

        public void convertCRtoBD(UIApplication uiapp, Element elem)                                 //KA配線ルートをBDに置き換える
        {
            // Does the reverse of convertBDtoCR inside its own transaction. It replaces an element
            // whose ファミリ parameter reads ケーブル ラックと継手 with an E-BD 標準仕様 HD piece centered between
            // its two ends. The new piece is sized and oriented from a neighboring connector, then
            // the original is deleted and the neighbors reconnected. The method must be called
            // with no transaction open.
            UIDocument uidoc = uiapp.ActiveUIDocument;
            string BDname = "E-BD 標準仕様 HD";
            Element elist = elem;
            FilteredElementCollector fi = new FilteredElementCollector(uidoc.Document);
            IList<Element> typeList = fi.OfClass(typeof(FamilySymbol)).OfCategory(BuiltInCategory.OST_CableTrayFitting).ToElements();
            FilteredElementCollector col = new FilteredElementCollector(uidoc.Document)
                                                    .WhereElementIsElementType()
                                                    .OfCategory(BuiltInCategory.OST_CableTray);
            using (Transaction tran = new Transaction(uidoc.Document, "KYlib-BDtoCR"))
            {
                tran.Start();
                if (elist.LookupParameter("ファミリ").AsValueString() == "ケーブル ラックと継手")
                {
                    ConnectorSet ecs = GetCons(elist, true);
                    Connector ec1 = null;
                    Connector ec2 = null;
                    Connector con1 = null;
                    Connector con2 = null;
                    Connector connector = null;
                    XYZ vec1 = null;
                    XYZ vec2 = null;
                    // The length is read from the parameter's display text, so that text must
                    // parse as a plain number.
                    double CRL = double.Parse(elist.LookupParameter("長さ").AsValueString());
                    foreach (Connector c in ecs)
                    {
                        // The ends are taken to be the connectors with Id 0 and 1.
                        if (c.Id == 0)
                        {
                            ec1 = c;
                        }
                        else if (c.Id == 1)
                        {
                            ec2 = c;
                        }
                    }
                    vec1 = ec1.Origin;
                    vec2 = ec2.Origin;
                    con1 = BD_get_connectedconnector(ec1);
                    con2 = BD_get_connectedconnector(ec2);
                    // connector is the neighbor that supplies size, parameters and orientation. It
                    // is the one at the Id 0 end when present, otherwise the one at the other end.
                    connector = con1;
                    if (connector == null)
                    {
                        connector = con2;
                    }
                    if (con1 == null && con2 == null)
                    {
                        TaskDialog.Show("Catch!!!", "端部がコネクタに接続されていません");
                        // Returning inside the using block disposes the transaction without
                        // committing it, which rolls it back. Nothing has been changed at this
                        // point.
                        return;
                    }
                    foreach (FamilySymbol f in typeList)
                    {
                        // The first fitting type of the HD family, in collector order, is used.
                        if (f.FamilyName == BDname)
                        {
                            FamilyInstance newBD = uidoc.Document.Create.NewFamilyInstance((vec2 + vec1) / 2, f, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
                            ecs = GetCons(newBD, true);
                            ec1 = BD_get_primaryconnector(ecs, true);
                            ec2 = BD_get_primaryconnector(ecs, false);
                            List<string> paMEP = BDgetparam(connector.Owner);
                            // L1 is the original length minus 300, divided by 304.803764. Example:
                            // a length reading 2000 gives L1 = 1700 / 304.803764.
                            newBD.LookupParameter("L1").Set((CRL - 300) / 304.803764);
                            newBD.LookupParameter("幅").Set(connector.Width);
                            newBD.LookupParameter("高さ").Set(connector.Height);
                            BDsetparam(newBD, paMEP);

                            {
                                // Orientation follows which axis of the neighbor connector is
                                // vertical. In each case the piece is first turned so ec1's Z
                                // matches connector's Z, about their cross product or about a
                                // fallback axis when the two are parallel or opposite. When the
                                // neighbor's X or Z axis is vertical, a second turn matches the X
                                // axes as well. These angles are compared against 0 and π without
                                // rounding.
                                double d = connector.CoordinateSystem.BasisY.Normalize().Z;
                                if (d == 1 || d == -1)
                                {
                                    Line l = null;
                                    var ang = ec1.CoordinateSystem.BasisZ.AngleTo(connector.CoordinateSystem.BasisZ);
                                    if (ang == Math.PI || ang == 0)
                                    {
                                        l = Line.CreateBound((vec2 + vec1) / 2, (vec2 + vec1) / 2 + XYZ.BasisZ);
                                    }
                                    else
                                    {
                                        var ax = ec1.CoordinateSystem.BasisZ.CrossProduct(connector.CoordinateSystem.BasisZ);
                                        l = Line.CreateBound((vec2 + vec1) / 2, (vec2 + vec1) / 2 + ax);
                                    }
                                    newBD.Location.Rotate(l, ang);
                                }
                                else
                                {
                                    d = connector.CoordinateSystem.BasisX.Normalize().Z;
                                    if (d == 1 || d == -1)
                                    {
                                        Line l = null;
                                        var ang = ec1.CoordinateSystem.BasisZ.AngleTo(connector.CoordinateSystem.BasisZ);
                                        if (ang == Math.PI || ang == 0)
                                        {
                                            l = Line.CreateBound((vec2 + vec1) / 2, (vec2 + vec1) / 2 + XYZ.BasisZ);
                                        }
                                        else
                                        {
                                            var ax = ec1.CoordinateSystem.BasisZ.CrossProduct(connector.CoordinateSystem.BasisZ);
                                            l = Line.CreateBound((vec2 + vec1) / 2, (vec2 + vec1) / 2 + ax);
                                        }
                                        newBD.Location.Rotate(l, ang);
                                        ang = ec1.CoordinateSystem.BasisX.AngleTo(connector.CoordinateSystem.BasisX);
                                        if (ang == Math.PI || ang == 0)
                                        {
                                            l = Line.CreateBound((vec2 + vec1) / 2, (vec2 + vec1) / 2 + connector.CoordinateSystem.BasisZ);
                                        }
                                        else
                                        {
                                            var ax = ec1.CoordinateSystem.BasisX.CrossProduct(connector.CoordinateSystem.BasisX);
                                            l = Line.CreateBound((vec2 + vec1) / 2, (vec2 + vec1) / 2 + ax);
                                        }
                                        newBD.Location.Rotate(l, ang);

                                    }
                                    else
                                    {
                                        d = connector.CoordinateSystem.BasisZ.Normalize().Z;
                                        if (d == 1 || d == -1)
                                        {
                                            Line l = null;
                                            var ang = ec1.CoordinateSystem.BasisZ.AngleTo(connector.CoordinateSystem.BasisZ);
                                            if (ang == Math.PI || ang == 0)
                                            {
                                                l = Line.CreateBound((vec2 + vec1) / 2, (vec2 + vec1) / 2 + ec1.CoordinateSystem.BasisX);
                                            }
                                            else
                                            {
                                                var ax = ec1.CoordinateSystem.BasisZ.CrossProduct(connector.CoordinateSystem.BasisZ);
                                                l = Line.CreateBound((vec2 + vec1) / 2, (vec2 + vec1) / 2 + ax);
                                            }
                                            newBD.Location.Rotate(l, ang);
                                            ang = ec1.CoordinateSystem.BasisX.AngleTo(connector.CoordinateSystem.BasisX);
                                            if (ang == Math.PI || ang == 0)
                                            {
                                                l = Line.CreateBound((vec2 + vec1) / 2, (vec2 + vec1) / 2 + connector.CoordinateSystem.BasisZ);
                                            }
                                            else
                                            {
                                                var ax = ec1.CoordinateSystem.BasisX.CrossProduct(connector.CoordinateSystem.BasisX);
                                                l = Line.CreateBound((vec2 + vec1) / 2, (vec2 + vec1) / 2 + ax);
                                            }
                                            newBD.Location.Rotate(l, ang);
                                        }
                                        else
                                        {
                                            TaskDialog.Show("Catch!!!", "!!!!!!未定義!!!!!!");
                                        }
                                    }
                                }
                            }
                            // ecs now holds the new piece's connectors, so each neighbor joins the
                            // new end nearest to where its old one was.
                            uidoc.Document.Delete(elist.Id);
                            con1?.ConnectTo(BD_get_nearestconnector(ecs, vec1));
                            con2?.ConnectTo(BD_get_nearestconnector(ecs, vec2));
                            break;
                        }
                    }
                }
                tran.Commit();
            }
        }

        public void BDrootfill(UIApplication uiapp, Connector con1, Connector con2)
        {
            // Fills the gap between con1 and con2 with a new BD run, inside its own transaction.
            // Corner points come from the offset between the two connector origins and from their
            // Z axes, and createBDbypointlist places the run along them. At each end the run
            // either connects directly or, when that end's element is an HD piece, first gets a PJ
            // piece fitted to the connector. Both owners must be family instances.
            UIDocument uidoc = uiapp.ActiveUIDocument;
            var stType = Autodesk.Revit.DB.Structure.StructuralType.NonStructural;
            FamilyInstance eiscon = null;
            FamilyInstance ec1 = con1.Owner as FamilyInstance;
            FamilyInstance ec2 = con2.Owner as FamilyInstance;
            // The family set named by ec1's 型式 type parameter, with ec1's type name, serves only
            // the end PJ pieces. The run itself always uses the EBD set.
            var fams = Getfamily(uidoc, ec1.Symbol.LookupParameter("型式").AsValueString(), ec1.Name);

            List<XYZ> route = new List<XYZ>();
            var con1xv = con1.CoordinateSystem.BasisX;
            var con1yv = con1.CoordinateSystem.BasisY;
            var con1zv = con1.CoordinateSystem.BasisZ;
            var con1o = con1.CoordinateSystem.Origin;
            // The id parameters of con1's element are copied onto the end PJ pieces.
            List<string> paMEP = BDgetparam(ec1);
            var con2xv = con2.CoordinateSystem.BasisX;
            var con2yv = con2.CoordinateSystem.BasisY;
            var con2zv = con2.CoordinateSystem.BasisZ;
            var con2o = con2.CoordinateSystem.Origin;
            Connector condiv = null;
            List<XYZ> vl = new List<XYZ>();
            // The new run takes con1's width and height.
            double con1h = con1.Width;
            double con1v = con1.Height;
            XYZ vec = con2o - con1o;
            // Components are rounded to six decimals so that near-zero offsets count as zero when
            // a case is chosen. For example, a Y offset of 0.0000004 counts as 0.
            double x = Math.Round(vec.X, 6);
            double y = Math.Round(vec.Y, 6);
            double z = Math.Round(vec.Z, 6);
            double[] vecl = { x, y, z };
            // forl is the difference of the two Z axes. For axis-aligned connectors, three zero
            // components mean the axes point the same way, two mean they are opposite, and one
            // means they are perpendicular.
            XYZ vec2 = con2zv - con1zv;
            double x2 = Math.Round(vec2.X, 6);
            double y2 = Math.Round(vec2.Y, 6);
            double z2 = Math.Round(vec2.Z, 6);
            double[] forl = { x2, y2, z2 };
            List<Element> newbd = new List<Element>();
            // The EBD set used by createBDbypointlist is loaded here too, before the transaction.
            Getfamily(uidoc, "EBD", ec1.Name);
            using (Transaction tran = new Transaction(uiapp.ActiveUIDocument.Document, "BD fill"))
            {
                tran.Start();
                // An offset along one axis only gives a straight run with no corner.
                if (vecl.Count(x => x == 0) == 2)
                {
                    route.Add(con1o);
                    route.Add(con2o);
                }
                else if (vecl.Count(x => x == 0) == 1 && forl.Count(x => x == 0) == 1)
                {
                    // An offset in a plane with perpendicular axes gives an L shape, with the
                    // corner reached by moving from con1 along its own axis. Example: con1 at
                    // (0,0,0) facing (1,0,0) and con2 at (5,3,0) facing (0,-1,0) put the corner at
                    // (5,0,0).
                    var midx = con1o.X + Math.Abs(con1zv.X) * vec.X;
                    var midy = con1o.Y + Math.Abs(con1zv.Y) * vec.Y;
                    var midz = con1o.Z + Math.Abs(con1zv.Z) * vec.Z;
                    var conmidv = new XYZ(midx, midy, midz);
                    route.Add(con1o);
                    route.Add(conmidv);
                    route.Add(con2o);
                }
                else if (vecl.Count(x => x == 0) == 1 && forl.Count(x => x == 0) == 2)
                {
                    // An offset in a plane with opposite axes gives a Z shape, where each end
                    // advances along its own axis to the midpoint's coordinate. Example: con1 at
                    // (0,0,0) facing (1,0,0) and con2 at (6,4,0) facing (-1,0,0) give midpoint
                    // (3,2,0) and corners (3,0,0) and (3,4,0).
                    var midx2 = (con1o.X + con2o.X) / 2;
                    var midy2 = (con1o.Y + con2o.Y) / 2;
                    var midz2 = (con1o.Z + con2o.Z) / 2;
                    var con1midx = con1o.X + Math.Abs(con1zv.X) * (midx2 - con1o.X);
                    var con1midy = con1o.Y + Math.Abs(con1zv.Y) * (midy2 - con1o.Y);
                    var con1midz = con1o.Z + Math.Abs(con1zv.Z) * (midz2 - con1o.Z);
                    var con2midx = con2o.X + Math.Abs(con2zv.X) * (midx2 - con2o.X);
                    var con2midy = con2o.Y + Math.Abs(con2zv.Y) * (midy2 - con2o.Y);
                    var con2midz = con2o.Z + Math.Abs(con2zv.Z) * (midz2 - con2o.Z);
                    var concorv1 = new XYZ(con1midx, con1midy, con1midz);
                    var concorv2 = new XYZ(con2midx, con2midy, con2midz);
                    route.Add(con1o);
                    route.Add(concorv1);
                    route.Add(concorv2);
                    route.Add(con2o);
                }
                else if (vecl.Count(x => x == 0) == 0)
                {
                    // An offset along all three axes gives two corners: con1 advances by its share
                    // of the offset and con2 retreats by its share. Example: con1 at (0,0,0)
                    // facing (1,0,0) and con2 at (4,2,3) facing (0,0,1) give corners (4,0,0) and
                    // (4,2,0).
                    var con1midx = con1o.X + Math.Abs(con1zv.X) * vec.X;
                    var con1midy = con1o.Y + Math.Abs(con1zv.Y) * vec.Y;
                    var con1midz = con1o.Z + Math.Abs(con1zv.Z) * vec.Z;
                    var con1mids = new XYZ(con1midx, con1midy, con1midz);
                    var con2midx = con2o.X - Math.Abs(con2zv.X) * vec.X;
                    var con2midy = con2o.Y - Math.Abs(con2zv.Y) * vec.Y;
                    var con2midz = con2o.Z - Math.Abs(con2zv.Z) * vec.Z;
                    var con2mids = new XYZ(con2midx, con2midy, con2midz);
                    route.Add(con1o);
                    route.Add(con1mids);
                    route.Add(con2mids);
                    route.Add(con2o);
                    var dir1 = (route[1] - route[0]).Normalize();
                    var dir2 = (route[2] - route[1]).Normalize();
                    var dir3 = (route[3] - route[2]).Normalize();
                    var fug = dir1.CrossProduct(dir2).DotProduct(dir3);
                    if (ro(fug) != 1)
                    {
                        ro(fug);
                    }
                }
                // con1's Y axis seeds the up direction and ec1 supplies the id parameters. If no
                // case above matched, route is empty and nothing is placed. Then newbd[0] throws,
                // and leaving the using block uncommitted rolls the transaction back.
                newbd = createBDbypointlist(uiapp, route, con1h, con1v, "EBD", ec1.Name, con1yv, ec1);
                // When the end element's 形状 type parameter reads HD, a PJ piece is placed at the
                // connector's origin and fitted to face it. The run's free end then joins the PJ's
                // secondary end. Otherwise con1 joins the run directly.
                if (ec1.Symbol.LookupParameter("形状").AsValueString() == "HD")
                {
                    eiscon = uidoc.Document.Create.NewFamilyInstance(con1o, fams["PJ"], stType);
                    BDsetparam(eiscon, paMEP);
                    condiv = BD_get_primaryconnector(GetCons(eiscon, true), false);
                    BDfitting(eiscon, con1, con1o);
                    // newbd[0] is the run's first HD, and its first unused non-PB connector is the
                    // end not joined to a corner.
                    BDconnect(condiv, BD_get_unusedconnector(GetCons(newbd[0], false)));
                }
                else
                {
                    BDconnect(con1, BD_get_unusedconnector(GetCons(newbd[0], false)));
                }
                if (ec2.Symbol.LookupParameter("形状").AsValueString() == "HD")
                {
                    eiscon = uidoc.Document.Create.NewFamilyInstance(con2o, fams["PJ"], stType);
                    BDsetparam(eiscon, paMEP);
                    condiv = BD_get_primaryconnector(GetCons(eiscon, true), false);
                    BDfitting(eiscon, con2, con2o);
                    // The last entry of newbd is the final HD, whose free end meets con2's side.
                    BDconnect(condiv, BD_get_unusedconnector(GetCons(newbd[newbd.Count - 1], false)));
                }
                else
                {
                    BDconnect(con2, BD_get_unusedconnector(GetCons(newbd[newbd.Count - 1], false)));
                }
                // Committing keeps every placed piece and connection. An exception before this
                // point leaves the block uncommitted and rolls all of it back.
                tran.Commit();
            }
        }
    }
}
