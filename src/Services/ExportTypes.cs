/*
 * Enums naming an export's scope and the kind of output it produces.
 */
namespace Daltedor.Revit.Services;

public enum ExportScope
{
    Selected = 0,
    Visible = 1,
}

public enum ExportKind
{
    Image = 0,
    Model3d = 1,
}
