// Stand-in for UnityEngine's rendering data: meshes, materials with their shader's properties,
// textures, renderers with property blocks, lights, LOD groups and particle systems (whose modules write
// through to their system), plus AssetBundle (reading the plain-text placeholder bundle) and PlayerPrefs.
// Nothing is drawn. Not Unity.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public class Mesh : Object
    {
        private Vector3[] verts = new Vector3[0], norms = new Vector3[0];
        private Vector4[] tans = new Vector4[0];
        private Vector2[] uvs = new Vector2[0];
        private int[] tris = new int[0];
        private BoneWeight[] weights = new BoneWeight[0];
        private Matrix4x4[] poses = new Matrix4x4[0];

        public Bounds bounds { get; set; }
        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set => verts = (Vector3[])value.Clone(); }
        public Vector3[] normals { get => (Vector3[])norms.Clone(); set => norms = (Vector3[])value.Clone(); }
        public Vector4[] tangents { get => (Vector4[])tans.Clone(); set => tans = (Vector4[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])uvs.Clone(); set => uvs = (Vector2[])value.Clone(); }
        public int[] triangles { get => (int[])tris.Clone(); set => tris = (int[])value.Clone(); }
        public BoneWeight[] boneWeights { get => (BoneWeight[])weights.Clone(); set => weights = (BoneWeight[])value.Clone(); }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])poses.Clone(); set => poses = (Matrix4x4[])value.Clone(); }

        public void Clear()
        {
            verts = new Vector3[0]; norms = new Vector3[0]; tans = new Vector4[0]; uvs = new Vector2[0];
            tris = new int[0]; weights = new BoneWeight[0];
        }

        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetNormals(List<Vector3> n) => normals = n.ToArray();
        public void SetTangents(List<Vector4> t) => tangents = t.ToArray();
        /// <summary>
        /// The channel argument is ignored and the list always becomes uv, unlike Unity, which
        /// writes the channel it is given.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> u) => uv = u.ToArray();
        /// <summary>
        /// The submesh argument is ignored and the list replaces the whole index array, unlike
        /// Unity, which sets the indices of the named submesh only.
        /// </summary>
        public void SetTriangles(List<int> t, int submesh) => triangles = t.ToArray();

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            var b = new Bounds(verts[0], Vector3.zero);
            foreach (Vector3 v in verts) b.Encapsulate(v);
            bounds = b;
        }
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        internal readonly HashSet<string> properties;
        internal Shader(string name, params string[] properties) { this.name = name; this.properties = new HashSet<string>(properties); }
        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
            return id;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        private readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        private readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        private readonly HashSet<string> keywords = new HashSet<string>();
        public Shader shader { get; set; }

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            colors = new Dictionary<string, Color>(source.colors);
            textures = new Dictionary<string, Texture>(source.textures);
            floats = new Dictionary<string, float>(source.floats);
            keywords = new HashSet<string>(source.keywords);
        }

        public bool HasProperty(string name) => shader != null && shader.properties.Contains(name);
        public Color GetColor(string name) => colors.TryGetValue(name, out Color c) ? c : Color.black;
        public void SetColor(string name, Color value) => colors[name] = value;
        public Texture GetTexture(string name) => textures.TryGetValue(name, out Texture t) ? t : null;
        public void SetTexture(string name, Texture value) => textures[name] = value;
        public float GetFloat(string name) => floats.TryGetValue(name, out float f) ? f : 0f;
        public void SetFloat(string name, float value) => floats[name] = value;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        internal override Object CloneAsset() => new Material(this);
    }

    public class Texture : Object { }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Clamp }

    public class Texture2D : Texture
    {
        private readonly Color[] pixels;
        public int width { get; }
        public int height { get; }
        public TextureWrapMode wrapMode { get; set; }
        /// <summary>
        /// format and mipChain are ignored in this stub; the texture keeps only a width × height
        /// colour array in rows, so SetPixel(x, y) writes index y × width + x.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width; this.height = height;
            pixels = new Color[width * height];
        }
        private static Texture2D black;
        public static Texture2D blackTexture => black ?? (black = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "BlackTexture" });
        public void SetPixel(int x, int y, Color c) => pixels[y * width + x] = c;
        /// <summary>
        /// Apply does nothing in this stub, unlike Unity, which uploads the pixels set so far to
        /// the graphics card.
        /// </summary>
        public void Apply() { }
    }

    public class Sprite : Object { internal Sprite() { } }

    /// <summary>
    /// This block keeps only colours, unlike Unity's, which also holds floats, vectors, matrices
    /// and textures.
    /// </summary>
    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, Color> colors = new Dictionary<int, Color>();
        public void SetColor(int id, Color value) => colors[id] = value;
        public Color GetColor(int id) => colors.TryGetValue(id, out Color c) ? c : Color.clear;
        public void Clear() => colors.Clear();
    }

    public class Renderer : Component
    {
        private Material[] materials = new Material[0];
        private Dictionary<int, Color> block = new Dictionary<int, Color>();
        public bool enabled = true;

        public Material sharedMaterial
        {
            get => materials.Length > 0 ? materials[0] : null;
            set => materials = new[] { value };
        }
        public Material[] sharedMaterials { get => (Material[])materials.Clone(); set => materials = (Material[])value.Clone(); }

        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.Clear();
            foreach (var kv in block) properties.colors[kv.Key] = kv.Value;
        }
        public void SetPropertyBlock(MaterialPropertyBlock properties) => block = new Dictionary<int, Color>(properties.colors);
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Transform[] bones = new Transform[0];
        public Mesh sharedMesh;
        public bool updateWhenOffscreen;
    }

    public class ParticleSystemRenderer : Renderer { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
        /// <summary>
        /// mesh returns sharedMesh itself in this stub, unlike Unity, where reading mesh gives the
        /// filter its own copy; here writes through either property reach the same Mesh.
        /// </summary>
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class Light : Behaviour
    {
        public Color color = Color.white;
        public float intensity = 1f;
    }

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

    public class LODGroup : Component
    {
        private LOD[] lods = new LOD[0];
        public LOD[] GetLODs() => (LOD[])lods.Clone();
        public void SetLODs(LOD[] value) => lods = (LOD[])value.Clone();
    }

    public class AudioSource : Behaviour { }

    public enum GradientMode { Blend }

    [Serializable]
    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    [Serializable]
    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    [Serializable]
    public class Gradient
    {
        public GradientMode mode;
        private GradientColorKey[] colors = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        private GradientAlphaKey[] alphas = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
        // as Unity's: the keys are copied in and out, so no two gradients share them
        public GradientColorKey[] colorKeys { get => (GradientColorKey[])colors.Clone(); set => colors = (GradientColorKey[])value.Clone(); }
        public GradientAlphaKey[] alphaKeys { get => (GradientAlphaKey[])alphas.Clone(); set => alphas = (GradientAlphaKey[])value.Clone(); }
    }

    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }

    public class ParticleSystem : Component
    {
        private MinMaxGradient startColor = new MinMaxGradient(Color.white);
        private bool colorOverLifetimeEnabled;
        private MinMaxGradient colorOverLifetimeColor = new MinMaxGradient(new Gradient());
        public bool useAutoRandomSeed = true;

        public MainModule main => new MainModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);

        public struct MainModule
        {
            private readonly ParticleSystem system;
            internal MainModule(ParticleSystem system) { this.system = system; }
            public MinMaxGradient startColor { get => system.startColor; set => system.startColor = value; }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem system;
            internal ColorOverLifetimeModule(ParticleSystem system) { this.system = system; }
            public bool enabled { get => system.colorOverLifetimeEnabled; set => system.colorOverLifetimeEnabled = value; }
            public MinMaxGradient color { get => system.colorOverLifetimeColor; set => system.colorOverLifetimeColor = value; }
        }

        [Serializable]
        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color colorMin, colorMax;
            public Gradient gradientMin, gradientMax;
            // as Unity keeps them: the single colour and gradient are the max ones
            public Color color { get => colorMax; set => colorMax = value; }
            public Gradient gradient { get => gradientMax; set => gradientMax = value; }
            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; this.color = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; this.gradient = gradient; }
            public MinMaxGradient(Gradient min, Gradient max) : this() { mode = ParticleSystemGradientMode.TwoGradients; gradientMin = min; gradientMax = max; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }
    }

    /// <summary>Blank art: a unit cube mesh and a plain material with the standard shader's properties.</summary>
    internal static class Blank
    {
        internal static readonly Shader Standard = new Shader("Standard", "_Color", "_MainTex", "_BumpMap", "_MetallicGlossMap",
            "_EmissionMap", "_EmissionColor", "_Glossiness", "_Metallic", "_MetalColor");
        internal static readonly Shader Particles = new Shader("Particles/Standard Unlit", "_Color", "_MainTex", "_TintColor");

        internal static Mesh Cube(string name)
        {
            var v = new List<Vector3>();
            for (int i = 0; i < 8; i++) v.Add(new Vector3((i & 1) - 0.5f, ((i >> 1) & 1) - 0.5f, ((i >> 2) & 1) - 0.5f));
            var mesh = new Mesh { name = name };
            mesh.SetVertices(v);
            mesh.SetNormals(v.Select(p => p.normalized).ToList());
            mesh.SetUVs(0, v.Select(p => new Vector2(p.x + 0.5f, p.y + 0.5f)).ToList());
            mesh.SetTriangles(new List<int> { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 }, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        internal static Material Material(string name, Shader shader = null)
        {
            var m = new Material(shader ?? Standard) { name = name };
            m.SetColor("_Color", Color.white);
            return m;
        }

        /// <summary>A blank modelled object: the cube with a renderer and a blank material.</summary>
        internal static GameObject Model(string name, Transform parent)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = Cube(name + "_mesh");
            go.AddComponent<MeshRenderer>().sharedMaterial = Material(name + "_mat");
            return go;
        }

        /// <summary>A blank effect: a particle system with its renderer and material.</summary>
        internal static GameObject Effect(string name, Transform parent)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<ParticleSystem>();
            go.AddComponent<ParticleSystemRenderer>().sharedMaterial = Material(name + "_mat", Particles);
            return go;
        }
    }

    /// <summary>Reads the placeholder bundle: one asset a line, "Name: Child, *Child" (a * child is particles).</summary>
    public class AssetBundle : Object
    {
        private readonly Dictionary<string, string[]> assets = new Dictionary<string, string[]>();
        private readonly Dictionary<string, GameObject> loaded = new Dictionary<string, GameObject>();
        private static GameObject holder;

        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            var bundle = new AssetBundle();
            foreach (string raw in Encoding.UTF8.GetString(binary).Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                string[] parts = line.Split(':');
                bundle.assets[parts[0].Trim()] = parts.Length > 1
                    ? parts[1].Split(',').Select(c => c.Trim()).Where(c => c.Length > 0).ToArray() : new string[0];
            }
            return bundle.assets.Count > 0 ? bundle : null;
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            if (!assets.TryGetValue(name, out string[] children)) return null;
            if (!loaded.TryGetValue(name, out GameObject asset))
            {
                if (holder == null) { holder = new GameObject("AssetBundle"); holder.SetActive(false); }
                asset = loaded[name] = Blank.Model(name, holder.transform);
                foreach (string child in children)
                    if (child.StartsWith("*")) Blank.Effect(child.Substring(1), asset.transform);
                    else Blank.Model(child, asset.transform);
            }
            return asset as T;
        }
    }

    public static class PlayerPrefs
    {
        private static readonly Dictionary<string, string> values = new Dictionary<string, string>();
        /// <summary>
        /// Values live only in this static dictionary for the life of the process, unlike Unity,
        /// which keeps them between sessions.
        /// </summary>
        public static string GetString(string key, string defaultValue = "") => values.TryGetValue(key, out string v) ? v : defaultValue;
        public static void SetString(string key, string value) => values[key] = value;
    }
}
