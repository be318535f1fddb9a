/*
 * Revit external command that toggles the ALDADOR dockable pane, found by the GUID in
 * DockablePaneConstants: it hides the pane if shown and shows it otherwise. If no pane is
 * returned, or any call throws, it shows a task dialog and returns Failed without setting message.
 */
using System;
using Autodesk.Revit.UI;
using Autodesk.Revit.Attributes;

namespace ALDADOR.Revit2025
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class ShowPanelCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
        {
            try
            {
                var paneId = new DockablePaneId(ALDADOR.Core.Constants.DockablePaneConstants.PaneGuid);
                var pane = commandData.Application.GetDockablePane(paneId);
                if (pane == null)
                {
                    TaskDialog.Show("ALDADOR", "Painel ALDADOR não está registrado.");
                    return Result.Failed;
                }
                
                // Both the Painel and Biblioteca ribbon buttons run this command, so either one
                // flips the same pane's visibility.
                if (pane.IsShown())
                    pane.Hide();
                else
                    pane.Show();
                    
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                TaskDialog.Show("ALDADOR - Erro", "Erro ao alternar painel: " + ex.Message);
                return Result.Failed;
            }
        }
    }
}
