/*
 * Carries one family load job: file path, family name, asset identity and place-only flag, plus a
 * TaskCompletionSource whose Task the requester can await.
 */
using System.Threading.Tasks;
using ALDADOR.Core.Models;

namespace ALDADOR.Revit2025.Services;

public class FamilyLoadRequest
{
    public string MasterFilePath { get; set; } = string.Empty;
    public string FamilyName { get; set; } = string.Empty;
    public AssetIdentity Identity { get; set; } = new AssetIdentity();
    public bool PlaceExistingOnly { get; set; }
    public TaskCompletionSource<bool> CompletionSource { get; set; } = new TaskCompletionSource<bool>();
    /// <summary>
    /// Alias: reading or writing it uses MasterFilePath.
    /// </summary>
    public string RfaFilePath { get => MasterFilePath; set => MasterFilePath = value; }
}
