/*
 * Reads the embedded dalek.bin once and caches the result. The file is read in a fixed order: a
 * four-character header, then the material table, then the parts, then the named markers. Fields
 * carry no tags, so each read must match the writer's layout exactly. Each part brings a parent
 * index, a local offset, positions and normals, and a triangle list with a material index for each
 * sub-mesh. Get loads on the first call and hands back the same instance after that.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace Dalek;

/// <summary>The shipped dalek.bin: one mesh per object, with its materials and markers.</summary>
sealed class DalekAssets
{
    internal sealed class Part
    {
        internal string Name;
        /// <summary>
        /// Index into Parts, or negative for a part that hangs straight off the model root; a
        /// parent must come earlier in the file, since parts are attached in file order.
        /// </summary>
        internal int Parent;
        internal Vector3 LocalPosition;
        internal Mesh Mesh;
        internal int[] MaterialOfSub;   // sub-mesh index → the material it uses
    }

    /// <summary>The converter's MATERIALS, in file order.</summary>
    internal Material[] Materials;
    internal string[] MaterialNames;
    internal Part[] Parts;
    internal Dictionary<string, (int Part, Vector3 Position)> Markers = new();

    static DalekAssets cached;
    /// <summary>
    /// If Load throws, cached stays null, so the next call tries the load again.
    /// </summary>
    internal static DalekAssets Get() => cached ??= Load();

    static DalekAssets Load()
    {
        using var reader = new BinaryReader(new MemoryStream(Resource("dalek.bin")));
        // BinaryReader's default UTF-8 decoding reads the four header characters here.
        if (new string(reader.ReadChars(4)) != "DLK1") throw new InvalidDataException("dalek.bin: bad header");

        var assets = new DalekAssets();
        int materials = reader.ReadInt32();
        assets.Materials = new Material[materials];
        assets.MaterialNames = new string[materials];
        for (int i = 0; i < materials; i++)
        {
            var name = Name(reader);
            var colour = new Color(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            float metallic = reader.ReadSingle(), smooth = reader.ReadSingle();
            var emission = new Color(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            assets.MaterialNames[i] = name;
            assets.Materials[i] = Material(name, colour, metallic, smooth, emission);
        }

        int parts = reader.ReadInt32();
        assets.Parts = new Part[parts];
        // Summed only for the debug line at the end.
        int vertices = 0;
        for (int i = 0; i < parts; i++)
        {
            // Object initialisers run in order, so the name, parent and offset are read in that
            // sequence.
            var part = new Part { Name = Name(reader), Parent = reader.ReadInt32(), LocalPosition = V3(reader) };
            int n = reader.ReadInt32();
            vertices += n;
            var position = new Vector3[n];
            var normal = new Vector3[n];
            for (int v = 0; v < n; v++) position[v] = V3(reader);
            for (int v = 0; v < n; v++) normal[v] = V3(reader);

            int subs = reader.ReadInt32();
            var mesh = new Mesh
            {
                name = "Dalek " + part.Name,
                indexFormat = n > 65000 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16,
            };
            mesh.vertices = position;
            mesh.normals = normal;
            // The sub-mesh count has to be set before SetTriangles can fill slot s.
            mesh.subMeshCount = subs;
            part.MaterialOfSub = new int[subs];
            for (int s = 0; s < subs; s++)
            {
                part.MaterialOfSub[s] = reader.ReadInt32();
                int indices = reader.ReadInt32();
                var triangles = new int[indices];
                for (int t = 0; t < indices; t++) triangles[t] = reader.ReadInt32();
                mesh.SetTriangles(triangles, s);
            }
            mesh.RecalculateBounds();
            part.Mesh = mesh;
            assets.Parts[i] = part;
        }

        // Markers follow the last part's last triangle list, with no separator.
        int count = reader.ReadInt32();
        for (int i = 0; i < count; i++)
        {
            var name = Name(reader);
            // Part is the part index and Position the position local to that part. A repeated name
            // keeps the last entry.
            assets.Markers[name] = (reader.ReadInt32(), V3(reader));
        }

        Plugin.Debug($"model: {parts} parts, {vertices} vertices, {materials} materials, markers {string.Join(", ", assets.Markers.Keys)}, shader {FindShader()?.name}");
        return assets;
    }

    /// <summary>
    /// Shader.Find returns null when a shader is missing, which lets the chain fall through to a
    /// loaded Standard shader and then to Legacy Diffuse; the first one found is kept in shader.
    /// </summary>
    internal static Shader FindShader() => shader ? shader : shader = Shader.Find("Standard")
        ?? Resources.FindObjectsOfTypeAll<Shader>().FirstOrDefault(s => s.name == "Standard")
        ?? Shader.Find("Legacy Shaders/Diffuse");

    static Material Material(string name, Color colour, float metallic, float smooth, Color emission)
    {
        var material = new Material(FindShader()) { name = "Dalek " + name, color = colour };
        material.SetFloat("_Metallic", metallic);
        material.SetFloat("_Glossiness", smooth);
        // The emission keyword is turned on for every material so Body can light eye, lamps and
        // hit flash by setting _EmissionColor alone.
        material.EnableKeyword("_EMISSION");
        material.SetColor("_EmissionColor", emission);
        material.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
        return material;
    }
    static Shader shader;

    internal static byte[] Resource(string name)
    {
        // The name must match the manifest resource name exactly, or this throws instead of
        // returning null.
        using var input = typeof(DalekAssets).Assembly.GetManifestResourceStream(name)
            ?? throw new FileNotFoundException("missing embedded resource " + name);
        using var output = new MemoryStream();
        input.CopyTo(output);
        return output.ToArray();
    }

    /// <summary>
    /// Names are prefixed by a single length byte, so a name holds at most 255 bytes of UTF-8.
    /// </summary>
    static string Name(BinaryReader r) => Encoding.UTF8.GetString(r.ReadBytes(r.ReadByte()));
    static Vector3 V3(BinaryReader r) => new(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
}
