/*
 * Contract for calls into the host modelling application. It covers loading and placing families
 * tagged with an AssetIdentity, applying textures to a face, listing open views with a change
 * event, showing the native colour picker, and reporting the active document and user.
 */
using System.Threading.Tasks;
using ALDADOR.Core.Models;
using System.Collections.Generic;

namespace ALDADOR.Core.Services
{
    public interface IRevitBridge
    {
        int RevitVersion { get; }
        Task<bool> LoadAndPlaceFamilyAsync(string rfaFilePath, AssetIdentity identity, string familyName = null);
        /// <summary>
        /// Lookup and placement of an already-loaded family take an optional asset code alongside
        /// the family name.
        /// </summary>
        bool IsFamilyLoaded(string familyName, string assetCode = null);
        Task<bool> PlaceExistingFamilyAsync(string familyName, string assetCode = null);

        Task<bool> ApplyTextureToFaceAsync(BimTexture texture, string localAlbedoPath, string localBumpPath = null);
        Task<bool> ApplyTextureToFaceAsync(BimTexture texture, TextureBundleResult bundle);

        /// <summary>Retorna todas as vistas abertas no Revit com dados completos (FolderType + ViewType).</summary>
        List<RevitViewInfo> GetOpenViewsInfo();

        /// <summary>Evento disparado quando o estado das vistas abertas muda no Revit.</summary>
        event System.EventHandler ViewStateChanged;

        /// <summary>Abre seletor de cores nativo do Revit (Autodesk Palette Properties) e retorna hex.</summary>
        string ShowColorDialog(string currentHex);

        string AutodeskUsername { get; }
        ActiveDocumentInfo GetActiveDocumentInfo();
    }
}
