/*
 * Loads and places families on Revit's thread. RevitBridgeService queues a FamilyLoadRequest and
 * raises the external event; Execute drains the queue: it loads the .rfa in a transaction (unless
 * PlaceExistingOnly), records a distributed asset identity on the family in the schema
 * ForensicConstants names, activates the family's first type and asks the user to place it. Every
 * request's CompletionSource is completed exactly once, also on failure or cancel.
 * FindFamilyInDoc is read-only (it is also called from the UI thread): it finds a loaded family by
 * its name, by the name the download cache gives catalog files ("{distributionId}_{name}.rfa"),
 * or by the asset code recorded on it.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using ALDADOR.Core.Models;
using ALDADOR.Core.Security;
using Newtonsoft.Json;

namespace ALDADOR.Revit2025.Services;

public class FamilyLoadExternalHandler : IExternalEventHandler
{
    private readonly ConcurrentQueue<FamilyLoadRequest> _queue = new();

    public void Enqueue(FamilyLoadRequest request) => _queue.Enqueue(request);

    public void Execute(UIApplication uiapp)
    {
        while (_queue.TryDequeue(out var request))
        {
            try
            {
                var uidoc = uiapp.ActiveUIDocument;
                var doc = uidoc?.Document;
                if (uidoc == null || doc == null)
                {
                    TaskDialog.Show("ALDADOR", "Abra um projeto no Revit para inserir a família.");
                    request.CompletionSource.TrySetResult(false);
                    continue;
                }

                string? assetCode = request.Identity?.AssetCode;
                Family? family = request.PlaceExistingOnly ? FindFamilyInDoc(doc, request.FamilyName, assetCode) : null;
                FamilySymbol? symbol = null;
                using (var t = new Transaction(doc, $"ALDADOR - Carregar Família {request.FamilyName}"))
                {
                    t.Start();
                    // LoadFamily answers false when a family of that name is already in the
                    // project; that one is placed instead.
                    if (!request.PlaceExistingOnly && !doc.LoadFamily(request.RfaFilePath, out family))
                        family = FindFamilyInDoc(doc, request.FamilyName, assetCode);

                    if (family != null)
                    {
                        if (!request.PlaceExistingOnly && request.Identity != null && request.Identity.HasDistribution)
                            RecordIdentity(family, request.Identity);

                        symbol = family.GetFamilySymbolIds().Select(id => doc.GetElement(id)).OfType<FamilySymbol>().FirstOrDefault();
                        if (symbol != null && !symbol.IsActive) symbol.Activate();
                    }
                    t.Commit();
                }

                if (symbol == null)
                {
                    TaskDialog.Show("ALDADOR", $"Não foi possível encontrar a família '{request.FamilyName}' no projeto.");
                    request.CompletionSource.TrySetResult(false);
                    continue;
                }

                try
                {
                    // Blocks until the user has placed the instances; ESC ends the placement.
                    uidoc.PromptForFamilyInstancePlacement(symbol);
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException) { }

                // The family is in the project (and its identity recorded) whether or not an
                // instance was placed before ESC.
                request.CompletionSource.TrySetResult(true);
            }
            catch (Exception ex)
            {
                TaskDialog.Show("ALDADOR - Famílias", $"Erro ao inserir a família: {ex.Message}");
                request.CompletionSource.TrySetResult(false);
            }
        }
    }

    /// <summary>
    /// Stores the distribution's identity on the family as one JSON string in the ALDADOR schema
    /// (created on first use, VendorId as in ALDADOR.addin). Runs inside the load transaction, so a
    /// failure here rolls the load back.
    /// </summary>
    private static void RecordIdentity(Family family, AssetIdentity identity)
    {
        var schema = Schema.Lookup(ForensicConstants.SchemaGuid);
        if (schema == null)
        {
            var builder = new SchemaBuilder(ForensicConstants.SchemaGuid);
            builder.SetSchemaName(ForensicConstants.SchemaName);
            builder.SetVendorId(ForensicConstants.VendorId);
            builder.AddSimpleField(ForensicConstants.SharedParameterName, typeof(string));
            schema = builder.Finish();
        }
        var entity = new Entity(schema);
        entity.Set(ForensicConstants.SharedParameterName, JsonConvert.SerializeObject(identity.ToVelletroAssetIdentity()));
        family.SetEntity(entity);
    }

    /// <summary>
    /// The loaded family named familyName, or named as a downloaded catalog file
    /// ("{distributionId}_{familyName}", with the cache's file-name character replacements), or
    /// carrying assetCode in its recorded identity. Read-only: no transaction, no UI.
    /// </summary>
    public static Family? FindFamilyInDoc(Document doc, string familyName, string? assetCode)
    {
        string fileName = familyName;
        foreach (char c in Path.GetInvalidFileNameChars())
            fileName = fileName.Replace(c, '_');

        var schema = string.IsNullOrWhiteSpace(assetCode) ? null : Schema.Lookup(ForensicConstants.SchemaGuid);
        return new FilteredElementCollector(doc)
            .OfClass(typeof(Family))
            .Cast<Family>()
            .FirstOrDefault(f =>
                string.Equals(f.Name, familyName, StringComparison.OrdinalIgnoreCase)
                || (fileName.Length > 0 && f.Name.EndsWith("_" + fileName, StringComparison.OrdinalIgnoreCase))
                || (schema != null && string.Equals(RecordedAssetCode(f, schema), assetCode, StringComparison.OrdinalIgnoreCase)));
    }

    private static string? RecordedAssetCode(Family family, Schema schema)
    {
        var entity = family.GetEntity(schema);
        if (!entity.IsValid()) return null;
        return JsonConvert.DeserializeObject<VelletroAssetIdentity>(entity.Get<string>(ForensicConstants.SharedParameterName))?.AssetId;
    }

    public string GetName() => "ALDADOR Family Loader (Revit 2025/2026)";
}
