/*
 * Serializable records for material definitions and for the work-time tracker, each property
 * mapped to a fixed JSON key through JsonProperty. NexClockConfig is the tracker root: it holds
 * global active and idle counters, a per-version summary map and two session lists. Its totals and
 * percentages are JsonIgnore, so they are recomputed on read and never written.
 * NexClockWorkSession owns a list of NexClockFileRecord entries. Every displayed duration in these
 * types goes through NexClockSession.FormatSeconds or FormatMinutesAndSeconds, so changing those
 * two methods changes all of them.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ALDADOR.Core.Models
{
    /// <summary>
    /// Modelo de dados de um material.
    /// </summary>
    public class AldaDorMaterialData
    {
        /// <summary>
        /// The attribute string is the key read from and written to JSON. Renaming the C# property
        /// is harmless, but changing the attribute string stops existing files from mapping to it.
        /// </summary>
        [JsonProperty("aldador_version")]
        public string AldadorVersion { get; set; } = "1.0";

        [JsonProperty("material_id")]
        public string MaterialId { get; set; } = string.Empty;

        [JsonProperty("nome_arquivo_base")]
        public string NomeArquivoBase { get; set; } = string.Empty;

        [JsonProperty("nome_exibicao")]
        public string NomeExibicao { get; set; } = string.Empty;

        [JsonProperty("categoria_revit")]
        public string CategoriaRevit { get; set; } = "Geral";

        [JsonProperty("tipo_aplicacao")]
        public string TipoAplicacao { get; set; } = "parede_pintura";

        [JsonProperty("classe_material")]
        public string ClasseMaterial { get; set; } = "Generic";

        [JsonProperty("tipo_aparencia")]
        public string TipoAparencia { get; set; } = "Generic";

        [JsonProperty("descricao")]
        public string Descricao { get; set; } = string.Empty;

        /// <summary>
        /// The four nested objects are created up front, so a new record can have Escala or Mapas
        /// set without a null check. A JSON null for the key can still replace them.
        /// </summary>
        [JsonProperty("escala")]
        public AldaDorMaterialScale Escala { get; set; } = new AldaDorMaterialScale();

        [JsonProperty("propriedades_graficas_viewport")]
        public AldaDorViewportProperties PropriedadesGraficasViewport { get; set; } = new AldaDorViewportProperties();

        [JsonProperty("mapas")]
        public AldaDorMaterialMaps Mapas { get; set; } = new AldaDorMaterialMaps();

        [JsonProperty("parametros_revit_appearance")]
        public AldaDorRevitAppearanceParams ParametrosRevitAppearance { get; set; } = new AldaDorRevitAppearanceParams();

        /// <summary>
        /// These optional descriptive fields have no default and stay null when their key is absent
        /// from the JSON.
        /// </summary>
        [JsonProperty("fabricante")]
        public string Fabricante { get; set; }

        [JsonProperty("modelo")]
        public string Modelo { get; set; }

        [JsonProperty("custo")]
        public string Custo { get; set; }

        [JsonProperty("url")]
        public string Url { get; set; }

        [JsonProperty("nota_chave")]
        public string NotaChave { get; set; }

        [JsonProperty("marca")]
        public string Marca { get; set; }

        [JsonProperty("comentarios")]
        public string Comentarios { get; set; }

        /// <summary>Palavras-chave de navegação.</summary>
        [JsonProperty("palavras_chave")]
        public string PalavrasChave { get; set; }
    }

    /// <summary>
    /// Holds one size in metres, centimetres and millimetres as independent values. Nothing here
    /// converts between them, so changing one unit leaves the other two unchanged.
    /// </summary>
    public class AldaDorMaterialScale
    {
        [JsonProperty("largura_m")]
        public double LarguraM { get; set; } = 1.0;

        [JsonProperty("altura_m")]
        public double AlturaM { get; set; } = 1.0;

        [JsonProperty("largura_cm")]
        public double LarguraCm { get; set; } = 100.0;

        [JsonProperty("altura_cm")]
        public double AlturaCm { get; set; } = 100.0;

        [JsonProperty("largura_mm")]
        public double LarguraMm { get; set; } = 1000.0;

        [JsonProperty("altura_mm")]
        public double AlturaMm { get; set; } = 1000.0;

        [JsonProperty("rotacao_graus")]
        public double RotacaoGraus { get; set; } = 0.0;
    }

    public class AldaDorViewportProperties
    {
        /// <summary>
        /// The default viewport colour is R=G=B=200. The components are plain ints with no range
        /// check in this class.
        /// </summary>
        [JsonProperty("cor_rgb")]
        public AldaDorRgbColor CorRgb { get; set; } = new AldaDorRgbColor();

        /// <summary>
        /// Transparencia and Suavidade default to 0 and 50 and are not clamped here.
        /// </summary>
        [JsonProperty("transparencia")]
        public int Transparencia { get; set; } = 0;

        [JsonProperty("suavidade")]
        public int Suavidade { get; set; } = 50;
    }

    public class AldaDorRgbColor
    {
        [JsonProperty("r")]
        public int R { get; set; } = 200;

        [JsonProperty("g")]
        public int G { get; set; } = 200;

        [JsonProperty("b")]
        public int B { get; set; } = 200;
    }

    /// <summary>
    /// Each map is a string value that stays null when the material has no such map.
    /// </summary>
    public class AldaDorMaterialMaps
    {
        [JsonProperty("albedo")]
        public string Albedo { get; set; }

        [JsonProperty("relevo")]
        public string Relevo { get; set; }

        [JsonProperty("rugosidade")]
        public string Rugosidade { get; set; }

        [JsonProperty("normal")]
        public string Normal { get; set; }

        [JsonProperty("deslocamento")]
        public string Deslocamento { get; set; }
    }

    public class AldaDorRevitAppearanceParams
    {
        [JsonProperty("generic_diffuse")]
        public string GenericDiffuse { get; set; }

        [JsonProperty("generic_bump_map")]
        public string GenericBumpMap { get; set; }

        [JsonProperty("generic_bump_amount")]
        public double GenericBumpAmount { get; set; } = 0.3;

        [JsonProperty("generic_glossiness")]
        public double GenericGlossiness { get; set; } = 0.5;

        [JsonProperty("generic_is_metal")]
        public bool GenericIsMetal { get; set; } = false;

        [JsonProperty("generic_reflectivity_at_0deg")]
        public double GenericReflectivityAt0Deg { get; set; } = 0.04;

        [JsonProperty("generic_reflectivity_at_90deg")]
        public double GenericReflectivityAt90Deg { get; set; } = 0.15;

        [JsonProperty("unifiedbitmap_RealWorldScaleX_m")]
        public double UnifiedbitmapRealWorldScaleXM { get; set; } = 1.0;

        [JsonProperty("unifiedbitmap_RealWorldScaleY_m")]
        public double UnifiedbitmapRealWorldScaleYM { get; set; } = 1.0;
    }

    /// <summary>
    /// Configuração e estatísticas acumuladas do NexClock.
    /// </summary>
    public class NexClockConfig
    {
        /// <summary>
        /// Starts false both here and in CreateDefault, so tracking is off until something sets it.
        /// </summary>
        [JsonProperty("is_enabled")]
        public bool IsEnabled { get; set; } = false;

        [JsonProperty("is_paused")]
        public bool IsPaused { get; set; } = false;

        [JsonProperty("idle_threshold_seconds")]
        public int IdleThresholdSeconds { get; set; } = 120;

        /// <summary>
        /// These global counters are stored independently of VersionStats and the session lists;
        /// nothing in this class sums them from those collections.
        /// </summary>
        [JsonProperty("total_active_seconds")]
        public long TotalActiveSeconds { get; set; } = 0;

        [JsonProperty("total_idle_seconds")]
        public long TotalIdleSeconds { get; set; } = 0;

        /// <summary>
        /// Keys on the dictionary built here compare ignoring case, so "revit 2024" and "Revit
        /// 2024" reach one entry. A dictionary assigned through the setter keeps only the comparer
        /// it was built with.
        /// </summary>
        [JsonProperty("version_stats")]
        public Dictionary<string, NexClockVersionSummary> VersionStats { get; set; } = new Dictionary<string, NexClockVersionSummary>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Flat session records kept apart from the nested WorkSessions list below; both lists are
        /// serialized.
        /// </summary>
        [JsonProperty("sessions")]
        public List<NexClockSession> Sessions { get; set; } = new List<NexClockSession>();

        /// <summary>Sessões normais (abre Revit → fecha Revit) com registros por arquivo.</summary>
        [JsonProperty("work_sessions")]
        public List<NexClockWorkSession> WorkSessions { get; set; } = new List<NexClockWorkSession>();

        /// <summary>
        /// Set to the UTC time of construction; nothing in this class refreshes it when other
        /// fields change.
        /// </summary>
        [JsonProperty("updated_at")]
        public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Recomputed on every read and excluded from JSON, so it cannot disagree with the two
        /// stored counters.
        /// </summary>
        [JsonIgnore]
        public long TotalSeconds => TotalActiveSeconds + TotalIdleSeconds;

        [JsonIgnore]
        public string FormattedTotalDuration => NexClockSession.FormatSeconds(TotalSeconds);

        [JsonIgnore]
        public string FormattedActiveDuration => NexClockSession.FormatSeconds(TotalActiveSeconds);

        [JsonIgnore]
        public string FormattedIdleDuration => NexClockSession.FormatSeconds(TotalIdleSeconds);

        /// <summary>
        /// Active share of the total, rounded to one decimal: 90 active and 30 idle seconds give
        /// 75.0 here and 25.0 in IdlePercentage. A zero total returns 0 before any division.
        /// </summary>
        [JsonIgnore]
        public double ActivePercentage => TotalSeconds > 0 ? Math.Round((double)TotalActiveSeconds / TotalSeconds * 100, 1) : 0;

        [JsonIgnore]
        public double IdlePercentage => TotalSeconds > 0 ? Math.Round((double)TotalIdleSeconds / TotalSeconds * 100, 1) : 0;

        /// <summary>
        /// Builds a new config with the property defaults plus one zeroed VersionStats entry per
        /// listed version, so those summaries exist before any session is recorded. Each call
        /// returns a separate instance; it does not reset an existing one.
        /// </summary>
        public static NexClockConfig CreateDefault()
        {
            var config = new NexClockConfig
            {
                IsEnabled = false,
                IdleThresholdSeconds = 120,
                TotalActiveSeconds = 0,
                TotalIdleSeconds = 0,
                UpdatedAt = DateTime.UtcNow
            };

            // Adding a name to this array is all it takes to pre-seed its summary; versions not
            // listed get no entry here.
            var supportedVersions = new[] { "Revit 2023", "Revit 2024", "Revit 2025", "Revit 2026", "Revit 2027" };
            foreach (var version in supportedVersions)
            {
                // Uses indexer assignment rather than Add, so a repeated name in the array
                // overwrites its entry instead of throwing.
                config.VersionStats[version] = new NexClockVersionSummary
                {
                    RevitVersion = version,
                    ActiveSeconds = 0,
                    IdleSeconds = 0,
                    TotalSessionsCount = 0
                };
            }

            return config;
        }
    }

    /// <summary>
    /// Flat record of one session on one file and version, with its own active and idle counters.
    /// Also hosts the duration formatters used by every type in this file.
    /// </summary>
    public class NexClockSession
    {
        /// <summary>
        /// Each new instance gets a 32-hex-digit id without hyphens (Guid format "N"). A stored id
        /// in the JSON replaces it on read.
        /// </summary>
        [JsonProperty("id")]
        public string Id { get; set; } = Guid.NewGuid().ToString("N");

        [JsonProperty("revit_version")]
        public string RevitVersion { get; set; } = "Revit";

        [JsonProperty("file_name")]
        public string FileName { get; set; } = string.Empty;

        [JsonProperty("file_path")]
        public string FilePath { get; set; } = string.Empty;

        [JsonProperty("doc_type")]
        public string DocType { get; set; } = "Projeto BIM (.rvt)";

        [JsonProperty("autodesk_user")]
        public string AutodeskUser { get; set; } = string.Empty;

        /// <summary>
        /// Both times default to the moment of construction. Durations in this class come from
        /// ActiveSeconds and IdleSeconds, never from these two times.
        /// </summary>
        [JsonProperty("start_time")]
        public DateTime StartTime { get; set; } = DateTime.UtcNow;

        [JsonProperty("end_time")]
        public DateTime EndTime { get; set; } = DateTime.UtcNow;

        [JsonProperty("active_seconds")]
        public long ActiveSeconds { get; set; } = 0;

        [JsonProperty("idle_seconds")]
        public long IdleSeconds { get; set; } = 0;

        [JsonIgnore]
        public long TotalSeconds => ActiveSeconds + IdleSeconds;

        [JsonIgnore]
        public string FormattedTotalDuration => FormatSeconds(TotalSeconds);

        [JsonIgnore]
        public string FormattedActiveDuration => FormatSeconds(ActiveSeconds);

        [JsonIgnore]
        public string FormattedIdleDuration => FormatSeconds(IdleSeconds);

        /// <summary>
        /// Shows whole hours and minutes and drops leftover seconds. For 3725 s, hours is 1 and
        /// minutes is (3725 % 3600) / 60 = 2, giving "1h 02m". For 59 s the result is "0m", and for
        /// 600 s it is "10m". Zero or negative input returns "0m" early.
        /// </summary>
        public static string FormatSeconds(long totalSeconds)
        {
            if (totalSeconds <= 0) return "0m";

            long hours = totalSeconds / 3600;
            long minutes = (totalSeconds % 3600) / 60;

            if (hours > 0)
            {
                return $"{hours}h {minutes:D2}m";
            }
            return $"{minutes}m";
        }

        /// <summary>
        /// Like FormatSeconds but keeps the seconds: 3725 gives "1h 02m 05s", 125 gives "2m 05s"
        /// and 45 gives "45s". Zero or negative gives "0s". The leading unit is unpadded and the
        /// units after it pad to two digits.
        /// </summary>
        public static string FormatMinutesAndSeconds(long totalSeconds)
        {
            if (totalSeconds <= 0) return "0s";

            long hours = totalSeconds / 3600;
            long minutes = (totalSeconds % 3600) / 60;
            long seconds = totalSeconds % 60;

            if (hours > 0)
            {
                return $"{hours}h {minutes:D2}m {seconds:D2}s";
            }
            else if (minutes > 0)
            {
                return $"{minutes}m {seconds:D2}s";
            }
            return $"{seconds}s";
        }
    }

    /// <summary>
    /// Per-version aggregate stored as a value in NexClockConfig.VersionStats. RevitVersion repeats
    /// the dictionary key, but nothing here checks that the two match.
    /// </summary>
    public class NexClockVersionSummary
    {
        [JsonProperty("revit_version")]
        public string RevitVersion { get; set; } = string.Empty;

        [JsonProperty("active_seconds")]
        public long ActiveSeconds { get; set; }

        [JsonProperty("idle_seconds")]
        public long IdleSeconds { get; set; }

        [JsonProperty("total_sessions_count")]
        public int TotalSessionsCount { get; set; }

        [JsonIgnore]
        public long TotalSeconds => ActiveSeconds + IdleSeconds;

        [JsonIgnore]
        public string FormattedTotalDuration => NexClockSession.FormatSeconds(TotalSeconds);

        [JsonIgnore]
        public string FormattedActiveDuration => NexClockSession.FormatSeconds(ActiveSeconds);

        [JsonIgnore]
        public string FormattedIdleDuration => NexClockSession.FormatSeconds(IdleSeconds);
    }

    /// <summary>
    /// Registro de um arquivo específico dentro de uma sessão de trabalho.
    /// </summary>
    public class NexClockFileRecord
    {
        [JsonProperty("id")]
        public string Id { get; set; } = Guid.NewGuid().ToString("N");

        [JsonProperty("file_name")]
        public string FileName { get; set; } = string.Empty;

        [JsonProperty("file_path")]
        public string FilePath { get; set; } = string.Empty;

        [JsonProperty("doc_type")]
        public string DocType { get; set; } = "Projeto BIM (.rvt)";

        /// <summary>
        /// OpenTime and CloseTime feed only the displayed interval. TotalSeconds comes from the two
        /// counters, so the clock span and the counted duration can differ.
        /// </summary>
        [JsonProperty("open_time")]
        public DateTime OpenTime { get; set; } = DateTime.UtcNow;

        [JsonProperty("close_time")]
        public DateTime CloseTime { get; set; } = DateTime.UtcNow;

        [JsonProperty("active_seconds")]
        public long ActiveSeconds { get; set; }

        [JsonProperty("idle_seconds")]
        public long IdleSeconds { get; set; }

        [JsonIgnore]
        public long TotalSeconds => ActiveSeconds + IdleSeconds;

        [JsonProperty("activity_group")]
        public string ActivityGroup { get; set; } = "Modelando";

        [JsonProperty("activity_detail")]
        public string ActivityDetail { get; set; } = string.Empty;

        [JsonProperty("view_name")]
        public string ViewName { get; set; } = string.Empty;

        [JsonProperty("revit_version")]
        public string RevitVersion { get; set; } = "Revit";

        [JsonIgnore]
        public string FormattedDuration => NexClockSession.FormatSeconds(TotalSeconds);

        [JsonIgnore]
        public string FormattedActiveDuration => NexClockSession.FormatSeconds(ActiveSeconds);

        [JsonIgnore]
        public string FormattedIdleDuration => NexClockSession.FormatSeconds(IdleSeconds);

        /// <summary>
        /// The detailed variants keep seconds via FormatMinutesAndSeconds: 125 s shows "2m 05s",
        /// where FormattedDuration shows "2m".
        /// </summary>
        [JsonIgnore]
        public string FormattedDetailedDuration => NexClockSession.FormatMinutesAndSeconds(TotalSeconds);

        [JsonIgnore]
        public string FormattedDetailedActiveDuration => NexClockSession.FormatMinutesAndSeconds(ActiveSeconds);

        [JsonIgnore]
        public string FormattedDetailedIdleDuration => NexClockSession.FormatMinutesAndSeconds(IdleSeconds);

        /// <summary>
        /// ToLocalTime treats a UTC or unspecified-kind value as UTC and leaves a Local value
        /// unchanged. "HH:mm" is a 24-hour format, and ":" becomes the current culture's time
        /// separator.
        /// </summary>
        [JsonIgnore]
        public string FormattedOpenTime => OpenTime.ToLocalTime().ToString("HH:mm");

        [JsonIgnore]
        public string FormattedCloseTime => CloseTime.ToLocalTime().ToString("HH:mm");

        /// <summary>
        /// Joins both times with " às ", for example "09:15 às 11:40".
        /// </summary>
        [JsonIgnore]
        public string FormattedTimeInterval => FormattedOpenTime + " às " + FormattedCloseTime;
    }

    /// <summary>
    /// Sessão de trabalho: abre Revit → fecha Revit. Contém registros de cada arquivo.
    /// </summary>
    public class NexClockWorkSession
    {
        [JsonProperty("id")]
        public string Id { get; set; } = Guid.NewGuid().ToString("N");

        [JsonProperty("revit_version")]
        public string RevitVersion { get; set; } = "Revit";

        [JsonProperty("autodesk_user")]
        public string AutodeskUser { get; set; } = string.Empty;

        [JsonProperty("start_time")]
        public DateTime StartTime { get; set; } = DateTime.UtcNow;

        [JsonProperty("end_time")]
        public DateTime EndTime { get; set; } = DateTime.UtcNow;

        [JsonProperty("active_seconds")]
        public long ActiveSeconds { get; set; }

        [JsonProperty("idle_seconds")]
        public long IdleSeconds { get; set; }

        /// <summary>
        /// The per-file records start as an empty list, never null. The session's own counters are
        /// stored separately and are not summed from these records.
        /// </summary>
        [JsonProperty("file_records")]
        public List<NexClockFileRecord> FileRecords { get; set; } = new List<NexClockFileRecord>();

        /// <summary>Indica se a sessão ainda está em andamento (Revit aberto).</summary>
        [JsonProperty("is_active_session")]
        public bool IsActiveSession { get; set; }

        [JsonIgnore]
        public long TotalSeconds => ActiveSeconds + IdleSeconds;

        [JsonIgnore]
        public string FormattedDuration => NexClockSession.FormatSeconds(TotalSeconds);

        [JsonIgnore]
        public string FormattedActiveDuration => NexClockSession.FormatSeconds(ActiveSeconds);

        [JsonIgnore]
        public string FormattedIdleDuration => NexClockSession.FormatSeconds(IdleSeconds);

        [JsonIgnore]
        public string FormattedStartTime => StartTime.ToLocalTime().ToString("HH:mm");

        [JsonIgnore]
        public string FormattedEndTime => EndTime.ToLocalTime().ToString("HH:mm");

        /// <summary>
        /// The date comes from StartTime only, so a session that runs past midnight is labelled
        /// with its start day. "/" in the pattern becomes the culture's date separator.
        /// </summary>
        [JsonIgnore]
        public string FormattedDate => StartTime.ToLocalTime().ToString("dd/MM/yyyy");

        /// <summary>
        /// While IsActiveSession is true, the end part reads "Em andamento" instead of EndTime.
        /// </summary>
        [JsonIgnore]
        public string FormattedSessionTitle =>
            $"Sessão de {FormattedDate} • {FormattedStartTime} às {(IsActiveSession ? "Em andamento" : FormattedEndTime)}";
    }
}
