// Stand-in for UnityEngine's rendering data (shaders, materials, textures, meshes, renderers, cameras, lights,
// particles) and the render pipeline's core hooks: data only, no pixels; written for this mod's stand-in host.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum RenderTextureFormat { Default = 7, DefaultHDR = 9 }
    [Flags] public enum MaterialGlobalIlluminationFlags { RealtimeEmissive = 1 }
    public enum LightType { Point = 2, Rectangle }
    public enum LightShadows { None }

    public class Shader : Object
    {
        static readonly Dictionary<string, string[]> Known = new Dictionary<string, string[]>
        {
            ["HDRP/Lit"] = new[] { "_BaseColor", "_BaseColorMap", "_EmissiveColor", "_EmissiveColorMap", "_EmissiveExposureWeight",
                "_EmissiveIntensity", "_Metallic", "_Smoothness", "_DoubleSidedEnable", "_CullMode", "_CullModeForward", "_SurfaceType",
                "_BlendMode", "_EnableFogOnTransparent", "_ZTestTransparent", "_ZTestDepthEqualForOpaque", "_SrcBlend", "_DstBlend",
                "_AlphaSrcBlend", "_AlphaDstBlend", "_ZWrite", "_TransparentZWrite", "_StencilRef", "_StencilWriteMask" },
            ["HDRP/Unlit"] = new[] { "_UnlitColor", "_UnlitColorMap", "_EmissiveColor", "_EmissiveColorMap", "_EmissiveExposureWeight",
                "_DoubleSidedEnable", "_CullMode", "_CullModeForward", "_SurfaceType", "_BlendMode", "_EnableFogOnTransparent",
                "_ZTestTransparent", "_SrcBlend", "_DstBlend", "_AlphaSrcBlend", "_AlphaDstBlend", "_ZWrite", "_TransparentZWrite",
                "_StencilRef", "_StencilWriteMask" },
        };
        static readonly Dictionary<string, Shader> Loaded = new Dictionary<string, Shader>();
        internal string[] properties = new string[0];

        public static Shader Find(string name)
        {
            if (Loaded.TryGetValue(name, out var shader)) return shader;
            // Only the two HDRP shaders listed above resolve, and any other name gives null here,
            // where Unity finds any shader included in the build.
            if (!Known.TryGetValue(name, out var properties)) return null;
            return Loaded[name] = new Shader { name = name, properties = properties };
        }
    }

    public class Material : Object
    {
        internal static Material Default => _default ? _default : _default = new Material(Shader.Find("HDRP/Lit")) { name = "Default-Material" };
        static Material _default;
        readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        readonly HashSet<string> _keywords = new HashSet<string>();
        public Shader shader;
        public int renderQueue = 2000;
        public MaterialGlobalIlluminationFlags globalIlluminationFlags;
        public bool enableInstancing;

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            globalIlluminationFlags = source.globalIlluminationFlags;
            enableInstancing = source.enableInstancing;
            foreach (var pair in source._values) _values[pair.Key] = pair.Value;
            _keywords.UnionWith(source._keywords);
        }

        public bool HasProperty(string name) => shader != null && shader.properties.Contains(name) || name == "_MainTex";
        public void SetColor(string name, Color value) => _values[name] = value;
        /// <summary>
        /// A property that was never set reads as a zero color here, and GetFloat below reads it as
        /// 0, where a Unity material gives the shader's default value.
        /// </summary>
        public Color GetColor(string name) => _values.TryGetValue(name, out var v) && v is Color c ? c : default;
        public void SetFloat(string name, float value) => _values[name] = value;
        public float GetFloat(string name) => _values.TryGetValue(name, out var v) && v is float f ? f : 0f;
        public void SetTexture(string name, Texture value) => _values[name] = value;
        public Texture GetTexture(string name) => _values.TryGetValue(name, out var v) ? v as Texture : null;
        public void SetTextureScale(string name, Vector2 value) => _values[name + "_ST.scale"] = value;
        public void SetTextureOffset(string name, Vector2 value) => _values[name + "_ST.offset"] = value;
        public string[] GetTexturePropertyNames() => (shader?.properties ?? new string[0]).Where(p => p.EndsWith("Map")).Append("_MainTex").ToArray();
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public bool IsKeywordEnabled(string keyword) => _keywords.Contains(keyword);

        public string[] shaderKeywords
        {
            get => _keywords.ToArray();
            set { _keywords.Clear(); _keywords.UnionWith(value ?? new string[0]); }
        }
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public TextureWrapMode wrapMode;
    }

    public class Texture2D : Texture
    {
        Color[] _pixels;
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color color) => _pixels[y * width + x] = color;
        /// <summary>
        /// This is empty: pixels are only held in the array, with no GPU upload as Unity's Apply
        /// does.
        /// </summary>
        public void Apply() { }
    }

    public class RenderTexture : Texture
    {
        public int depth;
        public RenderTextureFormat format;
        public bool created;
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format = RenderTextureFormat.Default)
        {
            this.width = width;
            this.height = height;
            this.depth = depth;
            this.format = format;
        }

        /// <summary>
        /// This only sets a flag and allocates no memory, unlike Unity's Create.
        /// </summary>
        public bool Create() => created = true;
        public void Release() => created = false;
    }

    public class Sprite : Object
    {
        public Texture2D texture;
        /// <summary>
        /// Rect, pivot and pixelsPerUnit are ignored here, whereas Unity's sprite keeps them.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite { texture = texture };
    }

    public class Mesh : Object
    {
        static readonly Dictionary<PrimitiveType, Mesh> Primitives = new Dictionary<PrimitiveType, Mesh>();
        public Vector3[] vertices = new Vector3[0], normals = new Vector3[0];
        public Vector2[] uv = new Vector2[0];
        public int[] triangles = new int[0];
        public Bounds bounds;

        internal static Mesh Primitive(PrimitiveType type) =>
            Primitives.TryGetValue(type, out var mesh) ? mesh : Primitives[type] = new Mesh { name = type.ToString(), bounds = new Bounds(Vector3.zero, Vector3.one) };

        public void RecalculateBounds()
        {
            bounds = new Bounds(vertices.Length > 0 ? vertices[0] : Vector3.zero, Vector3.zero);
            foreach (var v in vertices) bounds.Encapsulate(v);
        }

        /// <summary>
        /// This is empty here, so tangents stay unset, whereas Unity computes them from the normals
        /// and UVs.
        /// </summary>
        public void RecalculateTangents() { }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        public bool enabled = true, receiveShadows = true;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public Material[] sharedMaterials = new Material[0];
        /// <summary>
        /// This is true whenever the renderer is enabled and active, with no camera culling,
        /// whereas Unity's isVisible is true only while some camera sees the renderer.
        /// </summary>
        public bool isVisible => enabled && !destroyed && gameObject.activeInHierarchy;

        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set => sharedMaterials = new[] { value };
        }

        public Material material { set => sharedMaterial = value; }
    }

    public class MeshRenderer : Renderer { }

    public class Camera : Behaviour
    {
        public float depth, nearClipPlane = 0.3f, farClipPlane = 1000f, fieldOfView = 60f, aspect = 16f / 9f;
        public int cullingMask = -1;
        public RenderTexture targetTexture;
        Matrix4x4? _projection;

        public static Camera main => allCameras.FirstOrDefault(c => c.CompareTag("MainCamera"));
        public static Camera[] allCameras => FindObjectsOfType<Camera>().Where(c => c.enabled).ToArray();

        public Matrix4x4 projectionMatrix
        {
            get => _projection ?? Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);
            set => _projection = value;
        }

        public void CopyFrom(Camera other)
        {
            depth = other.depth;
            nearClipPlane = other.nearClipPlane;
            farClipPlane = other.farClipPlane;
            fieldOfView = other.fieldOfView;
            aspect = other.aspect;
            cullingMask = other.cullingMask;
            targetTexture = other.targetTexture;
            _projection = other._projection;
            enabled = other.enabled;
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
        }
    }

    public class Light : Behaviour
    {
        public Color color = Color.white;
        public float intensity = 1f, range = 10f;
        public LightType type = LightType.Point;
        public LightShadows shadows;
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        public readonly MainModule main = new MainModule();
        public readonly EmissionModule emission = new EmissionModule();
        public readonly ShapeModule shape = new ShapeModule();
        public readonly VelocityOverLifetimeModule velocityOverLifetime = new VelocityOverLifetimeModule();
        public readonly SizeOverLifetimeModule sizeOverLifetime = new SizeOverLifetimeModule();
        public int emitted;

        /// <summary>
        /// This only adds to a counter, and nothing is simulated or drawn, unlike Unity's Emit.
        /// </summary>
        public void Emit(int count) => emitted += count;

        public struct MinMaxCurve
        {
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;
            public MinMaxCurve(float constant) { constantMin = constantMax = curveMultiplier = constant; curve = null; }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; curveMultiplier = max; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { constantMin = constantMax = curveMultiplier = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public Color color;
            public MinMaxGradient(Color color) { this.color = color; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }

        public class MainModule
        {
            public bool playOnAwake = true, loop = true;
            public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f;
            public MinMaxGradient startColor = Color.white;
            public int maxParticles = 1000;
            public ParticleSystemSimulationSpace simulationSpace;
        }

        public class EmissionModule
        {
            public MinMaxCurve rateOverTime = 10f;
        }

        public class ShapeModule
        {
            public ParticleSystemShapeType shapeType;
            public Vector3 scale = Vector3.one;
        }

        public class VelocityOverLifetimeModule
        {
            public bool enabled;
            public ParticleSystemSimulationSpace space;
            public MinMaxCurve x, y, z, radial;
        }

        public class SizeOverLifetimeModule
        {
            public bool enabled;
            public MinMaxCurve size;
        }
    }

    public class ParticleSystemRenderer : Renderer { }
    public enum ParticleSystemSimulationSpace { Local }
    public enum ParticleSystemShapeType { BoxEdge = 16 }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }

    public struct ScriptableRenderContext { }

    public class Volume : Behaviour
    {
        public float weight = 1f;
    }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        public static event Action<ScriptableRenderContext, List<Camera>> endContextRendering;
        internal static void BeginCamera(ScriptableRenderContext context, Camera camera) => beginCameraRendering?.Invoke(context, camera);
        internal static void EndContext(ScriptableRenderContext context, List<Camera> cameras) => endContextRendering?.Invoke(context, cameras);
    }

    // The pipeline the host renders through each frame; HDRP's derives from it.
    public abstract class RenderPipeline
    {
        protected static void BeginCameraRendering(ScriptableRenderContext context, Camera camera) => RenderPipelineManager.BeginCamera(context, camera);
        protected static void EndContextRendering(ScriptableRenderContext context, List<Camera> cameras) => RenderPipelineManager.EndContext(context, cameras);
        protected abstract void Render(ScriptableRenderContext context, List<Camera> cameras);
        public void RenderFrame() => Render(new ScriptableRenderContext(), Camera.allCameras.OrderBy(c => c.depth).ToList());
    }
}
