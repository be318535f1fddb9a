/*
 * Holds the bridge into the running Revit session. The add-in sets Current at start-up; outside
 * Revit it stays null and callers fall back.
 */
namespace ALDADOR.Core.Services
{
    public static class RevitBridge
    {
        public static IRevitBridge? Current { get; set; }
    }
}
