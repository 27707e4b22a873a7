// Stand-in for Unity's graphics, lighting and physics types, which can't run here: they hold what
// Hearthveil gives them and answer from it; nothing is drawn.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4 }
    public enum ShadowCastingMode { Off }
}

namespace UnityEngine
{
    public static class SystemInfo
    {
        /// <summary>Set by the host: a dedicated server has the Null device.</summary>
        public static GraphicsDeviceType graphicsDeviceType { get; set; } = GraphicsDeviceType.Direct3D11;
    }

    public sealed class Shader : Object
    {
        // Unity's built-in shaders that Hearthveil asks for, each with its own properties.
        private static readonly Dictionary<string, Shader> BuiltIn = new()
        {
            ["Standard"] = new("_Color", "_MainTex", "_Metallic", "_Glossiness", "_EmissionColor"),
            ["Diffuse"] = new("_Color", "_MainTex"),
            ["Unlit/Color"] = new("_Color"),
            ["Sprites/Default"] = new("_Color", "_MainTex"),
            ["Legacy Shaders/Particles/Alpha Blended"] = new("_TintColor", "_MainTex"),
        };

        internal readonly string[] properties;

        private Shader(params string[] properties) => this.properties = properties;

        /// <summary>Whether the graphics device runs this shader; a host may mark one unsupported.</summary>
        public bool isSupported = true;

        public static Shader Find(string name) => BuiltIn.GetValueOrDefault(name);
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, object> values;
        private readonly HashSet<string> keywords;
        public readonly Shader shader;
        /// <summary>
        /// A plain field here, kept apart from the stored properties, whereas Unity's color reads
        /// and writes the _Color property; so here SetColor("_Color") and color don't see each
        /// other.
        /// </summary>
        public Color color;

        public Material(Shader shader)
        {
            this.shader = shader;
            values = new();
            keywords = new();
        }

        public Material(Material source)
        {
            shader = source.shader;
            color = source.color;
            values = new(source.values);
            keywords = new(source.keywords);
        }

        public bool HasProperty(string name) => shader.properties.Contains(name);
        public void SetFloat(string name, float value) => values[name] = value;
        public void SetColor(string name, Color value) => values[name] = value;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
    }

    public sealed class Mesh : Object
    {
        private int[][] triangles = [];
        public Vector3[] vertices = [], normals = [];

        public int subMeshCount { get => triangles.Length; set => Array.Resize(ref triangles, value); }

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true)
        {
            // Only the upper bound is checked here; Unity also refuses an index count that is not
            // a multiple of 3.
            if (triangles.Any(index => index >= vertices.Length))
                throw new ArgumentException("A triangle index is out of the vertex range.");
            this.triangles[submesh] = triangles;
        }

        // Bounds only serve a renderer, and none runs here.
        public void RecalculateBounds() { }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Behaviour
    {
        public bool forceRenderingOff, receiveShadows;
        public ShadowCastingMode shadowCastingMode;
        public Material[] sharedMaterials = [];

        public Material sharedMaterial { set => sharedMaterials = [value]; }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class LineRenderer : Renderer
    {
        private Vector3[] positions = [];
        public bool useWorldSpace, loop;
        public float startWidth, endWidth;
        public Color startColor, endColor;

        public int positionCount { get => positions.Length; set => Array.Resize(ref positions, value); }

        public void SetPositions(Vector3[] newPositions) => Array.Copy(newPositions, positions, Math.Min(newPositions.Length, positionCount));
        public Vector3 GetPosition(int index) => positions[index];
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }

    public sealed class Texture2D : Object
    {
        public TextureWrapMode wrapMode;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }

        public int width { get; internal set; }
        public int height { get; internal set; }
    }

    public static class ImageConversion
    {
        private static readonly byte[] PngSignature = [137, 80, 78, 71, 13, 10, 26, 10];

        /// <summary>Takes the image's size from a PNG's header; anything else fails. No pixels are decoded.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            // Unity also loads JPG data, which fails here.
            if (data.Length < 24 || !data.AsSpan(0, 8).SequenceEqual(PngSignature) || Encoding.ASCII.GetString(data, 12, 4) != "IHDR")
                return false;
            tex.width = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16));
            tex.height = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20));
            return true;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private init; }

        /// <summary>
        /// rect and pivot are ignored here, whereas Unity cuts the sprite from that part of the
        /// texture and sets its origin by the pivot.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new() { texture = texture };
    }

    public enum LightType { Point = 2 }
    public enum LightShadows { None }

    public sealed class Light : Behaviour
    {
        public LightType type;
        public Color color;
        public float range, intensity;
        public LightShadows shadows;
    }

    public class Collider : Behaviour
    {
        public bool isTrigger;
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center, size;
    }

    public static class LayerMask
    {
        // Unity's built-in layers and the game's piece layer, each at its number.
        private static readonly string[] Names = ["Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null, null, null, "piece"];

        public static int NameToLayer(string layerName) => Array.IndexOf(Names, layerName);
    }
}
