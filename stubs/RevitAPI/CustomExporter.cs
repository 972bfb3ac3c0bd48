// Stand-in for Revit's custom export: CustomExporter, IExportContext and the render nodes it hands out,
// with the geometry they carry (points, polymeshes, transforms). Each element keeps its render meshes in
// Meshes; Export plays every element that has meshes into the context, as Revit plays what a 3D view shows.
namespace Autodesk.Revit.DB;

public class XYZ(double x, double y, double z)
{
    public double X { get; } = x;
    public double Y { get; } = y;
    public double Z { get; } = z;
}

public class UV(double u, double v)
{
    public double U { get; } = u;
    public double V { get; } = v;
}

public class PolymeshFacet(int v1, int v2, int v3)
{
    public int V1 { get; } = v1;
    public int V2 { get; } = v2;
    public int V3 { get; } = v3;
}

public enum DistributionOfNormals { AtEachPoint, OnEachFacet, OnePerFace }

/// <summary>The normals' distribution follows from their count: one per point, one per facet, or one.</summary>
public class PolymeshTopology(IList<XYZ> points, IList<PolymeshFacet> facets, IList<XYZ> normals, IList<UV> uvs)
{
    public DistributionOfNormals DistributionOfNormals =>
        normals.Count == points.Count ? DistributionOfNormals.AtEachPoint
        : normals.Count == facets.Count ? DistributionOfNormals.OnEachFacet
        : DistributionOfNormals.OnePerFace;

    public IList<XYZ> GetPoints() => points;
    public IList<PolymeshFacet> GetFacets() => facets;
    public IList<XYZ> GetNormals() => normals;
    public IList<UV> GetUVs() => uvs;
}

public class Transform
{
    private Transform()
    {
    }

    public static Transform Identity => new();
    public XYZ Origin { get; set; } = new(0, 0, 0);
    public XYZ BasisX { get; set; } = new(1, 0, 0);
    public XYZ BasisY { get; set; } = new(0, 1, 0);
    public XYZ BasisZ { get; set; } = new(0, 0, 1);

    public bool HasReflection =>
        BasisX.X * (BasisY.Y * BasisZ.Z - BasisY.Z * BasisZ.Y)
        - BasisY.X * (BasisX.Y * BasisZ.Z - BasisX.Z * BasisZ.Y)
        + BasisZ.X * (BasisX.Y * BasisY.Z - BasisX.Z * BasisY.Y) < 0;

    public static Transform CreateTranslation(XYZ vector) => new() { Origin = vector };

    public XYZ OfVector(XYZ v) => new(
        BasisX.X * v.X + BasisY.X * v.Y + BasisZ.X * v.Z,
        BasisX.Y * v.X + BasisY.Y * v.Y + BasisZ.Y * v.Z,
        BasisX.Z * v.X + BasisY.Z * v.Y + BasisZ.Z * v.Z);

    public XYZ OfPoint(XYZ point)
    {
        var v = OfVector(point);
        return new XYZ(v.X + Origin.X, v.Y + Origin.Y, v.Z + Origin.Z);
    }

    public Transform Multiply(Transform right) => new()
    {
        Origin = OfPoint(right.Origin),
        BasisX = OfVector(right.BasisX),
        BasisY = OfVector(right.BasisY),
        BasisZ = OfVector(right.BasisZ),
    };
}

/// <summary>A render mesh of an element; one with an Instance transform is played inside OnInstanceBegin/End.</summary>
public sealed record ElementMesh(PolymeshTopology Mesh, ElementId MaterialId, Transform? Instance = null);

public partial class Element
{
    public List<ElementMesh> Meshes { get; } = new();
}

public enum RenderNodeAction { Proceed, Skip }

public class ViewNode;
public class LinkNode;
public class FaceNode;
public class RPCNode;
public class LightNode;

public class InstanceNode(Transform transform)
{
    public Transform GetTransform() => transform;
}

public class MaterialNode(ElementId materialId, Color color, double transparency)
{
    public ElementId MaterialId { get; } = materialId;
    public Color Color { get; } = color;
    /// <summary>0 (opaque) to 1 (clear).</summary>
    public double Transparency { get; } = transparency;
}

public interface IExportContext
{
    bool Start();
    void Finish();
    bool IsCanceled();
    RenderNodeAction OnViewBegin(ViewNode node);
    void OnViewEnd(ElementId elementId);
    RenderNodeAction OnElementBegin(ElementId elementId);
    void OnElementEnd(ElementId elementId);
    RenderNodeAction OnInstanceBegin(InstanceNode node);
    void OnInstanceEnd(InstanceNode node);
    RenderNodeAction OnLinkBegin(LinkNode node);
    void OnLinkEnd(LinkNode node);
    RenderNodeAction OnFaceBegin(FaceNode node);
    void OnFaceEnd(FaceNode node);
    void OnRPC(RPCNode node);
    void OnLight(LightNode node);
    void OnMaterial(MaterialNode node);
    void OnPolymesh(PolymeshTopology node);
}

public class CustomExporter(Document document, IExportContext context) : IDisposable
{
    /// <summary>Plays each element with meshes: its material and polymesh, inside its instance when it has one.</summary>
    public void Export(View view)
    {
        if (!context.Start())
        {
            return;
        }

        if (context.OnViewBegin(new ViewNode()) == RenderNodeAction.Proceed)
        {
            // Elements come from the whole document in id order, whatever the view shows; Revit
            // plays only the elements that are visible in the exported view.
            foreach (var element in document.Elements.Where(e => e.Meshes.Count > 0))
            {
                if (context.IsCanceled())
                {
                    break;
                }

                if (context.OnElementBegin(element.Id) == RenderNodeAction.Skip)
                {
                    continue;
                }

                // OnLinkBegin, OnFaceBegin, OnRPC and OnLight are never called by this stub,
                // whereas Revit does call the link, RPC and light callbacks when the view holds
                // such content.
                foreach (var mesh in element.Meshes)
                {
                    var instance = mesh.Instance is null ? null : new InstanceNode(mesh.Instance);
                    if (instance is not null && context.OnInstanceBegin(instance) == RenderNodeAction.Skip)
                    {
                        continue;
                    }

                    var material = document.GetElement(mesh.MaterialId) as Material ?? new Material();
                    context.OnMaterial(new MaterialNode(mesh.MaterialId, material.Color, material.Transparency / 100d));
                    context.OnPolymesh(mesh.Mesh);
                    if (instance is not null)
                    {
                        context.OnInstanceEnd(instance);
                    }
                }

                context.OnElementEnd(element.Id);
            }
        }

        context.OnViewEnd(view.Id);
        context.Finish();
    }

    public void Dispose()
    {
    }
}
