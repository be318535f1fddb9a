/*
 * Stand-in for Revit's API (RevitAPI.dll, Autodesk.Revit.ApplicationServices): the session objects
 * the add-in reads, and the document events its start subscribes to.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.ApplicationServices
{
    public class Application
    {
        internal Application() { }
        /// <summary>
        /// Every property in this file throws instead of returning Revit's values.
        /// </summary>
        public DocumentSet Documents => throw StandIn.Unavailable();
        public string Username => throw StandIn.Unavailable();
    }

    public class ControlledApplication
    {
        internal ControlledApplication() { }
        public string VersionNumber => throw StandIn.Unavailable();

        /// <summary>
        /// Nothing here raises these events. Revit raises them as documents are opened, created,
        /// saved as, closing, closed or changed.
        /// </summary>
        public event EventHandler<DocumentOpenedEventArgs> DocumentOpened;
        public event EventHandler<DocumentCreatedEventArgs> DocumentCreated;
        public event EventHandler<DocumentSavedAsEventArgs> DocumentSavedAs;
        public event EventHandler<DocumentClosingEventArgs> DocumentClosing;
        public event EventHandler<DocumentClosedEventArgs> DocumentClosed;
        public event EventHandler<DocumentChangedEventArgs> DocumentChanged;
    }
}

namespace Autodesk.Revit.DB.Events
{
    public class RevitAPIEventArgs : EventArgs
    {
        protected RevitAPIEventArgs() { }
    }

    public class RevitAPIPreDocEventArgs : RevitAPIEventArgs
    {
        protected RevitAPIPreDocEventArgs() { }
        public Document Document => throw StandIn.Unavailable();
    }

    public class RevitAPIPostDocEventArgs : RevitAPIEventArgs
    {
        protected RevitAPIPostDocEventArgs() { }
        public Document Document => throw StandIn.Unavailable();
    }

    public class DocumentOpenedEventArgs : RevitAPIPostDocEventArgs { internal DocumentOpenedEventArgs() { } }
    public class DocumentCreatedEventArgs : RevitAPIPostDocEventArgs { internal DocumentCreatedEventArgs() { } }
    public class DocumentSavedAsEventArgs : RevitAPIPostDocEventArgs { internal DocumentSavedAsEventArgs() { } }
    public class DocumentClosingEventArgs : RevitAPIPreDocEventArgs { internal DocumentClosingEventArgs() { } }
    public class DocumentClosedEventArgs : RevitAPIEventArgs { internal DocumentClosedEventArgs() { } }

    public class DocumentChangedEventArgs : RevitAPIEventArgs
    {
        internal DocumentChangedEventArgs() { }
        public Document GetDocument() => throw StandIn.Unavailable();
    }
}
