/*
 * Places and re-orients duct and unit families in a Revit model in response to an external event.
 * Execute reads SelectFamily and sends control either to a diagnostic pick loop or to one of two
 * insertion sessions. InsertEndParts attaches an end part to a picked route end or equipment face.
 * InsertUnit splits a picked duct around a joiner, swaps a joiner for a unit, or turns an existing
 * unit. Both sessions loop on user picks with one transaction per pick, log the families they
 * placed through a session log service, and raise SessionEnded when the loop stops; the
 * family-name fields filled by ResolveModelAndFamilyNames are shared state that each pass
 * refreshes before the helpers read them.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using ObteRo.Application.Logging;
using ObteRo.Domain.Circuit;
using ObteRo.Domain.Logging;
using ObteRo.Domain.StructuralComponent;
using ObteRo.Infrastructure.Circuit;
using ObteRo.Infrastructure.Family;
using ObteRo.Infrastructure.Logging;
using ObteRo.Infrastructure.StructuralComponent;
using ObteRo.Utils;
using ObteRo.View;
using ObteRo.ViewModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ObteRo.Services.InsertImage;

/// <summary>
/// External event handler that keeps its dialogs and view models for its whole life; SelectFamily
/// must be set before the event is raised, because Execute routes on it alone.
/// </summary>
public class InsertImageHandler : IExternalEventHandler
{
    /// <summary>
    /// Parameter dialog and its view model, built once in the constructor and reused for every TF
    /// placement on equipment; IsSuccess is reset before each showing.
    /// </summary>
    private readonly ParameterSettingView _psView;
    private readonly ParameterSettingViewModel _psViewModel;
    /// <summary>
    /// Same arrangement for the TL placement dialog, used when a TL family is placed on equipment.
    /// </summary>
    private readonly TLPlacementSettingView _tlView;
    private readonly TLPlacementSettingViewModel _tlViewModel;
    /// <summary>
    /// Key set by the caller before raising the event: one of the three diagnostic keys or a family
    /// name such as "E-BD_TF"; its first four characters also decide the model through
    /// ParseModelFromFamilyButton.
    /// </summary>
    public string SelectFamily { get; set; }
    /// <summary>
    /// Per-model family names written by ResolveModelAndFamilyNames and read by the insertion
    /// helpers; they hold whatever the last resolved model set.
    /// </summary>
    private string _familyHD;
    private string _familyPJ;
    private string _familyTF;
    private string _familyFEJD;
    private string _familyFEJS;
    /// <summary>
    /// Texts used when a restricted family has no type matching the picked element's type name;
    /// GetOrLoadFamilySymbolEx throws them as exception messages, and InsertEndParts shows the FEJ
    /// one directly as a warning.
    /// </summary>
    private const string typeDoesNotExistMessageFEJ = "対象部材の配置に失敗しました。\n部材名E-BD_FEJS、E-BD_FEJDについて、単相の場合は3500A以下、3相の場合は3000A以下の場合に配置可能です。";
    private const string typeDoesNotExistMessageNHTU = "以下のファミリはAl導体・3Wのみ使用可能です。\n（Cu導体、4W不可）\n定格電流は1φ：3500A以下、3φ：3000A以下です。\n・E-BD_NHTU";
    private const string typeDoesNotExistMessageSHV = "以下のファミリは、定格電流が2500A以下の\n場合にのみ使用できます。\n・SH-V_HT";
    private const string CommandNameEndParts = "端部パーツ挿入";
    private const string CommandNameUnit = "ユニット挿入";
    /// <summary>
    /// Static set shared by InsertEndParts and GetOrLoadFamilySymbolEx to recognise the E-BD FEJ
    /// families, whose missing type gets the FEJ message instead of the generic not-loaded error.
    /// </summary>
    private static readonly HashSet<string> _familiesFEJ = new HashSet<string> { "E-BD_FEJD", "E-BD_FEJS" };

    /// <summary>
    /// Raised when an insertion session finishes, from the finally block of InsertEndParts and
    /// InsertUnit, or directly by Execute when SelectFamily matches nothing.
    /// </summary>
    public event Action SessionEnded;

    /// <summary>
    /// Families routed to InsertEndParts; a family name must appear here or in the unit set for
    /// Execute to start a session.
    /// </summary>
    private readonly HashSet<string> _familiesEndParts = new HashSet<string>
    {
        "E-BD_TF","E-BD_TL","E-BD_DED","E-BD_END","E-BD_FEJD","E-BD_FEJS",
        "SS-T_TF","SS-T_DED","SS-T_END","SS-T_FEJD","SS-T_FEJS",
        "SH-V_TF","SH-V_TL"
    };

    /// <summary>
    /// Families routed to InsertUnit; ResolveUnitTargetFamilies also reuses this set, minus the PT
    /// families, as pick targets.
    /// </summary>
    private readonly HashSet<string> _familiesUnit = new HashSet<string>
    {
        "E-BD_PT","E-BD_VTU","E-BD_NHTU","E-BD_HTUR","E-BD_HTUL",
        "SS-T_PT","SH-V_PT","SH-V_VT","SH-V_HT"
    };

    /// <summary>
    /// Families that InsertUnit treats as the duct to split (HD) and as the joiner to replace (PJ),
    /// matched against the picked instance's family name.
    /// </summary>
    private readonly HashSet<string> _familiesHD = new HashSet<string> { "E-BD_HD", "SS-T_HD", "SH-V_HD" };
    private readonly HashSet<string> _familiesPJ = new HashSet<string> { "E-BD_PJ", "SS-T_PJ", "SH-V_JOINT" };
    private readonly HashSet<string> _familiesPT = new HashSet<string> { "E-BD_PT", "SS-T_PT", "SH-V_PT" };
    private readonly HashSet<string> _familiesTF = new HashSet<string> { "E-BD_TF", "SS-T_TF", "SH-V_TF" };
    private readonly HashSet<string> _familiesDED = new HashSet<string> { "E-BD_DED", "SS-T_DED" };
    private readonly HashSet<string> _familiesTL = new HashSet<string> { "E-BD_TL", "SH-V_TL" };
    /// <summary>
    /// Model resolved from SelectFamily's prefix; RotateUnit and ReplaceUnit branch on it, so
    /// ResolveModelAndFamilyNames must have run before they do.
    /// </summary>
    private ComponentModel _selectModel;
    /// <summary>
    /// Both dialogs share one spec repository and one rated-voltage repository, the latter built
    /// from RevitApi.Doc at construction time.
    /// </summary>
    public InsertImageHandler()
    {
        ICircuitLayoutSpecRepository repo = new CircuitLayoutSpecRepository();
        ICircuitLayoutRatedVoltageRepository ratedVoltageRepo = new CircuitLayoutRatedVoltageRepository(RevitApi.Doc);

        // ViewModel
        _psViewModel = new ParameterSettingViewModel(repo, ratedVoltageRepo);
        // ParameterSettingView
        _psView = new ParameterSettingView(_psViewModel);

        _tlViewModel = new TLPlacementSettingViewModel(repo, ratedVoltageRepo);
        _tlView = new TLPlacementSettingView(_tlViewModel);
    }

    /// <summary>
    /// Runs in Revit's API context when the external event is raised. The three diagnostic keys
    /// loop on picks and return without raising SessionEnded; every other key ends in an insertion
    /// session or an immediate SessionEnded.
    /// </summary>
    public void Execute(UIApplication app)
    {
        // ファミリタイプを判定する
        switch (SelectFamily)
        {
            case "ConnectCheck":
                ConnectTmp(app);
                return;
            case "Orientation":
                OrientationCheck(app);
                return;
            case "Category":
                DisplayCategory(app);
                return;
            default:
                {
                    // A null key, or a name in neither family set, falls through to SessionEnded
                    // alone, so a listener waiting on the event is still released.
                    if (SelectFamily != null)
                    {
                        if (_familiesEndParts.Contains(SelectFamily))
                        {
                            InsertEndParts(app);
                            return;
                        }
                        if (_familiesUnit.Contains(SelectFamily))
                        {
                            InsertUnit(app);
                            return;
                        }
                    }

                    SessionEnded?.Invoke();
                    return;
                }
        }
    }

    /// <summary>
    /// Sets _selectModel from the name's prefix and fills the HD, PJ, TF and FEJ family fields for
    /// that model. For "SS-T_PT" the model is SST and _familyPJ becomes "SS-T_PJ". The SHV case
    /// leaves the FEJD and FEJS fields at their previous values.
    /// </summary>
    private void ResolveModelAndFamilyNames(string selectFamily)
    {
        _selectModel = ParseModelFromFamilyButton(selectFamily);
        switch (_selectModel)
        {
            case ComponentModel.EBD:
                _familyHD = "E-BD_HD";
                _familyPJ = "E-BD_PJ";
                _familyTF = "E-BD_TF";
                _familyFEJD = "E-BD_FEJD";
                _familyFEJS = "E-BD_FEJS";
                break;
            case ComponentModel.SST:
                _familyHD = "SS-T_HD";
                _familyPJ = "SS-T_PJ";
                _familyTF = "SS-T_TF";
                _familyFEJD = "SS-T_FEJD";
                _familyFEJS = "SS-T_FEJS";
                break;
            case ComponentModel.SHV:
                _familyHD = "SH-V_HD";
                _familyPJ = "SH-V_JOINT";
                _familyTF = "SH-V_TF";
                break;
        }
    }

    /// <summary>
    /// Builds the text attached to error logs: the attempted family plus the target as family/type
    /// and element id, or the fixed not-selected text when there is no element or its names cannot
    /// be resolved.
    /// </summary>
    private static string BuildInsertDiagnosticInfo(Document doc, string selectFamily, Element targetElement)
    {
        string targetInfo = "未選択";
        if (targetElement != null && RevitElementNameResolver.TryResolveFamilyAndTypeName(doc, targetElement.Id, out string familyName, out string typeName))
        {
            targetInfo = $"{familyName}/{typeName}(ElementId:{targetElement.Id.Value})";
        }

        return "挿入しようとした部材=" + selectFamily + ", 挿入先選択部材=" + targetInfo;
    }

    /// <summary>
    /// Loops until the user cancels; each pass refreshes the model fields, starts the transaction,
    /// asks for a face and places one end part. A picked non-equipment element gets the part at a
    /// connector; equipment gets a TF or TL part through the matching dialog. A pass that cannot
    /// proceed rolls back and asks again with continue, while a missing family rolls back and
    /// returns, ending the session.
    /// </summary>
    private void InsertEndParts(UIApplication app)
    {
        UIDocument uidoc = app.ActiveUIDocument;
        Document doc = uidoc.Document;

        BD BD = new BD();
        // One log service per session: BeginCommand returns the id that every later log call,
        // including the finally block's, refers to.
        CommonLogContextValueObject logContext = CommonLogContextFactory.Create(app.Application.VersionNumber, app.Application.Username);
        SessionLogApplicationService sessionLogApplicationService = new SessionLogApplicationService(new InMemorySessionLogRepository(), new UsageLogApplicationService(new UsageLogGateway()));
        Guid commandSessionId = sessionLogApplicationService.BeginCommand(CommandNameEndParts, logContext);
        // Family/type pairs of every instance placed in this session, reported when the command
        // ends.
        List<(string FamilyName, string TypeName)> insertedComponents = new List<(string FamilyName, string TypeName)>();
        StructuralType structuralType = StructuralType.NonStructural;
        FamilyInstance familyInstance = null;
        Element element = null;

        try
        {
            // One Transaction object is reused: each pass starts it and ends it with Commit or
            // RollBack, so a pass must end it before the loop starts it again.
            using (Transaction transaction = new Transaction(doc, "Insert EndParts"))
            {
                try
                {
                    while (true)
                    {
                        ResolveModelAndFamilyNames(SelectFamily);

                        EndPartsSelectionFilter selectionFilter = BuildEndPartsTargetFilter(doc);

                        // Started before PickObject so that the cancel exception thrown by the
                        // pick arrives with an open transaction, which the cancel handler then
                        // commits with nothing changed.
                        transaction.Start();
                        // TF and TL families may also target electrical equipment, so their prompt
                        // asks for a route end or equipment; the others ask for a route end only.
                        string message = SelectFamily.Equals(_familyTF) || _familiesTL.Contains(SelectFamily) ? "ルート端部または電気設備を選んでください" : "ルート端部を選んでください";
                        Reference reference = uidoc.Selection.PickObject(ObjectType.Face, selectionFilter, message);
                        ResolveModelAndFamilyNames(SelectFamily);
                        element = uidoc.Document.GetElement(reference);
                        // Anything other than electrical equipment is a route end that passed
                        // EndPartsSelectionFilter; it must be a family instance, and its connector
                        // set from BD.GetCons is checked next.
                        if (element.Category.Id.Value != (long)BuiltInCategory.OST_ElectricalEquipment)
                        {
                            // A non-instance raises an exception with an empty message, which the
                            // general catch reports and logs, ending the session.
                            familyInstance = element as FamilyInstance ?? throw new Exception("");
                            ConnectorSet cons = BD.GetCons(element, false);
                            // An empty set from BD.GetCons rolls back and asks for another pick
                            // instead of ending the session.
                            if (cons.Size == 0)
                            {
                                TaskDialog.Show("エラー", "フリーのコネクタがないエレメントです！");
                                transaction.RollBack();
                                continue;
                            }

                            string name = familyInstance.Name;

                            // The end part's type must carry the same name as the picked
                            // instance's type; a file-missing or load failure from
                            // TryGetFamilySymbol rolls back and ends the session.
                            FamilySymbol symbol;
                            try
                            {
                                symbol = TryGetFamilySymbol(doc, SelectFamily, name);
                            }
                            catch (Exception ex)
                            {
                                TaskDialog.Show("エラー", ex.Message);
                                transaction.RollBack();
                                return;
                            }

                            // No matching type: for the E-BD FEJ families the user is warned with
                            // the rating message and may pick another end; for any other family
                            // the session ends with the not-loaded error.
                            if (symbol == null)
                            {
                                if (_familiesFEJ.Contains(SelectFamily))
                                {
                                    TaskDialog.Show("警告", typeDoesNotExistMessageFEJ);
                                    transaction.RollBack();
                                    continue;
                                }
                                else
                                {
                                    TaskDialog.Show("エラー", "該当ファミリがロードされていません : " + SelectFamily);
                                    transaction.RollBack();
                                    return;
                                }
                            }

                            // The connector returned by BD.BD_get_nearestconnector for the clicked
                            // point supplies the origin at which the part is created.
                            Connector connector = BD.BD_get_nearestconnector(cons, reference.GlobalPoint);
                            XYZ basisX = connector.CoordinateSystem.BasisX;
                            XYZ basisY = connector.CoordinateSystem.BasisY;
                            XYZ basisZ = connector.CoordinateSystem.BasisZ;
                            XYZ origin = connector.CoordinateSystem.Origin;

                            // An inactive symbol cannot be placed, so it is activated, and the
                            // document is regenerated before NewFamilyInstance.
                            if (!symbol.IsActive)
                            {
                                symbol.Activate();
                            }

                            uidoc.Document.Regenerate();
                            familyInstance = uidoc.Document.Create.NewFamilyInstance(origin, symbol, structuralType);
                            familyInstance.UpdateInstanceParam("サービススペース", "0");

                            // The new part takes the parameter list read from the picked element
                            // through BD, then BD.BDfitting is given the chosen connector and its
                            // origin.
                            List<string> parameter = BD.BDgetparam(element);
                            BD.BDsetparam(familyInstance, parameter);
                            BD.BDfitting(familyInstance, connector, origin);
                            // Only instances whose family and type names resolve are recorded for
                            // the log; a failed lookup does not stop placement.
                            if (RevitElementNameResolver.TryResolveFamilyAndTypeName(doc, familyInstance.Id, out string insertedFamilyName, out string insertedTypeName))
                            {
                                insertedComponents.Add((insertedFamilyName, insertedTypeName));
                            }
                        }
                        else if (SelectFamily.Equals(_familyTF))
                        {
                            // TF on equipment: the dialog is prepared for the current model, and
                            // IsSuccess is reset first so a success from an earlier showing cannot
                            // let this pass continue.
                            _psViewModel.SetModel(_selectModel);
                            _psView.IsSuccess = false;
                            _psView.ShowDialog();
                            if (_psView.IsSuccess != true)
                            {
                                transaction.RollBack();
                                continue;
                            }

                            // Each required choice left empty cancels only this pass and the user
                            // can pick again. The rated voltage is not checked here and goes to
                            // the lookup as it is.
                            if (_psViewModel.SelectedSpec == null)
                            {
                                transaction.RollBack();
                                continue;
                            }

                            if (_psViewModel.SelectedWiringMethod == null)
                            {
                                transaction.RollBack();
                                continue;
                            }

                            if (_psViewModel.SelectedMaterial == null)
                            {
                                transaction.RollBack();
                                continue;
                            }

                            if (_psViewModel.SelectedCurrentRating == null)
                            {
                                transaction.RollBack();
                                continue;
                            }

                            // The TF type comes from the dialog's spec, wiring, material, current
                            // and voltage rather than from the picked element's type name; a null
                            // result ends the session.
                            FamilySymbol familySymbol = FamilySymbolLoader.GetFamilySymbol(doc, _psViewModel.SelectedSpec.ModelType, ComponentType.Joiner, ComponentShape.TF, _psViewModel.SelectedWiringMethod, _psViewModel.SelectedMaterial, _psViewModel.SelectedCurrentRating, _psViewModel.SelectedRatedVoltage);
                            if (familySymbol == null)
                            {
                                TaskDialog.Show("エラー", "該当ファミリがロードされていません : " + SelectFamily);
                                transaction.RollBack();
                                return;
                            }

                            // Estimates the outward direction of the clicked face: the face's
                            // UV-box centre is evaluated, put through the instance transform and
                            // compared with the element's bounding-box centre.
                            Face face = element.GetGeometryObjectFromReference(reference) as Face;
                            XYZ xyz = reference.GlobalPoint;
                            BoundingBoxXYZ boundingBoxXYZ = element.get_BoundingBox(null);
                            XYZ xyz2 = (boundingBoxXYZ.Min + boundingBoxXYZ.Max) * 0.5;
                            element.get_Geometry(new Options());
                            Transform transform = Transform.Identity;
                            if (element is FamilyInstance familyInstance2)
                            {
                                transform = familyInstance2.GetTransform();
                            }

                            // Midpoint of the face's UV bounding box; for a box from (0,0) to
                            // (2,4) this is (1,2), which Evaluate turns into a point on the face.
                            BoundingBoxUV boundingBoxUV = face.GetBoundingBox();
                            UV uv = (boundingBoxUV.Min + boundingBoxUV.Max) * 0.5;
                            XYZ p = face.Evaluate(uv);
                            // Snapped to the nearest world axis, so the part faces along ±X, ±Y or
                            // ±Z even on a slanted face.
                            XYZ targetDirection = ResolveDominantAxis((transform.OfPoint(p) - xyz2).Normalize());
                            // Created at the clicked point first; rotation and a connector-based
                            // move follow, and regeneration comes before the name lookup and
                            // connector reads.
                            FamilyInstance familyInstance3 = doc.Create.NewFamilyInstance(xyz, familySymbol, StructuralType.NonStructural);
                            doc.Regenerate();
                            if (RevitElementNameResolver.TryResolveFamilyAndTypeName(doc, familyInstance3.Id, out string targetFamilyName, out string targetTypeName))
                            {
                                insertedComponents.Add((targetFamilyName, targetTypeName));
                            }
                            familyInstance3.UpdateInstanceParam("屋外", _psViewModel.IsOutdoor ? "1" : "0");

                            // The first connector of the new instance is the one aligned and
                            // placed; First throws if the family exposes none.
                            Connector connector2 = familyInstance3.MEPModel.ConnectorManager.Connectors.Cast<Connector>().First();
                            Transform coordinateSystem = connector2.CoordinateSystem;
                            XYZ xyz3 = coordinateSystem.BasisX.Normalize();
                            XYZ basisY2 = coordinateSystem.BasisY.Normalize();
                            XYZ p2 = coordinateSystem.BasisZ.Normalize();
                            Math.Abs(xyz3.DotProduct(targetDirection));
                            Math.Abs(basisY2.DotProduct(targetDirection));
                            Math.Abs(p2.DotProduct(targetDirection));
                            // Turns the part so its connector Z axis points along the target
                            // direction. The cross product gives the turning axis, and its length
                            // is the sine of the angle between the unit vectors; above 1e-6 the
                            // vectors are not parallel and AngleTo (0 to π) gives the turn.
                            XYZ xyz4 = connector2.CoordinateSystem.BasisZ.Normalize();
                            XYZ xyz5 = xyz4.CrossProduct(targetDirection);
                            if (xyz5.GetLength() > 1E-06)
                            {
                                xyz5 = xyz5.Normalize();
                                double angle = xyz4.AngleTo(targetDirection);
                                Line axis = Line.CreateBound(connector2.Origin, connector2.Origin + xyz5);
                                ElementTransformUtils.RotateElement(doc, familyInstance3.Id, axis, angle);
                            }
                            else if (xyz4.DotProduct(targetDirection) < 0.0)
                            {
                                // Parallel but opposite vectors give no cross-product axis, so a
                                // half turn is made about world X, or about world Y when the
                                // connector Z lies within the 0.99 dot limit of X, since a half
                                // turn about an axis parallel to the connector Z would not reverse
                                // it.
                                XYZ xyz6 = XYZ.BasisX;
                                if (Math.Abs(xyz4.DotProduct(xyz6)) > 0.99)
                                {
                                    xyz6 = XYZ.BasisY;
                                }

                                Line axis2 = Line.CreateBound(connector2.Origin, connector2.Origin + xyz6);
                                ElementTransformUtils.RotateElement(doc, familyInstance3.Id, axis2, Math.PI);
                            }

                            // Rotation moves the connector, so the document is regenerated and the
                            // connector read again before the translation that puts its origin on
                            // the clicked point.
                            doc.Regenerate();
                            connector2 = familyInstance3.MEPModel.ConnectorManager.Connectors.Cast<Connector>().First();
                            XYZ translation = xyz - connector2.Origin;
                            ElementTransformUtils.MoveElement(doc, familyInstance3.Id, translation);
                            // Outdoor E-BD parts are shifted back against the target direction by
                            // the LengthA_outside value when GetNumericParam yields one; other
                            // models and indoor parts stay at the clicked point.
                            if (_selectModel == ComponentModel.EBD && _psViewModel.IsOutdoor)
                            {
                                double? numericParam = RevitUtilities.GetNumericParam(familyInstance3, "LengthA_outside");
                                if (numericParam.HasValue)
                                {
                                    ElementTransformUtils.MoveElement(doc, familyInstance3.Id, -targetDirection * numericParam.Value);
                                }
                            }
                        }
                        else if (_familiesTL.Contains(SelectFamily))
                        {
                            // TL on equipment follows the TF pattern with the TL dialog; IsSuccess
                            // is reset first for the same reason.
                            _tlViewModel.SetModel(_selectModel);
                            _tlView.IsSuccess = false;
                            _tlView.ShowDialog();
                            if (_tlView.IsSuccess != true)
                            {
                                transaction.RollBack();
                                continue;
                            }

                            // The TL type comes from the same spec lookup as TF, but with the
                            // TL shape.
                            FamilySymbol familySymbol2 = FamilySymbolLoader.GetFamilySymbol(doc, _tlViewModel.SelectedSpec.ModelType, ComponentType.Joiner, ComponentShape.TL, _tlViewModel.SelectedWiringMethod, _tlViewModel.SelectedMaterial, _tlViewModel.SelectedCurrentRating, _tlViewModel.SelectedRatedVoltage);
                            if (familySymbol2 == null)
                            {
                                TaskDialog.Show("エラー", "該当ファミリがロードされていません : " + SelectFamily);
                                transaction.RollBack();
                                return;
                            }

                            // A reference that yields no face cannot give a direction, so the pass
                            // is rolled back and the user picks again.
                            Face face2 = element.GetGeometryObjectFromReference(reference) as Face;
                            if (face2 == null)
                            {
                                TaskDialog.Show("エラー", "選択した面の情報を取得できませんでした。");
                                transaction.RollBack();
                                continue;
                            }

                            // Direction found as for TF: face centre through the instance
                            // transform, minus the bounding-box centre, then snapped with
                            // ResolveDominantAxis.
                            BoundingBoxXYZ boundingBoxXYZ2 = element.get_BoundingBox(null);
                            XYZ xyz8 = (boundingBoxXYZ2.Min + boundingBoxXYZ2.Max) * 0.5;
                            Transform transform2 = Transform.Identity;
                            if (element is FamilyInstance familyInstance4)
                            {
                                transform2 = familyInstance4.GetTransform();
                            }

                            XYZ xyz9 = reference.GlobalPoint;
                            BoundingBoxUV boundingBoxUV2 = face2.GetBoundingBox();
                            UV uv2 = (boundingBoxUV2.Min + boundingBoxUV2.Max) * 0.5;
                            XYZ direction = (transform2.OfPoint(face2.Evaluate(uv2)) - xyz8).Normalize();
                            XYZ tlTargetDir = ResolveDominantAxis(direction);

                            if (!familySymbol2.IsActive)
                            {
                                familySymbol2.Activate();
                            }

                            doc.Regenerate();
                            FamilyInstance tlPlacedFamilyInstance = doc.Create.NewFamilyInstance(xyz9, familySymbol2, structuralType);
                            // Box width, height and depth from the dialog are in millimetres and
                            // are converted by SetLengthParameter; parameters that are absent,
                            // read-only or not double are skipped.
                            SetLengthParameter(tlPlacedFamilyInstance, "W_BOX", _tlViewModel.Width);
                            SetLengthParameter(tlPlacedFamilyInstance, "H_BOX", _tlViewModel.Height);
                            SetLengthParameter(tlPlacedFamilyInstance, "D_BOX", _tlViewModel.Depth);
                            tlPlacedFamilyInstance.UpdateInstanceParam("屋外", _tlViewModel.IsOutdoor ? "1" : "0");
                            doc.Regenerate();
                            if (RevitElementNameResolver.TryResolveFamilyAndTypeName(doc, tlPlacedFamilyInstance.Id, out string tlFamilyName, out string tlTypeName))
                            {
                                insertedComponents.Add((tlFamilyName, tlTypeName));
                            }

                            // Aligns the connector Z axis with tlTargetDir as for TF, but the turn
                            // is made about the clicked point rather than the connector origin.
                            Connector connector3 = tlPlacedFamilyInstance.MEPModel.ConnectorManager.Connectors.Cast<Connector>().First();
                            XYZ xyz11 = connector3.CoordinateSystem.BasisZ.Normalize();
                            XYZ rotationAxis = xyz11.CrossProduct(tlTargetDir);
                            if (rotationAxis.GetLength() > 1E-06)
                            {
                                rotationAxis = rotationAxis.Normalize();
                                double angle2 = xyz11.AngleTo(tlTargetDir);
                                Line axis3 = Line.CreateBound(xyz9, xyz9 + rotationAxis);
                                ElementTransformUtils.RotateElement(doc, tlPlacedFamilyInstance.Id, axis3, angle2);
                            }
                            else if (xyz11.DotProduct(tlTargetDir) < 0.0)
                            {
                                XYZ xyz13 = XYZ.BasisX;
                                if (Math.Abs(xyz11.DotProduct(xyz13)) > 0.99)
                                {
                                    xyz13 = XYZ.BasisY;
                                }

                                Line axis4 = Line.CreateBound(xyz9, xyz9 + xyz13);
                                ElementTransformUtils.RotateElement(doc, tlPlacedFamilyInstance.Id, axis4, Math.PI);
                            }

                            doc.Regenerate();
                            // When the target is not vertical (|dot with Z| below 0.99), a second
                            // turn about the target direction rolls the box so its connector Y
                            // axis points as close to world up as possible.
                            if (Math.Abs(tlTargetDir.DotProduct(XYZ.BasisZ)) < 0.99)
                            {
                                Connector connector4 = tlPlacedFamilyInstance.MEPModel.ConnectorManager.Connectors.Cast<Connector>().First();
                                // World Z and the connector Y axis are each projected onto the
                                // plane perpendicular to the target, so only the roll about the
                                // target remains between them.
                                XYZ xyz15 = (XYZ.BasisZ - tlTargetDir * XYZ.BasisZ.DotProduct(tlTargetDir)).Normalize();
                                XYZ xyz16 = connector4.CoordinateSystem.BasisY.Normalize();
                                XYZ xyz17 = (xyz16 - tlTargetDir * xyz16.DotProduct(tlTargetDir)).Normalize();
                                // Signed angle from projected Y to projected up about the target:
                                // atan2 of the cross product's component along the target and the
                                // dot product. With target +X and connector Y at +Y,
                                // cross(+Y,+Z)=+X gives 1 and the dot gives 0, so the roll is π/2
                                // and turns +Y onto +Z. Turns under 1e-6 are skipped.
                                double num = Math.Atan2(xyz17.CrossProduct(xyz15).DotProduct(tlTargetDir), xyz17.DotProduct(xyz15));
                                if (Math.Abs(num) > 1E-06)
                                {
                                    Line axis5 = Line.CreateBound(xyz9, xyz9 + tlTargetDir);
                                    ElementTransformUtils.RotateElement(doc, tlPlacedFamilyInstance.Id, axis5, num);
                                    doc.Regenerate();
                                }
                            }

                            // The eight corners of the placed box's bounding box are projected on
                            // the target direction and the smallest projection kept, giving the
                            // rear extent along that axis.
                            BoundingBoxXYZ boundingBoxXYZ3 = tlPlacedFamilyInstance.get_BoundingBox(null);
                            double num2 = new XYZ[]
                            {
                                new XYZ(boundingBoxXYZ3.Min.X, boundingBoxXYZ3.Min.Y, boundingBoxXYZ3.Min.Z),
                                new XYZ(boundingBoxXYZ3.Min.X, boundingBoxXYZ3.Min.Y, boundingBoxXYZ3.Max.Z),
                                new XYZ(boundingBoxXYZ3.Min.X, boundingBoxXYZ3.Max.Y, boundingBoxXYZ3.Min.Z),
                                new XYZ(boundingBoxXYZ3.Min.X, boundingBoxXYZ3.Max.Y, boundingBoxXYZ3.Max.Z),
                                new XYZ(boundingBoxXYZ3.Max.X, boundingBoxXYZ3.Min.Y, boundingBoxXYZ3.Min.Z),
                                new XYZ(boundingBoxXYZ3.Max.X, boundingBoxXYZ3.Min.Y, boundingBoxXYZ3.Max.Z),
                                new XYZ(boundingBoxXYZ3.Max.X, boundingBoxXYZ3.Max.Y, boundingBoxXYZ3.Min.Z),
                                new XYZ(boundingBoxXYZ3.Max.X, boundingBoxXYZ3.Max.Y, boundingBoxXYZ3.Max.Z)
                            }.Min((XYZ c) => c.DotProduct(tlTargetDir));

                            // Moves the box along the target so its rear extent lies in the plane
                            // through the clicked point. With target +X, a clicked x of 10 and a
                            // rear corner at x 8, the move is +2 along X.
                            XYZ translation2 = (xyz9.DotProduct(tlTargetDir) - num2) * tlTargetDir;
                            ElementTransformUtils.MoveElement(doc, tlPlacedFamilyInstance.Id, translation2);
                        }

                        // Each successful pass commits on its own, so earlier placements stay in
                        // the model if a later pass fails and rolls back.
                        doc.Regenerate();
                        transaction.Commit();
                    }
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    // Cancelling the pick ends the loop; the transaction opened before the pick is
                    // committed, and the finally block logs and raises SessionEnded.
                    transaction.Commit();
                    return;
                }
                catch (Exception ex3)
                {
                    // The transaction may already have ended in this pass or may not have started,
                    // so it is rolled back only while open.
                    if (transaction.HasStarted() && !transaction.HasEnded())
                    {
                        transaction.RollBack();
                    }
                    TaskDialog.Show("エラー", "予期しないエラーが発生しました: " + ex3.Message);
                    // The error path closes the command log with the components placed so far and
                    // clears the list, so the finally block's second EndCommandWithComponents call
                    // carries no components; the error log then receives the diagnostic text.
                    sessionLogApplicationService.RecordPendingBeginOnError(commandSessionId, logContext);
                    CommandSessionLogHelper.EndCommandWithComponents(sessionLogApplicationService, commandSessionId, CommandNameEndParts, logContext, insertedComponents);
                    insertedComponents.Clear();
                    CommandSessionLogHelper.SendErrorLog(sessionLogApplicationService, logContext, commandSessionId, "端部パーツ挿入実行中", ex3, BuildInsertDiagnosticInfo(doc, SelectFamily, element));
                    return;
                }
            }
        }
        finally
        {
            // Runs on every exit, including the returns inside the loop, so the command is closed
            // in the log and SessionEnded fires.
            CommandSessionLogHelper.EndCommandWithComponents(sessionLogApplicationService, commandSessionId, CommandNameEndParts, logContext, insertedComponents);
            SessionEnded?.Invoke();
        }
    }

    /// <summary>
    /// The filter reads SelectFamily through delegates at each check instead of copying it, so it
    /// tests the current key.
    /// </summary>
    private EndPartsSelectionFilter BuildEndPartsTargetFilter(Document document)
    {
        return new EndPartsSelectionFilter(
            getSelectFamily: () => SelectFamily,
            getSelectModel: () => ParseModelFromFamilyButton(SelectFamily),
            document: document
        );
    }

    /// <summary>
    /// Model from the key's first four characters with dashes removed: "E-BD_TF" gives "E-BD", then
    /// "EBD"; "SS-T_PT" gives "SST"; "SH-V_HT" gives "SHV". Enum.Parse throws on text that is not a
    /// ComponentModel name, and Substring throws on keys shorter than four characters.
    /// </summary>
    private static ComponentModel ParseModelFromFamilyButton(string selectFamily)
    {
        return Enum.Parse<ComponentModel>(selectFamily.Substring(0, 4).Replace("-", ""));
    }

    /// <summary>
    /// 方向ベクトルの最も大きい成分の軸方向を返す
    /// </summary>
    private static XYZ ResolveDominantAxis(XYZ direction)
    {
        double absX = Math.Abs(direction.X);
        double absY = Math.Abs(direction.Y);
        double absZ = Math.Abs(direction.Z);
        // Ties do not go to Z: Z wins only when strictly larger than both others, and X only when
        // strictly larger than Y. For (0.6, 0, 0.8) the result is +Z; for (-0.7, 0.7, 0) the tie
        // falls to Y, giving +Y.
        if (absZ > absX && absZ > absY)
        {
            return direction.Z > 0.0 ? XYZ.BasisZ : -XYZ.BasisZ;
        }

        if (absX > absY)
        {
            return direction.X > 0.0 ? XYZ.BasisX : -XYZ.BasisX;
        }

        return direction.Y > 0.0 ? XYZ.BasisY : -XYZ.BasisY;
    }

    /// <summary>
    /// mm単位の値を長さパラメータに設定する
    /// </summary>
    private static void SetLengthParameter(Element element, string paramName, double valueMm)
    {
        Parameter parameter = element.LookupParameter(paramName);
        // Missing, read-only or non-double parameters are ignored, so a family without the
        // parameter is still placed.
        if (parameter == null || parameter.IsReadOnly || parameter.StorageType != StorageType.Double)
        {
            return;
        }

        // The millimetre value is converted to Revit internal length units (feet); 1000 mm becomes
        // about 3.2808.
        parameter.Set(UnitUtils.ConvertToInternalUnits(valueMm, UnitTypeId.Millimeters));
    }

    /// <summary>
    /// Element filter for InsertUnit picks: it accepts family instances whose family name is in the
    /// list returned by the delegate, which is called afresh for each candidate.
    /// </summary>
    private class FamilySelectionFilter : ISelectionFilter
    {
        private readonly Func<List<string>> _resolveFamilyNames;

        public FamilySelectionFilter(Func<string> getSelectFamily, Func<List<string>> resolveFamilyNames)
        {
            _resolveFamilyNames = resolveFamilyNames;
        }

        public bool AllowElement(Element elem)
        {
            if (elem is not FamilyInstance familyInstance)
            {
                return false;
            }

            // Because the delegate is ResolveUnitTargetFamilies, each check also rewrites the
            // handler's model and family-name fields.
            return _resolveFamilyNames().Contains(familyInstance.Symbol.Family.Name);
        }

        /// <summary>
        /// Every reference of an allowed element is accepted.
        /// </summary>
        public bool AllowReference(Reference reference, XYZ position)
        {
            return true;
        }
    }

    /// <summary>
    /// 端部パーツファミリ（E-BD_TL/TF）のフィルタ
    /// </summary>
    private class EndPartsSelectionFilter : ISelectionFilter
    {
        /// <summary>
        /// Face-pick filter for InsertEndParts; it reads the key and model through delegates and
        /// keeps its own BD instance for the connector check.
        /// </summary>
        private readonly Func<string> _getSelectFamily;
        private readonly Func<ComponentModel> _getSelectModel;
        private readonly Document _document;
        private readonly BD _bd;
        /// <summary>
        /// Subcategory name of the faces that AllowReference refuses on electrical equipment.
        /// </summary>
        private const string ServiceSpaceSubcategoryName = "サービススペース";

        private readonly HashSet<string> _filterTF =
            new HashSet<string> { "E-BD_TF", "SS-T_TF", "SH-V_TF" };
        private readonly HashSet<string> _filterTL =
            new HashSet<string> { "E-BD_TL", "SH-V_TL" };
        private readonly HashSet<string> _filterDED =
            new HashSet<string> { "E-BD_DED", "SS-T_DED" };

        public EndPartsSelectionFilter(Func<string> getSelectFamily, Func<ComponentModel> getSelectModel, Document document)
        {
            _getSelectFamily = getSelectFamily;
            _getSelectModel = getSelectModel;
            _document = document;
            _bd = new BD();
        }

        /// <summary>
        /// Accepts electrical equipment outright for TF and TL keys. Other elements must belong to
        /// the key's model and be the right component type, and the last check requires a non-empty
        /// set from BD.GetCons.
        /// </summary>
        public bool AllowElement(Element elem)
        {
            if (elem is not FamilyInstance fi)
                return false;

            string selectFamily = _getSelectFamily();

            // TF/TL は保守端など本体要素以外も許可
            if ((_filterTF.Contains(selectFamily) || _filterTL.Contains(selectFamily))
                && elem.Category.Id.Value == (long)BuiltInCategory.OST_ElectricalEquipment)
            {
                return true;
            }

            if (ComponentModelReader.GetComponentModelFromFamilyInstance(fi) != _getSelectModel())
                return false;

            ComponentType type = ComponentTypeReader.GetComponentTypeFromFamilyInstance(fi);

            // For a DED key only inner root ends and outer corner ends pass and ducts are
            // rejected; for every other key only ducts pass.
            bool typeMatch =
                _filterDED.Contains(selectFamily)
                    ? type == ComponentType.InnerRootEnd || type == ComponentType.OuterCornerEnd
                    : type == ComponentType.Duct;

            if (!typeMatch)
                return false;

            ConnectorSet cons = _bd.GetCons(elem, false);
            return cons.Size > 0;
        }

        /// <summary>
        /// Only faces of electrical-equipment family instances are screened; other references pass.
        /// A face without a graphics style passes too, and one whose style's category carries the
        /// service-space subcategory name is refused, so end parts are not set on that geometry.
        /// </summary>
        public bool AllowReference(Reference reference, XYZ position)
        {
            Element element = _document.GetElement(reference);
            if (element is not FamilyInstance fi)
                return true;

            if (element.Category.Id.Value != (long)BuiltInCategory.OST_ElectricalEquipment)
                return true;

            Face face = element.GetGeometryObjectFromReference(reference) as Face;
            if (face == null || face.GraphicsStyleId == ElementId.InvalidElementId)
                return true;

            Element graphicsStyleElement = _document.GetElement(face.GraphicsStyleId);
            var graphicsStyle = graphicsStyleElement as GraphicsStyle;
            return graphicsStyle?.GraphicsStyleCategory?.Name != ServiceSpaceSubcategoryName;
        }
    }

    /// <summary>
    /// Loops on element picks until cancel, one transaction per pick. A picked HD duct is split
    /// around a joiner that is then replaced by the selected unit; a picked PJ joiner is replaced
    /// directly; any other allowed instance is turned by RotateUnit, whose step depends on repeated
    /// picks of the same element.
    /// </summary>
    private void InsertUnit(UIApplication uiapp)
    {
        UIDocument uidoc = uiapp.ActiveUIDocument;
        Document doc = uidoc.Document;
        ElementId elementId = ElementId.InvalidElementId;
        // Rotation step for RotateUnit, 1 to 4; it resets to 1 when a different element is picked
        // and advances 1→2→3→4→1 on each rotate pass. Picking the same unit three times passes 1,
        // 2 and 3.
        int cnt = 1;
        CommonLogContextValueObject logContext = CommonLogContextFactory.Create(uiapp.Application.VersionNumber, uiapp.Application.Username);
        SessionLogApplicationService sessionLogApplicationService = new SessionLogApplicationService(new InMemorySessionLogRepository(), new UsageLogApplicationService(new UsageLogGateway()));
        Guid commandSessionId = sessionLogApplicationService.BeginCommand(CommandNameUnit, logContext);
        List<(string FamilyName, string TypeName)> insertedComponents = new List<(string FamilyName, string TypeName)>();
        FamilyInstance familyInstance = null;

        try
        {
            using (Transaction transaction = new Transaction(doc, "Insert Unit"))
            {
                try
                {
                    while (true)
                    {
                        ResolveModelAndFamilyNames(SelectFamily);
                        // A new filter each pass; its delegate refreshes the model fields on each
                        // check.
                        FamilySelectionFilter selectionFilter = new FamilySelectionFilter(
                            getSelectFamily: () => SelectFamily,
                            resolveFamilyNames: ResolveUnitTargetFamilies);

                        // Started before PickObject for the same reason as in InsertEndParts: the
                        // cancel handler commits an open, empty transaction.
                        transaction.Start();
                        Reference reference = uidoc.Selection.PickObject(ObjectType.Element, selectionFilter, "選んでください");

                        // Non-instances raise an empty-message exception, handled by the general
                        // catch.
                        familyInstance = uidoc.Document.GetElement(reference) as FamilyInstance ?? throw new Exception("");
                        // Compares with the id remembered from the previous pass, which is updated
                        // after every branch, not only after rotations.
                        if (reference.ElementId != elementId)
                        {
                            cnt = 1;
                        }
                        string name = familyInstance.Symbol.Family.Name;
                        // The family name decides the action; the picked type name is used inside
                        // the helpers so replacement types match the picked element.
                        if (name != null && _familiesHD.Contains(name))
                        {
                            SplitDuctAndInsertJoiner(uiapp, uidoc, doc, reference, insertedComponents);
                        }
                        else if (name != null && _familiesPJ.Contains(name))
                        {
                            ReplaceUnit(uiapp, uidoc, doc, familyInstance, insertedComponents);
                        }
                        else
                        {
                            RotateUnit(doc, familyInstance, cnt);
                            cnt = (cnt % 4) + 1;
                        }

                        elementId = reference.ElementId;
                        doc.Regenerate();
                        transaction.Commit();
                    }
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    // Cancel commits the transaction opened for the aborted pick; work from
                    // earlier passes was already committed.
                    transaction.Commit();
                    return;
                }
                catch (Exception ex)
                {
                    // Any failure rolls back the current pass, shows the message, closes the log
                    // with the components so far and ends the session.
                    TaskDialog.Show("エラー", ex.Message);
                    transaction.RollBack();
                    sessionLogApplicationService.RecordPendingBeginOnError(commandSessionId, logContext);
                    CommandSessionLogHelper.EndCommandWithComponents(sessionLogApplicationService, commandSessionId, CommandNameUnit, logContext, insertedComponents);
                    insertedComponents.Clear();
                    CommandSessionLogHelper.SendErrorLog(sessionLogApplicationService, logContext, commandSessionId, "ユニット挿入実行中", ex, BuildInsertDiagnosticInfo(doc, SelectFamily, familyInstance));
                    return;
                }
            }
        }
        finally
        {
            // Same close-and-notify step as InsertEndParts; the error path has cleared the list
            // beforehand.
            CommandSessionLogHelper.EndCommandWithComponents(sessionLogApplicationService, commandSessionId, CommandNameUnit, logContext, insertedComponents);
            SessionEnded?.Invoke();
        }
    }

    /// <summary>
    /// ユニット挿入時に選択可能なファミリ名一覧を実行時状態から取得する
    /// </summary>
    private List<string> ResolveUnitTargetFamilies()
    {
        // Result for key "E-BD_VTU": E-BD_HD and E-BD_PJ, then the nine unit families minus the
        // three PT ones, eight names in all; unit families of other models stay in the list, so
        // the model choice here narrows only HD and PJ.
        ResolveModelAndFamilyNames(SelectFamily);
        List<string> result = new List<string>
        {
            _familyHD,
            _familyPJ
        };
        result.AddRange(_familiesUnit);
        result.RemoveAll(x => _familiesPT.Contains(x));
        return result;
    }

    /// <summary>
    /// Replaces a placed unit or joiner with an instance of SelectFamily of the same type name, at
    /// the same point and level, turned by the orientation recipe shared with splits. Neighbouring
    /// ducts are disconnected, the old instance deleted, the neighbours shortened and shifted to
    /// make room, and the new unit linked to them; for SH-V a joint is inserted between the unit
    /// and each neighbour.
    /// </summary>
    private void ReplaceUnit(
        UIApplication uiapp,
        UIDocument uidoc,
        Document doc,
        FamilyInstance instPicked,
        List<(string FamilyName, string TypeName)> insertedComponents)
    {
        ConnectorSet cons = new ConnectorSet();
        List<Connector> list = new List<Connector>();
        List<(Connector conSelf, Connector conNeighbor, FamilyInstance neighbor)> neighborData = new List<(Connector, Connector, FamilyInstance)>();
        StructuralType structuralType = StructuralType.NonStructural;
        string name = instPicked.Symbol.Name;
        // 既存ユニットのぬけを確保

        foreach (Connector connector in instPicked.MEPModel.ConnectorManager.Connectors)
        {
            // Neighbours are the owners of connectors reached from this instance's "BD"-described
            // or connected connectors, kept only when they carry a Length1 parameter.
            if (connector.Description.Equals("BD") || connector.IsConnected)
            {
                foreach (Connector allRef in connector.AllRefs)
                {
                    if (allRef.Owner is FamilyInstance familyInstance2 && familyInstance2.LookupParameter("Length1") != null)
                    {
                        neighborData.Add((connector, allRef, familyInstance2));
                    }
                }
            }
        }

        // Location, level and orientation are read from the old instance before it is deleted
        // further down.
        XYZ xyz = (instPicked.Location as LocationPoint).Point;
        Transform transform = instPicked.GetTransform();
        XYZ basisX = transform.BasisX;
        XYZ basisY = transform.BasisY;
        XYZ basisZ = transform.BasisZ;
        Level level = doc.GetElement(instPicked.LevelId) as Level;

        // 指定されたファミリが配置可能かどうかを判定
        FamilySymbol symbol;
        try
        {
            // Lookup errors, including the rating messages, are rethrown with their message for
            // InsertUnit's catch to display.
            symbol = GetOrLoadFamilySymbolEx(doc, SelectFamily, name);
        }
        catch (Exception ex2)
        {
            throw new Exception(ex2.Message);
        }

        // ファミリシンボルがアクティブでない場合はアクティブにする
        if (!symbol.IsActive)
        {
            symbol.Activate();
        }
        uidoc.Document.Regenerate();
        // Created on the old unit's level at its location point; the rotations below are all about
        // that point.
        FamilyInstance familyInstance3 =
            uidoc.Document.Create.NewFamilyInstance(xyz, symbol, level, structuralType);
        familyInstance3.UpdateInstanceParam("サービススペース", "0");
        if (RevitElementNameResolver.TryResolveFamilyAndTypeName(doc, familyInstance3.Id, out string replacedFamilyName, out string replacedTypeName))
        {
            insertedComponents.Add((replacedFamilyName, replacedTypeName));
        }
        // Orientation flags of the old instance drive the turns applied to the new one; they are
        // the same three checks used by SplitDuctAndInsertJoiner and RotateUnit.
        bool isVertical = IsVertical(basisX);
        bool isXAxisAligned = IsXAxisAligned(instPicked);
        bool isStanding = IsStanding(instPicked, isVertical);

        // 指定角度だけZ軸で回転（初期位置）
        double planAngle = XYZ.BasisX.AngleOnPlaneTo(basisX, XYZ.BasisZ);
        // planAngle runs from world X to the old unit's X axis, from 0 to 2π. The Z turn is
        // skipped only for vertical units whose angle lies within 0.01 rad of π/2 or 3π/2.
        double angleTolerance = 0.01;
        if ((Math.Abs(planAngle - Math.PI / 2) < angleTolerance ||
             Math.Abs(planAngle - 4.71238898038469) < angleTolerance) &&
            isVertical)
        {
        }
        else
        {
            // Plan turn from world X to the old unit's X axis, about a vertical line through the
            // insertion point; for an old X axis along world +Y, planAngle is π/2.
            Line axis =
                Line.CreateUnbound(xyz, XYZ.BasisZ);
            ElementTransformUtils.RotateElement(doc, familyInstance3.Id, axis, planAngle);
        }

        // Horizontal units that are not standing get a quarter turn about world X when X-aligned,
        // or about world Y otherwise; standing or vertical units skip this.
        if (isStanding || isVertical)
        {
        }
        else
        {
            if (isXAxisAligned)
            {
                Line axis2 =
                    Line.CreateUnbound(xyz, XYZ.BasisX);
                ElementTransformUtils.RotateElement(doc, familyInstance3.Id, axis2, Math.PI / 2.0);
            }
            else
            {
                Line axis3 =
                    Line.CreateUnbound(xyz, XYZ.BasisY);
                ElementTransformUtils.RotateElement(doc, familyInstance3.Id, axis3, Math.PI / 2.0);
            }
        }

        // Vertical units get a quarter turn about world Y, and standing vertical units a further
        // quarter turn about world Z.
        if (isVertical)
        {
            Line axis4 =
                Line.CreateUnbound(xyz, XYZ.BasisY);
            ElementTransformUtils.RotateElement(doc, familyInstance3.Id, axis4, Math.PI / 2.0);
            if (isStanding)
            {
                axis4 =
                    Line.CreateUnbound(xyz, XYZ.BasisZ);
                ElementTransformUtils.RotateElement(doc, familyInstance3.Id, axis4, Math.PI / 2.0);
            }
        }

        // Links are broken before deletion so each neighbour connector is free to accept the new
        // unit's connector.
        foreach ((Connector conSelf, Connector conNeighbor, FamilyInstance neighbor) item in neighborData)
        {
            Connector item2 = item.conSelf;
            Connector item3 = item.conNeighbor;
            item2.DisconnectFrom(item3);
        }

        doc.Delete(instPicked.Id);
        // With no neighbours the new unit stays where it was placed and no lengths change.
        if (neighborData.Count == 0)
        {
            return;
        }

        // Lengths are in internal units. num8 is the unit's Length1; for PT families it is halved
        // and both neighbours give up half, so a 400 mm PT unit takes 200 mm from each side. For
        // SH-V_HT the second neighbour gives up Length3; for other families each neighbour gives
        // up the full Length1.
        double num8 = familyInstance3.LookupParameter("Length1")?.AsDouble() ?? 0.0;
        double PTlength;
        if (SelectFamily.Equals("SH-V_HT"))
        {
            PTlength = familyInstance3.LookupParameter("Length3")?.AsDouble() ?? 0.0;
        }
        else if (_familiesPT.Contains(SelectFamily))
        {
            num8 /= 2;
            PTlength = num8;
        }
        else
        {
            PTlength = num8;
        }
        // Neighbour lengths for the check below; the first and, when present, the second neighbour
        // are read.
        double num9 = neighborData[0].neighbor.LookupParameter("Length1").AsDouble();
        double num10 = 0.0;
        if (neighborData.Count > 1)
        {
            num10 = neighborData[1].neighbor.LookupParameter("Length1").AsDouble();
        }

        // One millimetre in internal units, the smallest margin a shortened neighbour must keep.
        double num11 = UnitUtils.ConvertToInternalUnits(1.0, UnitTypeId.Millimeters);
        // With one neighbour it must exceed num8 by at least 1 mm; with two, the first must exceed
        // num8 and the second PTlength. A 300 mm neighbour next to a 300 mm unit fails: the dialog
        // is shown and an empty-message exception aborts the pass. Counts above two are not tested
        // here.
        if ((neighborData.Count == 1 && num9 - num8 < num11) || (neighborData.Count == 2 && (num9 - num8 < num11 || num10 - PTlength < num11)))
        {
            TaskDialog.Show("エラー", "バスダクトの長さを許容できません");
            throw new Exception("");
        }

        {
            // j counts only neighbours whose Length1 was written, so the first writable neighbour
            // gives up num8 and the rest PTlength.
            int j = 0;
            foreach ((_, Connector conNeighbor, FamilyInstance neighbor) in neighborData)
            {
                Parameter parameter6 = neighbor.LookupParameter("Length1");
                if (parameter6 != null && !parameter6.IsReadOnly)
                {
                    double num13 = j == 0 ? num8 : PTlength;
                    double num14 = parameter6.AsDouble();
                    double num15 = num14 - num13;
                    parameter6.Set(num15);
                    // Change in length, negative here; the neighbour moves by half of it along its
                    // connector's Z axis, so shortening a 1000 mm neighbour by 200 mm gives a move
                    // of −100 mm along that axis.
                    double num16 = num15 - num14;
                    XYZ translation2 = conNeighbor.CoordinateSystem.BasisZ.Normalize().Multiply(num16 / 2.0);
                    neighbor.Location.Move(translation2);
                    j++;
                }
            }

            // SH-V_HT is snapped so its nearest connector meets the first neighbour's nearest
            // connector before links are made.
            if (SelectFamily.Equals("SH-V_HT"))
            {
                MoveToClosestConnector(doc, familyInstance3, neighborData[0].neighbor);
            }

            uidoc.Document.Regenerate();

            // Connectors are read after regeneration so they reflect the rotations and moves
            // above.
            List<Connector> list2 = familyInstance3.MEPModel.ConnectorManager.Connectors.Cast<Connector>().ToList();
            List<Connector> list5 = new List<Connector>();
            foreach (var neighbor in neighborData)
            {
                Connector conHD = neighbor.conNeighbor;
                // Non-SH-V units link directly: for each neighbour connector, the unit connector
                // closest to it is connected.
                if (_selectModel != ComponentModel.SHV)
                {
                    list2.OrderBy((Connector c) => c.Origin.DistanceTo(conHD.Origin)).First().ConnectTo(conHD);
                }
                else
                {
                    // SH-V units get a joint of _familyPJ with the old type name at each neighbour
                    // connector, oriented with the same recipe about that point; the joint's
                    // closer connector links to the neighbour and its other connector is kept for
                    // the unit.
                    XYZ origin = conHD.Origin;
                    try
                    {
                        symbol = GetOrLoadFamilySymbolEx(doc, _familyPJ, name);
                    }
                    catch (Exception ex3)
                    {
                        throw new Exception(ex3.Message);
                    }

                    FamilyInstance familyInstance = uidoc.Document.Create.NewFamilyInstance(origin, symbol, level, structuralType);
                    familyInstance.UpdateInstanceParam("サービススペース", "0");
                    uidoc.Document.Regenerate();
                    if ((Math.Abs(planAngle - Math.PI / 2) < angleTolerance ||
                         Math.Abs(planAngle - 4.71238898038469) < angleTolerance) &&
                        isVertical)
                    {
                    }
                    else
                    {
                        Line axis5 =
                            Line.CreateUnbound(origin, XYZ.BasisZ);
                        ElementTransformUtils.RotateElement(doc, familyInstance.Id, axis5, planAngle);
                    }

                    if (isStanding || isVertical)
                    {
                    }
                    else
                    {
                        if (isXAxisAligned)
                        {
                            Line axis6 =
                                Line.CreateUnbound(origin, XYZ.BasisX);
                            ElementTransformUtils.RotateElement(doc, familyInstance.Id, axis6,
                                Math.PI / 2.0);
                        }
                        else
                        {
                            Line axis7 =
                                Line.CreateUnbound(origin, XYZ.BasisY);
                            ElementTransformUtils.RotateElement(doc, familyInstance.Id, axis7,
                                Math.PI / 2.0);
                        }
                    }

                    if (isVertical)
                    {
                        Line axis8 =
                            Line.CreateUnbound(origin, XYZ.BasisY);
                        ElementTransformUtils.RotateElement(doc, familyInstance.Id, axis8,
                            Math.PI / 2.0);
                        if (isStanding)
                        {
                            axis8 =
                                Line.CreateUnbound(origin, XYZ.BasisZ);
                            ElementTransformUtils.RotateElement(doc, familyInstance.Id, axis8,
                                Math.PI / 2.0);
                        }
                    }

                    uidoc.Document.Regenerate();
                    List<Connector> list10 = familyInstance.MEPModel.ConnectorManager.Connectors.Cast<Connector>().ToList();
                    Connector conJoint = list10.OrderBy((Connector c) => c.Origin.DistanceTo(conHD.Origin)).First();
                    conJoint.ConnectTo(conHD);
                    // The other connector is the first one not equal to the one just linked; First
                    // throws if the joint has no second connector.
                    Connector item5 = list10.First((Connector c) => c != conJoint);
                    list5.Add(item5);
                }
            }

            // After all joints exist, each kept joint connector links to the unit connector
            // nearest to it.
            if (_selectModel == ComponentModel.SHV)
            {
                foreach (Connector conHT in list5)
                {
                    conHT.ConnectTo(list2.OrderBy((Connector c) => c.Origin.DistanceTo(conHT.Origin)).First());
                }
            }

            uidoc.Document.Regenerate();
        }
    }

    /// <summary>
    /// Moves fiA, without turning it, by the vector between the closest pair of connectors, one
    /// from each instance, so that pair ends up coincident. Throws InvalidOperationException when
    /// either side has no connectors.
    /// </summary>
    public static void MoveToClosestConnector(Document doc, FamilyInstance fiA, FamilyInstance fiB)
    {
        // FamilyInstanceからConnectorを取得（MEPModel経由）
        List<Connector> connectorsFromFiA = fiA.MEPModel?
                                                .ConnectorManager?
                                                .Connectors?
                                                .Cast<Connector>()?
                                                .ToList();
        List<Connector> connectorsFromFiB = fiB.MEPModel?
                                                .ConnectorManager?
                                                .Connectors?
                                                .Cast<Connector>()?
                                                .ToList();

        if (connectorsFromFiA == null || connectorsFromFiA.Count == 0)
            throw new InvalidOperationException("fiAにコネクタがありません。");

        if (connectorsFromFiB == null || connectorsFromFiB.Count == 0)
            throw new InvalidOperationException("fiBにコネクタがありません。");

        // 最も近いコネクタのペアを探す
        Connector closestA = null;
        Connector closestB = null;
        double minDistance = double.MaxValue;

        // Exhaustive pair search; only a strictly closer pair replaces the current one, so ties
        // keep the earlier pair.
        foreach (Connector ca in connectorsFromFiA)
        {
            foreach (Connector cb in connectorsFromFiB)
            {
                double dist = ca.Origin.DistanceTo(cb.Origin);
                if (dist < minDistance)
                {
                    minDistance = dist;
                    closestA = ca;
                    closestB = cb;
                }
            }
        }

        if (closestA == null || closestB == null)
            throw new InvalidOperationException("最短コネクタペアを取得できませんでした。");

        // 移動ベクトルを計算して移動
        XYZ moveVector = closestB.Origin - closestA.Origin;

        // fiAを移動
        ElementTransformUtils.MoveElement(doc, fiA.Id, moveVector);
    }

    /// <summary>
    /// Splits a picked duct at the clicked point into two ducts of the same type with a joiner
    /// between them, keeps the old links on the matching halves, and then calls ReplaceUnit on the
    /// joiner so the selected unit takes its place and both halves are shortened to fit.
    /// </summary>
    private void SplitDuctAndInsertJoiner(UIApplication uiapp, UIDocument uidoc, Document doc, Reference refPicked,
        List<(string FamilyName, string TypeName)> insertedComponents)
    {
        if (uidoc.Document.GetElement(refPicked) is not FamilyInstance familyInstance)
        {
            return; // 選択要素がFamilyInstanceでない場合は処理終了
        }
        string typeName = familyInstance.Symbol.Name;
        XYZ point = refPicked.GlobalPoint;
        Transform transform = familyInstance.GetTransform();
        XYZ basisX = transform.BasisX;
        XYZ basisY = transform.BasisY;
        XYZ basisZ = transform.BasisZ;
        Level level = doc.GetElement(familyInstance.LevelId) as Level;
        bool isVertical = IsVertical(basisX);
        bool isXAxisAligned = IsXAxisAligned(familyInstance);
        bool isStanding = IsStanding(familyInstance, isVertical);

        // Length1 is read without a null check, so the picked duct must have it. Below, the pick's
        // local X is shifted by half the length; for a 3000 mm duct clicked at local 312 mm this
        // gives 1812 mm.
        double originLength = familyInstance.LookupParameter("Length1").AsDouble();

        // ダクトの始点を原点とした選択位置のX座標
        double relativeX = transform.Inverse.OfPoint(point).X + originLength / 2;

        // 範囲内にクランプ（余裕をもたせて0とoriginLengthは避ける）
        relativeX = Math.Max(1e-6, Math.Min(originLength - 1e-6, relativeX));

        // 5mm単位に丸め
        double roundedX = UnitUtils.ConvertFromInternalUnits(relativeX, UnitTypeId.Millimeters);
        // Snap to 5 mm: 1812 mm becomes 1810 mm. Math.Round rounds halves to even, so 1812.5 mm
        // (362.5 steps) also becomes 1810 mm.
        roundedX = Math.Round(roundedX / 5.0) * 5.0;
        roundedX = UnitUtils.ConvertToInternalUnits(roundedX, UnitTypeId.Millimeters);

        // 分割地点
        double splitPointLength = roundedX;

        // 新しい長さ
        double newDuctLength = originLength - splitPointLength;

        // Rounding can land on 0 or the full length even after clamping; for a click within 2.5 mm
        // of either end one side would be empty, so the split is refused with a dialog and nothing
        // is created.
        if (splitPointLength < 1e-6 || newDuctLength < 1e-6)
        {
            TaskDialog.Show("Error", "選択した位置ではユニットを配置するための長さが足りません");
            return;
        }

        // Centres along the duct axis, measured from the old centre: with L 3000 mm and a split at
        // 1810 mm, duct A's centre is at −595 mm, duct B (1190 mm long) at +905 mm, and the joiner
        // below at +310 mm, the split point.
        XYZ origin = transform.Origin;
        XYZ direction = transform.BasisX.Normalize();
        XYZ originDuct1 = origin + direction * (splitPointLength / 2 - originLength / 2);
        XYZ originDuct2 = origin + direction * (splitPointLength + newDuctLength / 2 - originLength / 2);

        //判定ユニットを挿入

        FamilySymbol symbol;
        FamilySymbol symbolJoint;
        try
        {
            // The halves reuse the model's HD family and the joiner the model's PJ family, both
            // with the picked duct's type name; a missing type aborts before anything is created.
            symbol = GetOrLoadFamilySymbolEx(doc, _familyHD, typeName);
            symbolJoint = GetOrLoadFamilySymbolEx(doc, _familyPJ, typeName);
        }
        catch (Exception ex)
        {
            throw new Exception(ex.Message);
        }
        FamilyInstance ductA = doc.Create.NewFamilyInstance(originDuct1, symbol, level, StructuralType.NonStructural);

        // ductAの長さを分割地点までの長さに変更
        Parameter param = ductA.LookupParameter("Length1");
        // A half whose Length1 is absent or read-only ends the method at this point.
        if (param == null || param.IsReadOnly)
        {
            return;
        }
        param.Set(splitPointLength);
        FamilyInstance ductB = doc.Create.NewFamilyInstance(originDuct2, symbol, level, StructuralType.NonStructural);
        Parameter param2 = ductB.LookupParameter("Length1");
        if (param2 == null || param2.IsReadOnly)
        {
            return;
        }
        param2.Set(newDuctLength);

        //ダクトの向きをそろえていく

        if (!symbolJoint.IsActive)
        {
            symbolJoint.Activate();
        }
        uidoc.Document.Regenerate();
        // 指定されたfamilySymbolを挿入

        XYZ xyzjoint = origin + direction * (splitPointLength - originLength / 2);
        // The joiner sits at the split point between the halves; its service-space parameter is
        // set to "0" as for other placed parts.
        FamilyInstance joint = doc.Create.NewFamilyInstance(xyzjoint, symbolJoint, level, StructuralType.NonStructural);
        joint.UpdateInstanceParam("サービススペース", "0");

        // 指定角度だけZ軸で回転（初期位置）
        double planAngle = XYZ.BasisX.AngleOnPlaneTo(basisX, XYZ.BasisZ);
        // All three new instances receive the orientation recipe used in ReplaceUnit, each about
        // its own insertion point, so the three are turned alike.
        double angleTolerance = 0.01;
        if ((Math.Abs(planAngle - Math.PI / 2) < angleTolerance ||
             Math.Abs(planAngle - 4.71238898038469) < angleTolerance) &&
            isVertical)
        {
        }
        else
        {
            Line axis =
                Line.CreateUnbound(originDuct1, XYZ.BasisZ);
            ElementTransformUtils.RotateElement(doc, ductA.Id, axis, planAngle);
            Line axis4 =
                Line.CreateUnbound(originDuct2, XYZ.BasisZ);
            ElementTransformUtils.RotateElement(doc, ductB.Id, axis4, planAngle);
            Line axis8 =
                Line.CreateUnbound(xyzjoint, XYZ.BasisZ);
            ElementTransformUtils.RotateElement(doc, joint.Id, axis8, planAngle);
        }

        if (isStanding || isVertical)
        {
        }
        else
        {
            if (isXAxisAligned)
            {
                Line axis2 =
                    Line.CreateUnbound(originDuct1, XYZ.BasisX);
                ElementTransformUtils.RotateElement(doc, ductA.Id, axis2, Math.PI / 2.0);
                Line axis5 =
                    Line.CreateUnbound(originDuct2, XYZ.BasisX);
                ElementTransformUtils.RotateElement(doc, ductB.Id, axis5,
                    Math.PI / 2.0);
                Line axis9 =
                    Line.CreateUnbound(xyzjoint, XYZ.BasisX);
                ElementTransformUtils.RotateElement(doc, joint.Id, axis9,
                    Math.PI / 2.0);
            }
            else
            {
                Line axis3 =
                    Line.CreateUnbound(originDuct1, XYZ.BasisY);
                ElementTransformUtils.RotateElement(doc, ductA.Id, axis3, Math.PI / 2.0);
                Line axis6 =
                    Line.CreateUnbound(originDuct2, XYZ.BasisY);
                ElementTransformUtils.RotateElement(doc, ductB.Id, axis6,
                    Math.PI / 2.0);
                Line axis10 =
                    Line.CreateUnbound(xyzjoint, XYZ.BasisY);
                ElementTransformUtils.RotateElement(doc, joint.Id, axis10,
                    Math.PI / 2.0);
            }
        }

        if (isVertical)
        {
            Line axis7 =
                Line.CreateUnbound(originDuct1, XYZ.BasisY);
            ElementTransformUtils.RotateElement(doc, ductA.Id, axis7,
                Math.PI / 2.0);
            Line axis11 =
                Line.CreateUnbound(originDuct2, XYZ.BasisY);
            ElementTransformUtils.RotateElement(doc, ductB.Id, axis11,
                Math.PI / 2.0);
            Line axis12 =
                Line.CreateUnbound(xyzjoint, XYZ.BasisY);
            ElementTransformUtils.RotateElement(doc, joint.Id, axis12,
                Math.PI / 2.0);
            if (isStanding)
            {
                axis7 =
                    Line.CreateUnbound(originDuct1, XYZ.BasisZ);
                ElementTransformUtils.RotateElement(doc, ductA.Id, axis7,
                    Math.PI / 2.0);
                axis11 =
                    Line.CreateUnbound(originDuct2, XYZ.BasisZ);
                ElementTransformUtils.RotateElement(doc, ductB.Id, axis11,
                    Math.PI / 2.0);
                axis12 =
                    Line.CreateUnbound(xyzjoint, XYZ.BasisZ);
                ElementTransformUtils.RotateElement(doc, joint.Id, axis12,
                    Math.PI / 2.0);
            }
        }

        //元のダクトから各要素を切り替える

        List<Connector> list = familyInstance
                                         .MEPModel
                                         .ConnectorManager
                                         .Connectors.Cast<Connector>()
                                         .ToList();
        // Each connector on another element linked to the old duct is paired with the half that
        // should take it, decided from the old duct's first connector and the halves' centres.
        List<(bool adopt, Connector)> connections = new List<(bool, Connector)>();

        if (list.Count > 0)
        {
            Connector conDuctA = list[0];
            // True when the old duct's first connector is nearer duct A's centre than duct B's.
            bool aIsClosest = conDuctA.Origin.DistanceTo(((ductA.Location as LocationPoint).Point)) < conDuctA.Origin.DistanceTo(((ductB.Location as LocationPoint).Point));

            foreach (var conn in list)
            {
                // Links on the first connector go to the half nearer it, and links on every other
                // connector go to the other half.
                bool refAdopt = conn == conDuctA ? aIsClosest : !aIsClosest;

                foreach (Connector cons in conn.AllRefs)
                {
                    if (cons.Owner.Id != familyInstance.Id)
                    {
                        connections.Add((refAdopt, cons));
                    }
                }
            }
        }

        // 元のダクトを削除
        doc.Delete(familyInstance.Id);

        // 接続
        foreach (var (refAdopt, conn) in connections)
        {
            // Each saved link is reconnected to the nearest connector of its chosen half, skipped
            // when that connector is already linked.
            FamilyInstance target = refAdopt ? ductA : ductB;
            Connector closest = GetClosestConnector(target, conn.Origin);

            if (!closest.IsConnected)
            {
                closest.ConnectTo(conn);
            }
        }

        // The halves' connectors nearest the clicked point are taken as the ends at the split.
        Connector conDuctA1 = GetClosestConnector(ductA, point);
        Connector conDuctB1 = GetClosestConnector(ductB, point);

        // Only joiner connectors described "BD" are used; the one nearest duct A's split end links
        // to A and the next one to B.
        List<Connector> list3 = (from c in joint.MEPModel.ConnectorManager.Connectors.Cast<Connector>()
                                 where c.Description.Equals("BD")
                                 select c).ToList();
        Connector conJoint2 = list3.OrderBy((Connector c) => c.Origin.DistanceTo(conDuctA1.Origin)).First();
        Connector item5 = list3.Except(new[] { conJoint2 }).First();
        conJoint2.ConnectTo(conDuctA1);
        item5.ConnectTo(conDuctB1);

        // Regenerated before the hand-off so ReplaceUnit reads the joiner's final position and
        // links.
        uidoc.Document.Regenerate();
        //カットした母線ダクトに対してもう一度ユニットが配置できるようにする
        ReplaceUnit(uiapp, uidoc, doc, joint, insertedComponents);
    }

    /// <summary>
    /// Turns a placed unit in place: it unlinks the unit from neighbouring ducts, rotates it about
    /// its location by a half or quarter turn chosen from its family, model, orientation flags and
    /// rotateCnt, then relinks each neighbour to the nearest connector of the turned unit.
    /// </summary>
    private void RotateUnit(Document doc, FamilyInstance instPicked, int rotateCnt)
    {
        // VTU and VT families, and the four FEJ families, get fixed flips that do not depend on
        // rotateCnt.
        HashSet<string> keepChangeDirFamilys = new HashSet<string> { "E-BD_VTU", "SH-V_VT" };
        HashSet<string> keepChangeDirFejFamilies = new HashSet<string>
        {
            "E-BD_FEJD", "E-BD_FEJS", "SS-T_FEJD", "SS-T_FEJS"
        };

        ConnectorSet cons = new ConnectorSet();
        List<Connector> list = new List<Connector>();
        List<(Connector conSelf, Connector conNeighbor, FamilyInstance neighbor)> neighborData = [];

        // 既存ユニットのぬけを確保

        foreach (Connector connector in instPicked.MEPModel.ConnectorManager.Connectors)
        {
            // Only linked connectors are inspected; owners without Length1 are not treated as
            // neighbours and stay linked.
            if (connector.IsConnected)
            {
                foreach (Connector allRef in connector.AllRefs)
                {
                    if (allRef.Owner is FamilyInstance familyInstance2 && familyInstance2.LookupParameter("Length1") != null)
                    {
                        neighborData.Add((connector, allRef, familyInstance2));
                    }
                }
            }
        }

        foreach (var pair in neighborData)
        {
            Connector conBD = pair.conSelf;
            Connector conHD = pair.conNeighbor;
            conBD.DisconnectFrom(conHD);
        }

        XYZ xyz = (instPicked.Location as LocationPoint).Point;
        XYZ basisX = instPicked.GetTransform().BasisX;
        bool isVertical = IsVertical(basisX);
        bool isXAxisAligned = IsXAxisAligned(instPicked);
        bool isStanding = IsStanding(instPicked, isVertical);
        string name = instPicked.Symbol.Family.Name;
        // Flip axis for these families: Z for horizontal units that are not standing, X for
        // standing vertical units and for standing horizontal units that are not X-aligned, Y
        // otherwise.
        if (keepChangeDirFamilys.Contains(name))
        {
            if (!isVertical && !isStanding)
            {
                Line axis1 =
                    Line.CreateUnbound(xyz, XYZ.BasisZ);
                ElementTransformUtils.RotateElement(doc, instPicked.Id, axis1, Math.PI);
            }
            else if (isVertical && isStanding || !isVertical && !isXAxisAligned)
            {
                Line axis2 =
                    Line.CreateUnbound(xyz, XYZ.BasisX);
                ElementTransformUtils.RotateElement(doc, instPicked.Id, axis2, Math.PI);
            }
            else
            {
                Line axis3 =
                    Line.CreateUnbound(xyz, XYZ.BasisY);
                ElementTransformUtils.RotateElement(doc, instPicked.Id, axis3, Math.PI);
            }
        }
        else if (keepChangeDirFejFamilies.Contains(name))
        {
            // E-BD FEJ units flip about Z when vertical, about X when horizontal and X-aligned,
            // otherwise about Y.
            if (_selectModel == ComponentModel.EBD)
            {
                if (isVertical)
                {
                    Line axis4 =
                        Line.CreateUnbound(xyz, XYZ.BasisZ);
                    ElementTransformUtils.RotateElement(doc, instPicked.Id, axis4, Math.PI);
                }
                else if (isXAxisAligned)
                {
                    Line axis5 = Line.CreateUnbound(xyz, XYZ.BasisX);
                    ElementTransformUtils.RotateElement(doc, instPicked.Id, axis5, Math.PI);
                }
                else
                {
                    Line axis6 =
                        Line.CreateUnbound(xyz, XYZ.BasisY);
                    ElementTransformUtils.RotateElement(doc, instPicked.Id, axis6, Math.PI);
                }
            }
            else if (_selectModel == ComponentModel.SST)
            {
                // SS-T FEJ units flip about Z when horizontal; vertical ones flip about X when
                // X-aligned and not standing, about Y when standing and not X-aligned, and are
                // left unturned in the other two combinations.
                if (!isVertical)
                {
                    Line axis7 =
                        Line.CreateUnbound(xyz, XYZ.BasisZ);
                    ElementTransformUtils.RotateElement(doc, instPicked.Id, axis7, Math.PI);
                }
                else if (isXAxisAligned && !isStanding)
                {
                    Line axis8 =
                        Line.CreateUnbound(xyz, XYZ.BasisX);
                    ElementTransformUtils.RotateElement(doc, instPicked.Id, axis8, Math.PI);
                }
                else if (!isXAxisAligned && isStanding)
                {
                    Line axis9 = Line.CreateUnbound(xyz, XYZ.BasisY);
                    ElementTransformUtils.RotateElement(doc, instPicked.Id, axis9, Math.PI);
                }
            }
        }
        else if (_familyTF.Equals(name))
        {
            // TF units get a quarter turn: about Z when horizontal and standing, about Y or X for
            // the listed combinations, and none otherwise.
            if (!isVertical && isStanding)
            {
                Line axis10 =
                    Line.CreateUnbound(xyz, XYZ.BasisZ);
                ElementTransformUtils.RotateElement(doc, instPicked.Id, axis10, Math.PI / 2.0);
            }
            else if (!isVertical && !isStanding && isXAxisAligned || isVertical && !isXAxisAligned && isStanding)
            {
                Line axis11 =
                    Line.CreateUnbound(xyz, XYZ.BasisY);
                ElementTransformUtils.RotateElement(doc, instPicked.Id, axis11, Math.PI / 2.0);
            }
            else if (!isVertical && !isStanding && !isXAxisAligned || isVertical && isXAxisAligned && !isStanding)
            {
                Line axis12 =
                    Line.CreateUnbound(xyz, XYZ.BasisX);
                ElementTransformUtils.RotateElement(doc, instPicked.Id, axis12, Math.PI / 2.0);
            }
        }
        else
        {
            // Odd steps (1 and 3) use the same axes as the VTU flip; even steps (2 and 4) flip
            // about Z for vertical or standing units, about X for X-aligned horizontal ones and
            // about Y otherwise, so repeated picks alternate between the two flips.
            if (rotateCnt % 2 != 0)
            {
                if (!isVertical && !isStanding)
                {
                    Line axis13 =
                        Line.CreateUnbound(xyz, XYZ.BasisZ);
                    ElementTransformUtils.RotateElement(doc, instPicked.Id, axis13, Math.PI);
                }
                else if (isVertical && isStanding || !isVertical && !isXAxisAligned)
                {
                    Line axis14 =
                        Line.CreateUnbound(xyz, XYZ.BasisX);
                    ElementTransformUtils.RotateElement(doc, instPicked.Id, axis14, Math.PI);
                }
                else
                {
                    Line axis15 =
                        Line.CreateUnbound(xyz, XYZ.BasisY);
                    ElementTransformUtils.RotateElement(doc, instPicked.Id, axis15, Math.PI);
                }
            }
            else if (isVertical || isStanding)
            {
                Line axis16 =
                    Line.CreateUnbound(xyz, XYZ.BasisZ);
                ElementTransformUtils.RotateElement(doc, instPicked.Id, axis16, Math.PI);
            }
            else if (isXAxisAligned)
            {
                Line axis17 =
                    Line.CreateUnbound(xyz, XYZ.BasisX);
                ElementTransformUtils.RotateElement(doc, instPicked.Id, axis17, Math.PI);
            }
            else
            {
                Line axis18 =
                    Line.CreateUnbound(xyz, XYZ.BasisY);
                ElementTransformUtils.RotateElement(doc, instPicked.Id, axis18, Math.PI);
            }

            // When the key is SH-V_HT the turned unit is snapped back onto its first neighbour;
            // this needs at least one neighbour, since neighborData[0] throws otherwise.
            if (SelectFamily.Equals("SH-V_HT"))
            {
                MoveToClosestConnector(doc, instPicked, neighborData[0].neighbor);
            }
        }

        // Connectors are reread after the turn; each neighbour links to whichever unit connector
        // is now nearest.
        list = instPicked.MEPModel.ConnectorManager.Connectors.Cast<Connector>().ToList();
        foreach (var pair in neighborData)
        {
            // 直線部分と仮定して、元のコネクタの位置から近い位置に再接続
            list
                            .OrderBy(c => c.Origin.DistanceTo(pair.conNeighbor.Origin))
                            .First()
                            .ConnectTo(pair.conNeighbor);
        }
    }

    /// <summary>
    /// Vertical means the X axis is within about 2.6° of world Z (|Z component| above 0.999).
    /// </summary>
    private bool IsVertical(XYZ basisX)
    {
        if (Math.Abs(basisX.Z) > 0.999)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// With the hand direction vertical, the facing direction decides: X-aligned when it leans more
    /// to Y than to X. Otherwise the hand direction must lean more to X than to Y. Ties count as
    /// not aligned.
    /// </summary>
    private bool IsXAxisAligned(FamilyInstance fi)
    {
        XYZ facing = fi.FacingOrientation;
        XYZ hand = fi.HandOrientation;

        if (Math.Abs(hand.Z) > 0.999)
            return Math.Abs(facing.X) < Math.Abs(facing.Y);
        else
            return Math.Abs(hand.X) > Math.Abs(hand.Y);
    }

    /// <summary>
    /// For vertical units, standing means the facing leans more to X than to Y; for others, it
    /// means the facing is not within the 0.999 limit of vertical, so an instance facing straight
    /// up or down is not standing.
    /// </summary>
    private bool IsStanding(FamilyInstance fi, bool isVertical)
    {
        XYZ facing = fi.FacingOrientation;

        if (isVertical)
            return Math.Abs(facing.X) > Math.Abs(facing.Y);
        else
            return Math.Abs(facing.Z) <= 0.999;
    }

    /// <summary>
    /// Nearest connector by origin distance; First throws when the instance has no connectors.
    /// </summary>
    private Connector GetClosestConnector(FamilyInstance fi, XYZ target)
    {
        return fi.MEPModel.ConnectorManager.Connectors
            .Cast<Connector>()
            .OrderBy(c => c.Origin.DistanceTo(target))
            .First();
    }

    /// <summary>
    /// ファミリがロードされていない場合ファイルからロードして返す
    /// </summary>
    /// <param name="familyName">指定したいファミリ名</param>
    /// <param name="typeName">指定したいタイプ名</param>
    /// <returns>指定したいファミリタイプシンボル</returns>
    private FamilySymbol GetOrLoadFamilySymbolEx(Document document, string familyName, string typeName)
    {
        // E-BD_NHTUはAl導体・3Wのみ配置可能
        HashSet<string> nhtuFamilies = new HashSet<string> { "E-BD_NHTU" };

        // SH-V_HTは定格電流2500A以下の場合のみ配置可能
        HashSet<string> typeDoesNotExistMessageSHVTypes = new HashSet<string> { "SH-V_HT" };

        // 指定もしたファミリタイプが存在するか
        FamilySymbol familySymbol = TryGetFamilySymbol(document, familyName, typeName);
        // A null lookup becomes an exception whose text depends on the family: the FEJ, NHTU or
        // SH-V_HT rating message, or the generic not-loaded text. Exceptions from
        // TryGetFamilySymbol itself pass through unchanged.
        if (familySymbol == null)
        {
            // FEJD、FEJSは定格電流3000-3500A以下の場合のみ配置可能
            if (_familiesFEJ.Contains(familyName))
            {
                throw new Exception(typeDoesNotExistMessageFEJ);
            }
            // E-BD_NHTUはAl導体・3Wのみ配置可能
            else if (nhtuFamilies.Contains(familyName))
            {
                throw new Exception(typeDoesNotExistMessageNHTU);
            }
            // SH-V_HTは定格電流2500A以下の場合のみ配置可能
            else if (typeDoesNotExistMessageSHVTypes.Contains(familyName))
            {
                throw new Exception(typeDoesNotExistMessageSHV);
            }
            else
            {
                throw new Exception("該当ファミリがロードされていません : " + familyName);
            }
        }

        return familySymbol;
    }

    /// <summary>
    /// Finds a family by name ignoring case, loading it from the families folder when absent, then
    /// returns the type whose name matches or null. Loading changes the document, and the callers
    /// reach it inside a started transaction.
    /// </summary>
    private FamilySymbol TryGetFamilySymbol(Document document, string familyName, string typeName)
    {
        // ファミリがロードされているか確認
        IEnumerable<Family> collection = from Family f in new FilteredElementCollector(document).OfClass(typeof(Family))
                                         where f.Name.Equals(familyName, StringComparison.OrdinalIgnoreCase)
                                         select f;
        Family family = collection.FirstOrDefault();

        if (family == null)
        {
            // ファミリをロード
            string path = Path.Combine(@"Data\Families", familyName + ".rfa");
            // The relative path is resolved against the process's current directory.
            if (!File.Exists(path))
            {
                throw new Exception("該当ファミリがロードされていません : " + familyName);
            }
            if (!document.LoadFamily(path, out family))
            {
                throw new Exception("ファミリのロードに失敗しました: " + familyName);
            }
        }

        // 該当タイプを取得
        IEnumerable<FamilySymbol> enumerable = from ElementId id in family.GetFamilySymbolIds()
                                               select document.GetElement(id) as FamilySymbol into symbol
                                               where symbol?.Name == typeName
                                               select symbol;
        // The type name comparison is exact and case-sensitive, unlike the family name; null when
        // the family has no such type.
        return enumerable.FirstOrDefault();
    }

    /// <summary>
    /// Diagnostic loop: each picked element's connector report is shown until the user cancels; no
    /// transaction is opened since nothing changes.
    /// </summary>
    private void ConnectTmp(UIApplication uiapp)
    {
        UIDocument uidoc = uiapp.ActiveUIDocument;
        Document doc = uidoc.Document;

        try
        {
            while (true)
            {
                Reference reference = uidoc.Selection.PickObject(ObjectType.Element);
                FamilyInstance fi = doc.GetElement(reference) as FamilyInstance;

                TaskDialog.Show("Connection Check", CheckConnections(fi));
            }
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException)
        {
            return;
        }
    }

    /// <summary>
    /// Twenty-four orientation labels in three groups named after the world axis that
    /// GetVisualOrientation finds for the instance's X axis, each with four directions for its Y
    /// axis and a flipped variant of each.
    /// </summary>
    public enum VisualOrientation
    {
        X_Forward, X_Back, X_Up, X_Down,
        X_Forward_Flipped, X_Back_Flipped, X_Up_Flipped, X_Down_Flipped,

        Y_Right, Y_Left, Y_Up, Y_Down,
        Y_Right_Flipped, Y_Left_Flipped, Y_Up_Flipped, Y_Down_Flipped,

        Z_Right, Z_Left, Z_Forward, Z_Back,
        Z_Right_Flipped, Z_Left_Flipped, Z_Forward_Flipped, Z_Back_Flipped
    }

    /// <summary>
    /// Classifies an instance by its transform: a near-vertical X axis (|Z| above 0.9) gives a Z
    /// label, otherwise the group follows whether X's plan projection lies closer to world X or Y.
    /// Within a group, Y's direction picks the label and the sign of X×Y against a world axis picks
    /// the flipped variant. An unrotated instance, X=(1,0,0) and Y=(0,1,0), lands in the X group
    /// with Y not vertical, X×Y=+Z so not flipped, and Y.Y above 0, giving X_Back.
    /// </summary>
    public static VisualOrientation GetVisualOrientation(FamilyInstance fi)
    {
        Transform trans = fi.GetTransform();

        XYZ x = trans.BasisX; // ファミリのX軸（図の右方向）
        XYZ y = trans.BasisY; // ファミリのY軸（図の上方向）
        XYZ z = trans.BasisZ; // ファミリのZ軸（法線）

        // Z軸を法線としたビューで見たときの「横」は、XYZBasisX() |XYZBasisY()に最も近いもの
        // X軸 = 真横 :  (1, 0, 0)
        // Y軸 = 正面 :  (0, 1, 0)

        XYZ x2D = new XYZ(x.X, x.Y, 0);
        // A purely vertical X axis projects to zero length and stays unnormalised; such an axis
        // has |Z| above 0.9, so the Z branch returns before the width test is used.
        if (!x2D.IsZeroLength())
        {
            x2D = x2D.Normalize();
        }

        var widthIsX = Math.Abs(x2D.DotProduct(XYZ.BasisX));
        var widthIsY = Math.Abs(x2D.DotProduct(XYZ.BasisY));

        // Ties between the two projections choose the Y group.
        bool widthIsAlplied = widthIsX > widthIsY ? true : false;

        if (Math.Abs(x.Z) > 0.9)
        {
            if (Math.Abs(y.X) > Math.Abs(y.Y))
            {
                bool flipped = x.CrossProduct(y).DotProduct(XYZ.BasisY) < 0;
                if (y.X > 0)
                {
                    return flipped ? VisualOrientation.Z_Left_Flipped : VisualOrientation.Z_Left;
                }
                else
                {
                    return flipped ? VisualOrientation.Z_Right_Flipped : VisualOrientation.Z_Right;
                }
            }
            else
            {
                bool flipped = x.CrossProduct(y).DotProduct(XYZ.BasisX) < 0;
                if (y.Y > 0)
                {
                    return flipped ? VisualOrientation.Z_Back_Flipped : VisualOrientation.Z_Back;
                }
                else
                {
                    return flipped ? VisualOrientation.Z_Forward_Flipped : VisualOrientation.Z_Forward;
                }
            }
        }
        else if (widthIsAlplied) // x軸が幅 = ビューから見てxが右配置で、抜けている軸は法線
        {
            // |Y·Z| above 0.7 (about 45°) means the instance's Y axis is mainly vertical, giving
            // an Up or Down label; otherwise Y's horizontal sign gives Back or Forward.
            var yDotZ = y.DotProduct(XYZ.BasisZ);

            if (Math.Abs(yDotZ) > 0.7)
            {
                bool flipped = x.CrossProduct(y).DotProduct(XYZ.BasisY) < 0;
                // 天地はYDotZで別れる。上,下
                if (yDotZ > 0)
                {
                    return flipped ? VisualOrientation.X_Down_Flipped : VisualOrientation.X_Down;
                }
                else
                {
                    return flipped ? VisualOrientation.X_Up_Flipped : VisualOrientation.X_Up;
                }
            }
            else
            {
                bool flipped = x.CrossProduct(y).DotProduct(XYZ.BasisZ) < 0;
                if (y.Y > 0)
                {
                    return flipped ? VisualOrientation.X_Back_Flipped : VisualOrientation.X_Back;
                }
                else
                {
                    return flipped ? VisualOrientation.X_Forward_Flipped : VisualOrientation.X_Forward;
                }
            }
        }
        else
        {
            // Same split for the Y group, with Y's X sign choosing Left or Right when Y is not
            // mainly vertical.
            var yDotZ = y.DotProduct(XYZ.BasisZ);
            if (Math.Abs(yDotZ) > 0.7)
            {
                bool flipped = x.CrossProduct(y).DotProduct(XYZ.BasisX) < 0;
                if (yDotZ > 0)
                {
                    return flipped ? VisualOrientation.Y_Down_Flipped : VisualOrientation.Y_Down;
                }
                else
                {
                    return flipped ? VisualOrientation.Y_Up_Flipped : VisualOrientation.Y_Up;
                }
            }
            else
            {
                bool flipped = x.CrossProduct(y).DotProduct(XYZ.BasisZ) < 0;
                if (y.X > 0)
                {
                    return flipped ? VisualOrientation.Y_Left_Flipped : VisualOrientation.Y_Left;
                }
                else
                {
                    return flipped ? VisualOrientation.Y_Right_Flipped : VisualOrientation.Y_Right;
                }
            }
        }
    }

    /// <summary>
    /// Diagnostic loop that shows the three orientation flags and GetVisualOrientation's label for
    /// each picked instance until the user cancels.
    /// </summary>
    public void OrientationCheck(UIApplication uiapp)
    {
        UIDocument uidoc = uiapp.ActiveUIDocument;
        Document doc = uidoc.Document;

        try
        {
            while (true)
            {
                Reference reference = uidoc.Selection.PickObject(ObjectType.Element, "要素を選択してください");
                FamilyInstance fi = doc.GetElement(reference) as FamilyInstance ?? throw new Exception("");

                XYZ targetXAxis = fi.GetTransform().BasisX;

                // この方向が、他の要素と共有するべき「中心線」の方向である
                var isVertical = IsVertical(targetXAxis);
                var isXAxisAligned = IsXAxisAligned(fi);
                var isStanding = IsStanding(fi, isVertical);

                String text = "isVertical:" + isVertical + "\r\n" +
                              "isXAxisAligned:" + isXAxisAligned + "\r\n" +
                              "IsStanding:" + isStanding + "\r\n";

                var orientatuion = GetVisualOrientation(fi);
                TaskDialog.Show("方向", text + orientatuion.ToString());
            }
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException)
        {
            return;
        }
    }

    /// <summary>
    /// Diagnostic loop showing each picked element's category name and its id cast to
    /// BuiltInCategory; an id that is not a defined member prints as its number.
    /// </summary>
    private void DisplayCategory(UIApplication app)
    {
        UIDocument uidoc = app.ActiveUIDocument;
        Document doc = uidoc.Document;
        try
        {
            while (true)
            {
                Reference refPicked = uidoc.Selection.PickObject(ObjectType.Element, "ルート端部を選んでください");
                Element element = uidoc.Document.GetElement(refPicked);

                //カテゴリ判定
                if (element.Category != null)
                {
                    string name = element.Category.Name;
                    BuiltInCategory cat = (BuiltInCategory)element.Category.Id.Value;
                    TaskDialog.Show("カテゴリ情報", $"カテゴリ名: {name}\nBuiltInCategory: {cat}");
                }
                else
                {
                    TaskDialog.Show("カテゴリ情報", $"カテゴリが存在しません");
                }
            }
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException)
        {
            return;
        }
    }

    /// <summary>
    /// コネクタの位置、向き、Connected状態をチェック
    /// </summary>
    public static string CheckConnections(FamilyInstance fi)
    {
        // Builds a report per connector of the instance: description, link state, reference count
        // and system, then for each linked connector on another element the distance and Z-axis
        // dot product. Returns a fixed text when there are no connectors.
        StringBuilder sb = new StringBuilder();

        List<Connector> connectors = fi.MEPModel?
                                        .ConnectorManager?
                                        .Connectors?
                                        .Cast<Connector>()?
                                        .ToList();

        if (connectors == null || connectors.Count == 0)
        {
            return "コネクタなし";
        }

        sb.AppendLine($"ElementId : {fi.Id}");
        sb.AppendLine();

        foreach (Connector conA in connectors)
        {
            sb.AppendLine("========================================");
            sb.AppendLine($"Connector Description : {conA.Description}");
            sb.AppendLine($"IsConnected : {conA.IsConnected}");
            sb.AppendLine($"AllRefs     : {conA.AllRefs.Size}");
            sb.AppendLine($"MEPSystem   : {conA.MEPSystem?.Name ?? "NULL"}");
            sb.AppendLine();

            foreach (Connector conB in conA.AllRefs.Cast<Connector>())
            {
                // 自分自身除外
                if (conB.Owner.Id == fi.Id)
                    continue;

                // -------------------------
                // 位置差
                // -------------------------
                double dist =
                    conA.Origin.DistanceTo(conB.Origin);

                // -------------------------
                // 向き一致
                // -------------------------
                XYZ za =
                    conA.CoordinateSystem.BasisZ.Normalize();

                XYZ zb =
                    conB.CoordinateSystem.BasisZ.Normalize();

                double dot =
                    za.DotProduct(zb);

                // A distance under 1e-6 internal units counts as coincident.
                bool positionOK =
                    dist < 1e-6;

                // |dot| above 0.9999 accepts both facing and opposed Z axes, so this flag does not
                // tell them apart.
                bool directionOK =
                    Math.Abs(dot) > 0.9999;

                sb.AppendLine($"接続先Id      : {conB.Owner.Id}");
                sb.AppendLine($"接続先System  : {conB.MEPSystem?.Name ?? "NULL"}");

                sb.AppendLine($"Distance      : {dist}");
                sb.AppendLine($"Dot           : {dot}");

                sb.AppendLine($"位置OK        : {positionOK}");
                sb.AppendLine($"向きOK        : {directionOK}");

                sb.AppendLine($"接続先Connected : {conB.IsConnected}");
                sb.AppendLine($"接続先AllRefs  : {conB.AllRefs.Size}");

                if (!positionOK || !directionOK)
                {
                    sb.AppendLine("★位置または向き異常");
                }

                // Missing systems on either side are flagged separately from the geometry checks.
                if (conA.MEPSystem == null ||
                    conB.MEPSystem == null)
                {
                    sb.AppendLine("★MEPSystemがNULL");
                }

                sb.AppendLine();
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Name reported to Revit for this external event handler.
    /// </summary>
    public string GetName()
    {
        return "InsertImageHandler";
    }
}
