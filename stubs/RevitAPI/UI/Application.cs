// Stand-in for Revit's API, written from this project's callers (not from Autodesk's API): the UI
// application, documents and views, commands, external events and UI events.
// Host hooks: UIApplication.RaiseIdling, UIApplication/UIControlledApplication.RaiseViewActivated,
// ExternalEvent.RunPendingEvents.
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    /// <summary>What a command receives. Host side: <c>new ExternalCommandData(uiApplication)</c>.</summary>
    public class ExternalCommandData
    {
        public ExternalCommandData(UIApplication application) { Application = application; }
        public UIApplication Application { get; }
    }

    /// <summary>The running Revit session. Host side: <c>new UIApplication(document)</c> makes it the active document.</summary>
    public class UIApplication
    {
        public UIApplication(Document activeDocument)
        {
            Application = activeDocument.Application;
            ActiveUIDocument = new UIDocument(activeDocument);
        }

        public Autodesk.Revit.ApplicationServices.Application Application { get; }
        public UIDocument ActiveUIDocument { get; set; }

        public event EventHandler<IdlingEventArgs> Idling;
        public event EventHandler<ViewActivatedEventArgs> ViewActivated;

        public DockablePane GetDockablePane(DockablePaneId id) => DockablePane.Find(Application, id);

        /// <summary>Host side: fires Idling once; true when a handler asked to be raised again without delay.</summary>
        public bool RaiseIdling()
        {
            var args = new IdlingEventArgs();
            Idling?.Invoke(this, args);
            return args.RaiseWithoutDelay;
        }

        /// <summary>Host side: makes <paramref name="view"/> the active view and fires ViewActivated.</summary>
        public void RaiseViewActivated(View view)
        {
            var document = ActiveUIDocument.Document;
            var previous = document.ActiveView;
            document.ActiveView = view;
            ViewActivated?.Invoke(this, new ViewActivatedEventArgs());
        }
    }

    /// <summary>The application during OnStartup/OnShutdown. Host side: <c>new UIControlledApplication(document.Application)</c>, so that a UIApplication on that document finds the panes registered here.</summary>
    public class UIControlledApplication
    {
        public UIControlledApplication() : this(new Autodesk.Revit.ApplicationServices.Application()) { }

        public UIControlledApplication(Autodesk.Revit.ApplicationServices.Application application)
        {
            ControlledApplication = new Autodesk.Revit.ApplicationServices.ControlledApplication(application);
        }

        public Autodesk.Revit.ApplicationServices.ControlledApplication ControlledApplication { get; }
        /// <summary>Host side: the tabs created so far.</summary>
        public List<string> RibbonTabs { get; } = new();
        /// <summary>Host side: the panels created so far, in every tab.</summary>
        public List<RibbonPanel> RibbonPanels { get; } = new();

        public event EventHandler<ViewActivatedEventArgs> ViewActivated;

        public void CreateRibbonTab(string tabName)
        {
            if (RibbonTabs.Contains(tabName)) throw new ArgumentException($"Tab {tabName} already exists.", nameof(tabName));
            RibbonTabs.Add(tabName);
        }

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            if (!RibbonTabs.Contains(tabName)) throw new ArgumentException($"Tab {tabName} does not exist.", nameof(tabName));
            var panel = new RibbonPanel(tabName, panelName);
            RibbonPanels.Add(panel);
            return panel;
        }

        public void RegisterDockablePane(DockablePaneId id, string title, IDockablePaneProvider provider) => DockablePane.Register(ControlledApplication.Application, id, title, provider);

        public DockablePane GetDockablePane(DockablePaneId id) => DockablePane.Find(ControlledApplication.Application, id);

        /// <summary>Host side: fires ViewActivated.</summary>
        public void RaiseViewActivated() => ViewActivated?.Invoke(this, new ViewActivatedEventArgs());
    }

    /// <summary>An open document in the UI. Host side: <see cref="OpenUIViews"/> lists its open views.</summary>
    public class UIDocument
    {
        public UIDocument(Document document)
        {
            Document = document;
            Selection = new Autodesk.Revit.UI.Selection.Selection(document);
        }

        public Document Document { get; }
        public Autodesk.Revit.UI.Selection.Selection Selection { get; }
        public View ActiveView { get => Document.ActiveView; set => Document.ActiveView = value; }
        public List<UIView> OpenUIViews { get; } = new();
        public IList<UIView> GetOpenUIViews() => OpenUIViews.ToList();
    }

    /// <summary>A view window. Host side: its screen rectangle and zoom corners are settable.</summary>
    public class UIView
    {
        public UIView(View view) { ViewId = view.Id; }
        public ElementId ViewId { get; }
        public Rectangle WindowRectangle { get; set; } = new Rectangle(0, 0, 1600, 900);
        public IList<XYZ> ZoomCorners { get; set; } = new List<XYZ> { new XYZ(-50, -50, 0), new XYZ(50, 50, 0) };
        public Rectangle GetWindowRectangle() => WindowRectangle;
        public IList<XYZ> GetZoomCorners() => ZoomCorners.ToList();
    }

    public class Rectangle
    {
        public Rectangle(int left, int top, int right, int bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
        public int Left { get; }
        public int Top { get; }
        public int Right { get; }
        public int Bottom { get; }
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public enum ExternalEventRequest { Accepted, Pending, Denied, TimedOut }

    /// <summary>
    /// Raise queues the handler; the host runs queued handlers with <see cref="RunPendingEvents"/>,
    /// as Revit does when it is idle.
    /// </summary>
    public class ExternalEvent : IDisposable
    {
        private static readonly List<ExternalEvent> Pending = new();
        private readonly IExternalEventHandler _handler;
        private bool _disposed;

        private ExternalEvent(IExternalEventHandler handler) { _handler = handler; }

        public static ExternalEvent Create(IExternalEventHandler handler) => new ExternalEvent(handler);

        public ExternalEventRequest Raise()
        {
            if (_disposed) return ExternalEventRequest.Denied;
            if (Pending.Contains(this)) return ExternalEventRequest.Pending;
            Pending.Add(this);
            return ExternalEventRequest.Accepted;
        }

        public void Dispose()
        {
            _disposed = true;
            Pending.Remove(this);
        }

        /// <summary>Host side: runs the raised handlers in order (also those raised meanwhile); returns how many ran.</summary>
        public static int RunPendingEvents(UIApplication application)
        {
            int count = 0;
            while (Pending.Count > 0)
            {
                var next = Pending[0];
                Pending.RemoveAt(0);
                next._handler.Execute(application);
                count++;
            }
            return count;
        }
    }
}

namespace Autodesk.Revit.UI.Events
{
    using Autodesk.Revit.DB;

    public class IdlingEventArgs : EventArgs
    {
        internal bool RaiseWithoutDelay { get; private set; }
        public void SetRaiseWithoutDelay() => RaiseWithoutDelay = true;
    }

    public class ViewActivatedEventArgs : EventArgs { }
}

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual, ReadOnly }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { Mode = mode; }
        public TransactionMode Mode { get; }
    }
}

namespace Autodesk.Revit.Exceptions
{
    public class ApplicationException : System.ApplicationException
    {
        public ApplicationException() { }
        public ApplicationException(string message) : base(message) { }
    }

    /// <summary>Thrown when the user cancels a pick (Esc); the stand-in throws it when the pick queue is empty.</summary>
    public class OperationCanceledException : ApplicationException
    {
        public OperationCanceledException() : base("The user aborted the pick operation.") { }
        public OperationCanceledException(string message) : base(message) { }
    }
}
