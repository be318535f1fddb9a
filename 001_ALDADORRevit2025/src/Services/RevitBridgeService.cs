/*
 * Turns requests from the Core layer into Revit work. Family load, family placement and texture
 * requests are each packed into a request object, queued on one of two external-event handlers,
 * and the matching event is raised. The caller gets back a task tied to that request, so the Revit
 * work can run later on Revit's own thread while the caller waits. The synchronous members read
 * the active document or view through App directly and turn any exception into false, null or a
 * fallback value. Open-view information comes from ChromaTabsContext, and ViewStateChanged fires
 * only when NotifyViewStateChanged is called.
 */
using System;
using System.Threading.Tasks;
using ALDADOR.Core.Models;
using ALDADOR.Core.Services;

namespace ALDADOR.Revit2025.Services
{
    /// <summary>
    /// Revit-side implementation of IRevitBridge.
    /// Raises Revit ExternalEvents so family loading always runs on the
    /// Revit UI thread (as required by the Revit API).
    /// </summary>
    public class RevitBridgeService : IRevitBridge, IChromaTabsContextProvider
    {
        /// <summary>
        /// Each external event is paired with its own handler, so family requests and texture
        /// requests are queued and dispatched separately and neither can wait behind the other's
        /// queue.
        /// </summary>
        private readonly Autodesk.Revit.UI.ExternalEvent      _externalEvent;
        private readonly FamilyLoadExternalHandler            _handler;
        private readonly Autodesk.Revit.UI.ExternalEvent      _textureExternalEvent;
        private readonly TextureApplyExternalHandler          _textureHandler;

        /// <summary>
        /// Nothing in this class raises this event except NotifyViewStateChanged, so subscribers
        /// hear of view changes only when some other code calls that method.
        /// </summary>
        public event EventHandler? ViewStateChanged;

        // Expõe versão REAL da API do Revit instalado (2025/2026/...)
        // para que AssetLibrary e outros componentes apontem pro schema correto.
        public int RevitVersion => App.RevitVersion;

        public RevitBridgeService()
        {
            _handler       = new FamilyLoadExternalHandler();
            // The event is created around the handler instance, so raising it runs that same
            // handler, which holds the queued requests.
            _externalEvent = Autodesk.Revit.UI.ExternalEvent.Create(_handler);
            _textureHandler = new TextureApplyExternalHandler();
            _textureExternalEvent = Autodesk.Revit.UI.ExternalEvent.Create(_textureHandler);
        }

        // ── IRevitBridge ──────────────────────────────────────────────────

        public Task<bool> LoadAndPlaceFamilyAsync(string rfaFilePath, AssetIdentity identity, string? familyName = null)
        {
            // A null familyName is stored as an empty string, so the request never carries a null
            // family name.
            var request = new FamilyLoadRequest
            {
                RfaFilePath = rfaFilePath,
                Identity    = identity,
                FamilyName  = familyName ?? string.Empty,
            };

            // Enqueue first so the handler sees the request when it fires
            _handler.Enqueue(request);
            _externalEvent.Raise();

            // The returned task is the request's own completion source. Nothing in this class
            // completes it, so its result depends entirely on the handler that received the
            // request.
            return request.CompletionSource.Task;
        }

        /// <summary>
        /// Returns true if a family with this name is already loaded in the active document.
        /// </summary>
        public bool IsFamilyLoaded(string familyName, string? assetCode = null)
        {
            // Any exception, including one from the lookup, yields false. A false result can
            // therefore mean either that the family is absent or that the check could not run.
            try
            {
                var doc = App.ActiveDocument;
                if (doc == null || !doc.IsValidObject) return false;

                // The lookup is a static call on the handler type and runs immediately on the
                // calling thread, unlike the queued requests, so the caller must be in a context
                // where the document can be read.
                var match = FamilyLoadExternalHandler.FindFamilyInDoc(doc, familyName, assetCode);
                return match != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Places an already-loaded family in the active document without downloading or loading anything.
        /// </summary>
        public Task<bool> PlaceExistingFamilyAsync(string familyName, string? assetCode = null)
        {
            // No file path is set and PlaceExistingOnly is true, which marks this request as
            // placement only. A null assetCode becomes an empty AssetCode on a new identity.
            var request = new FamilyLoadRequest
            {
                FamilyName       = familyName,
                PlaceExistingOnly = true,
                Identity         = new AssetIdentity { AssetCode = assetCode ?? string.Empty },
            };

            _handler.Enqueue(request);
            _externalEvent.Raise();

            return request.CompletionSource.Task;
        }

        public Task<bool> ApplyTextureToFaceAsync(BimTexture texture, string localAlbedoPath, string? localBumpPath = null)
        {
            // This is the legacy albedo-plus-bump form. The roughness, normal and displacement
            // paths stay null on this request.
            var request = new TextureApplyRequest
            {
                Texture         = texture,
                LocalAlbedoPath = localAlbedoPath,
                LocalBumpPath   = localBumpPath,
            };

            _textureHandler.Enqueue(request);
            _textureExternalEvent.Raise();

            return request.CompletionSource.Task;
        }

        /// <summary>Overload de bundle multi-mapa (PBR puro).</summary>
        public Task<bool> ApplyTextureToFaceAsync(BimTexture texture, TextureBundleResult bundle)
        {
            // AlbedoLocalPath obrigatório (sempre presente no bundle).
            var request = new TextureApplyRequest
            {
                Texture              = texture,
                LocalAlbedoPath      = bundle.AlbedoLocalPath,
                LocalBumpPath        = bundle.BumpLocalPath,         // null no PBR puro
                LocalRoughnessPath   = bundle.RoughnessLocalPath,
                LocalNormalPath      = bundle.NormalLocalPath,
                LocalDisplacementPath = bundle.DisplacementLocalPath,
            };

            // Both texture overloads go through the same handler and event, so bundle requests and
            // legacy requests share one queue.
            _textureHandler.Enqueue(request);
            _textureExternalEvent.Raise();

            return request.CompletionSource.Task;
        }

        /// <summary>
        /// The null-conditional invoke makes this a no-op when no one is subscribed.
        /// </summary>
        public void NotifyViewStateChanged() => ViewStateChanged?.Invoke(this, EventArgs.Empty);

        /// <summary>Snapshot das views capturadas no Idling — acessível da UI thread.</summary>
        public System.Collections.Generic.IReadOnlyList<ALDADOR.Core.Models.RevitViewInfo> ChromaTabsViews => ChromaTabsContext.Views;

        /// <summary>
        /// Unlike the ChromaTabsViews snapshot property, this method asks ChromaTabsContext for the
        /// open views at call time.
        /// </summary>
        public System.Collections.Generic.List<ALDADOR.Core.Models.RevitViewInfo> GetOpenViewsInfo()
            => ChromaTabsContext.GetOpenViews();

        public string? ShowColorDialog(string? currentHex)
        {
            try
            {
                var dlg = new Autodesk.Revit.UI.ColorSelectionDialog();
                // Pre-fill with current color if provided
                if (!string.IsNullOrWhiteSpace(currentHex))
                {
                    // Surrounding spaces and any leading '#' are removed. For example, " #1A2B3C "
                    // becomes "1A2B3C". Other lengths, such as the short form "FFF", skip
                    // pre-filling, and the dialog opens with its own default color.
                    var hex = currentHex.Trim().TrimStart('#');
                    if (hex.Length == 6)
                    {
                        // Each pair of characters is read as a base-16 byte: "1A" gives 26, "2B"
                        // gives 43 and "3C" gives 60. A non-hex pair throws, and the catch below
                        // logs it and returns null without showing the dialog.
                        byte r = Convert.ToByte(hex.Substring(0, 2), 16);
                        byte g = Convert.ToByte(hex.Substring(2, 2), 16);
                        byte b = Convert.ToByte(hex.Substring(4, 2), 16);
                        dlg.OriginalColor = new Autodesk.Revit.DB.Color(r, g, b);
                    }
                }

                var result = dlg.Show();
                // A result is returned only when the user confirmed and the chosen color is valid.
                // Cancelling falls through to return null.
                if (result == Autodesk.Revit.UI.ItemSelectionDialogResult.Confirmed && dlg.SelectedColor != null && dlg.SelectedColor.IsValid)
                {
                    // X2 formats each channel as two uppercase hex digits, so red 26, green 43 and
                    // blue 60 give "#1A2B3C", the same form this method accepts as input.
                    return $"#{dlg.SelectedColor.Red:X2}{dlg.SelectedColor.Green:X2}{dlg.SelectedColor.Blue:X2}";
                }
            }
            catch (Exception ex)
            {
                ALDADOR.UI.Utils.ChromaTabsDiagnostics.Write("ShowColorDialog error: " + ex.Message);
            }
            // Null means either cancel, an invalid color or an error, so callers cannot tell these
            // cases apart.
            return null;
        }

        // ── Autodesk identity & document activity ────────────────────────────

        /// <summary>
        /// Returns the Autodesk account name for the current Revit session.
        /// Priority: Application.Username → System.Environment.UserName.
        /// </summary>
        public string? AutodeskUsername
        {
            get
            {
                try
                {
                    // The environment user name is used when there is no active document, when
                    // Application or Username is null, or when reading them throws.
                    return App.ActiveDocument?.Application?.Username
                        ?? System.Environment.UserName;
                }
                catch { return System.Environment.UserName; }
            }
        }

        /// <summary>
        /// Captures a snapshot of the current active document and active view at call time.
        /// Must be invoked from the Revit UI thread (idling event or
        /// <c>Application.Dispatcher.BeginInvoke</c>) — ChromaTabs blocks cross-thread
        /// access with <c>Document.get_Title is not allowed from outside Revit API context</c>.
        /// </summary>
        public ActiveDocumentInfo? GetActiveDocumentInfo()
        {
            try
            {
                var doc = App.ActiveDocument;
                // A missing or invalid document yields null rather than an info object with empty
                // fields.
                if (doc == null || !doc.IsValidObject) return null;

                var title  = doc.Title    ?? string.Empty;
                var path   = doc.PathName ?? string.Empty;
                var isFam  = doc.IsFamilyDocument;
                // A document counts as a template when either its title or its path ends in
                // ".rte", compared case-insensitively. This lets an unsaved template with an empty
                // path still be recognised by its title.
                var isTmpl = title.EndsWith(".rte", StringComparison.OrdinalIgnoreCase)
                          || path.EndsWith(".rte",  StringComparison.OrdinalIgnoreCase);

                // Default fallback when no view is query-able.
                string viewName = string.Empty;
                string viewType = string.Empty;
                // These values remain only when no valid view is found or the view query throws. A
                // family document then reports "Modelagem de Família", and any other document
                // reports "Modelagem Geral".
                string group    = "Modelando";
                string detail   = isFam ? "Modelagem de Família" : "Modelagem Geral";

                // Active view inside this document (may be null when no view window is open).
                // Use App.ActiveView — Application.ActiveUIDocument cannot be queried from the
                // ChromaTabs UI thread.
                try
                {
                    var av = App.ActiveView;
                    if (av != null && av.IsValidObject)
                    {
                        viewName = av.Name ?? string.Empty;
                        viewType = av.ViewType.ToString();

                        // The view type selects the activity pair. For example, a Schedule view
                        // gives "Documentando" and "Tabela / Quantitativo", and both Report and
                        // CostReport map to "Relatório".
                        switch (av.ViewType)
                        {
                            case Autodesk.Revit.DB.ViewType.DrawingSheet:
                                group  = "Documentando";
                                detail = "Folha / Prancha";
                                break;
                            case Autodesk.Revit.DB.ViewType.DraftingView:
                                group  = "Documentando";
                                detail = "Vista de Desenho";
                                break;
                            case Autodesk.Revit.DB.ViewType.Schedule:        // tabela / quantitativo
                                group  = "Documentando";
                                detail = "Tabela / Quantitativo";
                                break;
                            case Autodesk.Revit.DB.ViewType.Legend:
                                group  = "Documentando";
                                detail = "Legenda";
                                break;
                            case Autodesk.Revit.DB.ViewType.Report:
                            case Autodesk.Revit.DB.ViewType.CostReport:
                                group  = "Documentando";
                                detail = "Relatório";
                                break;
                            case Autodesk.Revit.DB.ViewType.ThreeD:
                                group  = "Modelando";
                                detail = "Vista 3D";
                                break;
                            case Autodesk.Revit.DB.ViewType.FloorPlan:
                                group  = "Modelando";
                                detail = "Planta Baixa";
                                break;
                            case Autodesk.Revit.DB.ViewType.CeilingPlan:
                                group  = "Modelando";
                                detail = "Planta de Forro";
                                break;
                            case Autodesk.Revit.DB.ViewType.Elevation:
                                group  = "Modelando";
                                detail = "Elevação";
                                break;
                            case Autodesk.Revit.DB.ViewType.Section:
                                group  = "Modelando";
                                detail = "Corte";
                                break;
                            // For an unlisted view type, a non-family document reports
                            // "Modelagem", which differs from the "Modelagem Geral" fallback used
                            // when no view is available.
                            default:
                                group  = "Modelando";
                                detail = isFam ? "Modelagem de Família" : "Modelagem";
                                break;
                        }
                    }
                }
                catch { /* view query failed → keep fallback */ }

                // A failure in the view query alone still returns this object with the fallback
                // values. Only a failure elsewhere in this method reaches the outer catch and
                // returns null.
                return new ActiveDocumentInfo
                {
                    Title              = title,
                    PathName           = path,
                    IsFamily           = isFam,
                    IsTemplate         = isTmpl,
                    AutodeskUsername   = AutodeskUsername ?? System.Environment.UserName,
                    ActiveViewName     = viewName,
                    ActiveViewType     = viewType,
                    ActivityGroup      = group,
                    ActivityDetail     = detail,
                };
            }
            catch { return null; }
        }
    }
}
