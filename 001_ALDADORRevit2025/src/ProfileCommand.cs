/*
 * Ribbon "Perfil" (panel CONTA): opens the user's profile and account window, or brings it forward
 * when it is already open.
 */
using System;
using Autodesk.Revit.UI;
using ALDADOR.UI.Views;

namespace ALDADOR.Revit2025
{
    [Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    [Autodesk.Revit.Attributes.Regeneration(Autodesk.Revit.Attributes.RegenerationOption.Manual)]
    public class ProfileCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
        {
            try
            {
                ProfileWindow.ShowOrActivate();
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
