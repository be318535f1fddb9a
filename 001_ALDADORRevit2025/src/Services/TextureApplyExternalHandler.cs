/*
 * Queues texture-application requests and, when Revit raises the external event, processes them
 * one by one on the API thread. For each request it validates the open document and the cached
 * albedo file, asks the user to pick a face, finds or creates a material named after the texture,
 * and paints that face. GetOrCreateMaterial writes the material's identity data, and
 * SetupAppearanceAsset with UpdateAssetProperties and ApplyBitmapProperties fills in the rendering
 * asset. Each step commits its own transaction before the next one starts. Every request ends by
 * setting its CompletionSource to true or false, so awaiting callers are released on success,
 * cancellation or error.
 */
using System;
using System.Collections.Concurrent;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using ALDADOR.Core.Models;
using System.Linq;

namespace ALDADOR.Revit2025.Services
{
    /// <summary>
    /// External event handler whose only shared state is the request queue. Enqueue can be called
    /// from any thread, while Execute drains the queue inside a Revit API context.
    /// </summary>
    public class TextureApplyExternalHandler : IExternalEventHandler
    {
        /// <summary>
        /// A concurrent queue lets UI or background threads add requests while Execute dequeues
        /// them, without a lock.
        /// </summary>
        private readonly ConcurrentQueue<TextureApplyRequest> _queue = new();

        /// <summary>
        /// Only stores the request. The caller must still raise the associated ExternalEvent so
        /// that Revit calls Execute.
        /// </summary>
        public void Enqueue(TextureApplyRequest request) => _queue.Enqueue(request);

        /// <summary>
        /// Revit calls this when the external event is raised. It keeps dequeuing until the queue
        /// is empty, so several requests queued before one raise are all handled in a single call,
        /// each with its own face pick.
        /// </summary>
        public void Execute(UIApplication uiapp)
        {
            // Each branch below sets a result and then continues. One failed request never stops
            // the requests behind it.
            while (_queue.TryDequeue(out var request))
            {
                // The outer try turns any unexpected API exception into a dialog and a false
                // result, so the awaiting caller is not left waiting forever.
                try
                {
                    var uidoc = uiapp.ActiveUIDocument;
                    // With no project open there is no document to paint in, so the request fails
                    // immediately.
                    var doc = uidoc?.Document;
                    if (doc == null)
                    {
                        TaskDialog.Show("ALDADOR", "Abra um projeto no Revit para aplicar a textura.");
                        request.CompletionSource.TrySetResult(false);
                        continue;
                    }

                    // The texture image must already be in the local cache. Without it the bitmap
                    // would point at nothing, so no material is created.
                    if (string.IsNullOrWhiteSpace(request.LocalAlbedoPath) || !System.IO.File.Exists(request.LocalAlbedoPath))
                    {
                        TaskDialog.Show("ALDADOR Texturas", "Arquivo de imagem da textura não encontrado no cache local.");
                        request.CompletionSource.TrySetResult(false);
                        continue;
                    }

                    Reference? faceRef;
                    try
                    {
                        // PickObject blocks until the user clicks a face. Pressing ESC throws
                        // OperationCanceledException instead of returning null, which is why the
                        // catch treats that exception as a normal cancel.
                        faceRef = uidoc.Selection.PickObject(ObjectType.Face,
                            $"ALDADOR: Clique na face (piso, parede, etc.) para aplicar '{request.Texture.Name}' (ESC para cancelar)");
                    }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                    {
                        request.CompletionSource.TrySetResult(false);
                        continue;
                    }

                    // Kept as a guard in case the pick returns no reference. The request then
                    // fails silently.
                    if (faceRef == null)
                    {
                        request.CompletionSource.TrySetResult(false);
                        continue;
                    }

                    // The picked element is needed for its Id in Paint and to resolve the
                    // reference into geometry.
                    var element = doc.GetElement(faceRef.ElementId);
                    if (element == null)
                    {
                        request.CompletionSource.TrySetResult(false);
                        continue;
                    }

                    // Material preparation commits its own transactions here, before the paint
                    // transaction opens. Revit does not allow two transactions open on the same
                    // document at once.
                    Material? material = GetOrCreateMaterial(doc, request.Texture, request.LocalAlbedoPath, request.LocalBumpPath, request.LocalRoughnessPath, request.LocalNormalPath, request.LocalDisplacementPath);
                    if (material == null)
                    {
                        TaskDialog.Show("ALDADOR", "Falha ao preparar o material no projeto.");
                        request.CompletionSource.TrySetResult(false);
                        continue;
                    }

                    // The reference is resolved back to geometry. Only a Face can be passed to
                    // Document.Paint.
                    var geomObject = element.GetGeometryObjectFromReference(faceRef);
                    if (geomObject is Face face)
                    {
                        // The transaction name includes the texture name, so the step appears
                        // recognizably in Revit's undo list.
                        using (Transaction t = new Transaction(doc, $"ALDADOR - Aplicar Textura {request.Texture.Name}"))
                        {
                            t.Start();
                            // Paint applies the material to this single face of the element, not
                            // to the whole element.
                            doc.Paint(element.Id, face, material.Id);
                            t.Commit();
                        }
                        // True is reported only after the paint transaction commits.
                        request.CompletionSource.TrySetResult(true);
                    }
                    else
                    {
                        TaskDialog.Show("ALDADOR - Texturas", "O objeto selecionado não é uma face válida para pintura.");
                        request.CompletionSource.TrySetResult(false);
                    }
                }
                catch (Exception ex)
                {
                    // The exception message is shown to the user, and the request still completes
                    // with false.
                    TaskDialog.Show("ALDADOR - Texturas", $"Erro ao aplicar textura: {ex.Message}");
                    request.CompletionSource.TrySetResult(false);
                }
            }
        }

        /// <summary>
        /// Looks up the material by its prefixed display name and resolves scale, class and color
        /// from metadata first, then from the texture's own fields. It creates the material, or
        /// refreshes an existing one, in one transaction. It then sets up the appearance asset.
        /// Returns null only if creation fails to yield a Material.
        /// </summary>
        private Material? GetOrCreateMaterial(Document doc, BimTexture texture, string albedoPath, string? bumpPath, string? roughPath, string? normPath, string? dispPath)
        {
            var config = texture.Metadata;
            // The display name comes from the metadata's NomeExibicao when it is non-blank, and
            // otherwise from texture.Name. The material name is built from it, so changing either
            // value leads to a new material instead of an update.
            string displayName = !string.IsNullOrWhiteSpace(config?.NomeExibicao) ? config.NomeExibicao : texture.Name;
            string matName = $"ALDADOR - {displayName}";

            // A match means the material was created by an earlier request. Its identity and
            // appearance are overwritten below rather than duplicated.
            var material = FindMaterial(doc, matName);

            // The application type is lower-cased and trimmed, so a value like " Parede_Pintura "
            // still matches the paint case below.
            string tipoAplic = !string.IsNullOrWhiteSpace(config?.TipoAplicacao) ? config.TipoAplicacao.ToLowerInvariant().Trim() : (!string.IsNullOrWhiteSpace(texture.TipoAplicacao) ? texture.TipoAplicacao.ToLowerInvariant().Trim() : "");
            // The && binds tighter than ||. The texture counts as paint when its type is
            // parede_pintura, or when no type is given and a keyword appears in Category or Name.
            // A null Category makes IndexOf yield null, and null >= 0 is false, so that keyword
            // test simply fails.
            bool isPaint = tipoAplic == "parede_pintura" || string.IsNullOrWhiteSpace(tipoAplic) && 
                           (texture.Category?.IndexOf("pintura", StringComparison.OrdinalIgnoreCase) >= 0 || 
                            texture.Category?.IndexOf("textura", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            texture.Category?.IndexOf("argamassa", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            texture.Name.IndexOf("pintura", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            texture.Name.IndexOf("grafiato", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            texture.Name.IndexOf("espatulad", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            texture.Name.IndexOf("projetad", StringComparison.OrdinalIgnoreCase) >= 0);

            // Tamanho padrão em metros quando não há escala informada
            double fallbackSizeM = isPaint ? 0.8128 : 1.0;

            // Width resolution order: if metadata Escala exists, it wins in meters, then
            // centimeters, then millimeters. If all three are zero, the fallback stays and the
            // appearance and RealScaleX sources are not consulted.
            double exactWidthM = fallbackSizeM;

            // Buscar escala real no metadata ou nas propriedades raiz da textura
            if (config?.Escala != null)
            {
                if (config.Escala.LarguraM > 0) exactWidthM = config.Escala.LarguraM;
                else if (config.Escala.LarguraCm > 0) exactWidthM = config.Escala.LarguraCm / 100.0;
                else if (config.Escala.LarguraMm > 0) exactWidthM = config.Escala.LarguraMm / 1000.0;
            }
            else if (config?.ParametrosRevitAppearance?.UnifiedbitmapRealWorldScaleXM > 0)
            {
                // This branch is reached only when Escala is null and the metadata's real-world X
                // scale is positive.
                exactWidthM = config.ParametrosRevitAppearance.UnifiedbitmapRealWorldScaleXM;
            }
            else if (texture.RealScaleX > 0)
            {
                exactWidthM = texture.RealScaleX;
            }

            // Conversão segura caso a escala venha em centímetros ou milímetros
            if (exactWidthM > 500) exactWidthM /= 1000.0; // mm -> m
            else if (exactWidthM > 25) exactWidthM /= 100.0; // cm -> m

            // Height follows exactly the same precedence and magnitude rules as width, using the
            // Altura and Y fields.
            double exactHeightM = fallbackSizeM;

            if (config?.Escala != null)
            {
                if (config.Escala.AlturaM > 0) exactHeightM = config.Escala.AlturaM;
                else if (config.Escala.AlturaCm > 0) exactHeightM = config.Escala.AlturaCm / 100.0;
                else if (config.Escala.AlturaMm > 0) exactHeightM = config.Escala.AlturaMm / 1000.0;
            }
            else if (config?.ParametrosRevitAppearance?.UnifiedbitmapRealWorldScaleYM > 0)
            {
                exactHeightM = config.ParametrosRevitAppearance.UnifiedbitmapRealWorldScaleYM;
            }
            else if (texture.RealScaleY > 0)
            {
                exactHeightM = texture.RealScaleY;
            }

            if (exactHeightM > 500) exactHeightM /= 1000.0;
            else if (exactHeightM > 25) exactHeightM /= 100.0;

            // Values are converted to inches for the asset bitmap scale. For example, 0.6 m /
            // 0.0254 gives about 23.62 inches.
            double realWidthInches = exactWidthM / 0.0254;
            double realHeightInches = exactHeightM / 0.0254;

            // The class falls back from metadata to the texture category, and then to a default
            // that depends on isPaint. It also drives the default cost, keynote and mark in
            // ApplyMaterialIdentityAndGraphics.
            string materialClass = !string.IsNullOrWhiteSpace(config?.ClasseMaterial) ? config.ClasseMaterial 
                : (!string.IsNullOrWhiteSpace(texture.Category) ? texture.Category 
                : (isPaint ? "Pintura" : "Pedras e Mármores"));

            // Each color channel falls back on its own. A metadata CorRgb with only R set still
            // takes G and B from the texture fields.
            int rFinal = config?.PropriedadesGraficasViewport?.CorRgb?.R ?? texture.ColorR;
            int gFinal = config?.PropriedadesGraficasViewport?.CorRgb?.G ?? texture.ColorG;
            int bFinal = config?.PropriedadesGraficasViewport?.CorRgb?.B ?? texture.ColorB;
            // Both values are passed on unclamped. ApplyMaterialIdentityAndGraphics clamps them to
            // 0–100.
            int transpFinal = config?.PropriedadesGraficasViewport?.Transparencia ?? texture.Transparency;
            int gloss = config?.PropriedadesGraficasViewport?.Suavidade ?? texture.Smoothness;

            if (material == null)
            {
                // Creation and identity data share one transaction, so a new material never exists
                // without its class, color and parameters.
                using (Transaction t = new Transaction(doc, "ALDADOR - Criar Material"))
                {
                    t.Start();
                    var matId = Material.Create(doc, matName);
                    // Material.Create returns an Id, and the element is fetched back as a
                    // Material. If that cast fails, the transaction commits without identity data
                    // and null is returned below.
                    material = doc.GetElement(matId) as Material;
                    if (material != null)
                    {
                        ApplyMaterialIdentityAndGraphics(material, config, texture, displayName, materialClass, exactWidthM, exactHeightM, rFinal, gFinal, bFinal, transpFinal, gloss);
                    }
                    t.Commit();
                }
            }
            else
            {
                using (Transaction t = new Transaction(doc, "ALDADOR - Atualizar Material"))
                {
                    t.Start();
                    // An existing material is refreshed with the current metadata on every apply,
                    // so edits made by hand to these fields in Revit are overwritten.
                    ApplyMaterialIdentityAndGraphics(material, config, texture, displayName, materialClass, exactWidthM, exactHeightM, rFinal, gFinal, bFinal, transpFinal, gloss);
                    t.Commit();
                }
            }

            // The appearance step needs a material element, so a failed creation stops here.
            if (material == null) return null;

            // The appearance asset is edited in its own transactions, after the identity
            // transaction has committed.
            SetupAppearanceAsset(doc, material, texture, albedoPath, bumpPath, roughPath, normPath, dispPath, realWidthInches, realHeightInches, rFinal, gFinal, bFinal, transpFinal);

            return material;
        }

        /// <summary>
        /// Writes the class, viewport color, transparency and smoothness, then the text parameters.
        /// For each text value, non-blank metadata wins over texture fields or generated defaults.
        /// It must run inside an open transaction.
        /// </summary>
        private void ApplyMaterialIdentityAndGraphics(Material material, AldaDorMaterialData? config, BimTexture texture, string displayName, string materialClass, double scaleXM, double scaleYM, int r, int g, int b, int transparency, int smoothness)
        {
            // 1. Classe do material
            material.MaterialClass = materialClass;
            
            // 2. ⚡ Cores, transparência e suavidade
            material.Color = new Autodesk.Revit.DB.Color((byte)Math.Max(0, Math.Min(255, r)), (byte)Math.Max(0, Math.Min(255, g)), (byte)Math.Max(0, Math.Min(255, b)));
            // Revit expects transparency and smoothness as 0–100 percentages. Out-of-range input
            // such as 150 is clamped to 100 instead of throwing.
            material.Transparency = Math.Max(0, Math.Min(100, transparency));
            material.Smoothness = Math.Max(0, Math.Min(100, smoothness));
            // When shading uses the render appearance, viewport shaded views show the asset color
            // and bitmap instead of the flat Color above.
            material.UseRenderAppearanceForShading = true;

            // 3. Descrição
            string bimDesc = !string.IsNullOrWhiteSpace(config?.Descricao) ? config.Descricao : (!string.IsNullOrWhiteSpace(texture.Description) ? texture.Description : $"{displayName} - Textura e Material PBR foto-realista calibrado para o Autodesk Revit.");
            // Blank values are skipped inside SetMaterialParam, so an empty description never
            // clears an existing one.
            SetMaterialParam(material, BuiltInParameter.ALL_MODEL_DESCRIPTION, bimDesc);

            // Comentário rico com escala PBR
            string comment = !string.IsNullOrWhiteSpace(config?.Comentarios) ? config.Comentarios
                : $"Textura PBR ALDADOR - Dimensões calibradas: {scaleXM:0.##} x {scaleYM:0.##} m (Seamless)";
            
            // The same comment goes to both built-in comment parameters and to parameters named in
            // Portuguese and English. Any of these that is missing or read-only is silently
            // skipped.
            SetMaterialParam(material, BuiltInParameter.ALL_MODEL_TYPE_COMMENTS, comment);
            SetMaterialParam(material, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, comment);
            SetMaterialParamByName(material, "Comentários", comment);
            SetMaterialParamByName(material, "Comments", comment);

            // Palavras-chave para busca global
            string keywords = !string.IsNullOrWhiteSpace(config?.PalavrasChave) ? config.PalavrasChave
                : $"{displayName}, {materialClass}, PBR, Textura, Revestimento, ALDADOR";
            // Keywords are written only by name. Parameters with these names may not exist on
            // every material.
            SetMaterialParamByName(material, "Palavras-chave", keywords);
            SetMaterialParamByName(material, "Keywords", keywords);

            // 4. ⚡ Fabricante e Modelo
            string manufacturer = !string.IsNullOrWhiteSpace(config?.Fabricante) ? config.Fabricante 
                : (!string.IsNullOrWhiteSpace(texture.Manufacturer) ? texture.Manufacturer : "");
            // An empty manufacturer is skipped by SetMaterialParam, so an existing manufacturer
            // value is kept.
            SetMaterialParam(material, BuiltInParameter.ALL_MODEL_MANUFACTURER, manufacturer);

            // With no metadata model, the text after the first space of the display name is used.
            // For example, "Granito Preto" gives "Preto", and a name without a space gives
            // "Padrão".
            string model = !string.IsNullOrWhiteSpace(config?.Modelo) ? config.Modelo : (displayName.Contains(" ") ? displayName.Substring(displayName.IndexOf(' ') + 1) : "Padrão");
            SetMaterialParam(material, BuiltInParameter.ALL_MODEL_MODEL, model);

            // 5. ⚡ Custo e Materiais (Custo m²)
            string cost = !string.IsNullOrWhiteSpace(config?.Custo) ? config.Custo : GetBrazilianAverageCost(materialClass);
            SetMaterialParam(material, BuiltInParameter.ALL_MODEL_COST, cost);

            // 6. URL do Fabricante / Referência
            string url = !string.IsNullOrWhiteSpace(config?.Url) ? config.Url : "";
            SetMaterialParam(material, BuiltInParameter.ALL_MODEL_URL, url);

            // 7. Keynote (CSI 3-parts)
            string keynote = !string.IsNullOrWhiteSpace(config?.NotaChave) ? config.NotaChave : GetDefaultKeynoteForCategory(materialClass);
            SetMaterialParam(material, BuiltInParameter.KEYNOTE_PARAM, keynote);

            // 8. SKU / Marca
            string sku = !string.IsNullOrWhiteSpace(config?.Marca) ? config.Marca : ("VELLETRO-" + (materialClass.Length >= 3 ? materialClass.Substring(0, 3).ToUpper() : "MAT") + "-01");
            SetMaterialParam(material, BuiltInParameter.ALL_MODEL_MARK, sku);
        }

        /// <summary>
        /// Sets a built-in parameter only if it exists, is writable and holds a string or a double.
        /// Every failure, including parse failure or a thrown API exception, is swallowed, so one
        /// bad field never aborts the material transaction.
        /// </summary>
        private static void SetMaterialParam(Material mat, BuiltInParameter bip, string? val)
        {
            // A blank value means leave the parameter unchanged, not clear it.
            if (string.IsNullOrWhiteSpace(val)) return;
            try
            {
                // get_Parameter returns null when the material has no such built-in parameter. The
                // null check covers that case.
                var p = mat.get_Parameter(bip);
                if (p != null && !p.IsReadOnly)
                {
                    if (p.StorageType == StorageType.String)
                    {
                        // String parameters take the text exactly as given.
                        p.Set(val);
                    }
                    else if (p.StorageType == StorageType.Double)
                    {
                        // Currency text is stripped before parsing. Example: "R$ 42,50/m²" fails
                        // as invariant, where thousands separators are not allowed, and then parses
                        // as 42.5 with pt-BR. Values that parse in neither culture are silently dropped.
                        string clean = val.Replace("R$", "").Replace("/m²", "").Replace("/m2", "").Trim();
                        // The invariant culture with thousands separators disallowed is tried
                        // first, so "450.00" parses as 450 and is not misread by the pt-BR
                        // fallback.
                        if (double.TryParse(clean, System.Globalization.NumberStyles.Any & ~System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.InvariantCulture, out double d))
                        {
                            p.Set(d);
                        }
                        else if (double.TryParse(clean, System.Globalization.NumberStyles.Any, new System.Globalization.CultureInfo("pt-BR"), out double d2))
                        {
                            p.Set(d2);
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Same contract as SetMaterialParam, but it looks the parameter up by its visible name and
        /// writes only string parameters.
        /// </summary>
        private static void SetMaterialParamByName(Material mat, string paramName, string? val)
        {
            if (string.IsNullOrWhiteSpace(val)) return;
            try
            {
                // LookupParameter returns the first parameter with this name, or null when none
                // exists, which is the usual case for the alternate-language name.
                var p = mat.LookupParameter(paramName);
                if (p != null && !p.IsReadOnly && p.StorageType == StorageType.String)
                {
                    p.Set(val);
                }
            }
            catch { }
        }

        /// <summary>
        /// Maps a material class to a default cost string by lower-cased substring matching. The
        /// first matching branch wins, so order matters. For example, "Piso de Madeira" matches the
        /// piso branch and returns 140.00, not the madeira value.
        /// </summary>
        private static string GetBrazilianAverageCost(string category)
        {
            // A null category becomes empty, matches no branch, and gets the final default.
            string cat = (category ?? "").ToLowerInvariant();
            // Accented forms such as "mármore" do not contain "marmore", so they fall through to
            // later branches.
            if (cat.Contains("pedra") || cat.Contains("marmore") || cat.Contains("granito")) return "450.00";
            if (cat.Contains("piso") || cat.Contains("porcelanato")) return "140.00";
            if (cat.Contains("madeira") || cat.Contains("ripado") || cat.Contains("marcenaria")) return "220.00";
            if (cat.Contains("concreto") || cat.Contains("cimento")) return "75.00";
            if (cat.Contains("telha") || cat.Contains("cobertura")) return "95.00";
            if (cat.Contains("solo") || cat.Contains("paisagismo") || cat.Contains("grama")) return "55.00";
            if (cat.Contains("argamassa") || cat.Contains("tinta") || cat.Contains("pintura")) return "42.00";
            if (cat.Contains("cimenticia")) return "68.00";
            if (cat.Contains("calcamento") || cat.Contains("paviment")) return "88.00";
            if (cat.Contains("metal") || cat.Contains("aco")) return "310.00";
            if (cat.Contains("vidro") || cat.Contains("espelho")) return "280.00";
            if (cat.Contains("ceramica") || cat.Contains("pastilha")) return "110.00";
            if (cat.Contains("tecido") || cat.Contains("couro")) return "190.00";
            return "150.00"; // padrão Brasil
        }

        /// <summary>
        /// Chooses a default keynote string by the same first-match substring scheme as the cost
        /// table. An unmatched or null class gets the final generic value.
        /// </summary>
        private static string GetDefaultKeynoteForCategory(string category)
        {
            string cat = (category ?? "").ToLowerInvariant();
            if (cat.Contains("pedra") || cat.Contains("marmore") || cat.Contains("granito")) return "09 30 00";
            if (cat.Contains("piso") || cat.Contains("porcelanato")) return "09 30 13";
            if (cat.Contains("madeira") || cat.Contains("marcenaria")) return "06 20 00";
            if (cat.Contains("concreto") || cat.Contains("cimento")) return "03 30 00";
            if (cat.Contains("telha") || cat.Contains("cobertura")) return "07 31 00";
            if (cat.Contains("solo") || cat.Contains("paisagismo")) return "32 90 00";
            if (cat.Contains("pintura") || cat.Contains("argamassa")) return "09 91 00";
            if (cat.Contains("cimenticia")) return "09 24 00";
            if (cat.Contains("calcamento") || cat.Contains("paviment")) return "32 14 00";
            if (cat.Contains("metal") || cat.Contains("aco")) return "05 50 00";
            if (cat.Contains("vidro")) return "08 80 00";
            return "09 00 00";
        }

        /// <summary>
        /// Does a linear, case-insensitive name scan over all materials and returns the first match
        /// or null. This is what lets an earlier request's material be reused.
        /// </summary>
        private Material? FindMaterial(Document doc, string name)
        {
            return new FilteredElementCollector(doc)
                .OfClass(typeof(Material))
                .Cast<Material>()
                .FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Makes sure the material has an appearance asset and fills in its properties. In order,
        /// it uses the asset already assigned to the material, then one named after the texture Id,
        /// then a duplicate of an existing asset in the project. If the project has no appearance
        /// assets at all, the material keeps no asset and the method returns without changes.
        /// </summary>
        private void SetupAppearanceAsset(Document doc, Material material, BimTexture texture, string albedoPath, string? bumpPath, string? roughPath, string? normPath, string? dispPath, double scaleXInches, double scaleYInches, int r, int g, int b, int transparency)
        {
            AppearanceAssetElement? assetElement = null;
            // An asset already assigned to the material is edited in place. Any other material
            // that shares that asset also sees the changes.
            if (material.AppearanceAssetId != ElementId.InvalidElementId)
            {
                assetElement = doc.GetElement(material.AppearanceAssetId) as AppearanceAssetElement;
            }

            // The name uses the texture Id, so repeated applies of the same texture find the same
            // asset instead of duplicating it again.
            string assetName = $"ALDADOR_Asset_{texture.Id}";
            if (assetElement == null)
            {
                // This path also covers a material that lost its asset link while the named asset
                // still exists in the project.
                assetElement = new FilteredElementCollector(doc)
                    .OfClass(typeof(AppearanceAssetElement))
                    .Cast<AppearanceAssetElement>()
                    .FirstOrDefault(a => string.Equals(a.Name, assetName, StringComparison.OrdinalIgnoreCase));

                if (assetElement == null)
                {
                    // Buscar asset genérico embutido no próprio projeto para servir de base
                    var allAssets = new FilteredElementCollector(doc).OfClass(typeof(AppearanceAssetElement)).Cast<AppearanceAssetElement>().ToList();
                    // An asset whose rendering data has a generic_diffuse property is preferred.
                    // UpdateAssetProperties looks up generic_* property names. Assets that throw
                    // when read are skipped. If none qualifies, any asset is used as the base.
                    var baseAsset = allAssets.FirstOrDefault(a => 
                    {
                        try { var assetData = a.GetRenderingAsset(); return assetData?.FindByName("generic_diffuse") != null; } catch { return false; }
                    }) ?? allAssets.FirstOrDefault();

                    if (baseAsset != null)
                    {
                        using (Transaction t = new Transaction(doc, "ALDADOR - Duplicar Asset"))
                        {
                            t.Start();
                            // Duplicate creates a new element, so it needs its own transaction.
                            // The base asset is left unchanged.
                            assetElement = baseAsset.Duplicate(assetName);
                            t.Commit();
                        }
                    }
                }

                if (assetElement != null)
                {
                    // Linking the asset is committed separately from the duplication. Both must be
                    // in place before the edit scope opens on the asset below.
                    using (Transaction t = new Transaction(doc, "ALDADOR - Associar Asset"))
                    {
                        t.Start();
                        material.AppearanceAssetId = assetElement.Id;
                        t.Commit();
                    }
                }
            }

            // With no asset to edit, the material keeps only its viewport graphics.
            if (assetElement == null) return;

            // The edit scope runs inside this transaction. Any exception from the scope or from
            // the property updates is swallowed, and the transaction still commits, leaving the
            // asset as it was before the scope started.
            using (Transaction t = new Transaction(doc, "ALDADOR - Configurar Aparência PBR"))
            {
                t.Start();
                try
                {
                    using (AppearanceAssetEditScope scope = new AppearanceAssetEditScope(doc))
                    {
                        // Start returns an editable copy of the asset. Changes reach the document
                        // only when Commit is called on the scope.
                        Asset asset = scope.Start(assetElement.Id);
                        UpdateAssetProperties(asset, texture, albedoPath, bumpPath, roughPath, normPath, dispPath, scaleXInches, scaleYInches, r, g, b, transparency);
                        // The true argument is passed to the edit scope's Commit.
                        scope.Commit(true);
                    }
                }
                catch (Exception)
                {
                }
                t.Commit();
            }
        }

        /// <summary>
        /// Writes diffuse color and bitmap, bump map and amount, gloss, reflectivity, transparency,
        /// cutout, and self-illumination and tint flags into the editable asset. Each group sits in
        /// its own try or null check, so a property this asset does not have is skipped without
        /// stopping the others.
        /// </summary>
        private void UpdateAssetProperties(Asset asset, BimTexture texture, string albedoPath, string? bumpPath, string? roughPath, string? normPath, string? dispPath, double scaleXInches, double scaleYInches, int r, int g, int b, int transparency)
        {
            // The paint test is computed again here with the same rule as GetOrCreateMaterial. The
            // two copies must stay identical, or material and asset will disagree about paint.
            var config = texture.Metadata;
            var paramsRevit = config?.ParametrosRevitAppearance;

            string tipoAplic = !string.IsNullOrWhiteSpace(config?.TipoAplicacao) ? config.TipoAplicacao.ToLowerInvariant().Trim() : (!string.IsNullOrWhiteSpace(texture.TipoAplicacao) ? texture.TipoAplicacao.ToLowerInvariant().Trim() : "");
            bool isPaint = tipoAplic == "parede_pintura" || string.IsNullOrWhiteSpace(tipoAplic) && 
                           (texture.Category?.IndexOf("pintura", StringComparison.OrdinalIgnoreCase) >= 0 || 
                            texture.Category?.IndexOf("textura", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            texture.Category?.IndexOf("argamassa", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            texture.Name.IndexOf("pintura", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            texture.Name.IndexOf("grafiato", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            texture.Name.IndexOf("espatulad", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            texture.Name.IndexOf("projetad", StringComparison.OrdinalIgnoreCase) >= 0);

            // Metadata values are used only when positive. Otherwise paint gets fixed defaults,
            // and other textures use their own BumpAmount and Glossiness.
            double bumpAmount = (paramsRevit != null && paramsRevit.GenericBumpAmount > 0) ? paramsRevit.GenericBumpAmount : (isPaint ? 1.0 : texture.BumpAmount);
            double glossiness = (paramsRevit != null && paramsRevit.GenericGlossiness > 0) ? paramsRevit.GenericGlossiness : (isPaint ? 0.08 : texture.Glossiness);
            bool isMetal = paramsRevit != null ? paramsRevit.GenericIsMetal : false;
            // Unlike bump and gloss, the reflectivity and metal flags take metadata values
            // whenever the appearance parameters exist, even when those values are zero.
            double reflect0 = paramsRevit != null ? paramsRevit.GenericReflectivityAt0Deg : 0.04;
            double reflect90 = paramsRevit != null ? paramsRevit.GenericReflectivityAt90Deg : (isPaint ? 0.08 : 0.95);

            // 1. Atribuir cor sólida difusa associada à paleta RGB
            var diffuseProp = asset.FindByName("generic_diffuse");
            // Without a generic_diffuse property, neither the diffuse color nor the albedo bitmap
            // is set.
            if (diffuseProp != null)
            {
                var colorProp = diffuseProp as AssetPropertyDoubleArray4d;
                if (colorProp != null)
                {
                    // The color is clamped per channel to 0–255 before casting to byte. For
                    // example, 300 becomes 255 instead of wrapping to 44.
                    colorProp.SetValueAsColor(new Autodesk.Revit.DB.Color((byte)Math.Max(0, Math.Min(255, r)), (byte)Math.Max(0, Math.Min(255, g)), (byte)Math.Max(0, Math.Min(255, b))));
                }

                // An existing connected bitmap is reused. A new UnifiedBitmap is connected only
                // when none is attached, and a failure there leaves the diffuse as a plain color.
                var bitmapAsset = diffuseProp.GetSingleConnectedAsset();
                if (bitmapAsset == null)
                {
                    try
                    {
                        diffuseProp.AddConnectedAsset("UnifiedBitmap");
                        bitmapAsset = diffuseProp.GetSingleConnectedAsset();
                    }
                    catch (Exception) { }
                }

                if (bitmapAsset != null)
                {
                    // The albedo image and the physical scale go into the diffuse bitmap.
                    ApplyBitmapProperties(bitmapAsset, albedoPath, scaleXInches, scaleYInches);
                }
            }

            // 2. Mapa de Relevo / Volume 3D com fallback forte e seguro não-zerado
            string applyBump = !string.IsNullOrWhiteSpace(bumpPath) && System.IO.File.Exists(bumpPath) ? bumpPath 
                : (!string.IsNullOrWhiteSpace(normPath) && System.IO.File.Exists(normPath) ? normPath 
                : (isPaint && !string.IsNullOrWhiteSpace(albedoPath) && System.IO.File.Exists(albedoPath) ? albedoPath : null));

            if (!string.IsNullOrWhiteSpace(applyBump))
            {
                // The bitmap is connected to the bump property in the same way as the diffuse one.
                var bumpProp = asset.FindByName("generic_bump_map");
                if (bumpProp != null)
                {
                    var bumpAsset = bumpProp.GetSingleConnectedAsset();
                    if (bumpAsset == null)
                    {
                        try
                        {
                            bumpProp.AddConnectedAsset("UnifiedBitmap");
                            bumpAsset = bumpProp.GetSingleConnectedAsset();
                        }
                        catch (Exception) { }
                    }

                    if (bumpAsset != null)
                    {
                        ApplyBitmapProperties(bumpAsset, applyBump, scaleXInches, scaleYInches);
                    }
                }

                try
                {
                    var bumpAmtProp = asset.FindByName("generic_bump_amount") as AssetPropertyDouble;
                    // IsValidValue is checked first, so an out-of-range amount leaves the property
                    // unchanged instead of throwing.
                    if (bumpAmtProp != null && bumpAmtProp.IsValidValue(bumpAmount))
                    {
                        bumpAmtProp.Value = bumpAmount;
                    }
                }
                catch { }
            }

            // 3. Especular, Brilho e Refletividade
            try
            {
                var glossProp = asset.FindByName("generic_glossiness") as AssetPropertyDouble;
                // Glossiness is checked with IsValidValue in the same way before being written.
                if (glossProp != null && glossProp.IsValidValue(glossiness)) glossProp.Value = glossiness;
            }
            catch { }

            try
            {
                // Both reflectivity values and the metal flag share one try, so an exception on
                // the first one skips the rest.
                var refl0Prop = asset.FindByName("generic_reflectivity_at_0deg") as AssetPropertyDouble;
                if (refl0Prop != null && refl0Prop.IsValidValue(reflect0)) refl0Prop.Value = reflect0;

                var refl90Prop = asset.FindByName("generic_reflectivity_at_90deg") as AssetPropertyDouble;
                if (refl90Prop != null && refl90Prop.IsValidValue(reflect90)) refl90Prop.Value = reflect90;

                var metalProp = asset.FindByName("generic_is_metal") as AssetPropertyBoolean;
                if (metalProp != null) metalProp.Value = isMetal;
            }
            catch { }

            // 4. Transparência / Opacidade real e dinâmica
            try
            {
                var transpProp = asset.FindByName("generic_transparency") as AssetPropertyDouble;
                if (transpProp != null)
                {
                    // The 0–100 percentage becomes a 0–1 fraction. For example, 40 gives 0.4, and
                    // out-of-range input is clamped.
                    double opacityVal = Math.Max(0.0, Math.Min(1.0, transparency / 100.0));
                    if (transpProp.IsValidValue(opacityVal))
                        transpProp.Value = opacityVal;
                }
            }
            catch { }

            // 5. Mapa de Recorte / Deslocamento
            try
            {
                // The displacement image goes into the cutout slot only when the file exists.
                // Otherwise any cutout already attached is left unchanged.
                if (!string.IsNullOrWhiteSpace(dispPath) && System.IO.File.Exists(dispPath))
                {
                    var cutoutProp = asset.FindByName("generic_cutout");
                    if (cutoutProp != null)
                    {
                        var cutoutAsset = cutoutProp.GetSingleConnectedAsset();
                        if (cutoutAsset == null)
                        {
                            try { cutoutProp.AddConnectedAsset("UnifiedBitmap"); cutoutAsset = cutoutProp.GetSingleConnectedAsset(); } catch { }
                        }
                        if (cutoutAsset != null)
                        {
                            ApplyBitmapProperties(cutoutAsset, dispPath, scaleXInches, scaleYInches);
                        }
                    }
                }
            }
            catch { }

            // 6. Desativar auto-iluminação e tint
            try
            {
                // Self-illumination and tint are switched off in separate try blocks, so a failure
                // on one does not skip the other.
                var selfIllumProp = asset.FindByName("generic_self_illum") as AssetPropertyBoolean;
                if (selfIllumProp != null) selfIllumProp.Value = false;
            }
            catch { }

            try
            {
                var tintProp = asset.FindByName("generic_tint") as AssetPropertyBoolean;
                if (tintProp != null) tintProp.Value = false;
            }
            catch { }

            // Sincronizar RealWorldScale em nós aninhados residuais
            for (int i = 0; i < asset.Size; i++)
            {
                var prop = asset[i];
                if (prop != null && prop.NumberOfConnectedProperties > 0)
                {
                    // Only the first connected property is examined, and only when it is itself an
                    // Asset.
                    var connectedAsset = prop.GetConnectedProperty(0) as Asset;
                    if (connectedAsset != null)
                    {
                        string propName = prop.Name ?? "";
                        if (propName.IndexOf("bump", StringComparison.OrdinalIgnoreCase) >= 0 && !string.IsNullOrWhiteSpace(applyBump))
                        {
                            ApplyBitmapProperties(connectedAsset, applyBump, scaleXInches, scaleYInches);
                        }
                        else if (propName.IndexOf("diffuse", StringComparison.OrdinalIgnoreCase) >= 0 && !isPaint)
                        {
                            ApplyBitmapProperties(connectedAsset, albedoPath, scaleXInches, scaleYInches);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Points a bitmap asset at the image file and sets independent X and Y real-world sizes in
        /// inches, with repeat on in both directions. Any exception is swallowed, so a partly
        /// filled bitmap can remain.
        /// </summary>
        private void ApplyBitmapProperties(Asset bitmapAsset, string imagePath, double scaleXInches, double scaleYInches)
        {
            try
            {
                // The first of three possible filename properties is used. When none exists, or
                // the path fails IsValidValue, the image is left unchanged while scale and repeat
                // are still written.
                var fileNameProp = (bitmapAsset.FindByName("unifiedbitmap_Bitmap") 
                                ?? bitmapAsset.FindByName("bumpmap_Bitmap") 
                                ?? bitmapAsset.FindByName("bitmap")) as AssetPropertyString;
                if (fileNameProp != null && fileNameProp.IsValidValue(imagePath))
                {
                    fileNameProp.Value = imagePath;
                }

                // ⚡ Desativar escala uniforme para que X e Y sejam independentes e medidos fisicamente
                var lockProp = bitmapAsset.FindByName("texture_ScaleLock") as AssetPropertyBoolean;
                if (lockProp != null) lockProp.Value = false;

                // ⚡ Setar X e Y em múltiplos nomes de AssetProperty
                SetDistanceOrDoubleProperty(bitmapAsset, "texture_RealWorldScaleX", scaleXInches);
                SetDistanceOrDoubleProperty(bitmapAsset, "texture_RealWorldScaleY", scaleYInches);
                
                SetDistanceOrDoubleProperty(bitmapAsset, "unifiedbitmap_RealWorldScaleX", scaleXInches);
                SetDistanceOrDoubleProperty(bitmapAsset, "unifiedbitmap_RealWorldScaleY", scaleYInches);

                SetDistanceOrDoubleProperty(bitmapAsset, "RealWorldScaleX", scaleXInches);
                SetDistanceOrDoubleProperty(bitmapAsset, "RealWorldScaleY", scaleYInches);

                var uRepeatProp = bitmapAsset.FindByName("texture_URepeat") as AssetPropertyBoolean;
                // U and V repeat are turned on so the bitmap tiles across faces larger than one
                // real-world tile.
                if (uRepeatProp != null) uRepeatProp.Value = true;

                var vRepeatProp = bitmapAsset.FindByName("texture_VRepeat") as AssetPropertyBoolean;
                if (vRepeatProp != null) vRepeatProp.Value = true;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Finds a property by exact name, then by a case-insensitive scan of the top-level
        /// properties, and writes the number according to its type. Properties of other types are
        /// ignored, and any exception is swallowed.
        /// </summary>
        private void SetDistanceOrDoubleProperty(Asset asset, string propName, double valueInches)
        {
            try
            {
                var p = asset.FindByName(propName);
                if (p == null)
                {
                    for (int i = 0; i < asset.Size; i++)
                    {
                        var prop = asset[i];
                        if (prop != null && string.Equals(prop.Name, propName, StringComparison.OrdinalIgnoreCase))
                        {
                            p = prop;
                            break;
                        }
                    }
                }

                if (p == null) return;

                if (p is AssetPropertyDistance distanceProp)
                {
                    // The inch value is written as given. No unit conversion is done for distance
                    // properties.
                    distanceProp.Value = valueInches;
                }
                else if (p is AssetPropertyDouble doubleProp)
                {
                    doubleProp.Value = valueInches;
                }
                else if (p is AssetPropertyFloat floatProp)
                {
                    // The float variant stores the value with reduced precision.
                    floatProp.Value = (float)valueInches;
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Revit calls this to get the handler's display name.
        /// </summary>
        public string GetName() => "ALDADOR Texture Applicator (Revit 2025/2026)";
    }
}
