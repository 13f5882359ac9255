// Stand-in for Unity's assets and rendering components (UnityEngine, UnityEngine.Rendering):
// meshes, renderers, materials, shaders, asset bundles, LOD groups, curves and the graphics
// device. Nothing is drawn; what the plug-in computes with is kept and computed as in Unity.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null = 4, Vulkan = 21 }
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }
    public enum CullMode { Off, Front, Back }
    public enum RenderQueue { Geometry = 2000, AlphaTest = 2450 }
    public enum LightProbeUsage { Off, BlendProbes, UseProxyVolume = 2, CustomProvided = 4 }
    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    public enum MotionVectorGenerationMode { Camera, Object, ForceNoMotion }
    public enum SkinQuality { Auto, Bone1, Bone2, Bone4 = 4 }
    [Flags] public enum MaterialGlobalIlluminationFlags { None, RealtimeEmissive, BakedEmissive, EmissiveIsBlack = 4 }

    public static class SystemInfo
    {
        // Null with -nographics, as a dedicated server starts; a test may set another device.
        public static GraphicsDeviceType graphicsDeviceType { get; set; } =
            Environment.GetCommandLineArgs().Contains("-nographics") ? GraphicsDeviceType.Null : GraphicsDeviceType.Vulkan;
    }

    [Serializable]
    public struct BoneWeight : IEquatable<BoneWeight>
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
        public bool Equals(BoneWeight other) =>
            boneIndex0 == other.boneIndex0 && boneIndex1 == other.boneIndex1 && boneIndex2 == other.boneIndex2 && boneIndex3 == other.boneIndex3 &&
            weight0.Equals(other.weight0) && weight1.Equals(other.weight1) && weight2.Equals(other.weight2) && weight3.Equals(other.weight3);
        public override bool Equals(object other) => other is BoneWeight value && Equals(value);
        public override int GetHashCode() => boneIndex0.GetHashCode() ^ (boneIndex1.GetHashCode() << 2) ^ (weight0.GetHashCode() >> 2) ^ (weight1.GetHashCode() >> 1);
    }

    // Getters hand out copies, as Unity's do.
    public sealed class Mesh : Object
    {
        private Vector3[] _vertices = new Vector3[0], _normals = new Vector3[0];
        private Vector4[] _tangents = new Vector4[0];
        private Vector2[] _uv2 = new Vector2[0];
        private BoneWeight[] _boneWeights = new BoneWeight[0];
        private Matrix4x4[] _bindposes = new Matrix4x4[0];
        private List<int[]> _subMeshes = new List<int[]>();

        /// <summary>
        /// Always true here; in Unity a mesh imported without Read/Write enabled is not readable
        /// and its vertex data cannot be read from script.
        /// </summary>
        public bool isReadable => true;
        public int vertexCount => _vertices.Length;
        public Bounds bounds { get; set; }
        public Vector3[] vertices { get => (Vector3[])_vertices.Clone(); set => _vertices = (Vector3[])value.Clone(); }
        public Vector3[] normals { get => (Vector3[])_normals.Clone(); set => _normals = (Vector3[])value.Clone(); }
        public Vector4[] tangents { get => (Vector4[])_tangents.Clone(); set => _tangents = (Vector4[])value.Clone(); }
        public Vector2[] uv2 { get => (Vector2[])_uv2.Clone(); set => _uv2 = (Vector2[])value.Clone(); }
        public BoneWeight[] boneWeights { get => (BoneWeight[])_boneWeights.Clone(); set => _boneWeights = (BoneWeight[])value.Clone(); }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])_bindposes.Clone(); set => _bindposes = (Matrix4x4[])value.Clone(); }

        public int subMeshCount
        {
            get => _subMeshes.Count;
            set { while (_subMeshes.Count < value) _subMeshes.Add(new int[0]); _subMeshes.RemoveRange(value, _subMeshes.Count - value); }
        }

        public int[] GetTriangles(int submesh) => (int[])_subMeshes[submesh].Clone();

        /// <summary>
        /// Bounds stay as they were here, while Unity's SetTriangles recalculates them by default;
        /// BakeMesh calls RecalculateBounds itself after setting the triangles.
        /// </summary>
        public void SetTriangles(int[] triangles, int submesh)
        {
            if (submesh < 0 || submesh >= _subMeshes.Count) throw new IndexOutOfRangeException("Failed setting triangles. Submesh index is out of bounds.");
            if (triangles.Length % 3 != 0 || triangles.Any(index => index < 0 || index >= vertexCount))
                throw new ArgumentException("Failed setting triangles. Some indices are referencing out of bounds vertices.");
            _subMeshes[submesh] = (int[])triangles.Clone();
        }

        public void RecalculateBounds()
        {
            var fitted = new Bounds(_vertices.Length > 0 ? _vertices[0] : Vector3.zero, Vector3.zero);
            foreach (var vertex in _vertices) fitted.Encapsulate(vertex);
            bounds = fitted;
        }

        internal override Object Copy()
        {
            var copy = (Mesh)MemberwiseClone();
            Live.Add(copy);
            copy._subMeshes = _subMeshes.Select(triangles => (int[])triangles.Clone()).ToList();
            return copy;
        }
    }

    public class Texture : Object { }

    public sealed class Sprite : Object
    {
        public Texture texture { get; set; }
    }

    public sealed class Shader : Object
    {
        private readonly (string Name, ShaderPropertyType Type)[] _properties;

        // Stand-in only: a shader is its name, its support flag and its typed properties.
        public Shader(string name, bool isSupported, params (string Name, ShaderPropertyType Type)[] properties)
        {
            this.name = name;
            this.isSupported = isSupported;
            _properties = properties;
        }

        public bool isSupported { get; }
        public int GetPropertyCount() => _properties.Length;
        public string GetPropertyName(int index) => _properties[index].Name;
        public ShaderPropertyType GetPropertyType(int index) => _properties[index].Type;
        internal bool Declares(string property) => _properties.Any(declared => declared.Name == property);
    }

    public class Material : Object
    {
        private Dictionary<string, object> _values = new Dictionary<string, object>();
        private HashSet<string> _keywords = new HashSet<string>();
        private Dictionary<string, string> _tags = new Dictionary<string, string>();

        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            _values = new Dictionary<string, object>(source._values);
            _keywords = new HashSet<string>(source._keywords);
            _tags = new Dictionary<string, string>(source._tags);
            renderQueue = source.renderQueue;
            globalIlluminationFlags = source.globalIlluminationFlags;
            enableInstancing = source.enableInstancing;
        }

        public Shader shader { get; set; }
        /// <summary>
        /// Reads -1 until set here; in Unity a material without its own queue reports its shader's
        /// queue.
        /// </summary>
        public int renderQueue { get; set; } = -1;
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; }
        public bool enableInstancing { get; set; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public string[] shaderKeywords { get => _keywords.ToArray(); set => _keywords = new HashSet<string>(value); }

        public bool HasProperty(string property) => shader != null && shader.Declares(property);
        /// <summary>
        /// A property never set reads as 0, a zero vector or null here; a Unity material created
        /// from a shader starts with that shader's default property values.
        /// </summary>
        private T Get<T>(string key, T fallback) => _values.TryGetValue(key, out var value) ? (T)value : fallback;
        public float GetFloat(string property) => Get(property, 0f);
        public void SetFloat(string property, float value) => _values[property] = value;
        // Colours and vectors share one slot per property, as in Unity.
        public Vector4 GetVector(string property) => Get(property, Vector4.zero);
        public void SetVector(string property, Vector4 value) => _values[property] = value;
        public Color GetColor(string property) => GetVector(property);
        public void SetColor(string property, Color value) => SetVector(property, value);
        public Texture GetTexture(string property) => Get<Texture>(property, null);
        public void SetTexture(string property, Texture value) => _values[property] = value;
        private Vector4 TextureTransform(string property) => Get(property + "_ST", new Vector4(1f, 1f, 0f, 0f));
        public Vector2 GetTextureScale(string property) { var st = TextureTransform(property); return new Vector2(st.x, st.y); }
        public Vector2 GetTextureOffset(string property) { var st = TextureTransform(property); return new Vector2(st.z, st.w); }
        public void SetTextureScale(string property, Vector2 scale) { var st = TextureTransform(property); _values[property + "_ST"] = new Vector4(scale.x, scale.y, st.z, st.w); }
        public void SetTextureOffset(string property, Vector2 offset) { var st = TextureTransform(property); _values[property + "_ST"] = new Vector4(st.x, st.y, offset.x, offset.y); }
        public bool IsKeywordEnabled(string keyword) => _keywords.Contains(keyword);
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
        public void SetOverrideTag(string tag, string value) => _tags[tag] = value;
        /// <summary>
        /// Only override tags are looked up and searchFallbacks is ignored; Unity also reads the
        /// tags of the shader's subshader and, when asked, its fallbacks.
        /// </summary>
        public string GetTag(string tag, bool searchFallbacks) => _tags.TryGetValue(tag, out var value) ? value : "";

        internal override Object Copy() => new Material(this);
    }

    public sealed class MaterialPropertyBlock
    {
        internal Dictionary<string, object> Values = new Dictionary<string, object>();
    }

    public class Collider : Component { }

    public sealed class MeshFilter : Component
    {
        [SerializeField] private Mesh _mesh;
        public Mesh sharedMesh { get => _mesh; set => _mesh = value; }
    }

    public class Renderer : Component
    {
        [SerializeField] private bool _enabled = true;
        [SerializeField] private Material[] _materials = new Material[0];
        private readonly Dictionary<int, MaterialPropertyBlock> _blocks = new Dictionary<int, MaterialPropertyBlock>();

        public bool enabled { get => _enabled; set => _enabled = value; }
        public Material[] sharedMaterials { get => (Material[])_materials.Clone(); set => _materials = (Material[])value.Clone(); }
        [field: SerializeField] public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        [field: SerializeField] public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        [field: SerializeField] public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        [field: SerializeField] public bool receiveShadows { get; set; } = true;
        [field: SerializeField] public MotionVectorGenerationMode motionVectorGenerationMode { get; set; } = MotionVectorGenerationMode.Object;
        [field: SerializeField] public bool allowOcclusionWhenDynamic { get; set; } = true;
        [field: SerializeField] public uint renderingLayerMask { get; set; } = 1;
        [field: SerializeField] public int sortingLayerID { get; set; }
        [field: SerializeField] public int sortingOrder { get; set; }
        [field: SerializeField] public int rendererPriority { get; set; }
        [field: SerializeField] public GameObject lightProbeProxyVolumeOverride { get; set; }
        [field: SerializeField] public Transform probeAnchor { get; set; }
        /// <summary>
        /// Stays as assigned, or its default value, here; in Unity it is taken from the renderer's
        /// mesh unless set. LODGroup.RecalculateBounds reads it for each renderer's corners.
        /// </summary>
        [field: SerializeField] public Bounds localBounds { get; set; }

        public void GetPropertyBlock(MaterialPropertyBlock block) => GetPropertyBlock(block, -1);
        public void SetPropertyBlock(MaterialPropertyBlock block) => SetPropertyBlock(block, -1);

        public void GetPropertyBlock(MaterialPropertyBlock block, int materialIndex) =>
            block.Values = _blocks.TryGetValue(materialIndex, out var kept) ? new Dictionary<string, object>(kept.Values) : new Dictionary<string, object>();

        public void SetPropertyBlock(MaterialPropertyBlock block, int materialIndex) =>
            _blocks[materialIndex] = new MaterialPropertyBlock { Values = new Dictionary<string, object>(block.Values) };
    }

    public sealed class MeshRenderer : Renderer { }
    public sealed class ParticleSystemRenderer : Renderer { }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        [SerializeField] private Transform[] _bones = new Transform[0];
        [field: SerializeField] public Transform rootBone { get; set; }
        [field: SerializeField] public Mesh sharedMesh { get; set; }
        [field: SerializeField] public bool skinnedMotionVectors { get; set; } = true;
        [field: SerializeField] public SkinQuality quality { get; set; }
        [field: SerializeField] public bool updateWhenOffscreen { get; set; }

        public Transform[] bones { get => (Transform[])_bones.Clone(); set => _bones = (Transform[])value.Clone(); }

        // Skins the shared mesh with the bones' current transforms into this renderer's space:
        // with scale, its position and rotation are taken out but its scale is kept.
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            var source = sharedMesh;
            var bindposes = source.bindposes;
            var weights = source.boneWeights;
            var toLocal = useScale ? Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse : transform.worldToLocalMatrix;
            var skinning = _bones.Select((bone, index) => bone.localToWorldMatrix * bindposes[index]).ToArray();
            // Only positions and triangles are baked; Unity's BakeMesh also writes normals and
            // tangents and carries over the mesh's other channels such as UVs.
            mesh.vertices = source.vertices.Select((vertex, index) =>
            {
                if (weights.Length == 0) return useScale ? toLocal.MultiplyPoint3x4(transform.localToWorldMatrix.MultiplyPoint3x4(vertex)) : vertex;
                var weight = weights[index];
                var world = skinning[weight.boneIndex0].MultiplyPoint3x4(vertex) * weight.weight0
                            + skinning[weight.boneIndex1].MultiplyPoint3x4(vertex) * weight.weight1
                            + skinning[weight.boneIndex2].MultiplyPoint3x4(vertex) * weight.weight2
                            + skinning[weight.boneIndex3].MultiplyPoint3x4(vertex) * weight.weight3;
                return toLocal.MultiplyPoint3x4(world);
            }).ToArray();
            mesh.subMeshCount = source.subMeshCount;
            for (var index = 0; index < source.subMeshCount; index++) mesh.SetTriangles(source.GetTriangles(index), index);
            mesh.RecalculateBounds();
        }
    }

    [Serializable]
    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
        }
    }

    public sealed class LODGroup : Component
    {
        [SerializeField] private LOD[] _lods = new LOD[0];
        [SerializeField] private Vector3 _localReferencePoint;
        [SerializeField] private float _size = 1f;

        public LOD[] GetLODs() => _lods.Select(lod => new LOD(lod.screenRelativeTransitionHeight, (Renderer[])lod.renderers.Clone())).ToArray();
        public void SetLODs(LOD[] lods) => _lods = lods.Select(lod => new LOD(lod.screenRelativeTransitionHeight, (Renderer[])lod.renderers.Clone())).ToArray();
        public Vector3 localReferencePoint => _localReferencePoint;
        public float size => _size;

        // Fits the group's local reference point and size around its renderers' world bounds.
        public void RecalculateBounds()
        {
            var points = _lods.SelectMany(lod => lod.renderers).Where(renderer => renderer != null).SelectMany(Corners).ToArray();
            if (points.Length == 0) return;
            var fitted = new Bounds(points[0], Vector3.zero);
            foreach (var point in points) fitted.Encapsulate(transform.worldToLocalMatrix.MultiplyPoint3x4(point));
            _localReferencePoint = fitted.center;
            _size = Mathf.Max(fitted.size.x, Mathf.Max(fitted.size.y, fitted.size.z));
        }

        private static IEnumerable<Vector3> Corners(Renderer renderer)
        {
            var box = renderer.localBounds;
            for (var corner = 0; corner < 8; corner++)
                yield return renderer.transform.localToWorldMatrix.MultiplyPoint3x4(new Vector3(
                    (corner & 1) == 0 ? box.min.x : box.max.x, (corner & 2) == 0 ? box.min.y : box.max.y, (corner & 4) == 0 ? box.min.z : box.max.z));
        }
    }

    public struct Keyframe
    {
        public float time, value, inTangent, outTangent;
        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent;
        }
    }

    [Serializable]
    public sealed class AnimationCurve
    {
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
        public Keyframe[] keys { get; set; }
    }

    public sealed class AssetBundle : Object
    {
        private readonly List<Object> _assets;

        // Stand-in only: a bundle that a host stand-in loaded in memory, holding the given assets.
        public AssetBundle(string name, params Object[] assets)
        {
            this.name = name;
            _assets = assets.ToList();
        }

        // The Unity bundle format is not read here, so no bytes make a bundle.
        public static AssetBundle LoadFromMemory(byte[] binary) => null;
        public static IEnumerable<AssetBundle> GetAllLoadedAssetBundles() => Resources.FindObjectsOfTypeAll<AssetBundle>();
        public T LoadAsset<T>(string name) where T : Object => _assets.OfType<T>().FirstOrDefault(asset => asset != null && asset.name == name);
        public T[] LoadAllAssets<T>() where T : Object => _assets.OfType<T>().Where(asset => asset != null).ToArray();

        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects) foreach (var asset in _assets) DestroyImmediate(asset);
            DestroyImmediate(this);
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }
}
