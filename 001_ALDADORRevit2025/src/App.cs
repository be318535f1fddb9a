/*
 * The add-in's start in Revit (ALDADOR.addin names this class). OnStartup reads the running Revit
 * version, records the add-in's folder for UpdateService, creates the Revit bridge there (its
 * external events need Revit's API context) and hands it to the UI through RevitBridge.Current,
 * registers the ALDADOR dockable pane, builds the ribbon and subscribes to Revit's events: Idling
 * keeps ActiveDocument/ActiveView current and refreshes the ChromaTabs snapshot; view activation
 * and document open/create/save-as/close/change invalidate that snapshot and raise the bridge's
 * ViewStateChanged. OnShutdown undoes all of it.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using ALDADOR.Core.Constants;
using ALDADOR.Core.Services;
using ALDADOR.Revit2025.Services;
using ALDADOR.UI.Views;

namespace ALDADOR.Revit2025
{
    public class App : IExternalApplication
    {
        /// <summary>Year of the running Revit (2025, 2026…); 2025 until startup reads it.</summary>
        public static int RevitVersion { get; private set; } = 2025;

        /// <summary>
        /// Last active document and view, captured inside Revit's API callbacks so the UI thread
        /// can read them; null when no document is open.
        /// </summary>
        public static Document? ActiveDocument { get; private set; }
        public static View? ActiveView { get; private set; }

        public static RevitBridgeService? Bridge { get; private set; }

        public Result OnStartup(UIControlledApplication application)
        {
            try
            {
                RevitVersion = int.TryParse(application.ControlledApplication.VersionNumber, out int version) ? version : 2025;

                // The folder a downloaded update is installed into when the page next loads.
                UpdateService.Instance.SaveInstallPath(System.IO.Path.GetDirectoryName(typeof(App).Assembly.Location)!);

                Bridge = new RevitBridgeService();
                RevitBridge.Current = Bridge;

                application.RegisterDockablePane(
                    new DockablePaneId(DockablePaneConstants.PaneGuid),
                    DockablePaneConstants.PaneTitle,
                    new MainPaneProvider());

                RibbonBuilder.CreateRibbon(application);

                application.Idling += OnIdling;
                application.ViewActivated += OnViewActivated;
                var controlled = application.ControlledApplication;
                controlled.DocumentOpened += OnDocumentEvent;
                controlled.DocumentCreated += OnDocumentEvent;
                controlled.DocumentSavedAs += OnDocumentEvent;
                controlled.DocumentClosing += OnDocumentClosing;
                controlled.DocumentClosed += OnDocumentClosed;
                controlled.DocumentChanged += OnDocumentChanged;
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                TaskDialog.Show("ALDADOR - Erro", "Erro ao iniciar o ALDADOR: " + ex.Message);
                return Result.Failed;
            }
        }

        public Result OnShutdown(UIControlledApplication application)
        {
            application.Idling -= OnIdling;
            application.ViewActivated -= OnViewActivated;
            var controlled = application.ControlledApplication;
            controlled.DocumentOpened -= OnDocumentEvent;
            controlled.DocumentCreated -= OnDocumentEvent;
            controlled.DocumentSavedAs -= OnDocumentEvent;
            controlled.DocumentClosing -= OnDocumentClosing;
            controlled.DocumentClosed -= OnDocumentClosed;
            controlled.DocumentChanged -= OnDocumentChanged;

            ChromaTabsContext.Clear();
            RevitBridge.Current = null;
            Bridge = null;
            ActiveDocument = null;
            ActiveView = null;
            return Result.Succeeded;
        }

        private static void OnIdling(object? sender, IdlingEventArgs e)
        {
            var uiapp = (UIApplication)sender!;
            ActiveDocument = uiapp.ActiveUIDocument?.Document;
            ActiveView = ActiveDocument?.ActiveView;
            // Throttles itself (1.5 s) and repaints the tabs only when something changed.
            ChromaTabsContext.Refresh(uiapp);
        }

        private static void OnViewActivated(object? sender, ViewActivatedEventArgs e)
        {
            ActiveDocument = e.Document;
            ActiveView = e.CurrentActiveView;
            // Each view snapshot records IsActive, so the document is read again on the next Idling.
            ChromaTabsContext.Invalidate(e.Document);
            Bridge?.NotifyViewStateChanged();
        }

        /// <summary>Opened, created or saved as (the path, and so the document key, changes).</summary>
        private static void OnDocumentEvent(object? sender, RevitAPIPostDocEventArgs e)
        {
            ChromaTabsContext.Invalidate(e.Document);
            Bridge?.NotifyViewStateChanged();
        }

        private static void OnDocumentClosing(object? sender, DocumentClosingEventArgs e)
        {
            if (ActiveDocument != null && ActiveDocument.Equals(e.Document))
            {
                ActiveDocument = null;
                ActiveView = null;
            }
        }

        private static void OnDocumentClosed(object? sender, DocumentClosedEventArgs e)
        {
            ChromaTabsContext.Invalidate();
            Bridge?.NotifyViewStateChanged();
        }

        /// <summary>Views may have been added, removed or renamed.</summary>
        private static void OnDocumentChanged(object? sender, DocumentChangedEventArgs e)
        {
            ChromaTabsContext.Invalidate(e.GetDocument());
            Bridge?.NotifyViewStateChanged();
        }

        /// <summary>Hands Revit the ALDADOR page for the dockable pane, docked on the right.</summary>
        private sealed class MainPaneProvider : IDockablePaneProvider
        {
            public void SetupDockablePane(DockablePaneProviderData data)
            {
                data.FrameworkElement = new MainDockablePageView();
                data.InitialState = new DockablePaneState { DockPosition = DockPosition.Right };
            }
        }
    }
}
