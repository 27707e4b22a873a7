/*
 * Replaces a prefab's own look with a ward model read from embedded resources: existing renderers
 * and lights are switched off, existing colliders are destroyed, and a new child gets two stacked
 * box colliders. The mesh, materials, glow light and build icon are loaded and attached only when
 * a graphics device exists, so headless runs still get the colliders. SetPower swaps the renderer
 * between the lit and the dimmed material arrays that LoadMesh fills. Dispose destroys the assets
 * this instance created.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace Hearthveil;

internal sealed class WardAppearance : IDisposable
{
    internal const string ModelName = "Hearthveil model";
    internal const string GlowName = "Hearthveil glow";

    private Mesh mesh;
    private Material[] materials;
    /// <summary>
    /// Same length as materials. Each slot holds the same instance as materials unless that submesh
    /// is emissive, in which case it holds a dimmed copy; Dispose relies on this to avoid
    /// destroying an object twice.
    /// </summary>
    private Material[] offMaterials;
    private Texture2D texture;
    private Sprite icon;

    internal void Apply(GameObject prefab, Piece piece)
    {
        // A Null device means no rendering, so shader lookup and asset loading are skipped
        // entirely.
        if (SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null)
        {
            Shader shader = Shader.Find("Standard");
            if (!(shader && shader.isSupported)) shader = Shader.Find("Diffuse");
            if (!(shader && shader.isSupported))
                throw new InvalidOperationException("The ward needs a supported opaque shader.");
            LoadMesh(shader);
            LoadIcon();
        }

        foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(includeInactive: true))
        {
            renderer.enabled = false;
            renderer.forceRenderingOff = true;
        }
        foreach (Light existingLight in prefab.GetComponentsInChildren<Light>(includeInactive: true)) existingLight.enabled = false;
        // DestroyImmediate removes them at once, before the model child exists, so only the two
        // boxes added below remain.
        foreach (Collider collider in prefab.GetComponentsInChildren<Collider>(includeInactive: true))
            UnityEngine.Object.DestroyImmediate(collider);

        GameObject model = new GameObject(ModelName);
        model.transform.SetParent(prefab.transform, false);
        var pieceLayer = LayerMask.NameToLayer("piece");
        // Falls back to the prefab's own layer when no layer named "piece" is defined.
        model.layer = pieceLayer >= 0 ? pieceLayer : prefab.layer;
        AddCollider(model, new Vector3(0f, 0.33f, 0f), new Vector3(1.23f, 0.66f, 1.23f));
        // The base box spans y 0 to 0.66. This cube, centred at 1.05 with half-size 0.39, spans
        // 0.66 to 1.44 and sits directly on it.
        AddCollider(model, new Vector3(0f, 1.05f, 0f), new Vector3(0.78f, 0.78f, 0.78f));
        // Without a graphics device the mesh and materials were never loaded, so the renderer,
        // light and icon are not added.
        if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return;
        model.AddComponent<MeshFilter>().sharedMesh = mesh;
        model.AddComponent<MeshRenderer>().sharedMaterials = materials;

        GameObject glow = new GameObject(GlowName);
        glow.transform.SetParent(model.transform, false);
        // At 1.37 the light sits inside the upper collider cube.
        glow.transform.localPosition = Vector3.up * 1.37f;
        Light light = glow.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = new Color(0.17f, 0.7f, 1f);
        light.range = 3f;
        light.intensity = 0.85f;
        light.shadows = LightShadows.None;

        piece.m_icon = icon;
    }

    internal void SetPower(MeshRenderer renderer, bool powered)
    {
        renderer.sharedMaterials = powered ? materials : offMaterials;
    }

    private static void AddCollider(GameObject model, Vector3 center, Vector3 size)
    {
        var collider = model.AddComponent<BoxCollider>();
        collider.center = center;
        collider.size = size;
    }

    private void LoadMesh(Shader shader)
    {
        Shader unlit = Shader.Find("Unlit/Color");
        if (!(unlit && unlit.isSupported)) unlit = Shader.Find("Sprites/Default");

        using BinaryReader reader = new(OpenResource("Hearthveil.WardModel"));
        // The stream layout is a header word, the vertex count, the submesh count, then a position
        // and a normal per vertex, then per submesh its material values and its triangle indices.
        if (reader.ReadUInt32() != 827152211)
            throw new InvalidDataException("Unrecognized ward mesh format.");
        int vertexCount = reader.ReadInt32();
        int submeshCount = reader.ReadInt32();

        Vector3[] vertices = new Vector3[vertexCount];
        Vector3[] normals = new Vector3[vertexCount];
        for (int i = 0; i < vertexCount; ++i)
        {
            vertices[i] = ReadVector(reader);
            normals[i] = ReadVector(reader);
        }

        mesh = new Mesh { name = "Hearthveil Ward", vertices = vertices, normals = normals, subMeshCount = submeshCount };
        materials = new Material[submeshCount];
        offMaterials = new Material[submeshCount];
        for (int submesh = 0; submesh < submeshCount; ++submesh)
        {
            Material material = new(shader) { name = "Hearthveil material " + submesh };
            materials[submesh] = material;
            material.color = ReadColor(reader);
            float metallic = reader.ReadSingle();
            float gloss = reader.ReadSingle();
            Color emission = ReadColor(reader);
            if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", metallic);
            // The stored value is inverted, so a file gloss of 0.2 becomes a smoothness of 0.8.
            if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", 1f - gloss);
            offMaterials[submesh] = material;

            if (emission.maxColorComponent > 0f)
            {
                Color lit = material.color;
                // The copy is taken before emission is set below, so the off material never glows.
                Material dimmed = new(material) { name = material.name + " (off)" };
                // Darkens to 27% and keeps alpha, so a red of 0.6 becomes about 0.162.
                dimmed.color = new Color(lit.r * 0.27f, lit.g * 0.27f, lit.b * 0.27f, lit.a);
                offMaterials[submesh] = dimmed;
                if (material.HasProperty("_EmissionColor"))
                {
                    material.SetColor("_EmissionColor", emission);
                    material.EnableKeyword("_EMISSION");
                }
                else if (unlit && unlit.isSupported)
                {
                    Material replacement = new(unlit) { name = material.name + " (glow)" };
                    // Without an emission property, the glow is baked into a flat colour, clamped
                    // per channel: 0.5 lit plus 0.8 emission gives 1.
                    replacement.color = new Color(Mathf.Clamp01(lit.r + emission.r), Mathf.Clamp01(lit.g + emission.g),
                        Mathf.Clamp01(lit.b + emission.b), 1f);
                    materials[submesh] = replacement;
                    // Only the lit slot is replaced; the off slot holds the dimmed copy, not this
                    // material, so destroying it leaves nothing dangling.
                    UnityEngine.Object.Destroy(material);
                }
            }

            int[] triangles = new int[reader.ReadInt32()];
            // Indices are stored as 16-bit values, so only vertices up to 65535 can be referenced.
            for (int i = 0; i < triangles.Length; ++i) triangles[i] = reader.ReadUInt16();
            // Bounds are skipped per submesh and computed once after all triangles are set.
            mesh.SetTriangles(triangles, submesh, calculateBounds: false);
        }
        mesh.RecalculateBounds();
    }

    private void LoadIcon()
    {
        using Stream stream = OpenResource("Hearthveil.WardIcon");
        using MemoryStream buffer = new();
        stream.CopyTo(buffer);
        // The 2×2 size is a placeholder; LoadImage resizes the texture to the decoded image, and
        // markNonReadable drops the CPU-side copy afterwards.
        texture = new Texture2D(2, 2, TextureFormat.RGBA32, false)
        {
            name = "Hearthveil Hammer icon",
            wrapMode = TextureWrapMode.Clamp
        };
        if (!ImageConversion.LoadImage(texture, buffer.ToArray(), markNonReadable: true))
            throw new InvalidDataException("The ward icon could not be decoded.");
        icon = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f));
    }

    private static Stream OpenResource(string name)
    {
        // A missing resource throws instead of returning null.
        return typeof(WardAppearance).Assembly.GetManifestResourceStream(name) ??
            throw new InvalidDataException("Missing embedded asset " + name);
    }

    private static Vector3 ReadVector(BinaryReader reader)
    {
        return new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
    }

    private static Color ReadColor(BinaryReader reader)
    {
        // Only RGB is stored in the stream, so alpha is always 1.
        return new Color(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), 1f);
    }

    public void Dispose()
    {
        UnityEngine.Object.Destroy(icon);
        UnityEngine.Object.Destroy(texture);
        UnityEngine.Object.Destroy(mesh);
        // materials stays null when Apply ran without a graphics device, so there is nothing more
        // to release.
        if (materials is null) return;
        for (int i = 0; i < materials.Length; ++i)
        {
            if (offMaterials[i] != materials[i]) UnityEngine.Object.Destroy(offMaterials[i]);
            UnityEngine.Object.Destroy(materials[i]);
        }
    }
}
