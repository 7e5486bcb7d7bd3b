// Stand-in for UnityEngine's rendering objects: Camera, Mesh, textures, Material, Shader, CommandBuffer, RenderSettings, Light, Renderer (engine not available here; data is kept, nothing is drawn)
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, OpenGLES2 = 8, OpenGLES3 = 11, Metal = 16, OpenGLCore = 17, Direct3D12 = 18, Vulkan = 21 }
    public enum CameraEvent { AfterSkybox = 15 }
    public enum BlendMode { Zero = 0, One = 1, DstColor = 2, OneMinusSrcAlpha = 10 }
    public enum CullMode { Off = 0 }
    public enum CompareFunction { LessEqual = 4, Always = 8 }
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
    [Flags] public enum MeshUpdateFlags { Default = 0, DontValidateIndices = 1, DontRecalculateBounds = 8 }
    public enum VertexAttribute { Position = 0, Normal = 1, Color = 3 }
    public enum VertexAttributeFormat { Float32 = 0, Float16 = 1, UNorm8 = 2, SNorm8 = 3, UNorm16 = 4, UInt8 = 6, SInt8 = 7, UInt32 = 10, SInt32 = 11 }

    public struct VertexAttributeDescriptor
    {
        public VertexAttribute attribute;
        public VertexAttributeFormat format;
        public int dimension, stream;
        public VertexAttributeDescriptor(VertexAttribute attribute = VertexAttribute.Position, VertexAttributeFormat format = VertexAttributeFormat.Float32, int dimension = 3, int stream = 0)
        { this.attribute = attribute; this.format = format; this.dimension = dimension; this.stream = stream; }
        internal int Size => dimension * (format switch { VertexAttributeFormat.Float32 or VertexAttributeFormat.UInt32 or VertexAttributeFormat.SInt32 => 4, VertexAttributeFormat.UNorm8 or VertexAttributeFormat.SNorm8 or VertexAttributeFormat.UInt8 or VertexAttributeFormat.SInt8 => 1, _ => 2 });
    }

    public struct SubMeshDescriptor
    {
        public SubMeshDescriptor(int indexStart, int indexCount, MeshTopology topology = MeshTopology.Triangles)
        { this.indexStart = indexStart; this.indexCount = indexCount; this.topology = topology; bounds = default; baseVertex = 0; firstVertex = 0; vertexCount = 0; }
        public Bounds bounds { get; set; }
        public MeshTopology topology { get; set; }
        public int indexStart { get; set; }
        public int indexCount { get; set; }
        public int baseVertex { get; set; }
        public int firstVertex { get; set; }
        public int vertexCount { get; set; }
    }

    [InlineArray(27)]
    internal struct SH27 { float e; }

    public struct SphericalHarmonicsL2 : IEquatable<SphericalHarmonicsL2>
    {
        SH27 c;
        public float this[int rgb, int coefficient]
        {
            get { if ((uint)rgb > 2 || (uint)coefficient > 8) throw new IndexOutOfRangeException("Invalid index!"); return c[rgb * 9 + coefficient]; }
            set { if ((uint)rgb > 2 || (uint)coefficient > 8) throw new IndexOutOfRangeException("Invalid index!"); c[rgb * 9 + coefficient] = value; }
        }
        public bool Equals(SphericalHarmonicsL2 o) { for (int i = 0; i < 27; i++) if (c[i] != o.c[i]) return false; return true; }
        public override bool Equals(object o) => o is SphericalHarmonicsL2 h && Equals(h);
        public override int GetHashCode() { int h = 0; for (int i = 0; i < 27; i++) h = h * 31 + c[i].GetHashCode(); return h; }
    }

    public class CommandBuffer : IDisposable
    {
        public sealed class DrawCall
        {
            public Mesh mesh; public Matrix4x4 matrix; public Material material; public int submeshIndex, shaderPass; public MaterialPropertyBlock properties;
        }
        readonly List<DrawCall> recorded = new();
        public string name { get; set; } = "";
        public IReadOnlyList<DrawCall> draws => recorded;
        public void Clear() => recorded.Clear();
        public void Release() => recorded.Clear();
        public void Dispose() => Release();
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass, MaterialPropertyBlock properties)
        {
            if (mesh is null) throw new ArgumentNullException(nameof(mesh));
            if (material is null) throw new ArgumentNullException(nameof(material));
            MaterialPropertyBlock copy = null;
            if (properties != null) { copy = new MaterialPropertyBlock(); copy.CopyFrom(properties); }
            recorded.Add(new DrawCall { mesh = mesh, matrix = matrix, material = material, submeshIndex = submeshIndex, shaderPass = shaderPass, properties = copy });
        }
        /// <summary>
        /// This body is empty, so the matrices are neither stored nor added to draws. Unity's
        /// command buffer records a command that sets them when the buffer executes.
        /// </summary>
        public void SetViewProjectionMatrices(Matrix4x4 view, Matrix4x4 proj) { }
    }
}

namespace UnityEngine
{
    public enum CameraType { Game = 1, VR = 8, Reflection = 16 }
    [Flags] public enum DepthTextureMode { Depth = 1 }
    public enum MeshTopology { Triangles = 0 }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, BGRA32 = 14, RGBAFloat = 20, R8 = 63 }
    public enum RenderTextureFormat { ARGBHalf = 2, RGB111110Float = 22, DefaultHDR = 9 }
    public enum RenderTextureReadWrite { Default = 0, Linear = 1 }
    public enum FilterMode { Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum CubemapFace { }
    public enum LightType { Directional = 1, Point = 2 }

    public class UnityException : Exception { public UnityException(string message) : base(message) { } }

    public class ScriptableObject : Object
    {
    }

    public sealed class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull, onPostRender;
        public static Camera main => All<Camera>(c => c.isActiveAndEnabled && c.gameObject.tag == "MainCamera").FirstOrDefault();
        public static Camera[] allCameras => All<Camera>(c => c.isActiveAndEnabled).OrderBy(c => c.depth).ToArray();

        readonly Dictionary<CameraEvent, List<CommandBuffer>> buffers = new();
        float? aspectSet;
        Matrix4x4? viewSet, projSet;
        public float depth { get; set; }
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public CameraType cameraType { get; set; } = CameraType.Game;
        public DepthTextureMode depthTextureMode { get; set; }
        /// <summary>
        /// Both pixel sizes follow Screen alone. A Unity camera takes them from its viewport rect
        /// and any target texture, so there a camera that renders to a texture or to part of the
        /// screen reports other sizes.
        /// </summary>
        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;
        public float aspect { get => aspectSet ?? (float)pixelWidth / pixelHeight; set => aspectSet = value; }

        public Matrix4x4 worldToCameraMatrix
        {
            get => viewSet ?? Matrix4x4.Scale(new Vector3(1, 1, -1)) * Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
            set => viewSet = value;
        }
        public Matrix4x4 projectionMatrix
        {
            get => projSet ?? Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);
            set => projSet = value;
        }

        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            var view = worldToCameraMatrix.MultiplyPoint3x4(p);
            var clip = projectionMatrix * new Vector4(view.x, view.y, view.z, 1f);
            if (clip.w == 0f) return new Vector3(0.5f, 0.5f, -view.z);
            return new Vector3((clip.x / clip.w + 1f) * 0.5f, (clip.y / clip.w + 1f) * 0.5f, -view.z);
        }
        public Ray ViewportPointToRay(Vector3 v)
        {
            var inv = (projectionMatrix * worldToCameraMatrix).inverse;
            var near = inv.MultiplyPoint(new Vector3(2f * v.x - 1f, 2f * v.y - 1f, -1f));
            var far = inv.MultiplyPoint(new Vector3(2f * v.x - 1f, 2f * v.y - 1f, 1f));
            return new Ray(near, far - near);
        }

        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer)
        {
            if (!buffers.TryGetValue(evt, out var list)) buffers[evt] = list = new List<CommandBuffer>();
            list.Add(buffer);
        }
        public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer) { if (buffers.TryGetValue(evt, out var list)) list.Remove(buffer); }
        public CommandBuffer[] GetCommandBuffers(CameraEvent evt) => buffers.TryGetValue(evt, out var list) ? list.ToArray() : Array.Empty<CommandBuffer>();
    }

    public class Texture : Object
    {
        int w, h;
        public virtual int width { get => w; set => w = value; }
        public virtual int height { get => h; set => h = value; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public int anisoLevel { get; set; } = 1;
        public virtual int mipmapCount => 1;
        public virtual bool isReadable => false;
        public uint updateCount { get; internal set; }
        public bool isDataSRGB { get; internal set; } = true;
        internal void SetSize(int width, int height) { w = width; h = height; }

        internal static bool EightBit(TextureFormat f) => f is TextureFormat.RGBA32 or TextureFormat.ARGB32 or TextureFormat.RGB24 or TextureFormat.BGRA32 or TextureFormat.Alpha8 or TextureFormat.R8 or TextureFormat.RGB565;
        internal static Color Store(TextureFormat f, Color c)
        {
            if (EightBit(f)) c = (Color)(Color32)c;
            if (f is TextureFormat.RGB24 or TextureFormat.RGB565) c.a = 1f;
            return c;
        }
        internal static int MipCount(int w, int h, bool mip) { if (!mip) return 1; int n = 1; while (w > 1 || h > 1) { w = Math.Max(1, w / 2); h = Math.Max(1, h / 2); n++; } return n; }
    }

    public class Texture2D : Texture
    {
        Color[] pixels;
        bool readable = true;
        readonly bool mips;
        public TextureFormat format { get; private set; }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            if (width <= 0 || height <= 0) throw new UnityException($"Failed to create texture because of invalid parameters ({width}x{height}).");
            SetSize(width, height);
            format = textureFormat;
            mips = mipChain;
            isDataSRGB = !linear;
            pixels = new Color[width * height];
            var fill = new Color(0.8039216f, 0.8039216f, 0.8039216f, 0.8039216f);
            for (int i = 0; i < pixels.Length; i++) pixels[i] = Store(format, fill);
        }
        public override bool isReadable => readable;
        public override int mipmapCount => MipCount(width, height, mips);

        void CheckReadable() { if (!readable) throw new UnityException($"Texture '{name}' is not readable, the texture memory can not be accessed from scripts. You can make the texture readable in the Texture Import Settings."); }
        /// <summary>
        /// Coordinates outside the texture are dropped here. Unity clamps or repeats them according
        /// to the texture's wrap mode.
        /// </summary>
        public void SetPixel(int x, int y, Color c) { CheckReadable(); if (x < 0 || y < 0 || x >= width || y >= height) return; pixels[y * width + x] = Store(format, c); }
        public Color[] GetPixels() { CheckReadable(); return (Color[])pixels.Clone(); }
        public void SetPixels(Color[] colors) => SetPixels(colors, 0);
        public void SetPixels(Color[] colors, int mip)
        {
            CheckReadable();
            // Any mip level other than 0 is silently ignored in this stub, here and in
            // SetPixels32. Unity writes the pixels into the given mip level.
            if (mip != 0) return;
            if (colors.Length != pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            for (int i = 0; i < pixels.Length; i++) pixels[i] = Store(format, colors[i]);
        }
        public Color32[] GetPixels32() { CheckReadable(); return pixels.Select(c => (Color32)c).ToArray(); }
        public void SetPixels32(Color32[] colors) => SetPixels32(colors, 0);
        public void SetPixels32(Color32[] colors, int mip)
        {
            CheckReadable();
            if (mip != 0) return;
            if (colors.Length != pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            for (int i = 0; i < pixels.Length; i++) pixels[i] = Store(format, colors[i]);
        }
        public void Apply() => Apply(true, false);
        /// <summary>
        /// Only updateCount and readability change here, and updateMipmaps is ignored. Unity
        /// uploads the pixels to the GPU and, when asked, regenerates the mip levels.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            CheckReadable();
            updateCount++;
            if (makeNoLongerReadable) readable = false;
        }
        /// <summary>
        /// hasMipMap is ignored, so mipmapCount still follows the constructor's mipChain; Unity
        /// applies the new mip setting. The pixels become all-zero colors rather than the
        /// constructor's fill.
        /// </summary>
        public bool Reinitialize(int width, int height, TextureFormat textureFormat, bool hasMipMap)
        {
            CheckReadable();
            SetSize(width, height);
            format = textureFormat;
            pixels = new Color[width * height];
            return true;
        }
        internal override Object CloneObject()
        {
            var t = (Texture2D)base.CloneObject();
            t.pixels = (Color[])pixels.Clone();
            return t;
        }
    }

    public sealed class Cubemap : Texture
    {
        readonly Color[][] faces = new Color[6][];
        bool readable = true;
        readonly bool mips;
        public TextureFormat format { get; }
        public Cubemap(int width, TextureFormat textureFormat, bool mipChain)
        {
            if (width <= 0) throw new UnityException($"Failed to create cubemap because of invalid size {width}.");
            SetSize(width, width);
            format = textureFormat;
            mips = mipChain;
            for (int i = 0; i < 6; i++) faces[i] = new Color[width * width];
        }
        public override bool isReadable => readable;
        public override int mipmapCount => MipCount(width, width, mips);
        void CheckReadable() { if (!readable) throw new UnityException($"Texture '{name}' is not readable, the texture memory can not be accessed from scripts."); }
        public void SetPixel(CubemapFace face, int x, int y, Color c) { CheckReadable(); if (x < 0 || y < 0 || x >= width || y >= width) return; faces[(int)face][y * width + x] = Store(format, c); }
        public void SetPixelData<T>(T[] data, int mipLevel, CubemapFace face, int sourceDataStartIndex = 0) where T : struct
        {
            CheckReadable();
            // As in Texture2D.SetPixels here, a mip level other than 0 is ignored, while Unity
            // writes that level.
            if (mipLevel != 0) return;
            var f = faces[(int)face];
            if (data is Color32[] c32) { for (int i = 0; i < f.Length && i + sourceDataStartIndex < c32.Length; i++) f[i] = Store(format, c32[i + sourceDataStartIndex]); return; }
            if (data is Color[] c) { for (int i = 0; i < f.Length && i + sourceDataStartIndex < c.Length; i++) f[i] = Store(format, c[i + sourceDataStartIndex]); return; }
            var b = MemoryMarshal.AsBytes(data.AsSpan(sourceDataStartIndex));
            for (int i = 0; i < f.Length && i * 4 + 3 < b.Length; i++) f[i] = Store(format, new Color32(b[i * 4], b[i * 4 + 1], b[i * 4 + 2], b[i * 4 + 3]));
        }
        /// <summary>
        /// As in Texture2D.Apply here, nothing is uploaded and updateMipmaps is ignored; only
        /// updateCount and readability change.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { CheckReadable(); updateCount++; if (makeNoLongerReadable) readable = false; }
    }

    public class RenderTexture : Texture
    {
        static readonly List<RenderTexture> pool = new();
        internal bool temporary, inUse;
        public static RenderTexture active { get; set; }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth, format, RenderTextureReadWrite.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            SetSize(width, height);
            this.depth = depth;
            this.format = format;
            isDataSRGB = readWrite != RenderTextureReadWrite.Linear;
        }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        /// <summary>
        /// Textures stay in this pool for good. Unity frees temporary render textures that have
        /// gone unused for a few frames.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            lock (pool)
            {
                bool srgb = readWrite != RenderTextureReadWrite.Linear;
                var rt = pool.FirstOrDefault(r => !r.inUse && r && r.width == width && r.height == height && r.depth == depthBuffer && r.format == format && r.isDataSRGB == srgb);
                if (rt is null)
                {
                    rt = new RenderTexture(width, height, depthBuffer, format, readWrite) { temporary = true, name = "TempBuffer " + (pool.Count + 1) };
                    pool.Add(rt);
                }
                rt.inUse = true;
                return rt;
            }
        }
        public static void ReleaseTemporary(RenderTexture temp) { if (temp is not null) lock (pool) temp.inUse = false; }
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new();
        static readonly Dictionary<string, Shader> registry = new();
        static readonly Dictionary<int, object> globals = new();
        internal readonly HashSet<string> properties = new();

        static Shader()
        {
            Register("Hidden/Internal-Colored", 1, "_Color", "_SrcBlend", "_DstBlend", "_Cull", "_ZWrite", "_ZTest", "_ZBias");
            Register("Sprites/Default", 1, "_MainTex", "_Color", "_RendererColor", "_Flip", "_AlphaTex", "_EnableExternalAlpha", "PixelSnap");
            Register("Hidden/Post FX/Bloom", 4, "_MainTex", "_BaseTex", "_Threshold", "_Curve", "_PrefilterOffs", "_SampleScale", "_Intensity");
        }
        Shader() { }
        internal static Shader Register(string name, int passCount, params string[] props)
        {
            lock (registry)
            {
                if (!registry.TryGetValue(name, out var s) || !s) registry[name] = s = new Shader { name = name };
                s.passCount = passCount;
                foreach (var p in props) s.properties.Add(p);
                return s;
            }
        }
        /// <summary>
        /// Only names passed to Register are found here. Unity's Shader.Find returns any shader
        /// that is loaded or included in the build.
        /// </summary>
        public static Shader Find(string name) { lock (registry) return name != null && registry.TryGetValue(name, out var s) && s ? s : null; }
        public bool isSupported { get; internal set; } = true;
        public int passCount { get; internal set; } = 1;
        public int renderQueue { get; internal set; } = 2000;

        public static int PropertyToID(string name)
        {
            lock (ids)
            {
                if (!ids.TryGetValue(name ?? "", out int id)) ids[name ?? ""] = id = 1000 + ids.Count;
                return id;
            }
        }
        static T Get<T>(int id, T fallback) { lock (globals) return globals.TryGetValue(id, out var v) && v is T t ? t : fallback; }
        static void Set(int id, object v) { lock (globals) globals[id] = v; }
        public static void SetGlobalFloat(string n, float v) => Set(PropertyToID(n), v);
        public static float GetGlobalFloat(string n) => Get(PropertyToID(n), 0f);
        public static void SetGlobalColor(int id, Color v) => Set(id, (Vector4)v);
        public static Color GetGlobalColor(int id) => Get(id, Vector4.zero);
        public static void SetGlobalVector(int id, Vector4 v) => Set(id, v);
        public static Vector4 GetGlobalVector(int id) => Get(id, Vector4.zero);
        public static void SetGlobalTexture(string n, Texture v) => Set(PropertyToID(n), v);
        public static Texture GetGlobalTexture(string n) => Get<Texture>(PropertyToID(n), null);
    }

    public class Material : Object
    {
        internal readonly Dictionary<int, object> values = new();
        readonly HashSet<string> keywords = new();
        Shader sh;
        int queue = -1;
        public Material(Shader shader)
        {
            if (shader is null) throw new ArgumentNullException(nameof(shader), "Creating a material with a null shader");
            sh = shader;
            name = "";
        }
        public Material(Material source)
        {
            sh = source.sh;
            name = source.name;
            CopyPropertiesFromMaterial(source);
        }
        public Shader shader { get => sh; set => sh = value; }
        public int renderQueue { get => queue >= 0 ? queue : sh ? sh.renderQueue : 2000; set => queue = value; }
        public int passCount => sh ? sh.passCount : 0;
        public string[] shaderKeywords { get => keywords.ToArray(); set { keywords.Clear(); foreach (var k in value ?? Array.Empty<string>()) keywords.Add(k); } }

        public void CopyPropertiesFromMaterial(Material m)
        {
            values.Clear();
            foreach (var kv in m.values) values[kv.Key] = kv.Value;
            keywords.Clear();
            foreach (var k in m.keywords) keywords.Add(k);
            queue = m.queue;
        }
        public bool HasProperty(string n) => sh && sh.properties.Contains(n) || values.ContainsKey(Shader.PropertyToID(n));
        T Get<T>(int id, T fallback) => values.TryGetValue(id, out var v) && v is T t ? t : fallback;

        public void SetFloat(string n, float v) => values[Shader.PropertyToID(n)] = v;
        public float GetFloat(string n) => Get(Shader.PropertyToID(n), 0f);
        public void SetInt(string n, int v) => values[Shader.PropertyToID(n)] = (float)v;
        public void SetColor(string n, Color v) => values[Shader.PropertyToID(n)] = (Vector4)v;
        public void SetColor(int id, Color v) => values[id] = (Vector4)v;
        public Color GetColor(string n) => Get(Shader.PropertyToID(n), Vector4.zero);
        public void SetVector(string n, Vector4 v) => values[Shader.PropertyToID(n)] = v;
        public void SetVector(int id, Vector4 v) => values[id] = v;
        public void SetTexture(string n, Texture v) => values[Shader.PropertyToID(n)] = v;
        public Texture GetTexture(string n) => Get<Texture>(Shader.PropertyToID(n), null);
        public void SetTexture(int id, Texture v) => values[id] = v;

        public void EnableKeyword(string k) => keywords.Add(k);
        public void DisableKeyword(string k) => keywords.Remove(k);
        public bool IsKeywordEnabled(string k) => keywords.Contains(k);
        /// <summary>
        /// Only the pass index is checked against passCount. Unity also activates the pass for the
        /// immediate-mode drawing that follows.
        /// </summary>
        public bool SetPass(int pass) => pass >= 0 && pass < passCount;
        internal override Object CloneObject() => new Material(this);
    }

    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<int, object> values = new();
        public void Clear() => values.Clear();
        internal void CopyFrom(MaterialPropertyBlock b) { values.Clear(); foreach (var kv in b.values) values[kv.Key] = kv.Value; }
        T Get<T>(int id, T fallback) => values.TryGetValue(id, out var v) && v is T t ? t : fallback;
        public void SetFloat(string n, float v) => values[Shader.PropertyToID(n)] = v;
        public float GetFloat(string n) => Get(Shader.PropertyToID(n), 0f);
        public void SetColor(string n, Color v) => values[Shader.PropertyToID(n)] = (Vector4)v;
        public Color GetColor(string n) => Get(Shader.PropertyToID(n), Vector4.zero);
        public void SetTexture(string n, Texture v) => values[Shader.PropertyToID(n)] = v;
        public Texture GetTexture(string n) => Get<Texture>(Shader.PropertyToID(n), null);
    }

    public sealed class Mesh : Object
    {
        sealed class Sub { public MeshTopology topology; public int[] indices = Array.Empty<int>(); public SubMeshDescriptor desc; }
        Vector3[] verts = Array.Empty<Vector3>();
        Vector3[] norms = Array.Empty<Vector3>();
        Vector4[] tans = Array.Empty<Vector4>();
        Color[] cols = Array.Empty<Color>();
        Vector2[] uv0 = Array.Empty<Vector2>(), uv1 = Array.Empty<Vector2>();
        readonly List<Sub> subs = new() { new Sub() };
        VertexAttributeDescriptor[] layout;
        byte[][] streams;
        int[] indexBuffer = Array.Empty<int>();
        bool streamsDirty;
        Bounds box;

        public Mesh() { name = ""; }
        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public int vertexCount { get { Decode(); return verts.Length; } }
        public Bounds bounds { get => box; set => box = value; }
        public int subMeshCount
        {
            get => subs.Count;
            set { while (subs.Count < value) subs.Add(new Sub()); if (value < subs.Count) subs.RemoveRange(Math.Max(value, 0), subs.Count - Math.Max(value, 0)); }
        }
        public Vector3[] vertices { get { Decode(); return (Vector3[])verts.Clone(); } set { Decode(); verts = (Vector3[])(value ?? Array.Empty<Vector3>()).Clone(); layout = null; if (verts.Length > 0) RecalculateBounds(); } }
        public Color[] colors { get { Decode(); return (Color[])cols.Clone(); } set { Decode(); cols = (Color[])(value ?? Array.Empty<Color>()).Clone(); } }
        public Vector2[] uv { get => (Vector2[])uv0.Clone(); set => uv0 = (Vector2[])(value ?? Array.Empty<Vector2>()).Clone(); }
        public int[] triangles
        {
            get => subs.Where(s => s.topology == MeshTopology.Triangles).SelectMany(s => s.indices).ToArray();
            set => SetTriangles(value, 0);
        }

        public void SetTriangles(int[] t, int submesh) => SetTriangles(t, submesh, true);
        public void SetTriangles(int[] t, int submesh, bool calculateBounds) => SetIndices(t, MeshTopology.Triangles, submesh, calculateBounds);
        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds)
        {
            Decode();
            indices ??= Array.Empty<int>();
            if (topology == MeshTopology.Triangles && indices.Length % 3 != 0) { Debug.LogError("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3."); return; }
            foreach (int i in indices)
                if (i < 0 || i >= verts.Length) { Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices."); return; }
            if (indexFormat == IndexFormat.UInt16 && verts.Length > 65535) Debug.LogError("Mesh has more than 65535 vertices with the 16-bit index format.");
            if (submesh >= subs.Count) subMeshCount = submesh + 1;
            subs[submesh].topology = topology;
            subs[submesh].indices = (int[])indices.Clone();
            if (calculateBounds) RecalculateBounds();
        }

        public void SetVertexBufferParams(int vertexCount, params VertexAttributeDescriptor[] attributes)
        {
            layout = (VertexAttributeDescriptor[])attributes.Clone();
            int n = layout.Length == 0 ? 0 : layout.Max(a => a.stream) + 1;
            streams = new byte[n][];
            for (int s = 0; s < n; s++) streams[s] = new byte[vertexCount * Stride(s)];
            streamsDirty = true;
        }
        int Stride(int stream) => layout.Where(a => a.stream == stream).Sum(a => a.Size);
        public void SetVertexBufferData<T>(T[] data, int dataStart, int meshBufferStart, int count, int stream = 0, MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct
            => WriteStream(MemoryMarshal.AsBytes(data.AsSpan(dataStart, count)), meshBufferStart, stream);
        void WriteStream(ReadOnlySpan<byte> bytes, int meshBufferStart, int stream)
        {
            if (layout is null || stream >= streams.Length) throw new ArgumentException("SetVertexBufferData: vertex buffer layout not set for this stream");
            int off = meshBufferStart * Stride(stream);
            if (off + bytes.Length > streams[stream].Length) throw new ArgumentException("SetVertexBufferData: data exceeds the vertex buffer size");
            bytes.CopyTo(streams[stream].AsSpan(off));
            streamsDirty = true;
        }
        /// <summary>
        /// Only Position, Normal and Color are decoded from the streams, and the vertex count comes
        /// from stream 0 alone. Other attributes, such as texture coordinates, are skipped, whereas
        /// Unity keeps every attribute of the layout.
        /// </summary>
        void Decode()
        {
            if (!streamsDirty || layout is null) return;
            streamsDirty = false;
            int n = streams.Length > 0 && Stride(0) > 0 ? streams[0].Length / Stride(0) : 0;
            verts = new Vector3[n];
            foreach (var a in layout)
            {
                if (a.attribute == VertexAttribute.Color) cols = new Color[n];
                if (a.attribute == VertexAttribute.Normal) norms = new Vector3[n];
            }
            foreach (var a in layout)
            {
                int stride = Stride(a.stream), offset = layout.TakeWhile(b => !b.Equals(a)).Where(b => b.stream == a.stream).Sum(b => b.Size);
                var buf = streams[a.stream];
                for (int v = 0; v < n; v++)
                {
                    var comp = new float[4];
                    for (int k = 0; k < a.dimension; k++) comp[k] = ReadComponent(buf, v * stride + offset, k, a.format);
                    switch (a.attribute)
                    {
                        case VertexAttribute.Position: verts[v] = new Vector3(comp[0], comp[1], comp[2]); break;
                        case VertexAttribute.Normal: norms[v] = new Vector3(comp[0], comp[1], comp[2]); break;
                        case VertexAttribute.Color: cols[v] = new Color(comp[0], comp[1], comp[2], a.dimension > 3 ? comp[3] : 1f); break;
                    }
                }
            }
        }
        /// <summary>
        /// SNorm8, SInt8 and any other unlisted format read as 0 in this stub. Unity converts every
        /// vertex format it supports.
        /// </summary>
        static float ReadComponent(byte[] buf, int at, int k, VertexAttributeFormat f) => f switch
        {
            VertexAttributeFormat.Float32 => BitConverter.ToSingle(buf, at + k * 4),
            VertexAttributeFormat.Float16 => (float)BitConverter.ToHalf(buf, at + k * 2),
            VertexAttributeFormat.UNorm8 => buf[at + k] / 255f,
            VertexAttributeFormat.UInt8 => buf[at + k],
            VertexAttributeFormat.UNorm16 => BitConverter.ToUInt16(buf, at + k * 2) / 65535f,
            VertexAttributeFormat.UInt32 => BitConverter.ToUInt32(buf, at + k * 4),
            VertexAttributeFormat.SInt32 => BitConverter.ToInt32(buf, at + k * 4),
            _ => 0f,
        };
        public void SetIndexBufferParams(int indexCount, IndexFormat format) { indexFormat = format; indexBuffer = new int[indexCount]; }
        public void SetIndexBufferData<T>(T[] data, int dataStart, int meshBufferStart, int count, MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct
        {
            if (meshBufferStart + count > indexBuffer.Length) throw new ArgumentException("SetIndexBufferData: data exceeds the index buffer size");
            for (int i = 0; i < count; i++) indexBuffer[meshBufferStart + i] = Convert.ToInt32(data[dataStart + i]);
        }
        public void SetSubMesh(int index, SubMeshDescriptor desc, MeshUpdateFlags flags = MeshUpdateFlags.Default)
        {
            if (index >= subs.Count) subMeshCount = index + 1;
            if (desc.indexStart < 0 || desc.indexStart + desc.indexCount > indexBuffer.Length) throw new ArgumentException("SetSubMesh: index range out of bounds");
            var idx = new int[desc.indexCount];
            for (int i = 0; i < idx.Length; i++) idx[i] = indexBuffer[desc.indexStart + i] + desc.baseVertex;
            if ((flags & MeshUpdateFlags.DontValidateIndices) == 0)
            {
                int n = vertexCount;
                foreach (int i in idx) if (i < 0 || i >= n) throw new ArgumentException("SetSubMesh: index out of the vertex range");
            }
            subs[index].topology = desc.topology;
            subs[index].indices = idx;
            subs[index].desc = desc;
            if ((flags & MeshUpdateFlags.DontRecalculateBounds) == 0) RecalculateBounds();
        }

        public void RecalculateBounds()
        {
            Decode();
            if (verts.Length == 0) { box = default; return; }
            Vector3 min = verts[0], max = verts[0];
            foreach (var v in verts) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            box = new Bounds((min + max) * 0.5f, max - min);
        }
        public void MarkDynamic() { }
        public void Clear() => Clear(true);
        public void Clear(bool keepVertexLayout)
        {
            verts = Array.Empty<Vector3>(); norms = Array.Empty<Vector3>(); tans = Array.Empty<Vector4>(); cols = Array.Empty<Color>();
            uv0 = Array.Empty<Vector2>(); uv1 = Array.Empty<Vector2>();
            foreach (var s in subs) s.indices = Array.Empty<int>();
            if (!keepVertexLayout) layout = null;
            if (layout is not null) for (int s = 0; s < streams.Length; s++) streams[s] = Array.Empty<byte>();
            streamsDirty = false;
            box = default;
        }
        internal override Object CloneObject()
        {
            Decode();
            var m = new Mesh { indexFormat = indexFormat, box = box, verts = verts, norms = norms, tans = tans, cols = cols, uv0 = uv0, uv1 = uv1 };
            m.subs.Clear();
            foreach (var s in subs) m.subs.Add(new Sub { topology = s.topology, indices = (int[])s.indices.Clone(), desc = s.desc });
            return m;
        }
    }

    public class Renderer : Component
    {
        Material[] mats = Array.Empty<Material>();
        public bool forceRenderingOff { get; set; }
        public Material[] sharedMaterials { get => (Material[])mats.Clone(); set => mats = (Material[])(value ?? Array.Empty<Material>()).Clone(); }
    }
    public class MeshRenderer : Renderer { }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
    }

    public static class RenderSettings
    {
        public static Material skybox { get; set; }
        public static Light sun { get; set; }
        public static Color fogColor { get; set; } = new(0.5f, 0.5f, 0.5f, 1f);
        public static Color ambientSkyColor { get; set; } = new(0.212f, 0.227f, 0.259f, 1f);
        public static Color ambientEquatorColor { get; set; } = new(0.114f, 0.125f, 0.133f, 1f);
        public static Color ambientGroundColor { get; set; } = new(0.047f, 0.043f, 0.035f, 1f);
        public static Color ambientLight { get => ambientSkyColor; set => ambientSkyColor = value; }
        public static SphericalHarmonicsL2 ambientProbe { get; set; }
    }

    public static class Graphics
    {
        /// <summary>
        /// This body is empty, so dest is left unchanged. Unity's Blit renders source into dest,
        /// through the given material pass in the overload that takes one.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest) { }
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass) { }
    }

    /// <summary>
    /// Every method here has an empty body, so nothing is drawn. Unity's GL class sends
    /// immediate-mode geometry to the active render target.
    /// </summary>
    public static class GL
    {
        public const int TRIANGLES = 4, QUADS = 7;
        public static void PushMatrix() { }
        public static void PopMatrix() { }
        public static void LoadOrtho() { }
        public static void Begin(int mode) { }
        public static void End() { }
        public static void Color(Color c) { }
        public static void Vertex3(float x, float y, float z) { }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.All<T>().ToArray();
    }

    public sealed class AssetBundle : Object
    {
        /// <summary>
        /// This always returns null, as if the bytes could not be loaded. Unity returns a loaded
        /// bundle for valid bundle data.
        /// </summary>
        public static AssetBundle LoadFromMemory(byte[] binary) => null;
        /// <summary>
        /// This always returns null, so no asset can be loaded by name in this stub.
        /// </summary>
        public T LoadAsset<T>(string name) where T : Object => null;
        public void Unload(bool unloadAllLoadedObjects) => Destroy(this);
    }

    public struct LayerMask
    {
        /// <summary>
        /// Only the built-in layers 0 to 5 are known, so any other name gives -1. Unity also
        /// resolves the user layer names set in the project's layer settings.
        /// </summary>
        static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };
        public static int NameToLayer(string n) => Array.IndexOf(names, n) is int i && i >= 0 && n != "" ? i : -1;
        public static int GetMask(params string[] layerNames)
        {
            int m = 0;
            foreach (var n in layerNames ?? Array.Empty<string>()) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; }
            return m;
        }
    }

    public enum QueryTriggerInteraction { Ignore = 1 }
    public static class Physics
    {
        /// <summary>
        /// This always returns false because the stub has no physics scene. Unity tests the ray
        /// against colliders in the layers of the mask.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q) => false;
    }
}
