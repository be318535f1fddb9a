/*
 * Stand-in for Revit's API (RevitAPIUI.dll, Autodesk.Revit.UI): the add-in's entry interfaces,
 * the application and document handles, the ribbon, the dockable pane, external events and the
 * dialogs, with only the members the add-in calls. Enum values are Revit 2025's. Plain data
 * (button data, pane setup) is kept; anything that needs Revit throws.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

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

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public class ExternalCommandData
    {
        internal ExternalCommandData() { }
        public UIApplication Application => throw StandIn.Unavailable();
    }

    public class UIApplication
    {
        internal UIApplication() { }
        public Autodesk.Revit.ApplicationServices.Application Application => throw StandIn.Unavailable();
        public UIDocument ActiveUIDocument => throw StandIn.Unavailable();
        public DockablePane GetDockablePane(DockablePaneId id) => throw StandIn.Unavailable();
    }

    public class UIDocument
    {
        internal UIDocument() { }
        public Document Document => throw StandIn.Unavailable();
        public Selection.Selection Selection => throw StandIn.Unavailable();
        public void PromptForFamilyInstancePlacement(FamilySymbol familySymbol) => throw StandIn.Unavailable();
    }

    public class UIControlledApplication
    {
        internal UIControlledApplication() { }
        public Autodesk.Revit.ApplicationServices.ControlledApplication ControlledApplication => throw StandIn.Unavailable();
        public void CreateRibbonTab(string tabName) => throw StandIn.Unavailable();
        public List<RibbonPanel> GetRibbonPanels(string tabName) => throw StandIn.Unavailable();
        public RibbonPanel CreateRibbonPanel(string tabName, string panelName) => throw StandIn.Unavailable();
        public void RegisterDockablePane(DockablePaneId id, string title, IDockablePaneProvider provider) => throw StandIn.Unavailable();

        /// <summary>Raised by Revit when it is idle; the sender is the UIApplication.</summary>
        public event EventHandler<Events.IdlingEventArgs> Idling;
        /// <summary>
        /// No code here raises either event, so handlers attached to Idling or ViewActivated never
        /// run, while Revit raises both while it is running.
        /// </summary>
        public event EventHandler<Events.ViewActivatedEventArgs> ViewActivated;
    }

    public class RibbonPanel
    {
        internal RibbonPanel() { }
        public string Name => throw StandIn.Unavailable();
        public RibbonItem AddItem(RibbonItemData itemData) => throw StandIn.Unavailable();
    }

    public class RibbonItem { internal RibbonItem() { } }

    public abstract class ItemData
    {
        public string ToolTip { get; set; }
    }

    public abstract class RibbonItemData : ItemData
    {
        public string LongDescription { get; set; }
    }

    public abstract class ButtonData : RibbonItemData
    {
        public System.Windows.Media.ImageSource Image { get; set; }
        public System.Windows.Media.ImageSource LargeImage { get; set; }
    }

    public class PushButtonData : ButtonData
    {
        /// <summary>
        /// All four arguments are ignored here. Revit's PushButtonData keeps them as the button's
        /// name, text, assembly path and command class name.
        /// </summary>
        public PushButtonData(string name, string text, string assemblyName, string className) { }
    }

    public class DockablePaneId
    {
        /// <summary>
        /// The Guid is dropped here. Revit's DockablePaneId keeps it and exposes it through its
        /// Guid property.
        /// </summary>
        public DockablePaneId(Guid guid) { }
    }

    public class DockablePane
    {
        internal DockablePane() { }
        public bool IsShown() => throw StandIn.Unavailable();
        public void Show() => throw StandIn.Unavailable();
        public void Hide() => throw StandIn.Unavailable();
    }

    public interface IDockablePaneProvider
    {
        void SetupDockablePane(DockablePaneProviderData data);
    }

    public class DockablePaneProviderData
    {
        internal DockablePaneProviderData() { }
        public System.Windows.FrameworkElement FrameworkElement { get; set; }
        public DockablePaneState InitialState { get; set; }
    }

    public class DockablePaneState
    {
        public DockPosition DockPosition { get; set; }
    }

    public enum DockPosition { Top = 59419, Left = 59420, Right = 59421, Bottom = 59422, Floating = 59423, Tabbed = 59424 }

    /// <summary>
    /// Only None is declared here. Revit's TaskDialogResult also has a value for each standard
    /// button, such as Ok and Cancel.
    /// </summary>
    public enum TaskDialogResult { None = 0 }

    public class TaskDialog
    {
        internal TaskDialog() { }
        public static TaskDialogResult Show(string title, string mainInstruction) => throw StandIn.Unavailable();
    }

    /// <summary>
    /// Only Accepted is declared here. Revit can also return Pending, Denied and TimedOut from
    /// Raise.
    /// </summary>
    public enum ExternalEventRequest { Accepted = 0 }

    public class ExternalEvent
    {
        internal ExternalEvent() { }
        public static ExternalEvent Create(IExternalEventHandler handler) => throw StandIn.Unavailable();
        public ExternalEventRequest Raise() => throw StandIn.Unavailable();
    }

    public enum ItemSelectionDialogResult { Confirmed = 0, Canceled = 1 }

    public class ColorSelectionDialog : IDisposable
    {
        public ColorSelectionDialog() => throw StandIn.Unavailable();
        public Color OriginalColor { set => throw StandIn.Unavailable(); }
        public Color SelectedColor => throw StandIn.Unavailable();
        public ItemSelectionDialogResult Show() => throw StandIn.Unavailable();
        public void Dispose() { }
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType { Nothing = 0, Element = 1, PointOnElement = 2, Edge = 3, Face = 4, LinkedElement = 5, Subelement = 6 }

    public class Selection
    {
        internal Selection() { }
        public Reference PickObject(ObjectType objectType, string statusPrompt) => throw StandIn.Unavailable();
    }
}

namespace Autodesk.Revit.UI.Events
{
    public class IdlingEventArgs : Autodesk.Revit.DB.Events.RevitAPIEventArgs
    {
        internal IdlingEventArgs() { }
    }

    public class ViewActivatedEventArgs : Autodesk.Revit.DB.Events.RevitAPIPostDocEventArgs
    {
        internal ViewActivatedEventArgs() { }
        public View CurrentActiveView => throw StandIn.Unavailable();
    }
}
