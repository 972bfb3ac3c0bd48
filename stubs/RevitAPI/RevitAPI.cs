// Stand-in for Revit's RevitAPI.dll. Revit is the host program and is not rebuilt: these are only
// the members that the add-in calls, named as Revit names them, with enough behaviour to run its
// services on a document built in memory. Image export writes a blank PNG (no renderer).
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual = 1, ReadOnly = 2 }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class TransactionAttribute(TransactionMode mode) : Attribute
    {
        public TransactionMode Mode { get; } = mode;
    }
}

namespace Autodesk.Revit.Exceptions
{
    public class ArgumentException(string message) : System.ArgumentException(message);
}

namespace Autodesk.Revit.ApplicationServices
{
    public class Application(string versionNumber = "2025")
    {
        public string VersionNumber { get; } = versionNumber;
    }
}

namespace Autodesk.Revit.DB
{
    public sealed class ElementId(long value) : IEquatable<ElementId>
    {
        public static ElementId InvalidElementId { get; } = new(-1);
        public long Value { get; } = value;
        public bool Equals(ElementId? other) => other is not null && other.Value == Value;
        public override bool Equals(object? obj) => Equals(obj as ElementId);
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value.ToString();
        public static bool operator ==(ElementId? a, ElementId? b) => a?.Value == b?.Value;
        public static bool operator !=(ElementId? a, ElementId? b) => !(a == b);
    }

    public partial class Element
    {
        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
        public Document? Document { get; internal set; }
        public string Name { get; set; } = string.Empty;
    }

    public class View : Element
    {
        public bool IsTemplate { get; set; }
    }

    public class View3D : View;

    public class Material : Element
    {
        public Color Color { get; set; } = new(128, 128, 128);
        /// <summary>0 (opaque) to 100 (clear).</summary>
        public int Transparency { get; set; }
        public ElementId AppearanceAssetId { get; set; } = ElementId.InvalidElementId;
    }

    public class AppearanceAssetElement(Visual.Asset renderingAsset) : Element
    {
        public Visual.Asset GetRenderingAsset() => renderingAsset;
    }

    public class Color(byte red, byte green, byte blue)
    {
        public byte Red { get; } = red;
        public byte Green { get; } = green;
        public byte Blue { get; } = blue;
    }

    public class ElementSet;

    /// <summary>A document of elements held in memory. Add gives each element its id.</summary>
    public partial class Document(string title, string pathName = "")
    {
        private readonly List<Element> _elements = new();

        public string Title { get; } = title;
        public string PathName { get; set; } = pathName;
        public Guid CreationGUID { get; init; } = Guid.NewGuid();
        public bool IsValidObject { get; set; } = true;
        public View? ActiveView { get; set; }
        internal IReadOnlyList<Element> Elements => _elements;

        public T Add<T>(T element) where T : Element
        {
            element.Id = new ElementId(_elements.Count + 1);
            element.Document = this;
            _elements.Add(element);
            return element;
        }

        public Element? GetElement(ElementId id) => _elements.FirstOrDefault(e => e.Id == id);

        /// <summary>Writes a blank PNG of the asked pixel size (16:9) for each view: nothing is rendered.</summary>
        public void ExportImage(ImageExportOptions options)
        {
            var views = options.ExportRange == ExportRange.SetOfViews
                ? options.ViewsAndSheets
                : ActiveView is null ? [] : [ActiveView.Id];
            foreach (var id in views)
            {
                var name = GetElement(id)?.Name ?? id.ToString();
                var longSide = options.PixelSize;
                var shortSide = Math.Max(1, longSide * 9 / 16);
                var (width, height) = options.FitDirection == FitDirectionType.Horizontal
                    ? (longSide, shortSide)
                    : (shortSide, longSide);
                // Only PNG is ever written, and the HLRandWFViewsFileType, ShadowViewsFileType,
                // ImageResolution and ZoomType settings are ignored; Revit writes the chosen file
                // type at the chosen settings.
                using var image = new Image<Rgba32>(width, height, new Rgba32(255, 255, 255));
                image.SaveAsPng($"{options.FilePath} - 3D View - {name}.png");
            }
        }
    }

    public partial class FilteredElementCollector(Document document) : IEnumerable<Element>, IDisposable
    {
        private Type _class = typeof(Element);

        public FilteredElementCollector OfClass(Type type)
        {
            // A second OfClass call replaces the first class here, while Revit's collector
            // combines every filter that is applied to it.
            _class = type;
            return this;
        }

        /// <summary>
        /// With no OfClass call, this enumerates every element in the document; Revit's collector
        /// throws instead when it is iterated before any filter is applied.
        /// </summary>
        public IEnumerator<Element> GetEnumerator() =>
            document.Elements.Where(e => _class.IsInstanceOfType(e)).GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

        public void Dispose()
        {
        }
    }

    public enum ImageFileType { BMP, JPEGLossless, JPEGMedium, JPEGSmallest, PNG, TARGA, TIFF }
    public enum ExportRange { CurrentView, VisibleRegionOfCurrentView, SetOfViews }
    public enum ZoomFitType { FitToPage, Zoom }
    public enum FitDirectionType { Horizontal, Vertical }
    public enum ImageResolution { DPI_72, DPI_150, DPI_300, DPI_600 }

    public class ImageExportOptions
    {
        public string FilePath { get; set; } = string.Empty;
        public ExportRange ExportRange { get; set; }
        public ZoomFitType ZoomType { get; set; }
        public int PixelSize { get; set; } = 512;
        public FitDirectionType FitDirection { get; set; }
        public ImageFileType HLRandWFViewsFileType { get; set; }
        public ImageFileType ShadowViewsFileType { get; set; }
        public ImageResolution ImageResolution { get; set; }
        internal IList<ElementId> ViewsAndSheets { get; private set; } = [];

        public void SetViewsAndSheets(IList<ElementId> views) => ViewsAndSheets = views;
    }

    public sealed class ForgeTypeId(string typeId) : IEquatable<ForgeTypeId>
    {
        public string TypeId { get; } = typeId;
        public bool Equals(ForgeTypeId? other) => other is not null && other.TypeId == TypeId;
        public override bool Equals(object? obj) => Equals(obj as ForgeTypeId);
        public override int GetHashCode() => TypeId.GetHashCode();
    }

    public static class UnitTypeId
    {
        public static ForgeTypeId Feet { get; } = new("autodesk.unit.unit:feet");
        public static ForgeTypeId Inches { get; } = new("autodesk.unit.unit:inches");
        public static ForgeTypeId Meters { get; } = new("autodesk.unit.unit:meters");
        public static ForgeTypeId Centimeters { get; } = new("autodesk.unit.unit:centimeters");
        public static ForgeTypeId Millimeters { get; } = new("autodesk.unit.unit:millimeters");
    }

    public static class UnitUtils
    {
        private static readonly Dictionary<ForgeTypeId, double> FeetPerUnit = new()
        {
            [UnitTypeId.Feet] = 1d,
            [UnitTypeId.Inches] = 1d / 12d,
            [UnitTypeId.Meters] = 1d / 0.3048,
            [UnitTypeId.Centimeters] = 1d / 30.48,
            [UnitTypeId.Millimeters] = 1d / 304.8,
        };

        /// <summary>
        /// Only these five length units are known, and any other unit id throws
        /// KeyNotFoundException from the dictionary; Revit converts between all of its compatible
        /// units.
        /// </summary>
        public static double Convert(double value, ForgeTypeId currentUnitTypeId, ForgeTypeId desiredUnitTypeId) =>
            value * FeetPerUnit[currentUnitTypeId] / FeetPerUnit[desiredUnitTypeId];
    }
}

namespace Autodesk.Revit.DB.Visual
{
    public class AssetProperty(string name)
    {
        private readonly List<AssetProperty> _connected = new();

        public string Name { get; } = name;
        public int NumberOfConnectedProperties => _connected.Count;
        public AssetProperty GetConnectedProperty(int index) => _connected[index];
        public void AddConnectedAsset(Asset asset) => _connected.Add(asset);
    }

    public class AssetPropertyString(string name, string value) : AssetProperty(name)
    {
        public string Value { get; set; } = value;
    }

    public class AssetPropertyDistance(string name, double value, ForgeTypeId unit) : AssetProperty(name)
    {
        public double Value { get; set; } = value;
        public ForgeTypeId GetUnitTypeId() => unit;
    }

    /// <summary>A named set of properties; Revit's rendering assets and UnifiedBitmap assets are both Assets.</summary>
    public class Asset(string name, params AssetProperty[] properties) : AssetProperty(name)
    {
        public int Size => properties.Length;
        public AssetProperty this[int index] => properties[index];
        public AssetProperty? FindByName(string propertyName) => properties.FirstOrDefault(p => p.Name == propertyName);
    }

    public static class UnifiedBitmap
    {
        public const string UnifiedbitmapBitmap = "unifiedbitmap_Bitmap";
        public const string TextureRealWorldScaleX = "texture_RealWorldScaleX";
        public const string TextureRealWorldScaleY = "texture_RealWorldScaleY";
        public const string TextureRealWorldOffsetX = "texture_RealWorldOffsetX";
        public const string TextureRealWorldOffsetY = "texture_RealWorldOffsetY";
    }
}
