// Stand-in for Revit's RevitAPIUI.dll. Revit is the host program and is not rebuilt: these are only
// the members that the add-in calls, named as Revit names them, plus the few public members that a
// host (stubs/RevitHost, or a test) uses to play Revit's part: raising Idling and external events,
// and reaching the registered panes and ribbon buttons.
using System.Windows;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public class ExternalCommandData(UIApplication application)
    {
        public UIApplication Application { get; } = application;
    }

    public class UIDocument(Document document)
    {
        public Document Document { get; } = document;
        public Selection.Selection Selection { get; } = new();

        public View ActiveView
        {
            get => Document.ActiveView!;
            set => Document.ActiveView = value;
        }
    }

    public class UIApplication(ApplicationServices.Application application)
    {
        /// <summary>Host side: the panes that add-ins registered.</summary>
        public Dictionary<DockablePaneId, DockablePane> Panes { get; } = new();

        public ApplicationServices.Application Application { get; } = application;
        public UIDocument? ActiveUIDocument { get; set; }

        public DockablePane GetDockablePane(DockablePaneId id) => Panes[id];
    }

    /// <summary>What an add-in sees of Revit at start-up; the host raises its events.</summary>
    public class UIControlledApplication(UIApplication uiApplication)
    {
        private readonly HashSet<string> _tabs = new();

        public event EventHandler<IdlingEventArgs>? Idling;
        public event EventHandler<ThemeChangedEventArgs>? ThemeChanged;

        public List<RibbonPanel> RibbonPanels { get; } = new();

        public void CreateRibbonTab(string tabName)
        {
            if (!_tabs.Add(tabName))
            {
                throw new Exceptions.ArgumentException($"Tab {tabName} already exists.");
            }
        }

        /// <summary>
        /// No check is made that the tab was created or that the panel name is new within the tab;
        /// Revit throws its ArgumentException in both cases.
        /// </summary>
        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            var panel = new RibbonPanel(tabName, panelName);
            RibbonPanels.Add(panel);
            return panel;
        }

        public void RegisterDockablePane(DockablePaneId id, string title, IDockablePaneProvider provider)
        {
            var data = new DockablePaneProviderData();
            provider.SetupDockablePane(data);
            uiApplication.Panes.Add(id, new DockablePane(title, data.FrameworkElement));
        }

        /// <summary>Host side: raises Idling with the UIApplication as sender, as Revit does.</summary>
        public bool RaiseIdling()
        {
            var args = new IdlingEventArgs();
            Idling?.Invoke(uiApplication, args);
            return args.RaiseWithoutDelay;
        }

        /// <summary>Host side: the UI theme changed to <paramref name="theme"/>.</summary>
        public void RaiseThemeChanged(UITheme theme)
        {
            UIThemeManager.CurrentTheme = theme;
            ThemeChanged?.Invoke(this, new ThemeChangedEventArgs(ThemeType.UI));
        }
    }

    public class RibbonPanel(string tabName, string name)
    {
        public string TabName { get; } = tabName;
        public string Name { get; } = name;
        public List<PushButtonData> Items { get; } = new();

        public RibbonItem AddItem(PushButtonData itemData)
        {
            Items.Add(itemData);
            return new RibbonItem();
        }
    }

    public class RibbonItem;

    public class PushButtonData(string name, string text, string assemblyName, string className)
    {
        public string Name { get; } = name;
        public string Text { get; } = text;
        public string AssemblyName { get; } = assemblyName;
        public string ClassName { get; } = className;
        public string? ToolTip { get; set; }
        public ImageSource? LargeImage { get; set; }
        public ImageSource? Image { get; set; }
    }

    public enum TaskDialogResult { None = 0, Ok = 1 }

    public static class TaskDialog
    {
        /// <summary>No dialog window here: the message goes to standard output.</summary>
        public static TaskDialogResult Show(string title, string mainInstruction)
        {
            Console.WriteLine($"[{title}] {mainInstruction}");
            return TaskDialogResult.Ok;
        }
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    /// <summary>Raise queues the handler; the host runs the queue on its API thread.</summary>
    public sealed class ExternalEvent : IDisposable
    {
        private static readonly List<ExternalEvent> Raised = new();
        private readonly IExternalEventHandler _handler;
        private bool _disposed;

        private ExternalEvent(IExternalEventHandler handler) => _handler = handler;

        public static ExternalEvent Create(IExternalEventHandler handler) => new(handler);

        /// <summary>
        /// Raise returns nothing here, whereas Revit's Raise returns an ExternalEventRequest that
        /// says whether the request was accepted, was already pending or was denied.
        /// </summary>
        public void Raise()
        {
            lock (Raised)
            {
                if (!_disposed && !Raised.Contains(this))
                {
                    Raised.Add(this);
                }
            }
        }

        public void Dispose() => _disposed = true;

        /// <summary>Host side: runs every raised handler once.</summary>
        public static void RunRaised(UIApplication app)
        {
            ExternalEvent[] pending;
            lock (Raised)
            {
                pending = Raised.ToArray();
                Raised.Clear();
            }

            foreach (var externalEvent in pending.Where(e => !e._disposed))
            {
                externalEvent._handler.Execute(app);
            }
        }
    }

    public sealed class DockablePaneId(Guid guid) : IEquatable<DockablePaneId>
    {
        public Guid Guid { get; } = guid;
        public bool Equals(DockablePaneId? other) => other is not null && other.Guid == Guid;
        public override bool Equals(object? obj) => Equals(obj as DockablePaneId);
        public override int GetHashCode() => Guid.GetHashCode();
    }

    public class DockablePaneProviderData
    {
        public FrameworkElement? FrameworkElement { get; set; }
    }

    public interface IDockablePaneProvider
    {
        void SetupDockablePane(DockablePaneProviderData data);
    }

    public class DockablePane(string title, FrameworkElement? content)
    {
        public string Title { get; } = title;
        public FrameworkElement? Content { get; } = content;
        public bool IsShown { get; private set; }

        /// <summary>Host side: raised when the add-in asks for the pane to show.</summary>
        public event EventHandler? Showing;

        public void Show()
        {
            IsShown = true;
            Showing?.Invoke(this, EventArgs.Empty);
        }
    }

    public enum UITheme { Light, Dark }

    public static class UIThemeManager
    {
        public static UITheme CurrentTheme { get; set; } = UITheme.Light;
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public class Selection
    {
        private ICollection<ElementId> _ids = new List<ElementId>();

        public ICollection<ElementId> GetElementIds() => new List<ElementId>(_ids);
        public void SetElementIds(ICollection<ElementId> elementIds) => _ids = new List<ElementId>(elementIds);
    }
}

namespace Autodesk.Revit.UI.Events
{
    public class IdlingEventArgs : EventArgs
    {
        internal bool RaiseWithoutDelay { get; private set; }
        public void SetRaiseWithoutDelay() => RaiseWithoutDelay = true;
    }

    public enum ThemeType { UI, Canvas }

    public class ThemeChangedEventArgs(ThemeType themeChangedType) : EventArgs
    {
        public ThemeType ThemeChangedType { get; } = themeChangedType;
    }
}
