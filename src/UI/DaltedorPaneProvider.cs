using Autodesk.Revit.UI;

namespace Daltedor.Revit.UI;

public static class DaltedorDockableIds
{
    public static readonly DockablePaneId PaneId = new(new Guid("5d1f6a2e-3c4b-4e8a-9f71-0b6c2d8e4a13"));
}

/// <summary>
/// Hands the palette panel to Revit when the dockable pane is registered.
/// </summary>
public sealed class DaltedorPaneProvider : IDockablePaneProvider
{
    private readonly PalettePanel _panel;

    public DaltedorPaneProvider(PalettePanel panel) => _panel = panel;

    public void SetupDockablePane(DockablePaneProviderData data) => data.FrameworkElement = _panel;
}
