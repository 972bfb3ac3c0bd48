using Autodesk.Revit.DB;

namespace Daltedor.Revit.Services;

public static class ImageCaptureService
{
    /// <summary>
    /// Exports the view through Revit's image export, <see cref="Constants.ExportPixelSize"/> pixels
    /// wide, and returns the PNG as a data URL.
    /// </summary>
    public static string CaptureViewAsBase64(Document doc, View3D view3d)
    {
        var folder = Path.Combine(Path.GetTempPath(), "daltedor-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        try
        {
            var options = new ImageExportOptions
            {
                FilePath = Path.Combine(folder, "capture"),
                ExportRange = ExportRange.SetOfViews,
                ZoomType = ZoomFitType.FitToPage,
                PixelSize = Constants.ExportPixelSize,
                FitDirection = FitDirectionType.Horizontal,
                HLRandWFViewsFileType = ImageFileType.PNG,
                ShadowViewsFileType = ImageFileType.PNG,
                ImageResolution = ImageResolution.DPI_150,
            };
            options.SetViewsAndSheets(new List<ElementId> { view3d.Id });
            doc.ExportImage(options);

            // Revit appends the view's type and name to FilePath, so the one PNG in the folder is taken.
            var file = Directory.GetFiles(folder, "*.png").Single();
            return "data:image/png;base64," + Convert.ToBase64String(File.ReadAllBytes(file));
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }
}
