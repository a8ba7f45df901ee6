// Stand-in for Revit's API, written from this project's callers (not from Autodesk's API): ribbon
// items and dockable panes. They only hold what they are given.
using System.Windows;
using System.Windows.Media;

namespace Autodesk.Revit.UI
{
    public enum ContextualHelpType { Url, ContextId, ChmFile }

    public class ContextualHelp
    {
        public ContextualHelp(ContextualHelpType helpType, string helpPath) { HelpType = helpType; HelpPath = helpPath; }
        public ContextualHelpType HelpType { get; }
        public string HelpPath { get; }
    }

    public abstract class RibbonItemData
    {
        protected RibbonItemData(string name, string text) { Name = name; Text = text; }
        public string Name { get; }
        public string Text { get; set; }
        public string ToolTip { get; set; }
        public string LongDescription { get; set; }
        internal ContextualHelp ContextualHelp { get; private set; }
        public void SetContextualHelp(ContextualHelp contextualHelp) => ContextualHelp = contextualHelp;
        internal abstract RibbonItem CreateItem();
    }

    public abstract class ButtonData : RibbonItemData
    {
        protected ButtonData(string name, string text) : base(name, text) { }
        public ImageSource Image { get; set; }
        public ImageSource LargeImage { get; set; }
    }

    public class PushButtonData : ButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name, text)
        {
            AssemblyName = assemblyName; ClassName = className;
        }

        public string AssemblyName { get; }
        public string ClassName { get; }
        internal override RibbonItem CreateItem() => new PushButton(this);
    }

    public class PulldownButtonData : ButtonData
    {
        public PulldownButtonData(string name, string text) : base(name, text) { }
        internal override RibbonItem CreateItem() => new PulldownButton(this);
    }

    public class SplitButtonData : PulldownButtonData
    {
        public SplitButtonData(string name, string text) : base(name, text) { }
        internal override RibbonItem CreateItem() => new SplitButton(this);
    }

    public abstract class RibbonItem
    {
        internal RibbonItem(RibbonItemData data)
        {
            Name = data.Name; Data = data;
        }

        public string Name { get; }
        /// <summary>Host side: what the item was made from.</summary>
        public RibbonItemData Data { get; }
        public bool Visible { get; set; } = true;
    }

    public abstract class RibbonButton : RibbonItem
    {
        internal RibbonButton(ButtonData data) : base(data) { }
    }

    public class PushButton : RibbonButton
    {
        internal PushButton(PushButtonData data) : base(data) { }
    }

    public class PulldownButton : RibbonButton
    {
        private readonly List<PushButton> _items = new();
        internal PulldownButton(PulldownButtonData data) : base(data) { }

        public PushButton AddPushButton(PushButtonData buttonData)
        {
            if (_items.Any(i => i.Name == buttonData.Name)) throw new ArgumentException($"Button {buttonData.Name} already exists.", nameof(buttonData));
            var button = new PushButton(buttonData);
            _items.Add(button);
            return button;
        }

        /// <summary>Host side: the buttons added.</summary>
        public IReadOnlyList<PushButton> Items => _items;
    }

    public class SplitButton : PulldownButton
    {
        internal SplitButton(SplitButtonData data) : base(data) { }
    }

    public class RibbonPanel
    {
        private readonly List<RibbonItem> _items = new();
        internal RibbonPanel(string tab, string name) { Tab = tab; Name = name; Title = name; }

        internal string Tab { get; }
        public string Name { get; }
        public string Title { get; set; }
        public bool Visible { get; set; } = true;

        public RibbonItem AddItem(RibbonItemData itemData)
        {
            if (_items.Any(i => i.Name == itemData.Name)) throw new ArgumentException($"Item {itemData.Name} already exists in the panel.", nameof(itemData));
            var item = itemData.CreateItem();
            _items.Add(item);
            return item;
        }

        /// <summary>Host side: the items added.</summary>
        public IReadOnlyList<RibbonItem> Items => _items;
    }

    public class DockablePaneId
    {
        public DockablePaneId(Guid guid) { Guid = guid; }
        public Guid Guid { get; }
    }

    public enum DockPosition { Top, Left, Right, Bottom, Floating, Tabbed }

    public class DockablePaneState
    {
        public DockPosition DockPosition { get; set; } = DockPosition.Tabbed;
    }

    public class DockablePaneProviderData
    {
        public FrameworkElement FrameworkElement { get; set; }
        public DockablePaneState InitialState { get; set; }
    }

    public interface IDockablePaneProvider
    {
        void SetupDockablePane(DockablePaneProviderData data);
    }

    /// <summary>A pane registered with the application; the provider is asked for its content when it is registered.</summary>
    public class DockablePane
    {
        private bool _shown;

        private DockablePane(DockablePaneId id, string title, DockablePaneProviderData data)
        {
            Id = id; Title = title; Data = data; _shown = true;
        }

        public DockablePaneId Id { get; }
        /// <summary>Host side: the title it was registered with.</summary>
        public string Title { get; }
        /// <summary>Host side: what the provider set up (content and initial state).</summary>
        public DockablePaneProviderData Data { get; }

        public bool IsShown() => _shown;
        /// <summary>
        /// Show and Hide only set the flag that IsShown returns, and nothing is displayed. In Revit
        /// they open or close the pane in the user interface.
        /// </summary>
        public void Show() => _shown = true;
        public void Hide() => _shown = false;

        internal static void Register(Autodesk.Revit.ApplicationServices.Application application, DockablePaneId id, string title, IDockablePaneProvider provider)
        {
            if (application.DockablePanes.ContainsKey(id.Guid)) throw new ArgumentException("A pane with this id is already registered.", nameof(id));
            var data = new DockablePaneProviderData();
            provider.SetupDockablePane(data);
            application.DockablePanes[id.Guid] = new DockablePane(id, title, data);
        }

        internal static DockablePane Find(Autodesk.Revit.ApplicationServices.Application application, DockablePaneId id) =>
            application.DockablePanes.TryGetValue(id.Guid, out var pane) ? pane : throw new ArgumentException("No pane with this id is registered.", nameof(id));
    }
}
