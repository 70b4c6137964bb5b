// Stand-in for Unity's rendering types (Unity and its renderer are not available here): meshes,
// materials, shaders, textures, lights, renderers, particle systems and the camera only hold what is
// set on them; nothing is drawn.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Values set on these types are only stored for tests to read back: where Unity would work
    /// something out from them, such as bounds, curve shapes or a particle simulation, these keep
    /// the raw input and leave the result undone.
    /// </summary>
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum BlendOp { Add }
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
}

namespace UnityEngine
{
    using UnityEngine.Rendering;

    public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, EmissiveIsBlack = 4 }
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }
    public enum LineAlignment { View, TransformZ }
    public enum LineTextureMode { Stretch, Tile }
    public enum ParticleSystemCollisionType { Planes, World }
    public enum ParticleSystemCollisionQuality { High, Medium, Low }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> ids = [];
        static readonly Dictionary<string, Shader> loaded = [];

        // The stand-in renderer has every shader that is asked for.
        public static Shader Find(string name) => loaded.TryGetValue(name, out Shader s) && s ? s : loaded[name] = new Shader { name = name };

        public static int PropertyToID(string name) => ids.TryGetValue(name, out int id) ? id : ids[name] = ids.Count + 1;
        internal static string NameOf(int id) => ids.First(p => p.Value == id).Key;
    }

    public sealed class Material : Object
    {
        readonly Dictionary<string, object> values = [];
        readonly HashSet<string> keywords = [];
        public Shader shader;
        public Texture mainTexture;
        public int renderQueue;
        public MaterialGlobalIlluminationFlags globalIlluminationFlags;

        public Material(Shader shader) => this.shader = shader;

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            mainTexture = source.mainTexture;
            renderQueue = source.renderQueue;
            globalIlluminationFlags = source.globalIlluminationFlags;
            values = new(source.values);
            keywords = [.. source.keywords];
        }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public void SetColor(string property, Color value) => values[property] = value;
        public void SetColor(int id, Color value) => SetColor(Shader.NameOf(id), value);
        public Color GetColor(string property) => values.TryGetValue(property, out object v) ? (Color)v : Color.white;
        public void SetFloat(string property, float value) => values[property] = value;
        public void SetInt(string property, int value) => values[property] = (float)value;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void SetOverrideTag(string tag, string value) => values["tag " + tag] = value;
    }

    public class Texture : Object
    {
        public TextureWrapMode wrapModeU, wrapModeV;
        public TextureWrapMode wrapMode { set => wrapModeU = wrapModeV = value; }
    }

    public sealed class Texture2D : Texture
    {
        readonly Color[] pixels;

        // The format and mip levels are the renderer's business, so only the pixels are kept.
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            pixels = new Color[width * height];
        }

        public int width { get; }
        /// <summary>
        /// Coordinates outside the texture land in the wrong row or throw here, whereas Unity
        /// clamps or repeats them by the wrap mode.
        /// </summary>
        public void SetPixel(int x, int y, Color colour) => pixels[y * width + x] = colour;
        /// <summary>
        /// Empty in this stub; in Unity, Apply uploads the set pixels to the GPU.
        /// </summary>
        public void Apply() { }
    }

    public sealed class Mesh : Object
    {
        readonly List<int[]> subMeshes = [[]];
        public IndexFormat indexFormat;
        public Vector3[] vertices = [];
        public Vector3[] normals = [];
        public Vector2[] uv = [];

        public int subMeshCount
        {
            set { while (subMeshes.Count > value) subMeshes.RemoveAt(subMeshes.Count - 1); while (subMeshes.Count < value) subMeshes.Add([]); }
        }

        public int[] triangles { set { subMeshCount = 1; subMeshes[0] = value; } }
        public void SetTriangles(int[] indices, int subMesh) => subMeshes[subMesh] = indices;
        /// <summary>
        /// Does nothing in this stub, while Unity computes the mesh bounds from its vertices.
        /// </summary>
        public void RecalculateBounds() { }
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material[] sharedMaterials = [];
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;
        public Material sharedMaterial { get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null; set => sharedMaterials = [value]; }
        public Material material { set => sharedMaterial = value; }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public sealed class LineRenderer : Renderer
    {
        Vector3[] points = [];
        public bool useWorldSpace = true;
        public LineTextureMode textureMode;
        public LineAlignment alignment;
        public int numCapVertices;
        public float widthMultiplier = 1f;
        public Color startColor = Color.white, endColor = Color.white;

        public int positionCount { set => System.Array.Resize(ref points, value); }
        public void SetPosition(int index, Vector3 position) => points[index] = position;
        public Vector3 GetPosition(int index) => points[index];
    }

    public sealed class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public float range = 10f, intensity = 1f;
        public Color color = Color.white;
        public LightShadows shadows;
        public LightRenderMode renderMode;
    }

    public sealed class Camera : Behaviour
    {
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.CompareTag("MainCamera"));
    }

    public struct Keyframe(float time, float value)
    {
        public float time = time, value = value;
    }

    public sealed class AnimationCurve(params Keyframe[] keys)
    {
        public Keyframe[] keys = keys;

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
            new(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));

        // Straight lines between the keys, flat beyond the ends.
        public float Evaluate(float time)
        {
            // Unity shapes curves with each key's tangents, which these keys lack; for curves made
            // by Linear the two agree.
            if (keys.Length == 0) return 0f;
            if (time <= keys[0].time) return keys[0].value;
            for (int i = 1; i < keys.Length; i++)
                if (time <= keys[i].time)
                    return Mathf.Lerp(keys[i - 1].value, keys[i].value, Mathf.InverseLerp(keys[i - 1].time, keys[i].time, time));
            return keys[^1].value;
        }
    }

    public struct GradientColorKey(Color col, float time)
    {
        public Color color = col;
        public float time = time;
    }

    public struct GradientAlphaKey(float alpha, float time)
    {
        public float alpha = alpha, time = time;
    }

    public sealed class Gradient
    {
        public GradientColorKey[] colorKeys = [];
        public GradientAlphaKey[] alphaKeys = [];

        public void SetKeys(GradientColorKey[] colours, GradientAlphaKey[] alphas)
        {
            colorKeys = colours;
            alphaKeys = alphas;
        }
    }

    public sealed class ParticleSystemRenderer : Renderer { }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        public struct MinMaxCurve(float multiplier, AnimationCurve curve = null)
        {
            public float curveMultiplier = multiplier;
            public AnimationCurve curve = curve;
            public static implicit operator MinMaxCurve(float constant) => new(constant);
        }

        public struct MinMaxGradient(Gradient gradient)
        {
            public Gradient gradient = gradient;
            public static implicit operator MinMaxGradient(Gradient gradient) => new(gradient);
        }

        public struct EmitParams
        {
            public Vector3 position, velocity;
            public float startLifetime, startSize;
            public Color startColor;
        }

        public sealed class MainModule
        {
            public MinMaxCurve gravityModifier;
            public bool playOnAwake = true, loop = true;
            public ParticleSystemSimulationSpace simulationSpace;
            public int maxParticles = 1000;
        }

        public sealed class ColorOverLifetimeModule { public bool enabled; public MinMaxGradient color; }
        public sealed class SizeOverLifetimeModule { public bool enabled; public MinMaxCurve size; }
        public sealed class EmissionModule { public bool enabled = true; }
        public sealed class ShapeModule { public bool enabled = true; }

        public sealed class CollisionModule
        {
            public bool enabled;
            public ParticleSystemCollisionType type;
            public float dampen, bounce, lifetimeLoss;
            public ParticleSystemCollisionQuality quality;
        }

        public MainModule main { get; } = new();
        public ColorOverLifetimeModule colorOverLifetime { get; } = new();
        public SizeOverLifetimeModule sizeOverLifetime { get; } = new();
        public EmissionModule emission { get; } = new();
        public ShapeModule shape { get; } = new();
        public CollisionModule collision { get; } = new();
        public bool isPlaying { get; private set; }

        /// <summary>How many particles have been emitted, since nothing simulates them.</summary>
        public int particleCount { get; private set; }

        public void Play() => isPlaying = true;

        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            isPlaying = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) particleCount = 0;
        }

        public void Emit(EmitParams emitParams, int count) => particleCount += System.Math.Min(count, main.maxParticles - particleCount);
    }
}
