/*
 * Tests the export helper services against Document objects built in memory: view capture to a PNG
 * data URL, model identity hashing, WebP encoding of files on disk and resolution of a material's
 * base colour texture. The private helpers build a material whose appearance asset holds the given
 * properties, wrapping bitmap paths in UnifiedBitmapSchema assets. They also write small temporary
 * PNGs for the codecs and the resolver to read.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using Daltedor.Revit.Services;
using Daltedor.Revit.Services.GlbExport;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Daltedor.Revit.Tests;

public class ServicesTests
{
    [Fact]
    public void ImageCaptureGivesAPngDataUrlOfTheExportSize()
    {
        var doc = new Document("Tower");
        var view = doc.Add(new View3D { Name = "{3D}" });

        var dataUrl = ImageCaptureService.CaptureViewAsBase64(doc, view);

        Assert.StartsWith("data:image/png;base64,", dataUrl);
        // The base64 payload follows the fixed prefix, so slicing by the prefix length leaves only
        // the PNG bytes for ImageSharp to decode.
        using var image = Image.Load(Convert.FromBase64String(dataUrl["data:image/png;base64,".Length..]));
        // Only the longer side is pinned to ExportPixelSize, so the check holds whatever the
        // view's aspect ratio.
        Assert.Equal(Constants.ExportPixelSize, Math.Max(image.Width, image.Height));
    }

    [Fact]
    public void ModelIdentityIgnoresSlashesAndCaseAndNeedsASavedFile()
    {
        var guid = Guid.NewGuid();
        // a and b differ only in slash direction and letter case and share a CreationGUID, so
        // their hashes must match; other has the same path but no CreationGUID set and must hash
        // differently.
        var a = ModelIdentity.ComputeForCurrentProject(new Document("Tower", @"C:\Projects\Tower.rvt") { CreationGUID = guid });
        var b = ModelIdentity.ComputeForCurrentProject(new Document("Tower", "c:/projects/tower.rvt") { CreationGUID = guid });
        var other = ModelIdentity.ComputeForCurrentProject(new Document("Tower", "c:/projects/tower.rvt"));

        Assert.Equal(a.SourceFileHash, b.SourceFileHash);
        Assert.Matches("^[0-9a-f]{64}$", a.SourceFileHash);
        Assert.NotEqual(a.SourceFileHash, other.SourceFileHash);
        // A document built with no path counts as unsaved and must yield no identity.
        Assert.False(ModelIdentity.ComputeForCurrentProject(new Document("Unsaved")).HasIdentity);
    }

    [Fact]
    public void WebpEncodingGivesWebpOrNullForAFileThatIsNoImage()
    {
        var png = WritePng();
        var text = Path.GetTempFileName();
        File.WriteAllText(text, "not an image");

        var webp = WebpEncoding.EncodeFile(png, 80)!;

        // A WebP file is a RIFF container whose bytes 8 to 11 spell WEBP, so that slice proves the
        // output format.
        Assert.Equal("WEBP", System.Text.Encoding.ASCII.GetString(webp, 8, 4));
        Assert.Null(WebpEncoding.EncodeFile(text, 80));
    }

    [Fact]
    public void TextureResolverTakesTheFirstColourBitmapAndConvertsItsSize()
    {
        var png = WritePng();
        var bump = new AssetProperty("generic_bump_map");
        bump.AddConnectedAsset(new Asset("UnifiedBitmapSchema", new AssetPropertyString(UnifiedBitmap.UnifiedbitmapBitmap, WritePng())));
        var missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png");

        // The bitmap string lists a missing file, a blank entry and the real PNG separated by '|',
        // and the resolver must pick the first file that exists. Scale X of 24 inches becomes 2
        // feet and offset X of 6 inches becomes 0.5 feet. The zero Y scale is expected back as 1
        // and the absent Y offset as 0.
        var texture = Resolve(Bitmap($"{missing}| |{png}", new AssetPropertyDistance(UnifiedBitmap.TextureRealWorldScaleX, 24, UnitTypeId.Inches),
            new AssetPropertyDistance(UnifiedBitmap.TextureRealWorldScaleY, 0, UnitTypeId.Feet),
            new AssetPropertyDistance(UnifiedBitmap.TextureRealWorldOffsetX, 6, UnitTypeId.Inches)))!;

        Assert.Equal((png, 2d, 1d, 0.5, 0d), (texture.AbsolutePath, texture.ScaleUFeet, texture.ScaleVFeet, texture.OffsetUFeet, texture.OffsetVFeet));
        // When the first colour bitmap's file is missing, the result is null rather than a
        // fall-through to the next property.
        Assert.Null(Resolve(Bitmap(missing), Bitmap(png)));
        // A property with no connected asset, or a bump map property, is passed over, so the later
        // diffuse bitmap wins.
        Assert.Equal(png, Resolve(new AssetProperty("plain"), Bitmap(png))!.AbsolutePath);
        Assert.Equal(png, Resolve(bump, Bitmap(png))!.AbsolutePath);
    }

    /// <summary>
    /// Wraps a path, plus any extra scale or offset properties, in a generic_diffuse property
    /// connected to a UnifiedBitmapSchema asset.
    /// </summary>
    private static AssetProperty Bitmap(string path, params AssetProperty[] extra)
    {
        var property = new AssetProperty("generic_diffuse");
        property.AddConnectedAsset(new Asset("UnifiedBitmapSchema", [new AssetPropertyString(UnifiedBitmap.UnifiedbitmapBitmap, path), .. extra]));
        return property;
    }

    /// <summary>
    /// Builds a fresh document with one appearance asset and one material pointing at it, then
    /// resolves that material's base colour texture.
    /// </summary>
    private static ResolvedTexture? Resolve(params AssetProperty[] properties)
    {
        var doc = new Document("Tower");
        var appearance = doc.Add(new AppearanceAssetElement(new Asset("Generic", properties)));
        var material = doc.Add(new Material { AppearanceAssetId = appearance.Id });
        return TexturePathResolver.ResolveBaseColorTexture(doc, material.Id);
    }

    private static string WritePng()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png");
        // A 4 by 4 solid image is enough for both the WebP encoder and the texture resolver.
        using var image = new Image<Rgba32>(4, 4, new Rgba32(200, 10, 10));
        image.SaveAsPng(path);
        return path;
    }
}
