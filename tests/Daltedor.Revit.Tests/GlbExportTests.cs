/*
 * Builds a small house document in memory through the Revit stubs, runs GlbExportService.Build on
 * it and parses the returned GLB with SharpGLTF, so each test checks the exported model rather
 * than the exporter's internals. House and TextureFile supply the document and an 8 x 8 PNG
 * texture, Export wraps them in a GlbExportRequest with a WebP quality of 80, and Positions
 * gathers one node's vertex positions, finding the node by the element id that names it. The tests
 * cover the visible scope, the selected scope, unit and axis conversion, a texture file that does
 * not exist, and cancellation raised from inside a progress report.
 */
using System.Numerics;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using Daltedor.Revit.Services;
using Daltedor.Revit.Services.GlbExport;
using SharpGLTF.Schema2;
using SixLabors.ImageSharp;
using Color = Autodesk.Revit.DB.Color;
using Asset = Autodesk.Revit.DB.Visual.Asset;
using Material = Autodesk.Revit.DB.Material;
using Image = SixLabors.ImageSharp.Image<SixLabors.ImageSharp.PixelFormats.Rgba32>;

namespace Daltedor.Revit.Tests;

public class GlbExportTests
{
    /// <summary>
    /// Sink calls the lambda directly on the reporting thread, unlike Progress&lt;T&gt;, so a test
    /// can read ElementsProcessed, or cancel, before Build goes on.
    /// </summary>
    private sealed class Sink(Action<ExportProgress> report) : IProgress<ExportProgress>
    {
        public void Report(ExportProgress value) => report(value);
    }

    /// <summary>
    /// A wall (textured, 24 x 12 inches), a window placed by an instance transform and a roof (plain colour).
    /// </summary>
    internal static (Document Doc, View3D View, Element[] Elements) House(string texturePath)
    {
        var doc = new Document("House");
        // The bitmap sits under the generic_diffuse property of the Generic asset; its 24 x 12
        // inch scale is 2 x 1 ft, the size that the UV test divides by.
        var bitmap = new Asset(
            "UnifiedBitmapSchema",
            new AssetPropertyString(UnifiedBitmap.UnifiedbitmapBitmap, texturePath),
            new AssetPropertyDistance(UnifiedBitmap.TextureRealWorldScaleX, 24, UnitTypeId.Inches),
            new AssetPropertyDistance(UnifiedBitmap.TextureRealWorldScaleY, 12, UnitTypeId.Inches));
        var diffuse = new AssetProperty("generic_diffuse");
        diffuse.AddConnectedAsset(bitmap);
        // Document.Add numbers elements as count + 1, so appearance is 1, Brick 2, Glass 3, the
        // view 4, and then Wall 5, Window 6 and Roof 7; these ids name the glTF nodes.
        var appearance = doc.Add(new AppearanceAssetElement(new Asset("Generic", diffuse)));
        var brick = doc.Add(new Material { Name = "Brick", Color = new Color(255, 0, 0), AppearanceAssetId = appearance.Id });
        // Transparency 60 of 100 reaches the exporter as 0.6 through MaterialNode, and the
        // visible-export test expects an alpha of 1 - 0.6 = 0.4.
        var glass = doc.Add(new Material { Name = "Glass", Color = new Color(0, 0, 255), Transparency = 60 });
        var view = doc.Add(new View3D { Name = "{3D}" });

        // The square lies in the XZ plane with side feet and two facets. It has one normal against
        // four points and two facets, so its DistributionOfNormals is OnePerFace. Its UVs equal
        // the X and Z coordinates in feet.
        PolymeshTopology Square(double feet) => new(
            [new XYZ(0, 0, 0), new XYZ(feet, 0, 0), new XYZ(feet, 0, feet), new XYZ(0, 0, feet)],
            [new PolymeshFacet(0, 1, 2), new PolymeshFacet(0, 2, 3)],
            [new XYZ(0, -1, 0)],
            [new UV(0, 0), new UV(feet, 0), new UV(feet, feet), new UV(0, feet)]);

        var wall = doc.Add(new Element { Name = "Wall" });
        wall.Meshes.Add(new ElementMesh(Square(10), brick.Id));
        var window = doc.Add(new Element { Name = "Window" });
        // Only the window has an instance transform, so only its mesh is played inside
        // OnInstanceBegin and OnInstanceEnd, moved by (2, 3, 4) ft.
        window.Meshes.Add(new ElementMesh(Square(1), glass.Id, Transform.CreateTranslation(new XYZ(2, 3, 4))));
        var roof = doc.Add(new Element { Name = "Roof" });
        // The roof reuses Glass, so the model should hold two materials, not three.
        roof.Meshes.Add(new ElementMesh(Square(5), glass.Id));
        return (doc, view, [wall, window, roof]);
    }

    internal static string TextureFile()
    {
        // CreateTempSubdirectory gives each call a fresh folder. The 8 x 8 image keeps its default
        // all-zero pixels, since only the file's existence and format matter to these tests.
        var path = Path.Combine(Directory.CreateTempSubdirectory("glb-tests").FullName, "brick.png");
        using var image = new Image(8, 8);
        image.SaveAsPng(path);
        return path;
    }

    private static ModelRoot Export(
        Document doc,
        View3D view,
        ExportScope scope = ExportScope.Visible,
        IReadOnlyCollection<ElementId>? selected = null,
        IProgress<ExportProgress>? progress = null,
        CancellationToken token = default)
    {
        var request = new GlbExportRequest
        {
            Document = doc,
            Scope = scope,
            SourceView = view,
            SelectedElementIds = selected,
            WebpQuality = 80,
        };
        // When no progress is given, a sink that discards reports is passed in its place.
        return ModelRoot.ParseGLB(GlbExportService.Build(request, progress ?? new Sink(_ => { }), token));
    }

    /// <summary>
    /// Single throws unless exactly one node carries the element's id as its name; positions from
    /// all of that node's primitives are joined into one array.
    /// </summary>
    private static Vector3[] Positions(ModelRoot model, Element element) =>
        model.LogicalNodes.Single(n => n.Name == element.Id.ToString()).Mesh.Primitives
            .SelectMany(p => p.GetVertexAccessor("POSITION").AsVector3Array()).ToArray();

    [Fact]
    public void VisibleExportHoldsEveryElementWithMaterialsAndWebpTexture()
    {
        var (doc, view, elements) = House(TextureFile());
        var processed = 0;

        // Each report overwrites processed, so after the export it holds the last count reported.
        var model = Export(doc, view, progress: new Sink(p => processed = p.ElementsProcessed));

        Assert.Equal(3, processed);
        // The scene's top-level nodes are named 5, 6 and 7, in document order.
        Assert.Equal(elements.Select(e => e.Id.ToString()), model.DefaultScene.VisualChildren.Select(n => n.Name));
        // Each square gives one primitive of two triangles, one for each of its facets.
        Assert.All(model.LogicalMeshes, m => Assert.Equal(2, m.Primitives.Single().GetTriangleIndices().Count()));
        Assert.Equal(["Brick", "Glass"], model.LogicalMaterials.Select(m => m.Name));
        var brick = model.LogicalMaterials[0].FindChannel("BaseColor")!.Value;
        Assert.True(brick.Texture.PrimaryImage.Content.IsWebp);
        Assert.Contains("EXT_texture_webp", model.ExtensionsUsed);
        var glass = model.LogicalMaterials[1];
        Assert.Equal(AlphaMode.BLEND, glass.Alpha);
        // Glass's colour (0, 0, 255) becomes (0, 0, 1), and its alpha is 1 - 0.6.
        Assert.Equal(new Vector4(0, 0, 1, 0.4f), glass.FindChannel("BaseColor")!.Value.Color);
    }

    [Fact]
    public void SelectedExportHoldsOnlyTheSelectedElements()
    {
        var (doc, view, elements) = House(TextureFile());

        // Only the window, id 6, is selected, so LogicalNodes, and not just the scene's children,
        // must hold that one node, and Glass must be the only material.
        var model = Export(doc, view, ExportScope.Selected, [elements[1].Id]);

        Assert.Equal([elements[1].Id.ToString()], model.LogicalNodes.Select(n => n.Name));
        Assert.Equal(["Glass"], model.LogicalMaterials.Select(m => m.Name));
    }

    [Fact]
    public void PositionsAreMetresWithYUpAndUvsFollowTheTextureSize()
    {
        var (doc, view, elements) = House(TextureFile());

        // In the visible scope, the window corner (1, 0, 1) ft plus (2, 3, 4) is (3, 3, 5) ft
        // before the axes are swapped and feet become metres.
        var model = Export(doc, view);

        // The window's far corner (1, 0, 1) ft is moved by (2, 3, 4) ft: Revit's (x, y, z) is glTF's (x, z, -y).
        Assert.Contains(new Vector3(3 * 0.3048f, 5 * 0.3048f, -3 * 0.3048f), Positions(model, elements[1]));
        var wall = model.LogicalNodes.Single(n => n.Name == elements[0].Id.ToString()).Mesh.Primitives.Single();
        // The wall's single normal (0, -1, 0) becomes (0, 0, 1) under (x, z, -y). Below, corner 2
        // has UV (10, 10) ft; divided by 2 x 1 ft that is (5, 10), and flipping V as 1 - 10 gives
        // -9.
        Assert.Equal(new Vector3(0, 0, 1), wall.GetVertexAccessor("NORMAL").AsVector3Array()[0]);
        // 10 ft over a texture 2 ft wide and 1 ft high repeats 5 and 10 times; V runs down the image.
        Assert.Equal(new Vector2(5, -9), wall.GetVertexAccessor("TEXCOORD_0").AsVector2Array()[2]);
    }

    [Fact]
    public void MaterialWhoseTextureFileIsMissingKeepsItsColour()
    {
        // The wall's material points at a file that does not exist, so exporting the texture must
        // fail without losing the material.
        var (doc, view, elements) = House(Path.Combine(Path.GetTempPath(), "no-such-brick.png"));

        var model = Export(doc, view);

        var brick = model.LogicalMaterials.Single(m => m.Name == "Brick").FindChannel("BaseColor")!.Value;
        Assert.Null(brick.Texture);
        // Brick's red (255, 0, 0) with transparency 0 must stay as an opaque (1, 0, 0, 1) when
        // there is no texture.
        Assert.Equal(new Vector4(1, 0, 0, 1), brick.Color);
        Assert.Empty(model.LogicalImages);
        Assert.NotEmpty(Positions(model, elements[0]));
    }

    [Fact]
    public void CancelledExportThrows()
    {
        var (doc, view, _) = House(TextureFile());
        using var cancellation = new CancellationTokenSource();
        var processed = 0;

        // ThrowsAny also accepts types derived from OperationCanceledException. The token is
        // cancelled inside the first report, so processed must stay at 1 if the exporter stops
        // before it reports again.
        Assert.ThrowsAny<OperationCanceledException>(() => Export(
            doc,
            view,
            progress: new Sink(p =>
            {
                processed = p.ElementsProcessed;
                cancellation.Cancel();
            }),
            token: cancellation.Token));
        Assert.Equal(1, processed);
    }
}
