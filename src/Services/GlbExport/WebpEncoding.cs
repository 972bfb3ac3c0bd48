using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Webp;

namespace Daltedor.Revit.Services.GlbExport;

// Re-encodes a source image file (JPG/PNG/BMP and the like) to a lossy WebP at the requested quality.
internal static class WebpEncoding
{
    // Returns the WebP bytes, or null when the source can't be read or decoded, so a bad texture doesn't fail the
    // whole export.
    public static byte[]? EncodeFile(string sourcePath, int quality)
    {
        try
        {
            using var stream = File.OpenRead(sourcePath);
            using var image = Image.Load(stream);
            return EncodeImage(image, quality);
        }
        catch (Exception exception) when (
            exception is IOException
            or UnauthorizedAccessException
            or SixLabors.ImageSharp.UnknownImageFormatException
            or SixLabors.ImageSharp.InvalidImageContentException
            or NotSupportedException)
        {
            Services.Log.Warn($"WebP encode failed for '{sourcePath}': {exception.GetType().Name}: {exception.Message}");
            return null;
        }
    }

    private static byte[] EncodeImage(Image image, int quality)
    {
        var encoder = new WebpEncoder
        {
            FileFormat = WebpFileFormatType.Lossy,
            Quality = Math.Clamp(quality, 0, 100),
        };

        using var stream = new MemoryStream();
        image.Save(stream, encoder);
        return stream.ToArray();
    }
}
