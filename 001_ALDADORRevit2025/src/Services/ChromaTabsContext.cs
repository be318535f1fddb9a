/*
 * Caches, for each open non-linked document, a list of RevitViewInfo records describing its views
 * and their browser folder paths, and publishes them flattened into one read-only list. Invalidate
 * marks a document dirty and clears the throttle. Refresh runs at most once every 1.5 seconds: it
 * rebuilds only new or dirty documents, drops closed ones, tracks the active document, and asks
 * ChromaTabsManager to reapply colors whenever anything changed. ReadDocument and
 * GetDocumentPointer gather each snapshot, and Clear empties the caches. All state is static and
 * unsynchronized.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ALDADOR.Core.Models;
using ALDADOR.UI.Utils;

namespace ALDADOR.Revit2025.Services;

/// <summary>
/// Keeps a throttled snapshot of the views of all open documents for ChromaTabs.
/// Reads from the Revit API must happen on the main API thread.
/// </summary>
internal static class ChromaTabsContext
{
    /// <summary>
    /// Snapshot of one document: its normalized key, its title and the view records read the last
    /// time it was rebuilt.
    /// </summary>
    private sealed class DocumentCache
    {
        public string DocKey = "";
        public string Title = "";
        public List<RevitViewInfo> Views = new();
    }

    /// <summary>
    /// Snapshots in the order they were built. A rebuilt document is removed and appended, so its
    /// views move to the end of the published list.
    /// </summary>
    private static readonly List<DocumentCache> Documents = new();
    /// <summary>
    /// Keys of documents that must be re-read on the next Refresh. Matching ignores case, like
    /// every key comparison in this class.
    /// </summary>
    private static readonly HashSet<string> Dirty = new(System.StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Published list. It is replaced rather than edited, so a reference a caller already holds
    /// never changes.
    /// </summary>
    private static IReadOnlyList<RevitViewInfo> _views = new List<RevitViewInfo>();
    private static string? _activeDocKey;
    /// <summary>
    /// Earliest UTC time at which Refresh may run again. MinValue lets the first call, and any call
    /// after Invalidate, through at once.
    /// </summary>
    private static DateTime _nextRefresh = DateTime.MinValue;
    /// <summary>
    /// Forces the next completed Refresh to republish and request recoloring even if no document
    /// changed. It starts true, so the first Refresh always publishes.
    /// </summary>
    private static bool _refreshPending = true;
    /// <summary>
    /// Set after the first failed native-pointer lookup so that the diagnostics are written only
    /// once.
    /// </summary>
    private static bool _pointerWarning;

    public static IReadOnlyList<RevitViewInfo> Views => _views;
    /// <summary>
    /// Returns a copy, so callers may change the list without touching the published snapshot.
    /// </summary>
    public static List<RevitViewInfo> GetOpenViews() =>
        new(_views);

    /// <summary>
    /// Key is the lowercased path, or the lowercased title when the path is empty or unreadable, or
    /// empty for a null or invalid document. For example, an unsaved document titled "Project1"
    /// gets the key "project1". Documents with an empty key are skipped.
    /// </summary>
    private static string GetDocKey(Document? doc)
    {
        if (doc is null || !doc.IsValidObject) return string.Empty;
        string path = "";
        try { path = doc.PathName ?? ""; }
        catch { /* Some hosted documents have no stable filesystem path. */ }
        string title = "";
        try { title = doc.Title ?? ""; }
        catch { /* The document title is still a useful fallback. */ }
        return string.IsNullOrEmpty(path) ? title.ToLowerInvariant() : path.ToLowerInvariant();
    }

    /// <summary>
    /// With a document, marks just that document for re-reading; with none, only forces a
    /// republish. Either way the throttle is cleared, so the next Refresh runs immediately.
    /// </summary>
    public static void Invalidate(Document? document = null)
    {
        if (document is not null)
        {
            string key = GetDocKey(document);
            if (!string.IsNullOrEmpty(key)) Dirty.Add(key);
        }
        _refreshPending = true;
        _nextRefresh = DateTime.MinValue;
    }

    /// <summary>
    /// A call within 1.5 seconds of the last run returns without work. For example, a run at 0 s
    /// sets the next slot to 1.5 s, so a call at 1.0 s does nothing unless Invalidate ran in
    /// between.
    /// </summary>
    public static void Refresh(UIApplication application)
    {
        if (DateTime.UtcNow < _nextRefresh)
            return;
        _nextRefresh = DateTime.UtcNow.AddSeconds(1.5);
        try
        {
            var open = application.Application.Documents.Cast<Document>()
                .Where(d => d.IsValidObject && !d.IsLinked).ToList();
            HashSet<string> openKeys = new(
                open.Select(GetDocKey).Where(k => !string.IsNullOrEmpty(k)),
                System.StringComparer.OrdinalIgnoreCase);
            // Dirty marks for closed documents are discarded, keeping the set limited to open
            // documents.
            Dirty.RemoveWhere(k => !openKeys.Contains(k));
            bool changed = _refreshPending;
            _refreshPending = false;
            // ToList takes a copy so that closed snapshots can be removed from Documents during
            // the loop.
            foreach (var closed in Documents.Where(c => !openKeys.Contains(c.DocKey)).ToList())
            {
                Documents.Remove(closed);
                changed = true;
            }
            foreach (var document in open)
            {
                string docKey = GetDocKey(document);
                if (string.IsNullOrEmpty(docKey)) continue;
                var cache = Documents.FirstOrDefault(c =>
                    string.Equals(c.DocKey, docKey, System.StringComparison.OrdinalIgnoreCase));
                // Only documents with no snapshot or with a dirty mark are read. All others keep
                // their cached views, including their IsActive flags.
                if (cache is null || Dirty.Contains(docKey))
                {
                    // If one document fails to read, the error is logged and its old snapshot and
                    // dirty mark stay, so it is retried later while other documents still update.
                    try
                    {
                        var replacement = new DocumentCache
                        {
                            DocKey = docKey,
                            Title = document.Title,
                            Views = ReadDocument(document)
                        };
                        if (cache is not null) Documents.Remove(cache);
                        Documents.Add(replacement);
                        Dirty.Remove(docKey);
                        changed = true;
                    }
                    catch (System.Exception ex)
                    {
                        ChromaTabsDiagnostics.Write("Document snapshot: " + ex.Message);
                    }
                }
            }
            // A switch of the active document counts as a change and triggers recoloring even when
            // no view list was rebuilt.
            string? activeKey = GetDocKey(application.ActiveUIDocument?.Document);
            if (!string.Equals(_activeDocKey, activeKey, System.StringComparison.OrdinalIgnoreCase))
            {
                _activeDocKey = activeKey;
                changed = true;
            }
            if (changed)
            {
                _views = Documents.SelectMany(c => c.Views).ToList().AsReadOnly();
                ChromaTabsManager.Instance.RequestApplyColors();
            }
        }
        catch (System.Exception ex)
        {
            // On failure the pending flag is set again so that a later run republishes. The
            // 1.5-second throttle still applies.
            _refreshPending = true;
            ChromaTabsDiagnostics.Write("API snapshot: " + ex.Message);
        }
    }

    /// <summary>
    /// Builds one record per view, skipping invalid views, templates, and browser and internal
    /// views. Family documents get no browser organization, so their paths fall back to the view
    /// type name.
    /// </summary>
    private static List<RevitViewInfo> ReadDocument(Document document)
    {
        long documentPointer = GetDocumentPointer(document);
        bool family = document.IsFamilyDocument;
        string title = document.Title;
        // This key keeps the original casing of the path or title, unlike the lowercased key from
        // GetDocKey.
        string key = !string.IsNullOrEmpty(document.PathName) ? document.PathName : title;
        BrowserOrganization? viewBrowser = null;
        BrowserOrganization? sheetBrowser = null;
        if (!family)
        {
            try { viewBrowser = BrowserOrganization.GetCurrentBrowserOrganizationForViews(document); } catch { /* Browser paths are optional metadata. */ }
            try { sheetBrowser = BrowserOrganization.GetCurrentBrowserOrganizationForSheets(document); } catch { /* Sheet paths are optional metadata. */ }
        }
        var views = new List<RevitViewInfo>();
        // A using statement on a null resource is allowed and disposes nothing, so family
        // documents need no separate branch.
        using (viewBrowser)
        using (sheetBrowser)
        using (var collector = new FilteredElementCollector(document))
        foreach (View view in collector.OfClass(typeof(View)))
        {
            if (!view.IsValidObject || view.IsTemplate ||
                view.ViewType == ViewType.ProjectBrowser ||
                view.ViewType == ViewType.SystemBrowser ||
                view.ViewType == ViewType.Internal)
                continue;
            // Folder names in the order GetFolderItems returns them. For example, ["Arquitetura",
            // "Plantas"] gives Category "Arquitetura", Subcategory "Plantas" and FullBrowserPath
            // "Arquitetura / Plantas". With no folders, both categories are empty and the path is
            // the view type name, such as "FloorPlan".
            var path = new List<string>();
            try
            {
                var browser = view is ViewSheet ? sheetBrowser : viewBrowser;
                if (browser is not null)
                {
                    var items = browser.GetFolderItems(view.Id);
                    foreach (var item in items)
                    using (item) path.Add(item.Name);
                }
            }
            catch { /* Category/Subcategory remain safe defaults. */ }
            views.Add(new RevitViewInfo
            {
                Title = view.Title, ViewName = view.Name,
                Category = path.FirstOrDefault() ?? "",
                Subcategory = path.Skip(1).FirstOrDefault() ?? "",
                FullBrowserPath = path.Count > 0 ? string.Join(" / ", path) : view.ViewType.ToString(),
                ViewType = view.ViewType.ToString(), IsFamily = family,
                DocumentPointer = documentPointer, DocumentTitle = title, DocumentKey = key,
                ViewId = view.Id.Value, IsActive = document.ActiveView?.Id == view.Id
            });
        }
        return views;
    }

    /// <summary>
    /// Reads a native document pointer by reflection, calling getMFCDoc and then GetPointerValue on
    /// its result. Returns it as a 64-bit number, or 0 when a method is missing, throws or returns
    /// no nint. In that case 0 stands for no native identity.
    /// </summary>
    private static long GetDocumentPointer(Document document)
    {
        try
        {
            var mfc = document.GetType().GetMethod("getMFCDoc",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public |
                System.Reflection.BindingFlags.NonPublic)?.Invoke(document, null);
            object? pointer = mfc?.GetType().GetMethod("GetPointerValue",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public |
                System.Reflection.BindingFlags.NonPublic)?.Invoke(mfc, null);
            if (pointer is nint native) return native.ToInt64();
        }
        catch (System.Exception ex)
        {
            if (!_pointerWarning)
                ChromaTabsDiagnostics.Write(
                    "Native document identity unavailable: " + ex.Message);
        }
        // Reached on every failure path. The flag limits both this message and the exception
        // message above to the first failure.
        if (!_pointerWarning)
            ChromaTabsDiagnostics.Write(
                "Native document identity unavailable; only unambiguous titles can be matched.");
        _pointerWarning = true;
        return 0;
    }

    /// <summary>
    /// Drops every snapshot and mark and forces a republish, so the next Refresh that passes the
    /// throttle re-reads every open document. The throttle time and the pointer-warning flag are
    /// kept.
    /// </summary>
    public static void Clear()
    {
        Documents.Clear();
        Dirty.Clear();
        _views = new List<RevitViewInfo>();
        _activeDocKey = null;
        _refreshPending = true;
    }
}
