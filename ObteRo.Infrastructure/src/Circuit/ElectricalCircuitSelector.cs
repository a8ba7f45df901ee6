/*
 * Draws circuit paths as temporary model lines, lets the user pick one line, and reports the
 * circuit that line belongs to. BeginSession opens a transaction group, commits one transaction
 * that creates a line per path segment, and records which circuit each line came from.
 * SelectCircuit uses that record to limit and resolve the pick. EndSession rolls the group back,
 * which removes the drawn lines, and starting a new session ends any previous one first.
 */
using ObteRo.Infrastructure.Converters;
using ObteRo.Infrastructure.Geometry;

namespace ObteRo.Infrastructure.Circuit;

/// <summary>
/// 電気回路パス可視化・選択
/// </summary>
public class ElectricalCircuitSelector : ObteRo.Domain.Circuit.IElectricalCircuitSelector
{
    #region Fields
    private readonly Autodesk.Revit.UI.UIDocument _uiDocument;
    /// <summary>
    /// Non-null only between a BeginSession that had paths and the next EndSession; EndSession does
    /// nothing while it is null.
    /// </summary>
    private Autodesk.Revit.DB.TransactionGroup? _transactionGroup;
    /// <summary>
    /// Maps each drawn curve to its circuit. It is empty outside a session, and SelectCircuit
    /// returns null at once while it is empty.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<Autodesk.Revit.DB.ElementId, ObteRo.Domain.Instance.ElementIdValueObject> _curveToCircuitMap = new();

    #endregion
    #region Constructor
    /// <summary>
    /// 電気系統可視化機能を初期化します。
    /// </summary>
    public ElectricalCircuitSelector(Autodesk.Revit.UI.UIDocument uiDocument)
    {
        System.ArgumentNullException.ThrowIfNull(uiDocument);
        _uiDocument = uiDocument;
    }
    #endregion
    #region Interface Implementations
    /// <summary>
    /// 可視化と選択のセッションを開始します。
    /// </summary>
    public void BeginSession(System.Collections.Generic.IReadOnlyDictionary<ObteRo.Domain.Instance.ElementIdValueObject, ObteRo.Domain.Circuit.CircuitPathValueObject> circuitPaths)
    {
        System.ArgumentNullException.ThrowIfNull(circuitPaths);

        // Ending first rolls back the lines of any earlier session and clears the map, so curves
        // from two sessions never mix.
        EndSession();

        if (circuitPaths.Count == 0)
        {
            return;
        }

        var document = _uiDocument.Document;
        _transactionGroup = new Autodesk.Revit.DB.TransactionGroup(document, "幹線経路の可視化");
        // The group stays open after this method returns. The inner transaction commits inside it
        // so the lines appear in the model, and the later rollback of the group undoes that
        // commit.
        _transactionGroup.Start();
        using (var transaction = new Autodesk.Revit.DB.Transaction(document, "幹線経路の可視化"))
        {
            transaction.Start();
            foreach (var (circuitId, path) in circuitPaths)
            {
                CreateCurvesForPath(document, circuitId, path);
            }
            transaction.Commit();
        }
    }

    /// <summary>
    /// 幹線経路の選択
    /// </summary>
    public ObteRo.Domain.Circuit.CircuitEntity? SelectCircuit()
    {
        if (_curveToCircuitMap.Count == 0)
        {
            return null;
        }

        try
        {
            var validCurveIds = new System.Collections.Generic.HashSet<Autodesk.Revit.DB.ElementId>();
            foreach (var elementId in _curveToCircuitMap.Keys)
            {
                validCurveIds.Add(elementId);
            }
            // Pressing Escape makes PickObject throw OperationCanceledException, which the catch
            // below turns into null.
            var reference = _uiDocument.Selection.PickObject(
                Autodesk.Revit.UI.Selection.ObjectType.Element,
                new TempCurveSelectionFilter(validCurveIds),
                "電気回路パスを選択してください（ESCで終了）");
            var element = _uiDocument.Document.GetElement(reference);
            if (element == null)
            {
                return null;
            }
            if (!_curveToCircuitMap.TryGetValue(element.Id, out var circuitId))
            {
                return null;
            }
            var revitId = RevitTypeConverter.ToElementId(circuitId);
            // The system is looked up again so the name reflects the document as it is now; if the
            // system has been deleted, null is returned.
            var electricalSystem = _uiDocument.Document.GetElement(revitId) as Autodesk.Revit.DB.Electrical.ElectricalSystem;
            if (electricalSystem == null)
            {
                return null;
            }
            return new ObteRo.Domain.Circuit.CircuitEntity(
                circuitId,
                electricalSystem.Name);
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException)
        {
            return null;
        }
    }

    /// <summary>
    /// 可視化と選択のセッションを終了します。
    /// </summary>
    public void EndSession()
    {
        if (_transactionGroup is null)
        {
            return;
        }
        try
        {
            // Rolling the group back undoes everything created in it, including the committed
            // curves and sketch planes.
            _transactionGroup.RollBack();
            _transactionGroup.Dispose();
        }
        finally
        {
            // Runs even if RollBack or Dispose throws, so the selector is left without a session
            // either way.
            _transactionGroup = null;
            _curveToCircuitMap.Clear();
        }
    }
    #endregion
    #region Private Methods
    /// <summary>
    /// パスごとにモデルカーブを作成します。
    /// </summary>
    private void CreateCurvesForPath(
        Autodesk.Revit.DB.Document doc,
        ObteRo.Domain.Instance.ElementIdValueObject circuitId,
        ObteRo.Domain.Circuit.CircuitPathValueObject path)
    {
        // A path of n points gives at most n - 1 lines, one per consecutive pair.
        for (var i = 0; i < path.Count - 1; i++)
        {
            var startPoint = GeometryConverter.ToXYZ(path[i]);
            var endPoint = GeometryConverter.ToXYZ(path[i + 1]);
            // Near-coincident points would give a near-zero direction vector and no usable line,
            // so such segments are skipped.
            if (startPoint.DistanceTo(endPoint) < GeometryHelper.LengthTolerance)
            {
                continue;
            }
            // A segment that Revit refuses is skipped, and the remaining segments of the path are
            // still drawn.
            try
            {
                var line = Autodesk.Revit.DB.Line.CreateBound(startPoint, endPoint);
                var sketchPlane = CreateSketchPlaneForLine(doc, startPoint, endPoint);
                var modelCurve = doc.Create.NewModelCurve(line, sketchPlane);
                _curveToCircuitMap[modelCurve.Id] = circuitId;
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException)
            {
                continue;
            }
        }
    }

    /// <summary>
    /// モデルカーブ用のスケッチ平面を作成します。
    /// </summary>
    private static Autodesk.Revit.DB.SketchPlane CreateSketchPlaneForLine(
        Autodesk.Revit.DB.Document doc,
        Autodesk.Revit.DB.XYZ start,
        Autodesk.Revit.DB.XYZ end)
    {
        var direction = (end - start).Normalize();
        // 直線がZ軸方向に沿っている場合はZ軸との外積が求まらないので代替軸を使用する
        var reference = Math.Abs(direction.DotProduct(Autodesk.Revit.DB.XYZ.BasisZ)) < 0.99
            ? Autodesk.Revit.DB.XYZ.BasisZ
            : Autodesk.Revit.DB.XYZ.BasisX;
        // For a line along X, the direction (1,0,0) has a dot product of 0 with Z, so Z is used
        // and the normal is (0,-1,0), a vertical plane holding the line. For a vertical line, X is
        // used and the normal is (0,1,0).
        var normal = direction.CrossProduct(reference).Normalize();
        // The plane passes through start and its normal is perpendicular to the line, so the line
        // lies in the plane, as NewModelCurve requires.
        var plane = Autodesk.Revit.DB.Plane.CreateByNormalAndOrigin(normal, start);
        return Autodesk.Revit.DB.SketchPlane.Create(doc, plane);
    }
    #endregion
}

/// <summary>
/// 一時モデルカーブ選択フィルター
/// </summary>
internal sealed class TempCurveSelectionFilter : Autodesk.Revit.UI.Selection.ISelectionFilter
{
    private readonly System.Collections.Generic.HashSet<Autodesk.Revit.DB.ElementId> _allowedIds;

    /// <summary>
    /// フィルターを初期化します。
    /// </summary>
    public TempCurveSelectionFilter(System.Collections.Generic.HashSet<Autodesk.Revit.DB.ElementId> allowedIds)
    {
        System.ArgumentNullException.ThrowIfNull(allowedIds);
        _allowedIds = allowedIds;
    }

    public bool AllowElement(Autodesk.Revit.DB.Element element)
    {
        return _allowedIds.Contains(element.Id);
    }

    public bool AllowReference(Autodesk.Revit.DB.Reference reference, Autodesk.Revit.DB.XYZ position)
    {
        // Every reference is rejected, so whether a pick is accepted rests on AllowElement alone.
        return false;
    }
}
