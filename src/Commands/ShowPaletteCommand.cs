using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Daltedor.Revit.UI;

namespace Daltedor.Revit.Commands;

// Brings the palette forward, or asks the user to open a project when there is no active document.
[Transaction(TransactionMode.ReadOnly)]
public class ShowPaletteCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var uiApp = commandData.Application;

        // Without an active document the pane is not touched and the command reports Cancelled.
        if (uiApp.ActiveUIDocument is null)
        {
            TaskDialog.Show("DALTEDOR", "Open a project to use DALTEDOR.");
            return Result.Cancelled;
        }

        try
        {
            // Let the controller refresh before the pane shows.
            DaltedorApp.Controller?.OnPaletteShown(uiApp);
            // When Controller is null the refresh is skipped, but the pane is still shown.
            uiApp.GetDockablePane(DaltedorDockableIds.PaneId).Show();
        }
        catch (Exception exception)
        {
            Services.Log.Error("Failed to open DALTEDOR palette", exception);
            TaskDialog.Show("DALTEDOR", $"Couldn't open the DALTEDOR panel.\n\n{exception.Message}");
            return Result.Failed;
        }

        return Result.Succeeded;
    }
}
