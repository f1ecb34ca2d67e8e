// Stand-in for UnityEngine's rendering assets (Shader, Material, textures, Mesh, renderers, lights, LOD, Gradient, AnimationCurve): they keep their state and draw nothing.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, DXT1 = 10, DXT5 = 12, BGRA32 = 14 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7, ARGBFloat = 11 }
    public enum FogMode { Linear = 1, Exponential = 2, ExponentialSquared = 3 }
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }
    public enum SpriteMeshType { FullRect, Tight }
    public enum LightType { Spot, Directional, Point, Area }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }
    public enum LightShadows { None, Hard, Soft }
    public enum LODFadeMode { None, CrossFade, SpeedTree }

    public class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>(StringComparer.Ordinal);
        static readonly List<string> idNames = new List<string>();
        static readonly Dictionary<string, Shader> builtIn = new Dictionary<string, Shader>(StringComparer.Ordinal);
        static readonly Dictionary<int, object> globals = new Dictionary<int, object>();
        public bool isSupported { get; internal set; } = true;
        public Shader() { }
        internal Shader(string name) { this.name = name; }

        // Every name counts as a built-in shader of the stand-in engine; one instance per name.
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (!builtIn.TryGetValue(name, out Shader shader) || !shader) builtIn[name] = shader = new Shader(name);
            return shader;
        }
        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out int id)) { id = idNames.Count + 1; ids[name] = id; idNames.Add(name); }
            return id;
        }
        internal static string IDToName(int id) => id > 0 && id <= idNames.Count ? idNames[id - 1] : id.ToString();
        static T Global<T>(int id) => globals.TryGetValue(id, out object v) && v is T t ? t : default;
        public static void SetGlobalColor(int nameID, Color value) => globals[nameID] = value;
        public static void SetGlobalColor(string name, Color value) => globals[PropertyToID(name)] = value;
        public static void SetGlobalFloat(int nameID, float value) => globals[nameID] = value;
        public static void SetGlobalFloat(string name, float value) => globals[PropertyToID(name)] = value;
        public static void SetGlobalVector(int nameID, Vector4 value) => globals[nameID] = value;
        public static void SetGlobalVector(string name, Vector4 value) => globals[PropertyToID(name)] = value;
        public static Color GetGlobalColor(int nameID) => Global<Color>(nameID);
        public static Color GetGlobalColor(string name) => Global<Color>(PropertyToID(name));
        public static float GetGlobalFloat(int nameID) => Global<float>(nameID);
        public static float GetGlobalFloat(string name) => Global<float>(PropertyToID(name));
        public static Vector4 GetGlobalVector(int nameID) => Global<Vector4>(nameID);
        public static Vector4 GetGlobalVector(string name) => Global<Vector4>(PropertyToID(name));
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.Ordinal);
        readonly Dictionary<string, Vector2> offsets = new Dictionary<string, Vector2>(StringComparer.Ordinal);
        readonly Dictionary<string, Vector2> scales = new Dictionary<string, Vector2>(StringComparer.Ordinal);
        readonly HashSet<string> keywords = new HashSet<string>(StringComparer.Ordinal);
        readonly HashSet<string> disabledPasses = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int? queue;

        // Every stand-in shader declares a main colour and a main texture.
        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader ? shader.name : "";
            values["_Color"] = Color.white;
            values["_MainTex"] = null;
        }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            foreach (var e in source.values) values[e.Key] = e.Value;
            foreach (var e in source.offsets) offsets[e.Key] = e.Value;
            foreach (var e in source.scales) scales[e.Key] = e.Value;
            keywords.UnionWith(source.keywords);
            disabledPasses.UnionWith(source.disabledPasses);
            queue = source.queue;
            enableInstancing = source.enableInstancing;
        }
        public Shader shader { get; set; }
        public bool enableInstancing { get; set; }
        /// <summary>
        /// When no queue is set, or it is set below zero, the getter gives 2000 whatever the
        /// shader; Unity gives the shader's own queue in that case.
        /// </summary>
        public int renderQueue { get => queue ?? 2000; set => queue = value < 0 ? null : value; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        T Get<T>(string name) => values.TryGetValue(name, out object v) && v is T t ? t : default;
        /// <summary>
        /// True for _Color, _MainTex and any name ever set on this material; Unity asks the shader,
        /// so setting a property the shader lacks does not make it true there.
        /// </summary>
        public bool HasProperty(string name) => values.ContainsKey(name);
        public bool HasProperty(int nameID) => HasProperty(Shader.IDToName(nameID));
        public void SetColor(string name, Color value) => values[name] = value;
        public void SetColor(int nameID, Color value) => SetColor(Shader.IDToName(nameID), value);
        public Color GetColor(string name) => Get<Color>(name);
        public Color GetColor(int nameID) => GetColor(Shader.IDToName(nameID));
        public void SetFloat(string name, float value) => values[name] = value;
        public void SetFloat(int nameID, float value) => SetFloat(Shader.IDToName(nameID), value);
        public float GetFloat(string name) => values.TryGetValue(name, out object v) ? v is int i ? i : v is float f ? f : 0f : 0f;
        public float GetFloat(int nameID) => GetFloat(Shader.IDToName(nameID));
        public void SetInt(string name, int value) => values[name] = (float)value;
        public void SetInt(int nameID, int value) => SetInt(Shader.IDToName(nameID), value);
        public int GetInt(string name) => (int)GetFloat(name);
        public void SetVector(string name, Vector4 value) => values[name] = value;
        public void SetVector(int nameID, Vector4 value) => SetVector(Shader.IDToName(nameID), value);
        public Vector4 GetVector(string name) => Get<Vector4>(name);
        public void SetTexture(string name, Texture value) => values[name] = value;
        public void SetTexture(int nameID, Texture value) => SetTexture(Shader.IDToName(nameID), value);
        public Texture GetTexture(string name) => Get<Texture>(name);
        public Texture GetTexture(int nameID) => GetTexture(Shader.IDToName(nameID));
        public void SetTextureOffset(string name, Vector2 value) => offsets[name] = value;
        public void SetTextureOffset(int nameID, Vector2 value) => SetTextureOffset(Shader.IDToName(nameID), value);
        public void SetTextureScale(string name, Vector2 value) => scales[name] = value;
        public void SetTextureScale(int nameID, Vector2 value) => SetTextureScale(Shader.IDToName(nameID), value);
        public Vector2 GetTextureOffset(string name) => offsets.TryGetValue(name, out Vector2 v) ? v : Vector2.zero;
        public Vector2 GetTextureScale(string name) => scales.TryGetValue(name, out Vector2 v) ? v : Vector2.one;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
        public void SetShaderPassEnabled(string passName, bool enabled) { if (enabled) disabledPasses.Remove(passName); else disabledPasses.Add(passName); }
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, object> values = new Dictionary<int, object>();
        public void Clear() => values.Clear();
        public void SetColor(int nameID, Color value) => values[nameID] = value;
        public void SetColor(string name, Color value) => values[Shader.PropertyToID(name)] = value;
        public void SetFloat(int nameID, float value) => values[nameID] = value;
        public void SetFloat(string name, float value) => values[Shader.PropertyToID(name)] = value;
        public void SetVector(int nameID, Vector4 value) => values[nameID] = value;
        public void SetTexture(int nameID, Texture value) => values[nameID] = value;
        public void SetTexture(string name, Texture value) => values[Shader.PropertyToID(name)] = value;
        public Color GetColor(int nameID) => values.TryGetValue(nameID, out object v) && v is Color c ? c : default;
        public float GetFloat(int nameID) => values.TryGetValue(nameID, out object v) && v is float f ? f : 0f;
    }

    public class Texture : Object
    {
        internal Color[] pixels = new Color[0];
        public int width { get; internal set; }
        public int height { get; internal set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        internal void Allocate(int w, int h) { width = Math.Max(0, w); height = Math.Max(0, h); pixels = new Color[width * height]; }
        internal Color Sample(float u, float v)
        {
            if (width == 0 || height == 0) return Color.clear;
            int x = (int)Math.Floor(u * width), y = (int)Math.Floor(v * height);
            if (wrapMode == TextureWrapMode.Repeat) { x = ((x % width) + width) % width; y = ((y % height) + height) % height; }
            else { x = Math.Clamp(x, 0, width - 1); y = Math.Clamp(y, 0, height - 1); }
            return pixels[y * width + x];
        }
    }

    public class Texture2D : Texture
    {
        static Texture2D white;
        public bool isReadable { get; private set; } = true;
        public TextureFormat format { get; private set; }
        internal Texture2D() : this(2, 2) { }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            format = textureFormat;
            Allocate(width, height);
            // New textures start mid grey with full alpha until something is written.
            for (int i = 0; i < pixels.Length; i++) pixels[i] = new Color(0.8f, 0.8f, 0.8f, 1f);
        }
        public static Texture2D whiteTexture
        {
            get
            {
                if (!white) { white = new Texture2D(4, 4) { name = "UnityWhite" }; for (int i = 0; i < white.pixels.Length; i++) white.pixels[i] = Color.white; }
                return white;
            }
        }
        void Readable() { if (!isReadable) throw new UnityException("Texture '" + name + "' is not readable."); }
        public Color[] GetPixels() { Readable(); return (Color[])pixels.Clone(); }
        public Color32[] GetPixels32()
        {
            Readable();
            var result = new Color32[pixels.Length];
            for (int i = 0; i < pixels.Length; i++) result[i] = pixels[i];
            return result;
        }
        public void SetPixels(Color[] colors)
        {
            Readable();
            if (colors == null || colors.Length != pixels.Length) throw new ArgumentException("Array size must match the texture size.");
            Array.Copy(colors, pixels, pixels.Length);
        }
        public void SetPixels32(Color32[] colors)
        {
            Readable();
            if (colors == null || colors.Length != pixels.Length) throw new ArgumentException("Array size must match the texture size.");
            for (int i = 0; i < pixels.Length; i++) pixels[i] = colors[i];
        }
        public Color GetPixel(int x, int y) { Readable(); return Sample((x + 0.5f) / Math.Max(1, width), (y + 0.5f) / Math.Max(1, height)); }
        public void SetPixel(int x, int y, Color color) { Readable(); if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = color; }
        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);
        /// <summary>
        /// Nothing is uploaded here, and only makeNoLongerReadable has an effect, while Unity
        /// copies the pixel changes (and mipmaps when asked) to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) isReadable = false; }
        // Copies from RenderTexture.active (its pixels, written by Graphics.Blit).
        public void ReadPixels(Rect source, int destX, int destY)
        {
            Readable();
            RenderTexture from = RenderTexture.active;
            // With no active render texture nothing is copied here; Unity reads from the screen in
            // that case.
            if (!from) return;
            int sx = (int)source.x, sy = (int)source.y, w = (int)source.width, h = (int)source.height;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int fx = sx + x, fy = sy + y, tx = destX + x, ty = destY + y;
                    if (fx < 0 || fy < 0 || fx >= from.width || fy >= from.height || tx < 0 || ty < 0 || tx >= width || ty >= height) continue;
                    pixels[ty * width + tx] = from.pixels[fy * from.width + fx];
                }
        }
        public bool LoadImage(byte[] data) => ImageConversion.LoadImage(this, data, false);
        public bool LoadImage(byte[] data, bool markNonReadable) => ImageConversion.LoadImage(this, data, markNonReadable);
        internal void MarkNonReadable() => isReadable = false;
    }

    public sealed class Texture2DArray : Texture
    {
        public int depth { get; }
        public Texture2DArray(int width, int height, int depth, TextureFormat textureFormat, bool mipChain) { Allocate(width, height); this.depth = depth; }
    }

    public class RenderTexture : Texture
    {
        static readonly List<RenderTexture> temporary = new List<RenderTexture>();
        public static RenderTexture active { get; set; }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        bool created;
        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { Allocate(width, height); this.depth = depth; this.format = format; }
        public bool Create() { created = true; return true; }
        public void Release() { created = false; }
        public static RenderTexture GetTemporary(int width, int height) => GetTemporary(width, height, 0, RenderTextureFormat.Default);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer) => GetTemporary(width, height, depthBuffer, RenderTextureFormat.Default);
        /// <summary>
        /// Each call allocates a new texture; Unity may hand back a pooled one, released earlier,
        /// with matching settings.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
        {
            var rt = new RenderTexture(width, height, depthBuffer, format) { name = "TempBuffer " + width + "x" + height };
            rt.Create();
            temporary.Add(rt);
            return rt;
        }
        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp == null || !temporary.Remove(temp)) return;
            temp.Release();
            if (active == temp) active = null;
            DestroyImmediate(temp);
        }
    }

    // PNG only: the size is read from the IHDR chunk and the pixels are left blank (placeholder art).
    public static class ImageConversion
    {
        public static bool LoadImage(Texture2D tex, byte[] data) => LoadImage(tex, data, false);
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            // A failed load leaves the texture as it was, while Unity swaps in a small
            // question-mark image and also returns false; Unity decodes JPG as well as PNG.
            if (tex == null || data == null || data.Length < 24) return false;
            byte[] signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            for (int i = 0; i < 8; i++) if (data[i] != signature[i]) return false;
            if (data[12] != (byte)'I' || data[13] != (byte)'H' || data[14] != (byte)'D' || data[15] != (byte)'R') return false;
            int w = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            int h = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            if (w <= 0 || h <= 0 || w > 16384 || h > 16384) return false;
            tex.Allocate(w, h);
            if (markNonReadable) tex.MarkNonReadable();
            return true;
        }
    }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) => Blit(source, dest, Vector2.one, Vector2.zero);
        /// <summary>
        /// The material is ignored, so this only copies pixels; Unity renders the source through
        /// the material's shader.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest, Material mat) => Blit(source, dest, Vector2.one, Vector2.zero);
        // Copies the source pixels into dest (nearest sample, uv = scale * uv + offset); a null dest is the screen.
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            // A null dest writes nothing here, where Unity draws to the screen;
            // RenderTexture.active is also left unchanged, while Unity makes dest the active
            // target after a blit.
            if (source == null || dest == null) return;
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                {
                    float u = (x + 0.5f) / dest.width * scale.x + offset.x, v = (y + 0.5f) / dest.height * scale.y + offset.y;
                    dest.pixels[y * dest.width + x] = source.Sample(u, v);
                }
        }
        /// <summary>
        /// DrawMesh and DrawMeshInstanced draw nothing in this stub; Unity queues the mesh for
        /// rendering.
        /// </summary>
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex, MaterialPropertyBlock properties, ShadowCastingMode castShadows, bool receiveShadows, Transform probeAnchor, LightProbeUsage lightProbeUsage) { }
        public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, Matrix4x4[] matrices, int count = -1, MaterialPropertyBlock properties = null, ShadowCastingMode castShadows = ShadowCastingMode.On, bool receiveShadows = true, int layer = 0, Camera camera = null) { }
    }

    public static class RenderSettings
    {
        public static Color ambientLight { get; set; } = new Color(0.2f, 0.2f, 0.2f, 1f);
        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;
        public static bool fog { get; set; }
        public static Color fogColor { get; set; } = Color.gray;
        public static float fogDensity { get; set; } = 0.01f;
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static float reflectionIntensity { get; set; } = 1f;
    }

    public sealed class Mesh : Object
    {
        Vector3[] verts = new Vector3[0];
        int[][] indices = { new int[0] };
        MeshTopology[] topologies = { MeshTopology.Triangles };
        public Mesh() { }
        public Bounds bounds { get; set; }
        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set { verts = value == null ? new Vector3[0] : (Vector3[])value.Clone(); RecalculateBounds(); } }
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector4[] tangents { get; set; } = new Vector4[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Color[] colors { get; set; } = new Color[0];
        public int vertexCount => verts.Length;
        public int[] triangles
        {
            get { var all = new List<int>(); for (int i = 0; i < indices.Length; i++) if (topologies[i] == MeshTopology.Triangles) all.AddRange(indices[i]); return all.ToArray(); }
            set { subMeshCount = 1; indices[0] = value == null ? new int[0] : (int[])value.Clone(); topologies[0] = MeshTopology.Triangles; }
        }
        public int subMeshCount
        {
            get => indices.Length;
            set { int n = Math.Max(1, value); Array.Resize(ref indices, n); Array.Resize(ref topologies, n); for (int i = 0; i < n; i++) indices[i] ??= new int[0]; }
        }
        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetVertices(Vector3[] inVertices) => vertices = inVertices;
        public void SetIndices(int[] newIndices, MeshTopology topology, int submesh)
        {
            if (submesh >= subMeshCount) subMeshCount = submesh + 1;
            indices[submesh] = (int[])newIndices.Clone(); topologies[submesh] = topology;
        }
        public void SetIndices(List<int> newIndices, MeshTopology topology, int submesh) => SetIndices(newIndices.ToArray(), topology, submesh);
        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = default; return; }
            var b = new Bounds(verts[0], Vector3.zero);
            for (int i = 1; i < verts.Length; i++) b.Encapsulate(verts[i]);
            bounds = b;
        }
        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Length];
            int[] tris = triangles;
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                Vector3 face = Vector3.Cross(verts[tris[i + 1]] - verts[tris[i]], verts[tris[i + 2]] - verts[tris[i]]);
                n[tris[i]] += face; n[tris[i + 1]] += face; n[tris[i + 2]] += face;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            normals = n;
        }
        /// <summary>
        /// Every tangent is set to (1, 0, 0, 1); Unity derives tangents from the mesh's normals and
        /// UVs.
        /// </summary>
        public void RecalculateTangents() { var t = new Vector4[verts.Length]; for (int i = 0; i < t.Length; i++) t[i] = new Vector4(1f, 0f, 0f, 1f); tangents = t; }
        public void MarkDynamic() { }
        /// <summary>
        /// Empty here: the mesh stays readable even when markNoLongerReadable is true, unlike
        /// Unity, which frees its CPU-side copy.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) { }
        public void Clear() { verts = new Vector3[0]; indices = new[] { new int[0] }; topologies = new[] { MeshTopology.Triangles }; normals = new Vector3[0]; tangents = new Vector4[0]; uv = new Vector2[0]; colors = new Color[0]; bounds = default; }
        internal void CopyFrom(Mesh other)
        {
            verts = (Vector3[])other.verts.Clone(); normals = other.normals; tangents = other.tangents; uv = other.uv; colors = other.colors;
            indices = Array.ConvertAll(other.indices, a => (int[])a.Clone()); topologies = (MeshTopology[])other.topologies.Clone(); bounds = other.bounds;
        }
    }

    public class Renderer : Component
    {
        Material[] materials = new Material[0];
        readonly List<KeyValuePair<int, object>> block = new List<KeyValuePair<int, object>>();
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public bool receiveShadows { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public int sortingOrder { get; set; }
        /// <summary>
        /// Always false here; Unity reports true when any camera renders this renderer.
        /// </summary>
        public bool isVisible => false;
        public Material sharedMaterial { get => materials.Length > 0 ? materials[0] : null; set { if (materials.Length == 0) materials = new Material[1]; materials[0] = value; } }
        public Material[] sharedMaterials { get => (Material[])materials.Clone(); set => materials = value == null ? new Material[0] : (Material[])value.Clone(); }
        public Matrix4x4 localToWorldMatrix => Matrix4x4.TRS(transform.position, transform.rotation, transform.lossyScale);
        internal virtual Bounds LocalBounds => new Bounds(Vector3.zero, Vector3.zero);
        // World-space box around the local bounds' eight corners.
        public Bounds bounds
        {
            get
            {
                Bounds local = LocalBounds;
                var world = new Bounds(transform.TransformPoint(local.min), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    world.Encapsulate(transform.TransformPoint(new Vector3((i & 1) == 0 ? local.min.x : local.max.x, (i & 2) == 0 ? local.min.y : local.max.y, (i & 4) == 0 ? local.min.z : local.max.z)));
                return world;
            }
        }
        public void GetPropertyBlock(MaterialPropertyBlock properties) { properties.values.Clear(); foreach (var e in block) properties.values[e.Key] = e.Value; }
        public void SetPropertyBlock(MaterialPropertyBlock properties) { block.Clear(); if (properties != null) block.AddRange(properties.values); }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// Gives the shared mesh itself; Unity's getter makes and assigns a copy the first time it
        /// is read, so edits through it leave the shared asset alone there.
        /// </summary>
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class MeshRenderer : Renderer
    {
        internal override Bounds LocalBounds { get { var filter = GetComponent<MeshFilter>(); return filter && filter.sharedMesh ? filter.sharedMesh.bounds : base.LocalBounds; } }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public Bounds localBounds { get; set; }
        internal override Bounds LocalBounds => localBounds;
        // The pose is the bind pose (nothing animates), so the baked mesh is a copy of the shared mesh.
        public void BakeMesh(Mesh mesh) => BakeMesh(mesh, false);
        public void BakeMesh(Mesh mesh, bool useScale) { if (mesh && sharedMesh) mesh.CopyFrom(sharedMesh); }
    }

    public sealed class Sprite : Object
    {
        public Sprite() { }
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        public Bounds bounds => new Bounds(new Vector3((rect.width * 0.5f - pivot.x) / pixelsPerUnit, (rect.height * 0.5f - pivot.y) / pixelsPerUnit, 0f), new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f));
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude) => Create(texture, rect, pivot, pixelsPerUnit, extrude, SpriteMeshType.Tight);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType)
        {
            if (texture == null) return null;
            return new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit <= 0 ? 100f : pixelsPerUnit, name = texture.name };
        }
    }

    public sealed class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        internal override Bounds LocalBounds => sprite ? sprite.bounds : base.LocalBounds;
    }

    public sealed class Font : Object
    {
        public Font() { }
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float bounceIntensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float innerSpotAngle { get; set; } = 21.8f;
        public int cullingMask { get; set; } = -1;
        public LightRenderMode renderMode { get; set; }
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1f;
        public float shadowBias { get; set; } = 0.05f;
        public float shadowNormalBias { get; set; } = 0.4f;
        public bool useColorTemperature { get; set; }
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public float fadeTransitionWidth;
        public Renderer[] renderers;
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers) { this.screenRelativeTransitionHeight = screenRelativeTransitionHeight; this.renderers = renderers; fadeTransitionWidth = 0f; }
    }

    public sealed class LODGroup : Component
    {
        LOD[] lods = new LOD[0];
        public bool enabled { get; set; } = true;
        public LODFadeMode fadeMode { get; set; }
        public bool animateCrossFading { get; set; }
        public Vector3 localReferencePoint { get; set; }
        public float size { get; set; } = 1f;
        public LOD[] GetLODs() => (LOD[])lods.Clone();
        public void SetLODs(LOD[] lods) => this.lods = lods == null ? new LOD[0] : (LOD[])lods.Clone();
        // Centre and size from the renderers of all levels, in local space.
        public void RecalculateBounds()
        {
            bool any = false; Bounds all = default;
            foreach (LOD lod in lods)
                foreach (Renderer r in lod.renderers ?? new Renderer[0])
                    if (r) { if (any) all.Encapsulate(r.bounds); else { all = r.bounds; any = true; } }
            if (!any) return;
            localReferencePoint = transform.InverseTransformPoint(all.center);
            size = Mathf.Max(all.size.x, Mathf.Max(all.size.y, all.size.z));
        }
    }

    public struct GradientColorKey
    {
        public Color color; public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha; public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public class Gradient
    {
        /// <summary>
        /// The getters hand out the stored arrays, so writing to an element changes the gradient;
        /// Unity's getters return copies.
        /// </summary>
        public GradientColorKey[] colorKeys { get; set; } = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        public GradientAlphaKey[] alphaKeys { get; set; } = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = (GradientColorKey[])colorKeys.Clone(); this.alphaKeys = (GradientAlphaKey[])alphaKeys.Clone(); }
        // Linear blend between the keys around time.
        public Color Evaluate(float time)
        {
            Color c = Color.white; float a = 1f;
            var ck = colorKeys; var ak = alphaKeys;
            if (ck.Length > 0)
            {
                c = ck[0].color;
                for (int i = 0; i < ck.Length; i++)
                {
                    if (time <= ck[i].time) { c = i == 0 ? ck[0].color : Color.Lerp(ck[i - 1].color, ck[i].color, Mathf.InverseLerp(ck[i - 1].time, ck[i].time, time)); break; }
                    c = ck[i].color;
                }
            }
            if (ak.Length > 0)
            {
                a = ak[0].alpha;
                for (int i = 0; i < ak.Length; i++)
                {
                    if (time <= ak[i].time) { a = i == 0 ? ak[0].alpha : Mathf.Lerp(ak[i - 1].alpha, ak[i].alpha, Mathf.InverseLerp(ak[i - 1].time, ak[i].time, time)); break; }
                    a = ak[i].alpha;
                }
            }
            c.a = a;
            return c;
        }
    }

    public struct Keyframe
    {
        public float time; public float value;
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    public class AnimationCurve
    {
        /// <summary>
        /// Hands out the stored array itself; Unity's keys getter returns a copy.
        /// </summary>
        public Keyframe[] keys { get; set; }
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys ?? new Keyframe[0]; }
        public int length => keys.Length;
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) => new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));
        // Piecewise linear through the keys.
        public float Evaluate(float time)
        {
            // Unity shapes each segment with the keys' tangents (cubic Hermite), so results here
            // equal Unity's only where those segments are straight lines.
            if (keys.Length == 0) return 0f;
            if (time <= keys[0].time) return keys[0].value;
            for (int i = 1; i < keys.Length; i++)
                if (time <= keys[i].time) return Mathf.Lerp(keys[i - 1].value, keys[i].value, Mathf.InverseLerp(keys[i - 1].time, keys[i].time, time));
            return keys[keys.Length - 1].value;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }
}
