/*
 * Ribbon "Texturas", "Ferramentas" and "Tutoriais": these features live in the ALDADOR panel, so
 * the button tells the user where to find them. One class serves the three buttons (Revit does not
 * say which one was pressed).
 */
using System;
using Autodesk.Revit.UI;

namespace ALDADOR.Revit2025
{
    [Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    [Autodesk.Revit.Attributes.Regeneration(Autodesk.Revit.Attributes.RegenerationOption.Manual)]
    public class PlaceHolderCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
        {
            try
            {
                TaskDialog.Show("ALDADOR",
                    "Texturas, Ferramentas e Tutoriais ficam no painel ALDADOR. Abra o painel pelo botão \"Painel\" e escolha a aba desejada.");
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
