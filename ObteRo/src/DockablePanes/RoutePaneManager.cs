using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.UI;
using ObteRo.View.CircuitLayout;
using ObteRo.View.CreateRoute;
using ObteRo.View.EditRoute;
using ObteRo.View.FillRoute;
using ObteRo.View.InsertImage;
using ObteRo.View.Rotate;
using ObteRo.View.SplitRoute;
using ObteRo.View.StretchRoute;
using ObteRo.ViewModel;

namespace ObteRo.DockablePanes;

/// <summary>
/// The add-in's single dockable pane, shared by every pane tool. Each tool's view is created on its
/// first ShowFor call, because view constructors read RevitApi.Doc, which is set only once a
/// command runs. The view is then kept and reused, so its view model state carries over.
/// </summary>
public class RoutePaneManager : IDockablePaneProvider
{
    public static DockablePaneId RoutePaneId { get; } = new DockablePaneId(new Guid("2cc10dac-b1c9-44f6-87aa-8cb99349f137"));

    private readonly ContentControl _host = new ContentControl();
    private readonly Dictionary<SharedToolKind, FrameworkElement> _views = new Dictionary<SharedToolKind, FrameworkElement>();
    private UIControlledApplication? _application;
    /// <summary>
    /// Stopping a workflow makes its view model call Hide again; this flag keeps that from
    /// stopping it a second time.
    /// </summary>
    private bool _isStoppingWorkflow;

    public void Register(UIControlledApplication application)
    {
        _application = application;
        application.RegisterDockablePane(RoutePaneId, "BUS DRAFT BIM", this);
    }

    public void SetupDockablePane(DockablePaneProviderData data)
    {
        data.FrameworkElement = _host;
        data.InitialState = new DockablePaneState { DockPosition = DockPosition.Right };
    }

    public bool IsShown() => GetPane().IsShown();

    /// <summary>
    /// Stops the modeless workflow of the view in the pane, if it has one, then hides the pane.
    /// </summary>
    public void Hide()
    {
        StopWorkflow(_host.Content);
        GetPane().Hide();
    }

    public void ShowForFillRouteV2()
    {
        var view = Show(SharedToolKind.FillRouteV2, () => new FillRoutePaneView());
        view.Configure();
        view.StartWorkflow(this);
    }

    public void ShowForPBConnect() => Show(SharedToolKind.PBConnect, () => new PBConnectView()).StartWorkflow(this);

    public void ShowForInsertImageEndParts() => ShowForInsertImage(SharedToolKind.InsertImageEndParts);

    public void ShowForInsertImageUnit() => ShowForInsertImage(SharedToolKind.InsertImageUnit);

    public void ShowForCreateRouteV2GuideLine() => Show(SharedToolKind.CreateRouteV2GuideLine, () => new CreateRouteV2ForGuideLineView()).StartWorkflow(this);

    public void ShowForCreateRouteV2Surface() => Show(SharedToolKind.CreateRouteV2Surface, () => new CreateRouteV2ForSurfaceView()).StartWorkflow(this);

    public void ShowForCircuitLayoutV2() => Show(SharedToolKind.CircuitLayoutV2, () => new CircuitLayoutV2View()).StartWorkflow(this);

    public void ShowForSplitRouteV2()
    {
        var view = Show(SharedToolKind.SplitRouteV2, () => new SplitRoutePaneView());
        view.Configure(SplitRouteToolMode.V2);
        view.StartWorkflow(this);
    }

    public void ShowForStretchRouteV2GuideLine() => Show(SharedToolKind.StretchRouteV2GuideLine, () => new StretchRouteV2ForGuideLineView()).StartWorkflow(this);

    public void ShowForStretchRouteV2Surface() => Show(SharedToolKind.StretchRouteV2Surface, () => new StretchRouteV2ForSurfaceView()).StartWorkflow(this);

    public void ShowForStretchRouteV2Object() => Show(SharedToolKind.StretchRouteV2Object, () => new StretchRouteV2ForObjectView(ObjectDragStretchToolMode.Legacy)).StartWorkflow(this);

    public void ShowForStretchRouteV2ObjectHdChain() => Show(SharedToolKind.StretchRouteV2ObjectHdChain, () => new StretchRouteV2ForObjectView(ObjectDragStretchToolMode.HdChainV2)).StartWorkflow(this);

    public void ShowForRotate() => Show(SharedToolKind.Rotate, () => new RotateView()).StartWorkflow(this);

    public void ShowForConnectorRotate() => Show(SharedToolKind.ConnectorRotate, () => new ConnectorRotateView()).StartWorkflow(this);

    /// <summary>
    /// Lists the catalogue group named after the tool kind and starts placing the group's first EBD
    /// family; the user switches family by clicking another icon.
    /// </summary>
    private void ShowForInsertImage(SharedToolKind kind)
    {
        var view = Show(kind, () => new InsertImageView(new InsertImageViewModel()));
        var viewModel = (InsertImageViewModel)view.DataContext;
        viewModel.LoadDisplayFamilies(kind.ToString());
        viewModel.Run(this, viewModel.DisplayFamiliesEBD.FirstOrDefault()?.FamilyName);
    }

    /// <summary>
    /// Puts the tool's view in the pane and shows the pane. The workflow of a different view that
    /// was in the pane is stopped first.
    /// </summary>
    private T Show<T>(SharedToolKind kind, Func<T> createView) where T : FrameworkElement
    {
        if (!_views.TryGetValue(kind, out var view))
        {
            view = createView();
            _views[kind] = view;
        }

        if (!ReferenceEquals(_host.Content, view))
        {
            StopWorkflow(_host.Content);
            _host.Content = view;
        }

        GetPane().Show();
        return (T)view;
    }

    /// <summary>
    /// Only the circuit layout and drag stretch views run past their command, so only they have
    /// anything to stop.
    /// </summary>
    private void StopWorkflow(object? view)
    {
        if (_isStoppingWorkflow) return;
        _isStoppingWorkflow = true;
        try
        {
            if (view is CircuitLayoutV2View circuitLayoutView)
            {
                circuitLayoutView.StopWorkflow();
            }
            else if (view is StretchRouteV2ForObjectView objectStretchView)
            {
                objectStretchView.CancelWorkflow();
            }
        }
        finally
        {
            _isStoppingWorkflow = false;
        }
    }

    private DockablePane GetPane() => _application!.GetDockablePane(RoutePaneId);
}
