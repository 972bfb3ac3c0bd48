/*
 * Turns a 3D view into GLB bytes: Revit's CustomExporter walks the view and calls back into
 * GlbExportContext element by element. Within an element, OnMaterial sets the current material,
 * and the instance callbacks keep a stack of composed transforms. Each OnPolymesh appends
 * converted vertices and indices to one Part per material. OnElementEnd writes those parts as one
 * mesh on one node of scene 0, and materials are made once per Revit material id.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using Autodesk.Revit.DB;
using SharpGLTF.Memory;
using Gltf = SharpGLTF.Schema2;

namespace Daltedor.Revit.Services.GlbExport;

public static class GlbExportService
{
    public static byte[] Build(GlbExportRequest request, IProgress<ExportProgress> progress, CancellationToken cancellationToken)
    {
        var context = new GlbExportContext(request, progress, cancellationToken);
        using (var exporter = new CustomExporter(request.Document, context))
        {
            exporter.Export(request.SourceView);
        }

        // Revit stops walking once IsCanceled is true, which leaves a model with only some
        // elements; throwing here keeps that model from being returned.
        cancellationToken.ThrowIfCancellationRequested();
        context.Model.DefaultScene = context.Model.UseScene(0);
        return context.Model.WriteGLB().ToArray();
    }

    private sealed record GltfMaterial(Gltf.Material Material, ResolvedTexture? Texture);

    /// <summary>
    /// Holds one material's vertices within the current element. Indices point into Positions,
    /// Normals and Uvs, and Uvs fill only for a textured material.
    /// </summary>
    private sealed class Part
    {
        public List<Vector3> Positions { get; } = new();
        public List<Vector3> Normals { get; } = new();
        public List<Vector2> Uvs { get; } = new();
        public List<int> Indices { get; } = new();
    }

    /// <summary>
    /// Gathers each element's render meshes per material, with instance transforms applied, and adds the
    /// element as one node. Positions go from Revit's feet and Z-up to glTF's metres and Y-up.
    /// </summary>
    private sealed class GlbExportContext(
        GlbExportRequest request,
        IProgress<ExportProgress> progress,
        CancellationToken cancellationToken) : IExportContext
    {
        private const float MetresPerFoot = 0.3048f;

        /// <summary>
        /// This is null unless the scope is Selected, and then every element proceeds. A Selected
        /// request without ids throws here.
        /// </summary>
        private readonly HashSet<ElementId>? _selected =
            request.Scope == ExportScope.Selected ? request.SelectedElementIds!.ToHashSet() : null;
        /// <summary>
        /// Lives for the whole export, so a material met in many elements yields one glTF material
        /// and one texture encoding.
        /// </summary>
        private readonly Dictionary<ElementId, GltfMaterial> _materials = new();
        private readonly Stack<Transform> _transforms = new([Transform.Identity]);
        private Dictionary<GltfMaterial, Part>? _parts;
        private GltfMaterial? _material;
        private int _processed;

        public Gltf.ModelRoot Model { get; } = Gltf.ModelRoot.CreateModel();

        public bool Start() => true;

        public void Finish()
        {
        }

        public bool IsCanceled() => cancellationToken.IsCancellationRequested;

        public RenderNodeAction OnViewBegin(ViewNode node) => RenderNodeAction.Proceed;

        public void OnViewEnd(ElementId elementId)
        {
        }

        public RenderNodeAction OnElementBegin(ElementId elementId)
        {
            // With no set the comparison gives null, not false, so the element proceeds.
            if (_selected?.Contains(elementId) == false)
            {
                return RenderNodeAction.Skip;
            }

            _parts = new Dictionary<GltfMaterial, Part>();
            return RenderNodeAction.Proceed;
        }

        public void OnElementEnd(ElementId elementId)
        {
            // Revit may end an element that was skipped; only begun ones have parts.
            if (_parts is null)
            {
                return;
            }

            if (_parts.Count > 0)
            {
                var mesh = Model.CreateMesh(elementId.ToString());
                foreach (var (material, part) in _parts)
                {
                    var primitive = mesh.CreatePrimitive();
                    primitive.Material = material.Material;
                    primitive.SetVertexAccessor("POSITION", Accessor(part.Positions, AttributeFormat.Float3));
                    primitive.SetVertexAccessor("NORMAL", Accessor(part.Normals, AttributeFormat.Float3));
                    // Matches OnPolymesh, which fills Uvs only for a textured material, so every
                    // attribute has the same count.
                    if (material.Texture is not null)
                    {
                        primitive.SetVertexAccessor("TEXCOORD_0", Accessor(part.Uvs, AttributeFormat.Float2));
                    }

                    var indices = Model.CreateAccessor();
                    indices.SetIndexData(View(part.Indices, Gltf.BufferMode.ELEMENT_ARRAY_BUFFER), 0, part.Indices.Count, Gltf.IndexEncodingType.UNSIGNED_INT);
                    primitive.SetIndexAccessor(indices);
                }

                Model.UseScene(0).CreateNode(elementId.ToString()).Mesh = mesh;
            }

            _parts = null;
            progress.Report(new ExportProgress(++_processed));
        }

        public RenderNodeAction OnInstanceBegin(InstanceNode node)
        {
            // Composes the parent's transform with the instance's, so nested instances are placed
            // by both; OnInstanceEnd pops back to the parent.
            _transforms.Push(_transforms.Peek().Multiply(node.GetTransform()));
            return RenderNodeAction.Proceed;
        }

        public void OnInstanceEnd(InstanceNode node) => _transforms.Pop();

        // Linked models are left out: their material ids belong to another document.
        public RenderNodeAction OnLinkBegin(LinkNode node) => RenderNodeAction.Skip;

        public void OnLinkEnd(LinkNode node)
        {
        }

        public RenderNodeAction OnFaceBegin(FaceNode node) => RenderNodeAction.Proceed;

        public void OnFaceEnd(FaceNode node)
        {
        }

        public void OnRPC(RPCNode node)
        {
        }

        public void OnLight(LightNode node)
        {
        }

        public void OnMaterial(MaterialNode node)
        {
            // A material met before is reused as first made, so later nodes with that id do not
            // change its colour or transparency.
            if (!_materials.TryGetValue(node.MaterialId, out _material))
            {
                _material = CreateMaterial(node);
                _materials.Add(node.MaterialId, _material);
            }
        }

        public void OnPolymesh(PolymeshTopology node)
        {
            if (!_parts!.TryGetValue(_material!, out var part))
            {
                part = new Part();
                _parts.Add(_material!, part);
            }

            var transform = _transforms.Peek();
            var texture = _material!.Texture;
            var points = node.GetPoints();
            var normals = node.GetNormals();
            var uvs = node.GetUVs();
            var distribution = node.DistributionOfNormals;
            int Add(int point, int normal)
            {
                // Example: Revit point (1, 2, 3) feet becomes (1, 3, -2) through ToGltf, then
                // (0.3048, 0.9144, -0.6096) metres.
                part.Positions.Add(ToGltf(transform.OfPoint(points[point])) * MetresPerFoot);
                // Normals take the axis swap but not the scale, and they are renormalised in case
                // the transform scales them.
                part.Normals.Add(Vector3.Normalize(ToGltf(transform.OfVector(normals[normal]))));
                // Revit's UVs are in feet: the texture repeats every real-world scale, from its offset;
                // glTF's V runs down the image.
                if (texture is not null)
                {
                    // Example: a U of 5 with offset 1 and scale 2 gives 2; a V of 3 with offset 0
                    // and scale 2 gives 1 - 1.5 = -0.5.
                    part.Uvs.Add(new Vector2(
                        (float)((uvs[point].U - texture.OffsetUFeet) / texture.ScaleUFeet),
                        (float)(1 - (uvs[point].V - texture.OffsetVFeet) / texture.ScaleVFeet)));
                }

                return part.Positions.Count - 1;
            }

            // Points are shared unless each facet has its own normal.
            var first = part.Positions.Count;
            // first is this polymesh's offset into a part that may already hold earlier vertices,
            // so its 0-based corners land on its own vertices. AtEachPoint pairs point i with
            // normal i; the other shared case uses normal 0 for all points.
            if (distribution != DistributionOfNormals.OnEachFacet)
            {
                for (var i = 0; i < points.Count; i++)
                {
                    Add(i, distribution == DistributionOfNormals.AtEachPoint ? i : 0);
                }
            }

            var facets = node.GetFacets();
            // Example: four points and two facets give four vertices and six indices when points
            // are shared. With OnEachFacet they give six vertices, each corner carrying facet f's
            // normal.
            for (var f = 0; f < facets.Count; f++)
            {
                // A mirroring transform turns the facets inside out; swapping two corners turns them back.
                var facet = facets[f];
                int[] corners = transform.HasReflection ? [facet.V1, facet.V3, facet.V2] : [facet.V1, facet.V2, facet.V3];
                foreach (var corner in corners)
                {
                    part.Indices.Add(distribution == DistributionOfNormals.OnEachFacet ? Add(corner, f) : first + corner);
                }
            }
        }

        private static Vector3 ToGltf(XYZ v) => new((float)v.X, (float)v.Z, (float)-v.Y);

        private GltfMaterial CreateMaterial(MaterialNode node)
        {
            var material = Model.CreateMaterial(request.Document.GetElement(node.MaterialId)?.Name);
            material.InitializePBRMetallicRoughness();
            material.FindChannel("MetallicRoughness")!.Value.SetFactor("MetallicFactor", 0);
            // Transparency 0.3 gives alpha 0.7 and BLEND; transparency 0 gives alpha 1 and OPAQUE.
            var alpha = (float)(1 - node.Transparency);
            material.Alpha = alpha < 1 ? Gltf.AlphaMode.BLEND : Gltf.AlphaMode.OPAQUE;

            var baseColor = material.FindChannel("BaseColor")!.Value;
            var texture = TexturePathResolver.ResolveBaseColorTexture(request.Document, node.MaterialId);
            var webp = texture is null ? null : WebpEncoding.EncodeFile(texture.AbsolutePath, request.WebpQuality);
            // This branch is also taken when a texture was found but WebpEncoding gave null: the
            // material keeps only its colour and the texture is dropped.
            if (webp is null)
            {
                // glTF colour factors are linear; Revit's colours are sRGB.
                baseColor.Color = new Vector4(Linear(node.Color.Red), Linear(node.Color.Green), Linear(node.Color.Blue), alpha);
                return new GltfMaterial(material, null);
            }

            // glTF multiplies the texture by this factor, so white leaves the image's colours as
            // they are while alpha still applies.
            baseColor.Color = new Vector4(1, 1, 1, alpha);
            // Set 0 matches TEXCOORD_0, and REPEAT tiles the image as the feet-scaled UVs run past
            // 0..1.
            baseColor.SetTexture(
                0,
                Model.UseImage(new MemoryImage(webp)),
                null,
                Gltf.TextureWrapMode.REPEAT,
                Gltf.TextureWrapMode.REPEAT,
                Gltf.TextureMipMapFilter.DEFAULT,
                Gltf.TextureInterpolationFilter.DEFAULT);
            return new GltfMaterial(material, texture);
        }

        /// <summary>
        /// A power of 2.2 approximates sRGB decoding: 128 gives about 0.22, while 0 and 255 stay 0
        /// and 1.
        /// </summary>
        private static float Linear(byte srgb) => MathF.Pow(srgb / 255f, 2.2f);

        private Gltf.Accessor Accessor<T>(List<T> data, AttributeFormat format) where T : struct
        {
            var accessor = Model.CreateAccessor();
            accessor.SetVertexData(View(data, Gltf.BufferMode.ARRAY_BUFFER), 0, data.Count, format);
            return accessor;
        }

        /// <summary>
        /// Copies the list's bytes into a new array for each view; n Vector3 items give 12n bytes,
        /// which Float3 reads back as n vectors.
        /// </summary>
        private Gltf.BufferView View<T>(List<T> data, Gltf.BufferMode mode) where T : struct =>
            Model.UseBufferView(MemoryMarshal.AsBytes(CollectionsMarshal.AsSpan(data)).ToArray(), 0, null, 0, mode);
    }
}
