/*
 * Revit external command that calls ThemeSettingsWindow.ShowOrActivate with "Themes" and reports
 * success. The text of any exception is passed back to Revit through message along with a Failed
 * result.
 */
using System;
using Autodesk.Revit.UI;
using ALDADOR.UI.Views;

namespace ALDADOR.Revit2025
{
    [Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    [Autodesk.Revit.Attributes.Regeneration(Autodesk.Revit.Attributes.RegenerationOption.Manual)]
    public class SettingsCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
        {
            try
            {
                ThemeSettingsWindow.ShowOrActivate("Themes");
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}
