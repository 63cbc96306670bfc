// Stand-in for the Unity engine: rendering. Nothing is drawn; materials, textures, lights, render
// settings and renderers hold what is set on them. Meshes keep their arrays and bounds (CombineMeshes
// and RecalculateBounds compute), and Camera projects (WorldToScreenPoint, ScreenPointToRay ...).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, OpenGLES3 = 11, Metal = 16, OpenGLCore = 17, Direct3D12 = 18, Vulkan = 21 }
    public enum IndexFormat { UInt16, UInt32 }
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
    public enum CameraEvent { AfterForwardOpaque }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }

    public class RenderPipelineAsset : Object { }

    public static class GraphicsSettings
    {
        public static RenderPipelineAsset currentRenderPipeline => null;
    }

    public class CommandBuffer : IDisposable
    {
        public string name { get; set; }
        public void SetGlobalVector(string name, Vector4 value) { }
        public void SetGlobalColor(string name, Color value) { }
        public void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, int shaderPass, Matrix4x4[] matrices, int count, MaterialPropertyBlock properties) { }
        public void Dispose() { }
    }
}

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGBAFloat = 20 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    [Flags] public enum DepthTextureMode { None = 0, Depth = 1, DepthNormals = 2, MotionVectors = 4 }
    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }
    public enum FogMode { Linear = 1, Exponential, ExponentialSquared }

    public class Shader : Object
    {
        private static readonly Dictionary<string, int> s_Ids = new Dictionary<string, int>();
        private static readonly Dictionary<string, Shader> s_Found = new Dictionary<string, Shader>();

        /// <summary>A built-in shader by name (Standard, Sprites/Default ...).</summary>
        public static Shader Find(string name)
        {
            lock (s_Found)
            {
                // Any name gives a shader here, made once per name and then reused. Unity returns
                // null when no shader of that name exists.
                if (!s_Found.TryGetValue(name, out var shader)) s_Found[name] = shader = new Shader { name = name };
                return shader;
            }
        }

        /// <summary>
        /// Always true here; Unity reports false when the shader cannot run on the current
        /// hardware.
        /// </summary>
        public bool isSupported => true;

        /// <summary>The same id for the same name for the whole run.</summary>
        public static int PropertyToID(string name)
        {
            lock (s_Ids)
            {
                if (!s_Ids.TryGetValue(name, out int id)) s_Ids[name] = id = s_Ids.Count + 1;
                return id;
            }
        }

        public static void SetGlobalVector(int nameID, Vector4 value) { }
        public static void SetGlobalVector(string name, Vector4 value) { }
        public static void SetGlobalFloat(int nameID, float value) { }
        public static void SetGlobalColor(int nameID, Color value) { }
        public static void SetGlobalColor(string name, Color value) { }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> m_Properties = new Dictionary<string, object>();

        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            m_Properties = new Dictionary<string, object>(source.m_Properties);
            renderQueue = source.renderQueue;
            enableInstancing = source.enableInstancing;
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public bool enableInstancing { get; set; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => m_Properties.TryGetValue("_MainTex", out var t) ? t as Texture : null; set => m_Properties["_MainTex"] = value; }

        // Without a shader there is no property list: a property is known once it was set.
        public bool HasProperty(string name) => m_Properties.ContainsKey(name);
        public void SetFloat(string name, float value) => m_Properties[name] = value;
        /// <summary>
        /// Values set by id are stored under a separate key, so GetColor(name) and
        /// HasProperty(name) do not see a value set through PropertyToID(name). In Unity the id and
        /// the name address the same property.
        /// </summary>
        public void SetFloat(int nameID, float value) => m_Properties["#" + nameID] = value;
        public void SetColor(string name, Color value) => m_Properties[name] = value;
        public void SetColor(int nameID, Color value) => m_Properties["#" + nameID] = value;
        public Color GetColor(string name) => m_Properties.TryGetValue(name, out var c) && c is Color color ? color : Color.white;
        public void SetVector(string name, Vector4 value) => m_Properties[name] = value;
        public void SetVector(int nameID, Vector4 value) => m_Properties["#" + nameID] = value;
        public void SetTexture(string name, Texture value) => m_Properties[name] = value;
        public void EnableKeyword(string keyword) { }
    }

    public class MaterialPropertyBlock
    {
        /// <summary>
        /// Every setter here drops its value, and Renderer's Get/SetPropertyBlock are empty, so a
        /// block never carries anything. Unity keeps the values and applies them to the renderer
        /// they are set on.
        /// </summary>
        public void SetColor(string name, Color value) { }
        public void SetColor(int nameID, Color value) { }
        public void SetVectorArray(string name, Vector4[] values) { }
        public void SetVectorArray(int nameID, Vector4[] values) { }
        public void Clear() { }
    }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public TextureWrapMode wrapModeU { get; set; }
        public TextureWrapMode wrapModeV { get; set; }
        public int anisoLevel { get; set; } = 1;
    }

    /// <summary>Keeps its pixels (SetPixel/GetPixel), uploads nothing.</summary>
    public class Texture2D : Texture
    {
        private Color[] m_Pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            this.width = width;
            this.height = height;
            // textureFormat, mipChain and linear are ignored here; pixels are always held as
            // Color.
            m_Pixels = new Color[width * height];
        }

        public static Texture2D whiteTexture { get; } = Filled(Color.white);
        public static Texture2D blackTexture { get; } = Filled(Color.black);

        private static Texture2D Filled(Color color)
        {
            var t = new Texture2D(4, 4);
            Array.Fill(t.m_Pixels, color);
            return t;
        }

        public bool Reinitialize(int width, int height)
        {
            this.width = width;
            this.height = height;
            m_Pixels = new Color[width * height];
            return true;
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < width && y < height) m_Pixels[y * width + x] = color;
        }

        /// <summary>
        /// Coordinates are always clamped here, whatever wrapMode is. Unity's GetPixel repeats them
        /// when the wrap mode is Repeat.
        /// </summary>
        public Color GetPixel(int x, int y) => m_Pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];

        public void SetPixels32(Color32[] colors)
        {
            for (int i = 0; i < Math.Min(colors.Length, m_Pixels.Length); i++) m_Pixels[i] = colors[i];
        }

        /// <summary>
        /// Both methods ignore their data here, so GetPixel and EncodeToPNG still see the old
        /// pixels. Unity writes the data into the texture.
        /// </summary>
        public void SetPixelData<T>(T[] data, int mipLevel, int sourceDataStartIndex = 0) { }
        public void LoadRawTextureData(byte[] data) { }
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        /// <summary>Reads the screen into the texture. Nothing is rendered, so the screen is the main camera's clear colour (black without one).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var clear = Camera.main != null ? Camera.main.backgroundColor : Color.black;
            clear.a = 1f;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++) SetPixel(destX + x, destY + y, clear);
        }

        /// <summary>A PNG of the pixels (8-bit RGBA, top row first as PNG wants it; the texture's row 0 is the bottom).</summary>
        public byte[] EncodeToPNG()
        {
            var raw = new byte[height * (1 + width * 4)];
            for (int y = 0, at = 0; y < height; y++)
            {
                raw[at++] = 0;
                for (int x = 0; x < width; x++)
                {
                    Color32 c = m_Pixels[(height - 1 - y) * width + x];
                    raw[at++] = c.r; raw[at++] = c.g; raw[at++] = c.b; raw[at++] = c.a;
                }
            }
            var compressed = new System.IO.MemoryStream();
            using (var zlib = new System.IO.Compression.ZLibStream(compressed, System.IO.Compression.CompressionLevel.Fastest, true)) zlib.Write(raw, 0, raw.Length);
            var header = new byte[13];
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header, width);
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
            header[8] = 8;
            header[9] = 6;
            var png = new System.IO.MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            PngChunk(png, "IHDR", header);
            PngChunk(png, "IDAT", compressed.ToArray());
            PngChunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        private static void PngChunk(System.IO.Stream png, string type, byte[] data)
        {
            var typed = new byte[4 + data.Length];
            System.Text.Encoding.ASCII.GetBytes(type, 0, 4, typed, 0);
            data.CopyTo(typed, 4);
            uint crc = 0xFFFFFFFF;
            foreach (byte b in typed)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320u & (uint)-(int)(crc & 1));
            }
            var number = new byte[4];
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(number, data.Length);
            png.Write(number);
            png.Write(typed);
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(number, ~crc);
            png.Write(number);
        }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { this.width = width; this.height = height; }

        public static RenderTexture active { get; set; }
        public bool Create() => true;
        public void Release() { }
    }

    public struct CombineInstance
    {
        public Mesh mesh { get; set; }
        public int subMeshIndex { get; set; }
        public Matrix4x4 transform { get; set; }
    }

    /// <summary>Holds its arrays and bounds; CombineMeshes and RecalculateBounds compute for real.</summary>
    public class Mesh : Object
    {
        private Vector3[] m_Vertices = Array.Empty<Vector3>();
        private Vector3[] m_Normals = Array.Empty<Vector3>();
        private Vector4[] m_Tangents = Array.Empty<Vector4>();
        private Color[] m_Colors = Array.Empty<Color>();
        private Vector2[] m_Uv = Array.Empty<Vector2>();
        private Vector2[] m_Uv2 = Array.Empty<Vector2>();
        private readonly List<int[]> m_SubMeshes = new List<int[]> { Array.Empty<int>() };

        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        public bool isReadable => true;
        public int vertexCount => m_Vertices.Length;
        public int subMeshCount => m_SubMeshes.Count;

        public Vector3[] vertices { get => (Vector3[])m_Vertices.Clone(); set { m_Vertices = value ?? Array.Empty<Vector3>(); RecalculateBounds(); } }
        public Vector3[] normals { get => (Vector3[])m_Normals.Clone(); set => m_Normals = value ?? Array.Empty<Vector3>(); }
        public Vector4[] tangents { get => (Vector4[])m_Tangents.Clone(); set => m_Tangents = value ?? Array.Empty<Vector4>(); }
        public Color[] colors { get => (Color[])m_Colors.Clone(); set => m_Colors = value ?? Array.Empty<Color>(); }
        public Vector2[] uv { get => (Vector2[])m_Uv.Clone(); set => m_Uv = value ?? Array.Empty<Vector2>(); }
        public Vector2[] uv2 { get => (Vector2[])m_Uv2.Clone(); set => m_Uv2 = value ?? Array.Empty<Vector2>(); }
        /// <summary>
        /// Assigning this does not recalculate bounds here, while Unity's setter does. Bounds stay
        /// as the last vertex assignment or RecalculateBounds call left them.
        /// </summary>
        public int[] triangles { get => m_SubMeshes.SelectMany(s => s).ToArray(); set { m_SubMeshes.Clear(); m_SubMeshes.Add(value ?? Array.Empty<int>()); } }

        internal Vector3[] VerticesNoCopy => m_Vertices;
        internal List<int[]> SubMeshes => m_SubMeshes;

        public void Clear()
        {
            m_Vertices = Array.Empty<Vector3>(); m_Normals = Array.Empty<Vector3>(); m_Tangents = Array.Empty<Vector4>();
            m_Colors = Array.Empty<Color>(); m_Uv = Array.Empty<Vector2>(); m_Uv2 = Array.Empty<Vector2>();
            m_SubMeshes.Clear(); m_SubMeshes.Add(Array.Empty<int>());
            bounds = default;
        }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetVertices(Vector3[] inVertices) => vertices = (Vector3[])inVertices.Clone();
        public void SetNormals(List<Vector3> inNormals) => m_Normals = inNormals.ToArray();
        public void SetNormals(Vector3[] inNormals) => m_Normals = (Vector3[])inNormals.Clone();
        public void SetTangents(List<Vector4> inTangents) => m_Tangents = inTangents.ToArray();
        public void SetColors(List<Color> inColors) => m_Colors = inColors.ToArray();
        public void SetColors(Color32[] inColors) => m_Colors = inColors.Select(c => (Color)c).ToArray();

        /// <summary>
        /// Only channels 0 and 1 are kept here; any other channel is dropped silently. Unity
        /// accepts up to eight UV channels.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs)
        {
            if (channel == 0) m_Uv = uvs.ToArray();
            else if (channel == 1) m_Uv2 = uvs.ToArray();
        }

        public void SetUVs(int channel, Vector4[] uvs)
        {
            if (channel == 0) m_Uv = uvs.Select(v => new Vector2(v.x, v.y)).ToArray();
            else if (channel == 1) m_Uv2 = uvs.Select(v => new Vector2(v.x, v.y)).ToArray();
        }

        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles.ToArray(), submesh, true);
        public void SetTriangles(int[] triangles, int submesh) => SetTriangles(triangles, submesh, true);

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds)
        {
            while (m_SubMeshes.Count <= submesh) m_SubMeshes.Add(Array.Empty<int>());
            m_SubMeshes[submesh] = (int[])triangles.Clone();
            if (calculateBounds) RecalculateBounds();
        }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(m_Vertices[0], Vector3.zero);
            foreach (var v in m_Vertices) b.Encapsulate(v);
            bounds = b;
        }

        /// <summary>
        /// Does nothing here, so normals stay as they were set. Unity computes them from the
        /// triangles.
        /// </summary>
        public void RecalculateNormals() { }
        public void Optimize() { }
        /// <summary>
        /// Does nothing here, and isReadable stays true. In Unity, passing true frees the CPU-side
        /// copy and makes the mesh unreadable.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) { }

        public void CombineMeshes(CombineInstance[] combine) => CombineMeshes(combine, true, true);

        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices)
        {
            var vertices = new List<Vector3>(); var normals = new List<Vector3>(); var colors = new List<Color>(); var uvs = new List<Vector2>();
            var subMeshes = new List<int[]>();
            foreach (var ci in combine)
            {
                if (ci.mesh == null) continue;
                var m = ci.mesh;
                int offset = vertices.Count;
                var matrix = useMatrices ? ci.transform : Matrix4x4.identity;
                vertices.AddRange(m.m_Vertices.Select(v => matrix.MultiplyPoint3x4(v)));
                normals.AddRange(m.m_Normals.Length == m.m_Vertices.Length ? m.m_Normals.Select(n => matrix.MultiplyVector(n).normalized) : m.m_Vertices.Select(_ => Vector3.zero));
                colors.AddRange(m.m_Colors.Length == m.m_Vertices.Length ? m.m_Colors : m.m_Vertices.Select(_ => Color.white));
                uvs.AddRange(m.m_Uv.Length == m.m_Vertices.Length ? m.m_Uv : m.m_Vertices.Select(_ => Vector2.zero));
                var tris = ci.subMeshIndex < m.m_SubMeshes.Count ? m.m_SubMeshes[ci.subMeshIndex] : Array.Empty<int>();
                subMeshes.Add(tris.Select(i => i + offset).ToArray());
            }
            // Clear empties tangents and uv2 and nothing refills them, so the combined mesh has
            // none. Unity carries them over from the sources.
            Clear();
            m_Vertices = vertices.ToArray(); m_Normals = normals.ToArray(); m_Colors = colors.ToArray(); m_Uv = uvs.ToArray();
            m_SubMeshes.Clear();
            if (mergeSubMeshes || subMeshes.Count == 0) m_SubMeshes.Add(subMeshes.SelectMany(s => s).ToArray());
            else m_SubMeshes.AddRange(subMeshes);
            RecalculateBounds();
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// Here this is the shared mesh itself. In Unity, reading mesh first makes a per-filter
        /// copy of a shared mesh and returns that copy.
        /// </summary>
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class Renderer : Component
    {
        private Material[] m_Materials = Array.Empty<Material>();

        public bool enabled { get; set; } = true;
        /// <summary>
        /// Always false here because no camera renders. In Unity this is true while any camera sees
        /// the renderer.
        /// </summary>
        public bool isVisible => false;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public Material[] sharedMaterials { get => (Material[])m_Materials.Clone(); set => m_Materials = value ?? Array.Empty<Material>(); }
        public Material sharedMaterial { get => m_Materials.Length > 0 ? m_Materials[0] : null; set => m_Materials = new[] { value }; }

        /// <summary>The renderer's own copy of its first material, made on first use.</summary>
        public Material material
        {
            get
            {
                if (m_Materials.Length > 0 && m_Materials[0] != null && !m_OwnMaterial)
                {
                    m_Materials[0] = new Material(m_Materials[0]);
                    m_OwnMaterial = true;
                }
                return sharedMaterial;
            }
            set => sharedMaterial = value;
        }
        private bool m_OwnMaterial;

        public virtual Bounds bounds
        {
            get
            {
                var mesh = GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                return Physics.TransformBounds(mesh.bounds, transform.localToWorldMatrix);
            }
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties) { }
        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) { }
        public void SetPropertyBlock(MaterialPropertyBlock properties) { }
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) { }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = Array.Empty<Transform>();
        public bool updateWhenOffscreen { get; set; }
    }

    /// <summary>Holds its settings and projects between world, viewport and screen; renders nothing.</summary>
    public class Camera : Behaviour
    {
        public enum MonoOrStereoscopicEye { Left, Right, Mono }
        public delegate void CameraCallback(Camera cam);

        public static CameraCallback onPreCull;

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public RenderTexture targetTexture { get; set; }
        public DepthTextureMode depthTextureMode { get; set; }

        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        public float aspect => pixelHeight == 0 ? 1f : (float)pixelWidth / pixelHeight;

        /// <summary>The first enabled camera tagged MainCamera.</summary>
        public static Camera main => allCameras.FirstOrDefault(c => c.CompareTag("MainCamera"));

        public static Camera[] allCameras => Object.FindObjectsOfType<Camera>().Where(c => c.enabled).ToArray();
        public static int allCamerasCount => allCameras.Length;

        public static int GetAllCameras(Camera[] cameras)
        {
            var all = allCameras;
            int n = Math.Min(all.Length, cameras.Length);
            Array.Copy(all, cameras, n);
            return n;
        }

        private float HalfHeight(float depth) => orthographic ? orthographicSize : depth * (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);

        /// <summary>x, y in 0..1 across the view, z the depth along the camera's forward axis.</summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var t = transform;
            var local = Quaternion.Inverse(t.rotation) * (position - t.position);
            float halfH = HalfHeight(local.z), halfW = halfH * aspect;
            return new Vector3(0.5f + 0.5f * local.x / halfW, 0.5f + 0.5f * local.y / halfH, local.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var v = WorldToViewportPoint(position);
            return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);
        }

        /// <summary>A ray from the near plane through the pixel (origin bottom-left).</summary>
        public Ray ScreenPointToRay(Vector3 pos)
        {
            var t = transform;
            float nx = pos.x / pixelWidth * 2f - 1f, ny = pos.y / pixelHeight * 2f - 1f;
            if (orthographic)
            {
                var offset = new Vector3(nx * orthographicSize * aspect, ny * orthographicSize, nearClipPlane);
                return new Ray(t.position + t.rotation * offset, t.forward);
            }
            float halfH = HalfHeight(1f);
            var direction = new Vector3(nx * halfH * aspect, ny * halfH, 1f);
            return new Ray(t.position + t.rotation * (direction * nearClipPlane), t.rotation * direction);
        }

        /// <summary>The view-space corners at distance z: bottom-left, top-left, top-right, bottom-right.</summary>
        public void CalculateFrustumCorners(Rect viewport, float z, MonoOrStereoscopicEye eye, Vector3[] outCorners)
        {
            float halfH = HalfHeight(z), halfW = halfH * aspect;
            float x0 = (viewport.xMin * 2f - 1f) * halfW, x1 = (viewport.xMax * 2f - 1f) * halfW;
            float y0 = (viewport.yMin * 2f - 1f) * halfH, y1 = (viewport.yMax * 2f - 1f) * halfH;
            outCorners[0] = new Vector3(x0, y0, z);
            outCorners[1] = new Vector3(x0, y1, z);
            outCorners[2] = new Vector3(x1, y1, z);
            outCorners[3] = new Vector3(x1, y0, z);
        }

        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer) { }
        public void Render() { }
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public float intensity { get; set; } = 1f;
        public Color color { get; set; } = Color.white;
        public LightShadows shadows { get; set; }
        public float shadowBias { get; set; } = 0.05f;
        public float shadowNormalBias { get; set; } = 0.4f;
        public float shadowStrength { get; set; } = 1f;
        public int cullingMask { get; set; } = -1;
        public float range { get; set; } = 10f;

        public static Light[] GetLights(LightType type, int layer)
            => Object.FindObjectsOfType<Light>().Where(l => l.type == type && l.enabled && (l.cullingMask & (1 << layer)) != 0).ToArray();
    }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static Color fogColor { get; set; } = Color.gray;
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300f;
        public static Color ambientLight { get; set; }
        public static AmbientMode ambientMode { get; set; }
        public static Material skybox { get; set; }
        public static Light sun { get; set; }
        public static float reflectionIntensity { get; set; } = 1f;
    }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) { }
        public static void Blit(Texture source, RenderTexture dest, Material mat) { }
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer) { }
        public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, Matrix4x4[] matrices, int count,
            MaterialPropertyBlock properties, ShadowCastingMode castShadows, bool receiveShadows, int layer) { }
    }

    public class ReflectionProbe : Behaviour
    {
        public enum ReflectionProbeEvent { ReflectionProbeAdded, ReflectionProbeRemoved }
        // No probe is ever added or removed at run time here.
        public static event Action<ReflectionProbe, ReflectionProbeEvent> reflectionProbeChanged { add { } remove { } }
    }

    public class LightProbes : Object
    {
        public int count => 0;
    }

    public static class LightmapSettings
    {
        public static LightProbes lightProbes => null;
    }
}
