// Stand-in for the Unity engine's rendering types (no renderer): materials, shaders, meshes,
// textures, renderers, lights, cameras and RenderSettings hold their values and
// nothing is drawn. Shader.Find knows the game's shader names and their properties.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Enums keep only the members the game uses, and materials hold their properties by name in a
    /// dictionary, with nothing reaching a GPU.
    /// </summary>
    public enum ShaderPropertyType { Color = 0, Vector = 1, Texture = 4 }
    public enum ShadowCastingMode { Off = 0, On = 1 }
    public enum AmbientMode { Flat = 3 }
    public enum TextureDimension { Tex2D = 2, Cube = 4 }
}

namespace UnityEngine
{
    public enum FogMode { ExponentialSquared = 3 }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }
    public enum LightType { Directional = 1, Point = 2 }
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum FilterMode { Bilinear = 1 }
    public enum MaterialGlobalIlluminationFlags { RealtimeEmissive = 1 }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Known = new Dictionary<string, Shader>();
        private readonly List<KeyValuePair<string, ShaderPropertyType>> _props = new List<KeyValuePair<string, ShaderPropertyType>>();

        /// <summary>The shaders the game ships: URP Lit and Unlit, and the built-in fallbacks.</summary>
        public static Shader Find(string name)
        {
            if (Known.Count == 0)
            {
                Add("Universal Render Pipeline/Lit", "_BaseColor", "_BaseMap", "_EmissionColor");
                Add("Universal Render Pipeline/Unlit", "_BaseColor", "_BaseMap");
                Add("Standard", "_Color", "_MainTex", "_EmissionColor");
                Add("Sprites/Default", "_Color", "_MainTex");
                Add("Unlit/Color", "_Color");
            }
            return Known.TryGetValue(name, out Shader s) ? s : null;
        }

        private static void Add(string name, params string[] props)
        {
            var s = new Shader { name = name };
            foreach (string p in props)
                s._props.Add(new KeyValuePair<string, ShaderPropertyType>(p, p.EndsWith("Map") || p.EndsWith("Tex") ? ShaderPropertyType.Texture : ShaderPropertyType.Color));
            Known[name] = s;
        }

        public int GetPropertyCount() { return _props.Count; }
        public string GetPropertyName(int i) { return _props[i].Key; }
        public ShaderPropertyType GetPropertyType(int i) { return _props[i].Value; }
        internal bool Has(string prop) { return _props.Exists(p => p.Key == prop); }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        public Shader shader { get; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; }

        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            foreach (var kv in source._values) _values[kv.Key] = kv.Value;
        }

        private string ColorProp => shader != null && shader.Has("_BaseColor") ? "_BaseColor" : "_Color";
        private string TexProp => shader != null && shader.Has("_BaseMap") ? "_BaseMap" : "_MainTex";

        public Color color { get { return GetColor(ColorProp); } set { SetColor(ColorProp, value); } }
        public Texture mainTexture { get { return GetTexture(TexProp); } set { SetTexture(TexProp, value); } }

        public bool HasProperty(string n) { return _values.ContainsKey(n) || (shader != null && shader.Has(n)); }
        public void SetColor(string n, Color c) { _values[n] = c; }
        public Color GetColor(string n) { return _values.TryGetValue(n, out object v) && v is Color c ? c : Color.white; }
        public void SetFloat(string n, float f) { _values[n] = f; }
        public void SetVector(string n, Vector4 v) { _values[n] = v; }
        public Vector4 GetVector(string n) { return _values.TryGetValue(n, out object v) && v is Vector4 x ? x : (Vector4)GetColor(n); }
        public void SetTexture(string n, Texture t) { _values[n] = t; }
        public Texture GetTexture(string n) { return _values.TryGetValue(n, out object v) ? v as Texture : null; }
        public void SetTextureScale(string n, Vector2 s) { _values[n + "_ST"] = s; }
        public void EnableKeyword(string k) { _values["keyword:" + k] = true; }
    }

    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        public void SetColor(string n, Color c) { _values[n] = c; }
        internal void CopyTo(MaterialPropertyBlock o) { foreach (var kv in _values) o._values[kv.Key] = kv.Value; }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
        public virtual TextureDimension dimension => TextureDimension.Tex2D;
    }

    public sealed class Cubemap : Texture
    {
        public override TextureDimension dimension => TextureDimension.Cube;
    }

    public sealed class RenderTexture : Texture { }

    public sealed class Texture2D : Texture
    {
        private readonly Color32[] _pixels;
        /// <summary>
        /// Format and mipChain are ignored; pixels are always kept as Color32.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color32[width * height];
        }
        public void SetPixel(int x, int y, Color c) { _pixels[y * width + x] = c; }
        public void LoadRawTextureData(byte[] data)
        {
            // Short data fills only the leading pixels and leaves the rest, where Unity reports an
            // error.
            for (int i = 0; i < _pixels.Length && i * 4 + 3 < data.Length; i++)
                _pixels[i] = new Color32(data[i * 4], data[i * 4 + 1], data[i * 4 + 2], data[i * 4 + 3]);
        }
        /// <summary>
        /// Empty: nothing is uploaded.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public sealed class Mesh : Object
    {
        private Vector3[] _vertices = new Vector3[0];
        public Bounds bounds { get; set; }
        public bool isReadable => true;
        public int vertexCount => _vertices.Length;
        public Color32[] colors32 { get; set; } = new Color32[0];

        public void SetVertices(List<Vector3> v) { _vertices = v.ToArray(); }
        /// <summary>
        /// Triangles, normals and UVs are dropped, and bounds are not recalculated here, unlike
        /// Unity's SetTriangles.
        /// </summary>
        public void SetTriangles(List<int> t, int submesh) { }
        public void SetNormals(List<Vector3> n) { }
        public void SetUVs(int channel, List<Vector2> uvs) { }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = new Bounds(); return; }
            var b = new Bounds(_vertices[0], Vector3.zero);
            foreach (Vector3 v in _vertices) b.Encapsulate(v);
            bounds = b;
        }

        internal static Mesh Primitive(PrimitiveType type)
        {
            var m = new Mesh { name = type.ToString() };
            Vector3 size = type == PrimitiveType.Plane ? new Vector3(10f, 0f, 10f)
                : type == PrimitiveType.Capsule || type == PrimitiveType.Cylinder ? new Vector3(1f, 2f, 1f) : Vector3.one;
            // Every primitive gets 24 vertices whatever its type; Unity's sphere, capsule and
            // plane meshes have many more.
            m._vertices = new Vector3[24];
            m.colors32 = new Color32[24];
            m.bounds = new Bounds(Vector3.zero, size);
            return m;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        private Material[] _materials = new Material[0];
        private MaterialPropertyBlock _block;
        private MaterialPropertyBlock[] _slotBlocks = new MaterialPropertyBlock[0];
        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int lightmapIndex { get; set; } = -1;
        public int realtimeLightmapIndex { get; set; } = -1;

        public Material sharedMaterial
        {
            get { return _materials.Length > 0 ? _materials[0] : null; }
            set { if (_materials.Length == 0) _materials = new Material[1]; _materials[0] = value; }
        }

        public Material[] sharedMaterials { get { return (Material[])_materials.Clone(); } set { _materials = value != null ? (Material[])value.Clone() : new Material[0]; } }

        /// <summary>The instance material: the shared one is copied on first use, as the engine does.</summary>
        public Material material
        {
            get
            {
                if (_materials.Length == 0) return null;
                // The copy is recognized by the name suffix alone, so a shared material already
                // named that way is returned and edited uncopied.
                if (!_materials[0].name.EndsWith(" (Instance)")) _materials[0] = new Material(_materials[0]) { name = _materials[0].name + " (Instance)" };
                return _materials[0];
            }
            set { sharedMaterial = value; }
        }

        public Bounds localBounds
        {
            get
            {
                MeshFilter f = GetComponent<MeshFilter>();
                if (f != null && f.sharedMesh != null) return f.sharedMesh.bounds;
                if (this is SkinnedMeshRenderer s && s.sharedMesh != null) return s.sharedMesh.bounds;
                return new Bounds(Vector3.zero, Vector3.one);
            }
        }

        public Bounds bounds
        {
            get
            {
                Bounds lb = localBounds;
                var b = new Bounds(transform.TransformPoint(lb.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(transform.TransformPoint(lb.center + new Vector3((i & 1) == 0 ? -lb.extents.x : lb.extents.x,
                        (i & 2) == 0 ? -lb.extents.y : lb.extents.y, (i & 4) == 0 ? -lb.extents.z : lb.extents.z)));
                return b;
            }
        }

        /// <summary>
        /// Copies entries into the given block without clearing it first, so its old entries stay,
        /// unlike Unity.
        /// </summary>
        public void GetPropertyBlock(MaterialPropertyBlock into) { _block?.CopyTo(into); }
        public void SetPropertyBlock(MaterialPropertyBlock block) { _block = block; }
        /// <summary>A block for one material slot; null clears that slot's block.</summary>
        public void SetPropertyBlock(MaterialPropertyBlock block, int materialIndex)
        {
            if (materialIndex >= _slotBlocks.Length) System.Array.Resize(ref _slotBlocks, materialIndex + 1);
            _slotBlocks[materialIndex] = block;
        }
    }

    public class MeshRenderer : Renderer { }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class SpriteRenderer : Renderer { }
    public sealed class TrailRenderer : Renderer { }

    public sealed class LineRenderer : Renderer
    {
        private Vector3[] _positions = new Vector3[0];
        public bool useWorldSpace { get; set; } = true;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }

        public int positionCount
        {
            get { return _positions.Length; }
            set { System.Array.Resize(ref _positions, value); }
        }

        public void SetPosition(int index, Vector3 p) { _positions[index] = p; }
        public Vector3 GetPosition(int index) { return _positions[index]; }
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
    }

    public sealed class Camera : Behaviour
    {
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = Color.black;
    }

    public static class RenderSettings
    {
        public static Material skybox { get; set; }
        public static Color ambientLight { get; set; } = new Color(0.5f, 0.5f, 0.5f);
        public static AmbientMode ambientMode { get; set; }
        public static bool fog { get; set; }
        public static Color fogColor { get; set; } = Color.gray;
        public static FogMode fogMode { get; set; }
        public static float fogDensity { get; set; } = 0.01f;
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300f;
    }
}
