/*
 * Finds the base-colour bitmap of a Revit material and returns its file path, with real-world
 * scale and offset converted to feet. ResolveBaseColorTexture follows the chain from material to
 * appearance asset to rendering asset, and returns null at any missing link or exception.
 * FindBaseColorTexture scans the rendering asset's colour properties for a connected
 * UnifiedBitmap. ResolveAbsolute then turns the stored path text into an existing file.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;

namespace Daltedor.Revit.Services.GlbExport;

/// <summary>
/// Scales and offsets are in feet; scales are always positive, falling back to 1, and offsets fall
/// back to 0.
/// </summary>
internal sealed record ResolvedTexture(
    string AbsolutePath,
    double ScaleUFeet,
    double ScaleVFeet,
    double OffsetUFeet,
    double OffsetVFeet);

internal static class TexturePathResolver
{
    /// <summary>
    /// Folders tried in order as bases for relative texture paths; the first folder that holds the
    /// file wins.
    /// </summary>
    private static readonly string[] WellKnownTextureRoots =
    {
        @"C:\Program Files (x86)\Common Files\Autodesk Shared\Materials\Textures",
        @"C:\Program Files\Common Files\Autodesk Shared\Materials\Textures",
        @"C:\Program Files (x86)\Common Files\Autodesk Shared\Materials\2027\assetlibrary_base.fbm",
        @"C:\Program Files (x86)\Common Files\Autodesk Shared\Materials\2026\assetlibrary_base.fbm",
        @"C:\Program Files (x86)\Common Files\Autodesk Shared\Materials\2025\assetlibrary_base.fbm",
    };

    /// <summary>
    /// The colour property of each appearance schema. Bitmaps under other properties (bump, cutout,
    /// reflectivity and the like) are no base colour.
    /// </summary>
    private static readonly HashSet<string> BaseColorPropertyNames = new(StringComparer.Ordinal)
    {
        "generic_diffuse", "ceramic_color", "concrete_color", "hardwood_color", "masonrycmu_color", "metal_color",
        "metallicpaint_base_color", "plasticvinyl_color", "stone_color", "wallpaint_color", "opaque_albedo",
        "surface_albedo", "layered_diffuse",
    };

    /// <summary>
    /// Returns null for an invalid id, a non-material element, a material without an appearance
    /// asset, or when no usable bitmap is found.
    /// </summary>
    public static ResolvedTexture? ResolveBaseColorTexture(Document document, ElementId materialId)
    {
        if (materialId == ElementId.InvalidElementId)
        {
            return null;
        }

        try
        {
            if (document.GetElement(materialId) is not Material material)
            {
                return null;
            }

            var appearanceAssetId = material.AppearanceAssetId;
            if (appearanceAssetId == ElementId.InvalidElementId)
            {
                return null;
            }

            if (document.GetElement(appearanceAssetId) is not AppearanceAssetElement appearance)
            {
                return null;
            }

            var renderingAsset = appearance.GetRenderingAsset();
            return FindBaseColorTexture(renderingAsset);
        }
        catch (Exception exception)
        {
            // Any exception from the lookup is logged with the material id and turned into null,
            // so it does not propagate.
            Services.Log.Warn(
                $"Texture lookup failed for material {materialId.Value}: {exception.GetType().Name}: {exception.Message}");
            return null;
        }
    }

    private static ResolvedTexture? FindBaseColorTexture(Asset asset)
    {
        // The first colour property that links to a UnifiedBitmap with a non-empty path decides the
        // result. Later bitmaps are never tried, even when that path does not resolve.
        for (var index = 0; index < asset.Size; index++)
        {
            var property = asset[index];
            // Skips properties that have no connected asset or whose name is outside the colour
            // set; names are matched case-sensitively.
            if (property.NumberOfConnectedProperties < 1 || !BaseColorPropertyNames.Contains(property.Name))
            {
                continue;
            }

            // Only the first connected property is checked, and only assets whose name starts with
            // UnifiedBitmap count as bitmaps.
            if (property.GetConnectedProperty(0) is not Asset bitmap
                || !bitmap.Name.StartsWith("UnifiedBitmap", StringComparison.Ordinal))
            {
                continue;
            }

            if (bitmap.FindByName(UnifiedBitmap.UnifiedbitmapBitmap) is not AssetPropertyString bitmapProperty)
            {
                continue;
            }

            var raw = bitmapProperty.Value;
            if (string.IsNullOrEmpty(raw))
            {
                continue;
            }

            var resolved = ResolveAbsolute(raw);
            if (resolved is null)
            {
                // The first bitmap's file couldn't be found on disk, so no texture is used.
                return null;
            }

            // A 2 inch scale converts to about 0.1667 feet, while a missing or zero scale becomes
            // 1.
            var scaleX = ReadScaleFeet(bitmap, UnifiedBitmap.TextureRealWorldScaleX);
            var scaleY = ReadScaleFeet(bitmap, UnifiedBitmap.TextureRealWorldScaleY);
            var offsetX = ReadDistanceFeet(bitmap, UnifiedBitmap.TextureRealWorldOffsetX) ?? 0d;
            var offsetY = ReadDistanceFeet(bitmap, UnifiedBitmap.TextureRealWorldOffsetY) ?? 0d;
            return new ResolvedTexture(
                AbsolutePath: resolved,
                ScaleUFeet: scaleX,
                ScaleVFeet: scaleY,
                OffsetUFeet: offsetX,
                OffsetVFeet: offsetY);
        }

        return null;
    }

    private static double ReadScaleFeet(Asset asset, string propertyName)
    {
        var value = ReadDistanceFeet(asset, propertyName);
        // The pattern value is > 0 is false for null as well as for zero or negative values, so
        // all three give 1.
        return value is > 0 ? value.Value : 1d;
    }

    private static double? ReadDistanceFeet(Asset asset, string propertyName)
    {
        if (asset.FindByName(propertyName) is not AssetPropertyDistance distance)
        {
            return null;
        }

        // Converts from the unit the property stores into feet; for example, 300 mm gives about
        // 0.984 ft.
        return UnitUtils.Convert(distance.Value, distance.GetUnitTypeId(), UnitTypeId.Feet);
    }

    // A texture path may hold several '|'-separated candidates. Each is tried as an absolute path first, then
    // relative to the well-known Autodesk material library folders.
    private static string? ResolveAbsolute(string raw)
    {
        // RemoveEmptyEntries drops empty segments and the trim check drops blank ones, so "a.jpg|
        // |b.png" tries a.jpg and then b.png.
        foreach (var segment in raw.Split('|', StringSplitOptions.RemoveEmptyEntries))
        {
            var trimmed = segment.Trim();
            if (trimmed.Length == 0)
            {
                continue;
            }

            // A rooted path that does not exist still falls through to the root loop, where
            // Path.Combine returns the rooted path unchanged and the same file test repeats.
            if (Path.IsPathRooted(trimmed) && File.Exists(trimmed))
            {
                return trimmed;
            }

            foreach (var root in WellKnownTextureRoots)
            {
                var candidate = Path.Combine(root, trimmed);
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }
        }

        // Null when no segment exists either as an absolute path or under any root.
        return null;
    }
}
