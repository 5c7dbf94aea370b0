// Stand-in for Unity's rendering types (shaders, materials, renderers, meshes, lights, cameras,
// textures, particles and lines), written for this project. Nothing is drawn: each part holds the
// state the game sets on it, the camera projects points and rays, and a renderer reports its bounds.
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
}

namespace UnityEngine
{
    using UnityEngine.Rendering;

    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, R8 = 63 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7 }
    public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> s_Ids = new();
        static readonly Dictionary<int, object> s_Globals = new();

        /// <summary>
        /// Shader.Find here always returns a new Shader carrying the given name, so it never gives
        /// null; Unity returns null for a shader name it cannot find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
        public static int PropertyToID(string name)
        {
            if (!s_Ids.TryGetValue(name, out int id)) s_Ids[name] = id = s_Ids.Count + 1;
            return id;
        }
        public static void SetGlobalFloat(int id, float value) => s_Globals[id] = value;
        public static void SetGlobalInt(int id, int value) => s_Globals[id] = value;
        public static void SetGlobalVector(int id, Vector4 value) => s_Globals[id] = value;
        public static void SetGlobalVectorArray(int id, Vector4[] values) => s_Globals[id] = (Vector4[])values.Clone();
        public static void SetGlobalTexture(int id, Texture value) => s_Globals[id] = value;
    }

    /// <summary>Named values of a material or a property block.</summary>
    public class ShaderProperties
    {
        internal readonly Dictionary<int, object> m_Values = new();
        public bool HasProperty(int id) => m_Values.ContainsKey(id);
        public void SetColor(int id, Color value) => m_Values[id] = value;
        public void SetFloat(int id, float value) => m_Values[id] = value;
        public Color GetColor(int id) => m_Values.TryGetValue(id, out var v) && v is Color c ? c : default;
        public float GetFloat(int id) => m_Values.TryGetValue(id, out var v) && v is float f ? f : 0f;
    }

    [CopiedOnInstantiate]
    public sealed class Material : Object
    {
        ShaderProperties m_Properties = new();
        public Shader shader { get; set; }
        public Material(Shader shader) { this.shader = shader; color = Color.white; }

        public Color color { get => GetColor(Shader.PropertyToID("_BaseColor")); set => SetColor(Shader.PropertyToID("_BaseColor"), value); }
        public bool HasProperty(int id) => m_Properties.HasProperty(id);
        public void SetColor(int id, Color value) => m_Properties.SetColor(id, value);
        public void SetFloat(int id, float value) => m_Properties.SetFloat(id, value);
        public Color GetColor(int id) => m_Properties.GetColor(id);
    }

    public sealed class MaterialPropertyBlock : ShaderProperties
    {
        public void Clear() => m_Values.Clear();
    }

    public sealed class Mesh : Object
    {
        public Bounds bounds { get; set; } = new Bounds(Vector3.zero, Vector3.one);
    }

    [CopiedOnInstantiate] public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    [CopiedOnInstantiate]
    public class Renderer : Component
    {
        readonly Dictionary<int, object> m_Block = new();

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public Material sharedMaterial { get; set; }

        public void GetPropertyBlock(MaterialPropertyBlock block)
        {
            block.Clear();
            foreach (var pair in m_Block) block.m_Values[pair.Key] = pair.Value;
        }
        public void SetPropertyBlock(MaterialPropertyBlock block)
        {
            m_Block.Clear();
            if (block != null) foreach (var pair in block.m_Values) m_Block[pair.Key] = pair.Value;
        }

        /// <summary>World bounds: the mesh's bounds through this object's transform (a unit box without a mesh).</summary>
        public Bounds bounds
        {
            get
            {
                var filter = GetComponent<MeshFilter>();
                var local = filter != null && filter.sharedMesh != null ? filter.sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.one);
                return Bounds.Around(transform, local);
            }
        }
    }

    [CopiedOnInstantiate] public sealed class MeshRenderer : Renderer { }

    [CopiedOnInstantiate]
    public sealed class LineRenderer : Renderer
    {
        Vector3[] m_Positions = new Vector3[2];
        public int positionCount { get => m_Positions.Length; set => System.Array.Resize(ref m_Positions, Mathf.Max(0, value)); }
        public void SetPosition(int index, Vector3 position) => m_Positions[index] = position;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
    }

    public enum LightType { Spot = 0, Directional = 1, Point = 2 }

    [CopiedOnInstantiate]
    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
    }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        byte[] m_Data;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear)
        {
            this.width = width; this.height = height;
            // Every format except R8 and Alpha8 gets four bytes per pixel here, RGB24 included,
            // which takes three in Unity; mipChain and linear are ignored.
            m_Data = new byte[width * height * (format == TextureFormat.R8 || format == TextureFormat.Alpha8 ? 1 : 4)];
        }

        static Texture2D s_White;
        /// <summary>
        /// The pixel bytes of this texture stay zero, whereas Unity's whiteTexture is a 4×4 texture
        /// of white pixels.
        /// </summary>
        public static Texture2D whiteTexture => s_White ??= new Texture2D(4, 4) { name = "white" };

        public void SetPixelData(byte[] data, int mipLevel) => System.Array.Copy(data, m_Data, Mathf.Min(data.Length, m_Data.Length));
        /// <summary>
        /// Apply does nothing here; in Unity it uploads the pixel data set on the texture to the
        /// GPU.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public sealed class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            // Depth, format and readWrite are ignored here, unlike Unity, which uses them to
            // choose the texture's buffers and colour space.
            this.width = width; this.height = height;
        }
        public int antiAliasing { get; set; } = 1;
        public bool useMipMap { get; set; }
        /// <summary>
        /// Create returns true without allocating anything, and Release frees nothing; in Unity,
        /// Create makes the GPU resource and Release frees it.
        /// </summary>
        public bool Create() => true;
        public void Release() { }
    }

    /// <summary>A camera that projects: orthographic or perspective, looking down its forward axis.</summary>
    [CopiedOnInstantiate]
    public sealed class Camera : Behaviour
    {
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        /// <summary>
        /// Field of view and near clip plane are fixed at 60 and 0.3, Unity's defaults, whereas
        /// Unity exposes them as settable fieldOfView and nearClipPlane.
        /// </summary>
        const float FieldOfView = 60f, NearClipPlane = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public Color backgroundColor { get; set; }
        public RenderTexture targetTexture { get; set; }
        float aspect => targetTexture != null ? (float)targetTexture.width / Mathf.Max(1, targetTexture.height) : (float)Screen.width / Mathf.Max(1, Screen.height);

        float HalfHeight(float depth) => orthographic ? orthographicSize : depth * Mathf.Tan(FieldOfView * 0.5f * Mathf.Deg2Rad);

        /// <summary>x, y from 0 to 1 across the view; z is the depth along the camera's forward axis.</summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float half = HalfHeight(local.z);
            if (Mathf.Abs(half) < 1e-6f) return new Vector3(0.5f, 0.5f, local.z);
            return new Vector3(0.5f + local.x / (2f * half * aspect), 0.5f + local.y / (2f * half), local.z);
        }
        public Ray ViewportPointToRay(Vector3 position)
        {
            Quaternion rotation = transform.rotation;
            float x = position.x - 0.5f, y = position.y - 0.5f;
            if (orthographic)
            {
                Vector3 offset = new Vector3(x * 2f * orthographicSize * aspect, y * 2f * orthographicSize, NearClipPlane);
                return new Ray(transform.position + rotation * offset, rotation * Vector3.forward);
            }
            float half = HalfHeight(1f);
            return new Ray(transform.position, rotation * new Vector3(x * 2f * half * aspect, y * 2f * half, 1f));
        }
    }

    [CopiedOnInstantiate]
    public sealed class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public float constantMin, constantMax;
            public MinMaxCurve(float constant) { constantMin = constantMax = constant; }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; }
            public float constant { get => constantMax; set => constantMin = constantMax = value; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        MinMaxCurve m_Rate, m_StartSize = 1f, m_StartLifetime = 5f, m_VelX, m_VelY, m_VelZ;
        bool m_Emission = true, m_Velocity, m_Playing = true;

        public struct EmissionModule
        {
            readonly ParticleSystem m_System;
            internal EmissionModule(ParticleSystem system) { m_System = system; }
            public bool enabled { get => m_System.m_Emission; set => m_System.m_Emission = value; }
            public MinMaxCurve rateOverTime { get => m_System.m_Rate; set => m_System.m_Rate = value; }
        }
        public struct MainModule
        {
            readonly ParticleSystem m_System;
            internal MainModule(ParticleSystem system) { m_System = system; }
            public MinMaxCurve startSize { get => m_System.m_StartSize; set => m_System.m_StartSize = value; }
            public MinMaxCurve startLifetime { get => m_System.m_StartLifetime; set => m_System.m_StartLifetime = value; }
        }
        public struct VelocityOverLifetimeModule
        {
            readonly ParticleSystem m_System;
            internal VelocityOverLifetimeModule(ParticleSystem system) { m_System = system; }
            public bool enabled { get => m_System.m_Velocity; set => m_System.m_Velocity = value; }
            public MinMaxCurve x { get => m_System.m_VelX; set => m_System.m_VelX = value; }
            public MinMaxCurve y { get => m_System.m_VelY; set => m_System.m_VelY = value; }
            public MinMaxCurve z { get => m_System.m_VelZ; set => m_System.m_VelZ = value; }
        }

        public EmissionModule emission => new EmissionModule(this);
        public MainModule main => new MainModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public bool isPlaying => m_Playing;
        /// <summary>
        /// Play and Stop only flip the flag here, and no particles are emitted or simulated; in
        /// Unity, Play starts emission and simulation.
        /// </summary>
        public void Play() => m_Playing = true;
        public void Stop() => m_Playing = false;
    }

    /// <summary>No assets ship with the game's code: a clip or a texture comes back as a blank placeholder
    /// named by its path (one second of silence, a white 4×4 texture); anything else is not found.</summary>
    public static class Resources
    {
        public static T Load<T>(string path) where T : Object
        {
            if (typeof(T) == typeof(AudioClip)) return (T)(Object)AudioClip.Create(path, 44100, 1, 44100, false);
            if (typeof(T) == typeof(Texture2D)) return (T)(Object)new Texture2D(4, 4) { name = path };
            return null;
        }
    }
}
