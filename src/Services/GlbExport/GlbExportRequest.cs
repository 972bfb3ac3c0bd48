/*
 * Carries the inputs of one GLB export: the document, the 3D view to walk, the scope with its
 * selected ids, and the WebP quality; ExportProgress counts finished elements.
 */
using Autodesk.Revit.DB;

namespace Daltedor.Revit.Services.GlbExport;

public sealed class GlbExportRequest
{
    public required Document Document { get; init; }
    public ExportScope Scope { get; init; }
    public required View3D SourceView { get; init; }

    /// <summary>
    /// Only read for <see cref="ExportScope.Selected"/>.
    /// </summary>
    public IReadOnlyCollection<ElementId>? SelectedElementIds { get; init; }

    public int WebpQuality { get; init; }
}

public readonly record struct ExportProgress(int ElementsProcessed);
