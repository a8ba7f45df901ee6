/*
 * Draws guidelines as ModelCurves, each placed on a new SketchPlane through the base point, and
 * keeps their ids so that ClearAll can remove them. CreateNormalGuideline and
 * CreateDirectionalGuideline draw one-sided lines that are GuidelineDistance long, starting at the
 * base point and running along the given direction. CreateSymmetricGuideline extends the line
 * GuidelineDistance in both directions. CreateOrthogonalGuidelines draws three symmetric lines
 * along the world X, Y and Z axes. Only the ModelCurve ids are recorded, not the SketchPlanes
 * created alongside them, and every created curve is also stored as a domain entity holding the
 * given origin and direction.
 */
using Autodesk.Revit.DB;
using ObteRo.Domain.Instance;
using DomainGuidelineEntity = ObteRo.Domain.Guideline.GuidelineEntity;
using ObteRo.Domain.Guideline;
using ObteRo.Infrastructure.Converters;
using ObteRo.Infrastructure.Geometry;
using Plane = Autodesk.Revit.DB.Plane;

namespace ObteRo.Infrastructure.Guideline;

public class GuidelineRepository : IGuidelineRepository
{
    private const double GuidelineDistance = 1000; // feet (Revit internal length unit)

    private readonly Document _document;
    private readonly List<DomainGuidelineEntity> _entities = [];
    /// <summary>
    /// A parallel list to _entities, appended only in RegisterGuideline.
    /// </summary>
    private readonly List<ElementId> _modelCurveIds = [];

    public GuidelineRepository(Document document)
    {
        ArgumentNullException.ThrowIfNull(document);

        _document = document;
    }

    /// <summary>
    /// The line must lie in the sketch plane, so the direction needs to be perpendicular to
    /// planeNormal; NewModelCurve rejects a curve that is not in its plane.
    /// </summary>
    public DomainGuidelineEntity CreateNormalGuideline(PositionValueObject origin, DirectionValueObject direction, DirectionValueObject planeNormal)
    {
        ArgumentNullException.ThrowIfNull(origin);
        ArgumentNullException.ThrowIfNull(direction);
        ArgumentNullException.ThrowIfNull(planeNormal);

        // PositionValueObject と DirectionValueObject を Revit XYZ に変換
        XYZ originXyz = origin.ToXYZ();
        XYZ directionXyz = direction.ToXYZ();
        XYZ planeNormalXyz = planeNormal.ToXYZ();
        
        // 垂直方向の平面を作成（ガイドラインベース）
        Plane plane = Plane.CreateByNormalAndOrigin(planeNormalXyz, originXyz);

        // SketchPlaneを作成
        SketchPlane sketchPlane = SketchPlane.Create(_document, plane);

        // 原点から指定方向へ GuidelineDistance の長さの線を作成
        Line line = Line.CreateBound(originXyz, originXyz + (directionXyz * GuidelineDistance));

        // ModelCurveを生成（基準面に配置）
        ModelCurve modelCurve = _document.Create.NewModelCurve(line, sketchPlane);

        // The direction is not normalised, so its length scales the line; for example, (1,0,0)
        // from the origin ends at (1000,0,0), while (2,0,0) would end at (2000,0,0).
        return RegisterGuideline(modelCurve.Id, origin, direction);
    }

    /// <summary>
    /// Builds the same geometry as CreateNormalGuideline, a one-sided line from basePoint on a
    /// plane with normal planeNormal.
    /// </summary>
    public DomainGuidelineEntity CreateDirectionalGuideline(PositionValueObject basePoint, DirectionValueObject lineDirection, DirectionValueObject planeNormal)
    {
        ArgumentNullException.ThrowIfNull(basePoint);
        ArgumentNullException.ThrowIfNull(lineDirection);
        ArgumentNullException.ThrowIfNull(planeNormal);

        // PositionValueObject と DirectionValueObject を Revit XYZ に変換
        XYZ basePointXyz = basePoint.ToXYZ();
        XYZ lineDirectionXyz = lineDirection.ToXYZ();
        XYZ planeNormalXyz = planeNormal.ToXYZ();

        // 指定された平面を作成
        Plane plane = Plane.CreateByNormalAndOrigin(planeNormalXyz, basePointXyz);

        // SketchPlaneを作成
        SketchPlane sketchPlane = SketchPlane.Create(_document, plane);

        // GuidelineDistance の長さの線を作成（指定方向）
        Line line = Line.CreateBound(basePointXyz, basePointXyz + (lineDirectionXyz * GuidelineDistance));

        // ModelCurveを生成
        ModelCurve modelCurve = _document.Create.NewModelCurve(line, sketchPlane);

        return RegisterGuideline(modelCurve.Id, basePoint, lineDirection);
    }

    /// <summary>
    /// Unlike the other creators, this wrapper passes its arguments through without null checks.
    /// </summary>
    public DomainGuidelineEntity CreateSymmetricGuideline(PositionValueObject basePoint, DirectionValueObject lineDirection, DirectionValueObject planeNormal)
    {
        return CreateSymmetricGuidelineInternal(basePoint, lineDirection, planeNormal);
    }

    public IReadOnlyList<DomainGuidelineEntity> CreateOrthogonalGuidelines(PositionValueObject basePoint)
    {
        ArgumentNullException.ThrowIfNull(basePoint);

        var guidelines = new List<DomainGuidelineEntity>();

        // 各軸方向の単位ベクトル
        DirectionValueObject dirX = new(1, 0, 0);
        DirectionValueObject dirY = new(0, 1, 0);
        DirectionValueObject dirZ = new(0, 0, 1);

        // Each plane normal is perpendicular to its line direction, so every line lies in its own
        // sketch plane.
        foreach (var (lineDirection, planeNormal) in new[]
        {
            (dirX, dirY),  // X軸方向、XZ平面
            (dirY, dirZ),  // Y軸方向、XY平面
            (dirZ, dirX)   // Z軸方向、YZ平面
        })
        {
            // Each of the three results spans 2 × GuidelineDistance and is centred on basePoint.
            guidelines.Add(CreateSymmetricGuidelineInternal(basePoint, lineDirection, planeNormal));
        }

        return guidelines.AsReadOnly();
    }

    public void ClearAll()
    {
        // Both lists are filled together, so an empty id list also means there are no entities to
        // clear.
        if (_modelCurveIds.Count == 0)
        {
            return;
        }

        // Revitの削除操作
        var idsToDelete = new List<ElementId>();
        // Ids whose elements were already removed elsewhere are skipped, so Delete only receives
        // existing elements.
        idsToDelete.AddRange(_modelCurveIds
            .Where(id => _document.GetElement(id) != null));

        if (idsToDelete.Count > 0)
        {
            _document.Delete(idsToDelete);
        }

        _modelCurveIds.Clear();
        _entities.Clear();
    }

    /// <summary>
    /// For example, a base point of (0,0,0) with direction (0,1,0) gives a line from (0,-1000,0) to
    /// (0,1000,0), 2000 ft long.
    /// </summary>
    private DomainGuidelineEntity CreateSymmetricGuidelineInternal(PositionValueObject basePoint, DirectionValueObject lineDirection, DirectionValueObject planeNormal)
    {
        // PositionValueObject と DirectionValueObject を Revit XYZ に変換
        XYZ basePointXyz = basePoint.ToXYZ();
        XYZ lineDirectionXyz = lineDirection.ToXYZ();

        // 指定された平面を作成
        Plane plane = Plane.CreateByNormalAndOrigin(planeNormal.ToXYZ(), basePointXyz);

        // SketchPlaneを作成
        SketchPlane sketchPlane = SketchPlane.Create(_document, plane);

        // 基点から両方向へ GuidelineDistance ずつ延ばした対称な線を作成
        Line line = Line.CreateBound(
            basePointXyz - (lineDirectionXyz * GuidelineDistance),
            basePointXyz + (lineDirectionXyz * GuidelineDistance));

        // ModelCurveを生成
        ModelCurve modelCurve = _document.Create.NewModelCurve(line, sketchPlane);

        return RegisterGuideline(modelCurve.Id, basePoint, lineDirection);
    }

    /// <summary>
    /// The entity stores the base point and direction given by the caller, not the endpoints of the
    /// created line, so a symmetric guideline's origin is its midpoint.
    /// </summary>
    private DomainGuidelineEntity RegisterGuideline(ElementId guidelineId, PositionValueObject origin, DirectionValueObject direction)
    {
        var entity = new DomainGuidelineEntity(guidelineId.ToElementIdValueObject(), origin, direction);
        _entities.Add(entity);
        _modelCurveIds.Add(guidelineId);
        return entity;
    }
}
