/*
 * Lists material textures from the backend's textures table and downloads one texture's maps and
 * metadata into its own folder under the user's application data. GetTexturesAsync returns rows
 * that feed DownloadTextureBundleAsync. That method fetches each map once, reuses any non-empty
 * cached file, and completes or builds the material metadata before saving it as JSON beside the
 * maps. The constructor creates the cache root, and every texture folder is checked to sit
 * directly inside it. Failures come back as a TextureBundleResult rather than as exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using ALDADOR.Core.Models;
using Newtonsoft.Json;

namespace ALDADOR.Core.Services
{
    /// <summary>
    /// Outcome of one bundle download. On success AlbedoLocalPath is always set, and the other map
    /// paths are null when the texture has no URL for that map or its download failed. On failure
    /// only ErrorMessage is filled.
    /// </summary>
    public class TextureBundleResult
    {
        public bool Success { get; set; }
        public string AlbedoLocalPath { get; set; } = string.Empty;
        public string BumpLocalPath { get; set; }
        public string RoughnessLocalPath { get; set; }
        public string NormalLocalPath { get; set; }
        public string DisplacementLocalPath { get; set; }
        public string MetadataLocalPath { get; set; }
        public AldaDorMaterialData MaterialData { get; set; }
        public string ErrorMessage { get; set; }
    }

    public class TextureService
    {
        private static readonly string TexturesApiUrl = $"{SupabaseConfig.Url}/rest/v1/textures";
        private const string SupabaseApiKey = "YOUR_SUPABASE_PUBLISHABLE_KEY";

        /// <summary>
        /// Lazy builds the shared instance on first access; each instance, including any made
        /// through the public constructor, has its own HttpClient.
        /// </summary>
        private static readonly Lazy<TextureService> _instance = new Lazy<TextureService>(() => new TextureService());
        public static TextureService Instance => _instance.Value;

        private readonly HttpClient _httpClient = new HttpClient();
        private static readonly string TexturesBaseCacheDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ALDADOR", "Textures");

        /// <summary>
        /// Ensures the cache root exists before any texture folder is created beneath it.
        /// </summary>
        public TextureService()
        {
            if (!Directory.Exists(TexturesBaseCacheDir))
                Directory.CreateDirectory(TexturesBaseCacheDir);
        }

        /// <summary>
        /// Fetches active textures, newest first, optionally narrowed by category and name. Any
        /// exception, non-success status or null JSON yields an empty list.
        /// </summary>
        public async Task<List<BimTexture>> GetTexturesAsync(string category = null, string searchQuery = null)
        {
            try
            {
                List<string> queryParams = new List<string>();
                queryParams.Add("is_active=eq.true");
                queryParams.Add("order=created_at.desc");

                if (!string.IsNullOrWhiteSpace(category) && !category.Equals("Todos", StringComparison.OrdinalIgnoreCase))
                {
                    queryParams.Add($"category=eq.{Uri.EscapeDataString(category)}");
                }

                if (!string.IsNullOrWhiteSpace(searchQuery))
                {
                    // ilike with * on both sides matches the term anywhere in the name, ignoring
                    // case; e.g. category Madeira and search oak give
                    // is_active=eq.true&order=created_at.desc&category=eq.Madeira&name=ilike.*oak*.
                    queryParams.Add($"name=ilike.*{Uri.EscapeDataString(searchQuery)}*");
                }

                string queryString = string.Join("&", queryParams);
                string apiUrl = $"{TexturesApiUrl}?{queryString}";

                using (var request = new HttpRequestMessage(HttpMethod.Get, apiUrl))
                {
                    // Only the api key header is sent, so listing needs no signed-in session.
                    request.Headers.Add("apikey", SupabaseApiKey);

                    using (var response = await _httpClient.SendAsync(request))
                    {
                        if (response.IsSuccessStatusCode)
                        {
                            var json = await response.Content.ReadAsStringAsync();
                            return JsonConvert.DeserializeObject<List<BimTexture>>(json) ?? new List<BimTexture>();
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            return new List<BimTexture>();
        }

        /// <summary>
        /// Fetches the albedo, then the bump, roughness, normal and displacement maps, then the
        /// metadata, reporting progress at 30, 50, 65, 80 and 100, plus 15 only when the albedo is
        /// actually fetched. The albedo is required: a missing URL fails at once, and a failed
        /// download reaches the outer catch. Optional maps that fail only leave their path null.
        /// </summary>
        public async Task<TextureBundleResult> DownloadTextureBundleAsync(BimTexture texture, IProgress<double> progress = null)
        {
            if (texture == null || string.IsNullOrWhiteSpace(texture.AlbedoUrl))
            {
                return new TextureBundleResult { Success = false, ErrorMessage = "Textura inválida ou URL de imagem ausente." };
            }

            try
            {
                // A texture without an id gets a fresh GUID, so it lands in a new folder on every
                // call and never reuses a cached file.
                string safeId = string.IsNullOrWhiteSpace(texture.Id) ? Guid.NewGuid().ToString("N") : texture.Id;
                string textureDir = Path.Combine(TexturesBaseCacheDir, safeId);
                // Rejects ids that would place the folder anywhere but directly under the cache
                // root.
                if (!IsCacheSubdirectoryName(safeId, textureDir))
                {
                    return new TextureBundleResult { Success = false, ErrorMessage = "Identificador de textura inválido." };
                }
                if (!Directory.Exists(textureDir))
                    Directory.CreateDirectory(textureDir);

                // 1. Baixar Albedo / Cor
                string albedoExt = GetExtensionFromUrl(texture.AlbedoUrl, ".png");
                // Files are named velletro_{id}_{suffix}{ext}; e.g. id 42 with a .jpg albedo URL gives
                // velletro_42_img.jpg.
                string albedoLocalPath = Path.Combine(textureDir, $"velletro_{safeId}_img{albedoExt}");
                // A present, non-empty file counts as cached and is not fetched again, while a
                // zero-byte file is fetched anew. Each map is written to a .part file and moved into
                // place only once complete, so a dropped download leaves no cut map behind.
                if (!File.Exists(albedoLocalPath) || new FileInfo(albedoLocalPath).Length == 0)
                {
                    progress?.Report(15);
                    using (var albedoStream = await _httpClient.GetStreamAsync(texture.AlbedoUrl))
                    using (var fileStream = new FileStream(albedoLocalPath + ".part", FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        await albedoStream.CopyToAsync(fileStream);
                    }
                    File.Move(albedoLocalPath + ".part", albedoLocalPath, true);
                }

                progress?.Report(30);

                // 2. Baixar Bump
                string bumpLocalPath = null;
                if (!string.IsNullOrWhiteSpace(texture.BumpUrl))
                {
                    string bumpExt = GetExtensionFromUrl(texture.BumpUrl, ".png");
                    bumpLocalPath = Path.Combine(textureDir, $"velletro_{safeId}_rlv{bumpExt}");
                    if (!File.Exists(bumpLocalPath) || new FileInfo(bumpLocalPath).Length == 0)
                    {
                        try
                        {
                            // A failed fetch is swallowed and the path set to null, so both the
                            // result and the built metadata treat the bump map as absent.
                            using (var bumpStream = await _httpClient.GetStreamAsync(texture.BumpUrl))
                            using (var fileStream = new FileStream(bumpLocalPath + ".part", FileMode.Create, FileAccess.Write, FileShare.None))
                            {
                                await bumpStream.CopyToAsync(fileStream);
                            }
                            File.Move(bumpLocalPath + ".part", bumpLocalPath, true);
                        }
                        catch { bumpLocalPath = null; }
                    }
                }

                progress?.Report(50);

                // 3. Baixar Roughness
                string roughLocalPath = null;
                if (!string.IsNullOrWhiteSpace(texture.RoughnessUrl))
                {
                    string roughExt = GetExtensionFromUrl(texture.RoughnessUrl, ".png");
                    roughLocalPath = Path.Combine(textureDir, $"velletro_{safeId}_rough{roughExt}");
                    if (!File.Exists(roughLocalPath) || new FileInfo(roughLocalPath).Length == 0)
                    {
                        try
                        {
                            using (var roughStream = await _httpClient.GetStreamAsync(texture.RoughnessUrl))
                            using (var fileStream = new FileStream(roughLocalPath + ".part", FileMode.Create, FileAccess.Write, FileShare.None))
                            {
                                await roughStream.CopyToAsync(fileStream);
                            }
                            File.Move(roughLocalPath + ".part", roughLocalPath, true);
                        }
                        catch { roughLocalPath = null; }
                    }
                }

                progress?.Report(65);

                // 4. Baixar Normal
                string normLocalPath = null;
                if (!string.IsNullOrWhiteSpace(texture.NormalUrl))
                {
                    string normExt = GetExtensionFromUrl(texture.NormalUrl, ".png");
                    normLocalPath = Path.Combine(textureDir, $"velletro_{safeId}_norm{normExt}");
                    if (!File.Exists(normLocalPath) || new FileInfo(normLocalPath).Length == 0)
                    {
                        try
                        {
                            using (var normStream = await _httpClient.GetStreamAsync(texture.NormalUrl))
                            using (var fileStream = new FileStream(normLocalPath + ".part", FileMode.Create, FileAccess.Write, FileShare.None))
                            {
                                await normStream.CopyToAsync(fileStream);
                            }
                            File.Move(normLocalPath + ".part", normLocalPath, true);
                        }
                        catch { normLocalPath = null; }
                    }
                }

                progress?.Report(80);

                // 5. Baixar Displacement
                string dispLocalPath = null;
                if (!string.IsNullOrWhiteSpace(texture.DisplacementUrl))
                {
                    string dispExt = GetExtensionFromUrl(texture.DisplacementUrl, ".png");
                    dispLocalPath = Path.Combine(textureDir, $"velletro_{safeId}_disp{dispExt}");
                    if (!File.Exists(dispLocalPath) || new FileInfo(dispLocalPath).Length == 0)
                    {
                        try
                        {
                            using (var dispStream = await _httpClient.GetStreamAsync(texture.DisplacementUrl))
                            using (var fileStream = new FileStream(dispLocalPath + ".part", FileMode.Create, FileAccess.Write, FileShare.None))
                            {
                                await dispStream.CopyToAsync(fileStream);
                            }
                            File.Move(dispLocalPath + ".part", dispLocalPath, true);
                        }
                        catch { dispLocalPath = null; }
                    }
                }

                // 6. Baixar ou Instanciar Metadados
                string metadataLocalPath = Path.Combine(textureDir, $"velletro_{safeId}.json");
                // Metadata sent inline with the texture takes priority; the metadata file URL is
                // fetched only when it is absent.
                AldaDorMaterialData materialData = texture.Metadata;

                if (materialData == null && !string.IsNullOrWhiteSpace(texture.MetadataFileUrl))
                {
                    try
                    {
                        // The raw JSON is cached and attached to the texture; a fetch or parse
                        // failure falls through to building default metadata.
                        string jsonContent = await _httpClient.GetStringAsync(texture.MetadataFileUrl);
                        materialData = JsonConvert.DeserializeObject<AldaDorMaterialData>(jsonContent);
                        texture.Metadata = materialData;
                        File.WriteAllText(metadataLocalPath, jsonContent, System.Text.Encoding.UTF8);
                    }
                    catch { }
                }

                if (materialData == null)
                {
                    // Built from the texture's own fields. TipoAplicacao falls back to
                    // parede_pintura, and a non-positive scale falls back to 1 m, e.g. RealScaleX
                    // 0.6 gives LarguraM 0.6 and LarguraCm 60, while 0 gives 1.0 and 100. Map
                    // entries hold bare file names, not full paths.
                    materialData = new AldaDorMaterialData
                    {
                        MaterialId = safeId,
                        NomeExibicao = texture.Name,
                        NomeArquivoBase = $"velletro_{safeId}",
                        CategoriaRevit = texture.Category,
                        TipoAplicacao = !string.IsNullOrWhiteSpace(texture.TipoAplicacao) ? texture.TipoAplicacao : "parede_pintura",
                        ClasseMaterial = texture.Category,
                        Descricao = texture.Description ?? string.Empty,
                        Fabricante = texture.Manufacturer,
                        Escala = new AldaDorMaterialScale
                        {
                            LarguraM = texture.RealScaleX > 0 ? texture.RealScaleX : 1.0,
                            AlturaM = texture.RealScaleY > 0 ? texture.RealScaleY : 1.0,
                            LarguraCm = (texture.RealScaleX > 0 ? texture.RealScaleX : 1.0) * 100.0,
                            AlturaCm = (texture.RealScaleY > 0 ? texture.RealScaleY : 1.0) * 100.0
                        },
                        PropriedadesGraficasViewport = new AldaDorViewportProperties
                        {
                            CorRgb = new AldaDorRgbColor
                            {
                                R = texture.ColorR,
                                G = texture.ColorG,
                                B = texture.ColorB
                            },
                            Transparencia = texture.Transparency,
                            Suavidade = texture.Smoothness
                        },
                        ParametrosRevitAppearance = new AldaDorRevitAppearanceParams
                        {
                            GenericDiffuse = Path.GetFileName(albedoLocalPath),
                            GenericBumpMap = bumpLocalPath != null ? Path.GetFileName(bumpLocalPath) : null,
                            GenericBumpAmount = texture.BumpAmount,
                            GenericGlossiness = texture.Glossiness,
                            UnifiedbitmapRealWorldScaleXM = texture.RealScaleX > 0 ? texture.RealScaleX : 1.0,
                            UnifiedbitmapRealWorldScaleYM = texture.RealScaleY > 0 ? texture.RealScaleY : 1.0
                        }
                    };
                    // Attaching the built metadata means a later call with the same texture object
                    // takes the existing-metadata branch instead of rebuilding.
                    texture.Metadata = materialData;
                    File.WriteAllText(metadataLocalPath, JsonConvert.SerializeObject(materialData, Newtonsoft.Json.Formatting.Indented), System.Text.Encoding.UTF8);
                }
                else
                {
                    // Existing metadata gets the manufacturer only when it has none; the file is
                    // then rewritten indented, replacing any raw copy saved above.
                    if (string.IsNullOrWhiteSpace(materialData.Fabricante) && !string.IsNullOrWhiteSpace(texture.Manufacturer))
                    {
                        materialData.Fabricante = texture.Manufacturer;
                    }
                    File.WriteAllText(metadataLocalPath, JsonConvert.SerializeObject(materialData, Newtonsoft.Json.Formatting.Indented), System.Text.Encoding.UTF8);
                }

                progress?.Report(100);

                return new TextureBundleResult
                {
                    Success = true,
                    AlbedoLocalPath = albedoLocalPath,
                    BumpLocalPath = bumpLocalPath,
                    RoughnessLocalPath = roughLocalPath,
                    NormalLocalPath = normLocalPath,
                    DisplacementLocalPath = dispLocalPath,
                    MetadataLocalPath = metadataLocalPath,
                    MaterialData = materialData
                };
            }
            catch (Exception ex)
            {
                // Any unexpected failure, such as the albedo download or a file write, becomes a
                // failed result carrying the exception message.
                return new TextureBundleResult { Success = false, ErrorMessage = "Falha ao baixar arquivos da textura: " + ex.Message };
            }
        }

        /// <summary>
        /// True only when name is a plain folder name and dir resolves to a direct child of the
        /// cache root, e.g. id abc gives root/abc, whose parent is the root. Trailing separators
        /// are trimmed so both sides compare alike, and the comparison ignores case.
        /// </summary>
        private static bool IsCacheSubdirectoryName(string name, string dir)
        {
            // The invalid file-name characters include the directory separator, so an id like a/b
            // is refused here.
            if (name == "." || name == ".." || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                return false;

            char[] separators = { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
            string baseFull = Path.GetFullPath(TexturesBaseCacheDir).TrimEnd(separators);
            string dirFull = Path.GetFullPath(dir).TrimEnd(separators);
            return string.Equals(Path.GetDirectoryName(dirFull), baseFull, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reads the extension from the URL's path only, so a query string is ignored, e.g. a path
        /// ending in brick.jpg gives .jpg. An extension of more than five characters including the
        /// dot, a missing one or an unparsable URL yields defaultExt.
        /// </summary>
        private static string GetExtensionFromUrl(string url, string defaultExt)
        {
            try
            {
                var uri = new Uri(url);
                string path = uri.AbsolutePath;
                string ext = Path.GetExtension(path);
                if (!string.IsNullOrWhiteSpace(ext) && ext.Length <= 5)
                    return ext;
            }
            catch { }
            return defaultExt;
        }
    }
}
