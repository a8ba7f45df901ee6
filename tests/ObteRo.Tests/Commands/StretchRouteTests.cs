/*
 * Tests the guideline, surface and object-drag stretch services, each built the way the stretch
 * views build them and run against a document laid out by StretchModel. Each test lays out a run
 * of busducts joined by PJs and VLJs at given corners. It queues picks on the active selection in
 * the order the service asks for them and runs the service. It then checks the resulting plan
 * route, that no task dialog was shown and that two connector ends stay free. Each service factory
 * builds a new Wiring for its shared repositories and services, and DraggedBy supplies a fixed
 * drag for the object-drag service.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ObteRo.Application.Busduct;
using ObteRo.Application.ConnectorComponent;
using ObteRo.Application.Guideline;
using ObteRo.Application.Routing;
using ObteRo.Application.Unit;
using ObteRo.Domain.Busduct;
using ObteRo.Domain.Connector;
using ObteRo.Domain.ConnectorComponent;
using ObteRo.Domain.Instance;
using ObteRo.Domain.StretchRouting;
using ObteRo.Infrastructure.Busduct;
using ObteRo.Infrastructure.Connector;
using ObteRo.Infrastructure.Face;
using ObteRo.Infrastructure.Guideline;
using ObteRo.Infrastructure.Joiner;
using ObteRo.Infrastructure.Notification;
using ObteRo.Infrastructure.Routing;
using ObteRo.Infrastructure.StretchRouting;
using ObteRo.Infrastructure.StructuralComponent;
using ObteRo.Infrastructure.UncategorizedComponent;
using ObteRo.Infrastructure.Unit;
using ObteRo.Infrastructure.UnitOfWork;
using ObteRo.Services.Routing.Settings;
using ObteRo.Tests.TestSupport;
using ObteRo.Utils;
using ObteRo.View.StretchRoute;
using Xunit;

namespace ObteRo.Tests.Commands;

/// <summary>
/// The StretchV2 panes' services, wired as their views wire them, run on stand-in E-BD runs: the
/// picked busduct moves sideways and the rebuilt run ends on the kept fittings, joined end to end.
/// </summary>
[Collection("RevitHost")]
public class StretchRouteTests
{
    // Guideline pane in length mode (1828.8 mm = 6 ft): the busduct between the PJs at x = 10 and
    // 18 is picked, then a point beside its midpoint on the sideways guideline. The PJs next to it
    // go; from the PJ at 5 the run steps out 6 ft with VLJs and comes back to the PJ at 23.
    [Fact]
    public void GuidelineStretchMovesThePickedBusductAlongTheGuideline()
    {
        var doc = new Document();
        var uiapp = RevitModel.Host(doc);
        // StretchModel returns busduct, joiner, busduct, ... in run order. For corners 0, 5, 10,
        // 18, 23 and 28, index 4 is the third busduct, the one from x = 10 to x = 18.
        var picked = StretchModel(doc, P(0, 0), P(5, 0), P(10, 0), P(18, 0), P(23, 0), P(28, 0))[4];
        // Queues the pick on the busduct at its midpoint x = 14 and then a null entry, in that
        // order.
        Pick(uiapp, new Reference(picked, P(14, 0)), null);
        // The lambda defers the lookup to the document it is called with, so it can find a
        // ModelCurve that did not exist when the test queued it. The curve whose bounding box
        // spans y = 2 is chosen, and Single fails the test if no curve or more than one does.
        uiapp.ActiveUIDocument.Selection.LaterPicks.Enqueue(d => new Reference(new FilteredElementCollector(d).OfClass(typeof(ModelCurve))
            .Single(g => g.get_BoundingBox(null) is var box && box.Min.Y <= 2 && box.Max.Y >= 2), P(14, 2)));

        // The first delegate returns false here and true in the surface test, matching the length
        // and click modes named in their comments. 1828.8 mm / 304.8 = 6 ft, the y = 6 step in the
        // expected route.
        GuidelineService().Execute(() => false, () => 1828.8);

        Assert.Empty(TaskDialog.Shown);
        // Assert.Equal on arrays also compares order, so this pins the order in which PlanRoute
        // lists the parts: the kept pieces at both ends come before the rebuilt run.
        Assert.Equal(new[]
        {
            "HD 0,0-5,0", "PJ 5,0-5,0", "PJ 23,0-23,0", "HD 23,0-28,0", "HD 5,0-10,0", "VLJ 10,0-10,0", "HD 10,0-10,6",
            "VLJ 10,6-10,6", "HD 10,6-18,6", "VLJ 18,6-18,6", "HD 18,6-18,0", "VLJ 18,0-18,0", "HD 18,0-23,0",
        }, RevitModel.PlanRoute(doc));
        // Two free ends means the rebuilt run is connected at both kept PJs, leaving only the
        // outer ends at x = 0 and x = 28 open.
        Assert.Equal(2, RevitModel.FreeEnds(doc));
    }

    // Surface pane in click mode on a crank between VLJs: the busduct from (5,4) to (13,4) is
    // moved until its picked side face meets the grid at y = 8; the elbows next to it are rebuilt
    // there and the run still ends on the kept elbows at (5,0) and (13,0).
    [Fact]
    public void SurfaceStretchMovesThePickedBusductOntoThePickedGrid()
    {
        var doc = new Document();
        var uiapp = RevitModel.Host(doc);
        // Every inner corner of this route is a turn, so every joiner is a VLJ. Index 4 is the
        // busduct from (5,4) to (13,4).
        var picked = StretchModel(doc, P(0, 0), P(5, 0), P(5, 4), P(13, 4), P(13, 0), P(18, 0))[4];
        doc.ActiveView = new View3D(doc, "3D");
        var grid = new Grid(doc, "Y2", Line.CreateBound(P(-10, 8), P(40, 8)));
        // The face's corners span x −4..4 and z −0.5..0.5 around the origin, the size of the 8 ft
        // busduct centred on its frame. Its normal is +Y, the side toward the grid at y = 8.
        var side = new PlanarFace(new[] { P(-4, 0, -0.5), P(4, 0, -0.5), P(4, 0, 0.5), P(-4, 0, 0.5) }, XYZ.BasisY);
        // Four replies are queued in this order: the busduct, a null, the grid at (9,8), then the
        // side face of the same busduct.
        Pick(uiapp, new Reference(picked, P(9, 4)), null, new Reference(grid, P(9, 8)), new Reference(picked, P(9, 4), side));

        // The length delegate returns 0, since click mode takes its target from the grid and face
        // picks.
        SurfaceService().Execute(() => true, () => 0);

        Assert.Empty(TaskDialog.Shown);
        // The rebuilt crank sits at y = 8, 4 ft above its old y = 4, with new VLJs at (5,8) and
        // (13,8). The VLJs at (5,4) and (13,4) no longer appear.
        Assert.Equal(new[]
        {
            "HD 0,0-5,0", "VLJ 5,0-5,0", "VLJ 13,0-13,0", "HD 13,0-18,0", "HD 5,0-5,8", "VLJ 5,8-5,8",
            "HD 5,8-13,8", "VLJ 13,8-13,8", "HD 13,8-13,0",
        }, RevitModel.PlanRoute(doc));
        Assert.Equal(2, RevitModel.FreeEnds(doc));
    }

    // Object pane (the drag itself needs the Win32 cursor and a WPF dispatcher frame, so a stand-in
    // selector reports a drag of 4 ft along +Y): the busduct from (5,4) to the PJ at (9,4) is
    // picked. The legacy mode moves that busduct alone; the HD chain mode takes the straight HDs
    // across the PJ up to the elbows and moves them together.
    [Theory]
    [InlineData(ObjectDragStretchToolMode.Legacy, new[] { "HD 0,0-5,0", "VLJ 5,0-5,0", "VLJ 13,4-13,4", "HD 13,4-13,0", "VLJ 13,0-13,0",
        "HD 13,0-18,0", "HD 5,0-5,8", "VLJ 5,8-5,8", "HD 5,8-9,8", "VLJ 9,8-9,8", "HD 9,8-9,4", "VLJ 9,4-9,4", "HD 9,4-13,4" })]
    [InlineData(ObjectDragStretchToolMode.HdChainV2, new[] { "HD 0,0-5,0", "VLJ 5,0-5,0", "VLJ 13,0-13,0", "HD 13,0-18,0",
        "HD 5,0-5,8", "VLJ 5,8-5,8", "HD 5,8-9,8", "PJ 9,8-9,8", "HD 9,8-13,8", "VLJ 13,8-13,8", "HD 13,8-13,0" })]
    public void ObjectDragStretchMovesThePickedRunByTheDrag(ObjectDragStretchToolMode toolMode, string[] expected)
    {
        var doc = new Document();
        var uiapp = RevitModel.Host(doc);
        // With seven corners, the straight corner at (9,4) gets a PJ and every other inner corner
        // gets a VLJ. Index 4 is the busduct from (5,4) to (9,4).
        var picked = StretchModel(doc, P(0, 0), P(5, 0), P(5, 4), P(9, 4), P(13, 4), P(13, 0), P(18, 0))[4];
        // This is the only queued pick, at (7,4), the busduct's midpoint; the drag itself comes
        // from DraggedBy.
        Pick(uiapp, new Reference(picked, P(7, 4)));
        // The fixed drag (0,4,0) is 4 ft along +Y, which is why the moved parts go from y = 4 to y
        // = 8 in both expected routes.
        var service = ObjectDragService(toolMode, new DraggedBy(new DirectionValueObject(0, 4, 0)));

        // The drag is begun before its direction is committed. DraggedBy reports HasDirection only
        // while IsRunning, and only its Start sets that to true.
        Assert.True(service.BeginDragSelection(true));
        Assert.True(service.CommitCurrentDirection());

        Assert.Empty(TaskDialog.Shown);
        // In Legacy, only (5,4)–(9,4) moves, so the VLJ at (13,4) and the busduct (13,4)–(13,0)
        // stay. In HdChainV2, the busducts on both sides of the PJ move to y = 8 together with it.
        Assert.Equal(expected, RevitModel.PlanRoute(doc));
        Assert.Equal(2, RevitModel.FreeEnds(doc));
    }

    /// <summary>
    /// z defaults to 0, so every run lies in the XY plane, which PlanRoute reports as x,y pairs.
    /// </summary>
    private static XYZ P(double x, double y, double z = 0) => new(x, y, z);

    private static void Pick(UIApplication uiapp, params Reference?[] picks)
    {
        // The ! only silences the nullable warning, so null entries are queued as they are, in
        // argument order.
        foreach (var pick in picks) uiapp.ActiveUIDocument.Selection.QueuedPicks.Enqueue(pick!);
    }

    /// <summary>
    /// Busducts between the corners, joined by PJs where the run goes straight on and by VLJs where
    /// it turns; returns the parts in run order.
    /// </summary>
    private static List<FamilyInstance> StretchModel(Document doc, params XYZ[] corners)
    {
        var busduct = RevitModel.BusductSymbol(doc);
        var pj = RevitModel.JoinerSymbol(doc);
        var vlj = RevitModel.JoinerSymbol(doc, "VLJ", XYZ.BasisY);
        var parts = new List<FamilyInstance>();
        using var transaction = new Transaction(doc, "Model");
        transaction.Start();
        // Walks each segment corners[i]→corners[i+1]. The joiner for corner i is added before that
        // segment's busduct, so the parts alternate busduct, joiner, busduct. Fewer than two
        // corners give an empty list.
        for (int i = 0; i + 1 < corners.Length; i++)
        {
            var along = (corners[i + 1] - corners[i]).Normalize();
            if (i > 0)
            {
                var back = (corners[i - 1] - corners[i]).Normalize();
                // A corner is straight when the directions back and ahead are opposite. For
                // example, at (10,0) between (5,0) and (18,0), back = (−1,0,0) and along =
                // (1,0,0).
                var straight = back.IsAlmostEqualTo(along.Negate());
                // The joiner's local X runs along the incoming direction. Its local Y is +Y for a
                // PJ and the outgoing direction for a VLJ. For example, at (5,0), turning from +X
                // to +Y, the VLJ gets X = +X and Y = +Y.
                parts.Add(new FamilyInstance(straight ? pj : vlj, Frame(corners[i], back.Negate(), straight ? XYZ.BasisY : along)));
            }
            // Each busduct is centred on its segment with local X along the run and local Y = Z ×
            // along. A run along +X gets local Y = +Y, and one along +Y gets local Y = −X.
            var duct = new FamilyInstance(busduct, Frame((corners[i] + corners[i + 1]) / 2, along, XYZ.BasisZ.CrossProduct(along)));
            // Length1 gets the segment length in model units, for example 8 for (10,0)–(18,0).
            duct.LookupParameter("Length1").Set(corners[i].DistanceTo(corners[i + 1]));
            parts.Add(duct);
        }
        // Connects only list neighbours, and only connector pairs at the same origin whose Z axes
        // point opposite ways. This joins each joiner to the busduct before it and the busduct
        // after it.
        for (int i = 0; i + 1 < parts.Count; i++)
            foreach (Connector a in parts[i].MEPModel.ConnectorManager.Connectors)
                foreach (Connector b in parts[i + 1].MEPModel.ConnectorManager.Connectors)
                    if (a.Origin.IsAlmostEqualTo(b.Origin) && a.CoordinateSystem.BasisZ.IsAlmostEqualTo(b.CoordinateSystem.BasisZ.Negate()))
                        a.ConnectTo(b);
        // Committed before returning, so the model exists before any pick or service call.
        transaction.Commit();
        return parts;
    }

    /// <summary>Local X along <paramref name="x"/>, local Y along <paramref name="y"/>.</summary>
    private static Transform Frame(XYZ origin, XYZ x, XYZ y)
    {
        var t = Transform.Identity;
        t.Origin = origin;
        t.BasisX = x;
        t.BasisY = y;
        // BasisZ is derived as x × y, which gives a right-handed frame when x and y are
        // perpendicular unit vectors.
        t.BasisZ = x.CrossProduct(y);
        return t;
    }

    private static GuidelineStretchRouteApplicationService GuidelineService()
    {
        // A new Wiring gives this service its own repositories and services over RevitApi.Doc.
        var w = new Wiring();
        return new GuidelineStretchRouteApplicationService(w.Uow, w.Guideline, w.RoutingComponents, w.Coordination, w.Busducts,
            w.ConnectorComponents, new GuidelinePointSelector(RevitApi.Uidoc), w.PathBuilder, w.StretchComponents, w.Creator, w.Ducts,
            w.Connectors, new NotificationService());
    }

    private static SurfaceStretchRouteApplicationService SurfaceService()
    {
        var w = new Wiring();
        var service = new SurfaceStretchRouteApplicationService(w.Uow, w.Guideline, w.RoutingComponents, w.Coordination, w.Busducts,
            w.ConnectorComponents, new ReferencePlaneSelector(RevitApi.Uidoc), new BaseFaceSelector(RevitApi.Uidoc), w.PathBuilder,
            w.StretchComponents, w.Creator, w.Ducts, w.Connectors, new NotificationService());
        // One preview creator serves two roles: it is wrapped in a RoutePreviewSelector through
        // CreatePreview, and it is set as the preview source setter. Both are set after
        // construction, before the service is returned.
        var previewCreator = new StretchRoutePreviewCreator(RevitApi.Doc, w.Coordination, w.Busducts, w.ConnectorComponents, w.PathBuilder);
        service.SetRoutePreviewSelector(new RoutePreviewSelector(RevitApi.Uidoc, previewCreator.CreatePreview));
        service.SetPreviewSourceSetter(previewCreator);
        return service;
    }

    /// <summary>StretchRouteV2ForObjectView.CreateStretchService with <paramref name="directionSelector"/> for the drag.</summary>
    private static ObjectDragStretchRouteApplicationService ObjectDragService(ObjectDragStretchToolMode toolMode, IObjectDragStretchDirectionSelector directionSelector)
    {
        var w = new Wiring();
        // Every mode other than HdChainV2 uses the plain initial selector over the routing
        // repository. HdChainV2 uses the V2 selection service, whose start picker reads shapes
        // through its own ComponentShapeReader.
        IObjectDragStretchInitialSelectionSelector initialSelectionSelector = toolMode != ObjectDragStretchToolMode.HdChainV2
            ? new ObjectDragStretchInitialSelectionSelector(w.RoutingComponents)
            : new ObjectDragStretchV2InitialSelectionApplicationService(
                new ObjectDragStretchV2StartComponentPicker(RevitApi.Uidoc, new ComponentShapeReader(RevitApi.Doc)), w.RoutingComponents, w.StretchComponents);
        // Unlike the surface service, this service takes its StretchRoutePreviewCreator through
        // the constructor.
        return new ObjectDragStretchRouteApplicationService(w.Uow, w.Guideline, w.RoutingComponents, initialSelectionSelector,
            w.Coordination, w.Busducts, w.ConnectorComponents, directionSelector,
            new StretchRoutePreviewCreator(RevitApi.Doc, w.Coordination, w.Busducts, w.ConnectorComponents, w.PathBuilder),
            w.PathBuilder, w.StretchComponents, w.Creator, w.Ducts, w.Connectors, new NotificationService());
    }

    /// <summary>A drag session that has been dragged by <paramref name="drag"/> once it starts.</summary>
    private sealed class DraggedBy(DirectionValueObject drag) : IObjectDragStretchDirectionSelector
    {
        /// <summary>
        /// The accessors are empty, so handlers are never stored and SessionCanceled is never
        /// raised.
        /// </summary>
        public event Action? SessionCanceled { add { } remove { } }
        public DirectionValueObject CurrentDirection => drag;
        /// <summary>
        /// HasDirection follows IsRunning, so the fixed drag counts as a direction only from Start
        /// until Cancel, CompleteSession or CancelSession.
        /// </summary>
        public bool HasDirection => IsRunning;
        public bool IsRunning { get; private set; }
        /// <summary>
        /// Ignores all its arguments and only marks the session as running.
        /// </summary>
        public void Start(PositionValueObject basePoint, ConnectorEntity previewSourceConnector, IReadOnlyList<ConnectorComponentEntityBase> upstreamComponents,
            IReadOnlyList<ConnectorComponentEntityBase> downstreamComponents, IReadOnlyList<ElementIdValueObject> previewSourceElementIds,
            IReadOnlyList<RoutingBusductEntity> selectedDucts, IReadOnlyList<ConnectorComponentEntityBase> betweenComponents,
            IReadOnlyList<DirectionValueObject> allowedDirections) => IsRunning = true;
        /// <summary>
        /// Returns the same drag whatever it is passed.
        /// </summary>
        public DirectionValueObject SelectDirection(PositionValueObject basePoint, ConnectorEntity previewSourceConnector, IReadOnlyList<ConnectorComponentEntityBase> upstreamComponents,
            IReadOnlyList<ConnectorComponentEntityBase> downstreamComponents, IReadOnlyList<ElementIdValueObject> previewSourceElementIds,
            IReadOnlyList<RoutingBusductEntity> selectedDucts, IReadOnlyList<ConnectorComponentEntityBase> betweenComponents,
            IReadOnlyList<DirectionValueObject> allowedDirections) => drag;
        /// <summary>
        /// Does nothing and leaves IsRunning unchanged.
        /// </summary>
        public void Confirm() { }
        public void Cancel() => IsRunning = false;
        public void CompleteSession() => IsRunning = false;
        public void CancelSession() => IsRunning = false;
    }

    /// <summary>The pieces the stretch views' CreateStretchService build alike, against RevitApi.Doc.</summary>
    private sealed class Wiring
    {
        /// <summary>
        /// Field initializers run before the constructor body, so Connectors is ready when the
        /// constructor passes it to the repositories.
        /// </summary>
        public readonly RevitUnitOfWork Uow = new(RevitApi.Doc);
        public readonly GuidelineApplicationService Guideline = new(new GuidelineRepository(RevitApi.Doc));
        public readonly ConnectorRepository Connectors = new(RevitApi.Doc);
        public readonly StretchPathBuilder PathBuilder = new(new StretchConnectionPointStrategyFactory());
        public readonly StretchComponentRepository StretchComponents = new(RevitApi.Doc);
        public readonly DuctRepository Ducts;
        public readonly RoutingComponentRepository RoutingComponents;
        public readonly ConnectorComponentApplicationService ConnectorComponents;
        public readonly BusductApplicationService Busducts;
        public readonly RoutingCoordinationApplicationService Coordination;
        public readonly StretchRouteCreator Creator;

        public Wiring()
        {
            var doc = RevitApi.Doc;
            var componentShapeReader = new ComponentShapeReader(doc);
            // The duct, joiner and unit repositories share one ComponentShapeReader and the
            // Connectors field, as in RouteServiceGraph.Build.
            Ducts = new DuctRepository(doc, componentShapeReader, Connectors);
            var joinerRepo = new JoinerRepository(doc, componentShapeReader, Connectors);
            var unitRepo = new UnitRepository(doc, componentShapeReader, Connectors);
            RoutingComponents = new RoutingComponentRepository(RevitApi.Uidoc, Connectors, new ComponentModelReader(doc),
                new ComponentTypeReader(doc), componentShapeReader, Ducts, joinerRepo, unitRepo, new UncategorizedComponentRepository(doc));
            ConnectorComponents = new ConnectorComponentApplicationService(joinerRepo, unitRepo);
            Busducts = new BusductApplicationService(Ducts);
            var unitConversionApp = new UnitConversionApplicationService(ConnectorComponents, Busducts, Connectors);
            var shvHdStartConvApp = new ShvHdStartUnitConversionApplicationService(ConnectorComponents, Busducts, Connectors);
            var shvElbowApp = new ShvElbowRouteApplicationService(ConnectorComponents, Busducts, unitConversionApp, Connectors, shvHdStartConvApp);
            var busductModelInfoStore = new BusductModelInfoJsonStore();
            // Same coordination wiring as RouteServiceGraph.Build, except that the length rule is
            // resolved through a lambda over one store instance.
            Coordination = new RoutingCoordinationApplicationService(
                ConnectorComponents, Busducts, Connectors, RoutingComponents, unitConversionApp, shvHdStartConvApp, shvElbowApp)
            {
                BusductHdLengthRuleResolver = model => busductModelInfoStore.GetRule(model)
            };
            // Built last because it needs Busducts, ConnectorComponents and Coordination.
            Creator = new StretchRouteCreator(Busducts, ConnectorComponents, Coordination);
        }
    }
}
