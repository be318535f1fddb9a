/*
 * Stand-in for Autodesk's RevitAPI.dll. It only lets the add-in compile here: members that need
 * a running Revit throw this exception instead of answering.
 */
namespace Autodesk.Revit
{
    internal static class StandIn
    {
        internal static System.Exception Unavailable() =>
            new System.NotSupportedException("Stand-in for Revit's API: this member works only inside Autodesk Revit.");
    }
}
