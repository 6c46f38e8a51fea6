using System.Diagnostics;
using System.Globalization;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using Graphics = UnityEngine.Graphics;

namespace FMActionLink.Kits;

/// <summary>Puts the fabric finish back on the kits the game shows. Fold shading from an occlusion map is multiplied into a copy of each kit's texture, and a normal map gives the fabric its ribbing.
/// The sleeved mannequin's shirt mesh is also provided. All of these are read from the mod's models folder.</summary>
internal static class StudioFinish
{
    public enum Set { Ekit, LongSleeves, Mannequin }

    public static void Prepare()
    {
        var path = Path.Combine(Folder, MannequinShirtFile);
        // Parsing the text file is pure managed work, so it runs off the main thread and is picked up by the first call to MannequinShirt.
        shirtParse = Task.Run(() => ObjData.Read(path));
    }

    /// <summary>The fold shading applied to a kit's colour, cached per source texture and set. Returns the kit itself where the set has no shading map or the bake fails.</summary>
    public static Texture2D Baked(Texture2D kit, Set set)
    {
        if (kit == null) return null;
        // Entries are matched by native pointer rather than by wrapper object. A destroyed source
        // compares equal to null and is never matched.
        foreach (var (source, cachedSet, shaded) in baked)
            if (cachedSet == set && source != null && source.Pointer == kit.Pointer && shaded != null) return shaded;
        var ao = Ao(set);
        if (ao == null) return kit;
        try
        {
            var time = Stopwatch.StartNew();
            var shaded = Bake(kit, ao);
            baked.Add((kit, set, shaded));
            // The oldest entry is evicted first. A cache hit does not move an entry, so this is
            // insertion order, not recent use.
            while (baked.Count > MaxBaked)
            {
                if (baked[0].Shaded != null) UnityEngine.Object.Destroy(baked[0].Shaded);
                baked.RemoveAt(0);
            }
            KitsPlugin.Logger.LogInfo($"[Kits] fabric shading on '{kit.name}' ({set}) in {time.ElapsedMilliseconds} ms");
            return shaded;
        }
        catch (Exception exception)
        {
            KitsPlugin.Logger.LogWarning($"[Kits] fabric shading not applied to '{kit.name}': {exception.GetType().Name}: {exception.Message}");
            return kit;
        }
    }

    /// <summary>Lets go of the baked copies whose source texture is gone or is not among those to keep.</summary>
    public static void ForgetExcept(ICollection<Texture2D> keep)
    {
        // The list is walked backwards so that RemoveAt does not skip the entry after a removed
        // one.
        for (var k = baked.Count - 1; k >= 0; k--)
            if (baked[k].Source == null || !keep.Any(c => c != null && c.Pointer == baked[k].Source.Pointer))
            {
                if (baked[k].Shaded != null) UnityEngine.Object.Destroy(baked[k].Shaded);
                baked.RemoveAt(k);
            }
    }

    public static Texture2D Normal(Set set)
    {
        if (normals.TryGetValue(set, out var map)) return map;
        // A null result is cached too, so a missing or unreadable file is only tried once.
        normals[set] = map = LoadNormal(Files[set].Normal);
        return map;
    }

    /// <summary>The sleeved mannequin's body, read with its positions, normals and UVs. Null until it has been parsed, and null for good where the file is missing or unreadable.</summary>
    public static Mesh MannequinShirt()
    {
        // This never waits for the parse. Callers get null until it completes. After a failure it
        // keeps returning null, without warning again.
        if (mannequinShirt != null || shirtFailed || shirtParse == null || !shirtParse.IsCompleted) return mannequinShirt;
        try
        {
            // This rethrows the parser's own exception instead of the AggregateException around
            // it.
            if (shirtParse.IsFaulted) throw shirtParse.Exception!.InnerException ?? shirtParse.Exception!;
            mannequinShirt = shirtParse.Result.ToMesh("ActionLink mannequin shirt");
            KitsPlugin.Logger.LogInfo($"[Kits] mannequin shirt: {mannequinShirt.vertexCount} vertices, bounds {mannequinShirt.bounds}");
        }
        catch (Exception exception)
        {
            shirtFailed = true;
            KitsPlugin.Logger.LogWarning($"[Kits] mannequin shirt not available ({MannequinShirtFile}): {exception.GetType().Name}: {exception.Message}");
        }
        return mannequinShirt;
    }

    // ------------------------------------------------------------------- files

    private static readonly Dictionary<Set, (string Occlusion, string Normal)> Files = new()
    {
        [Set.Ekit] = ("ekit.kit_ao.png", "ekit.kit_nrm.png"),
        [Set.Mannequin] = ("manequim.kit_ao.png", "manequim.kit_nrm.png"),
        [Set.LongSleeves] = ("manequim.kit_longa_ao.png", "manequim.kit_longa_nrm.png"),
    };
    private static readonly Dictionary<Set, Occlusion?> occlusion = new();
    private static readonly Dictionary<Set, Texture2D?> normals = new();
    private static readonly HashSet<string> failed = new();
    private const string MannequinShirtFile = "manequim.camisa.obj";
    private static Task<ObjData>? shirtParse;
    private static Mesh? mannequinShirt;
    private static bool shirtFailed;

    private static string Folder => Path.Combine(Path.GetDirectoryName(typeof(KitsPlugin).Assembly.Location) ?? "", "models");

    /// <summary>The greyscale occlusion maps, one byte per texel taken from the green channel, kept in memory.</summary>
    private sealed class Occlusion { public byte[] G = null!; public int Width, Height; }

    /// <summary>The pixels' RGBA bytes, copied out of the Unity array.</summary>
    private static byte[] Bytes(Il2CppStructArray<Color32> pixels)
    {
        var bytes = new byte[pixels.Length * 4];
        System.Runtime.InteropServices.Marshal.Copy(Data(pixels), bytes, 0, bytes.Length);
        return bytes;
    }

    /// <summary>The first element of a Unity array, whose memory begins after its four-word header.</summary>
    private static IntPtr Data(Il2CppStructArray<Color32> pixels) => IntPtr.Add(pixels.Pointer, 4 * IntPtr.Size);

    private static Occlusion? Ao(Set set)
    {
        if (occlusion.TryGetValue(set, out var map)) return map;
        // A null result is cached here as well, and the set then returns the kit unshaded on every
        // call.
        occlusion[set] = map = LoadAo(Files[set].Occlusion);
        return map;
    }

    /// <summary>The maps are read from the models folder. A missing file leaves the kits without that shading or without those normals.</summary>
    private static Occlusion? LoadAo(string file)
    {
        var path = Path.Combine(Folder, file);
        if (!File.Exists(path)) { Missing(file); return null; }
        var time = Stopwatch.StartNew();
        // The 2x2 size is replaced by LoadImage. The texture is destroyed in every case, because
        // only the grey bytes are kept.
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        try
        {
            if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(path))) { Missing(file); return null; }
            var bytes = Bytes(texture.GetPixels32());
            var grey = new byte[bytes.Length / 4];
            // Offset 1 in each RGBA quad is the green channel.
            for (var i = 0; i < grey.Length; i++) grey[i] = bytes[i * 4 + 1];
            KitsPlugin.Logger.LogInfo($"[Kits] {file}: {texture.width}x{texture.height} in {time.ElapsedMilliseconds} ms");
            return new() { G = grey, Width = texture.width, Height = texture.height };
        }
        finally { UnityEngine.Object.Destroy(texture); }
    }

    // ------------------------------------------------------------------- bake

    /// <summary>The kit is read back through a render texture, and each texel's colour is multiplied by the occlusion map's nearest sample. The result is a mipped, clamped, trilinear copy.</summary>
    private static Texture2D Bake(Texture2D kit, Occlusion ao)
    {
        var width = kit.width;
        var height = kit.height;
        var target = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        // The kit may not be CPU-readable, so it is drawn into a render texture and read back from
        // there.
        Graphics.Blit(kit, target);
        var saved = RenderTexture.active;
        // ReadPixels reads from the active render texture, so this must be set before it and
        // restored right after.
        RenderTexture.active = target;
        var shaded = new Texture2D(width, height, TextureFormat.RGBA32, true) { name = kit.name + " (fabric)" };
        shaded.ReadPixels(new Rect(0, 0, width, height), 0, 0);
        RenderTexture.active = saved;
        RenderTexture.ReleaseTemporary(target);
        var pixels = shaded.GetPixels32();
        var bytes = Bytes(pixels);
        for (var y = 0; y < height; y++)
        {
            // This is the nearest occlusion row, scaled before dividing so the integer division
            // truncates only once. For a 2048-high kit over a 1024-high map, y = 1001 gives row
            // 500, then times ao.Width.
            var row = y * ao.Height / height * ao.Width;
            for (var x = 0; x < width; x++)
            {
                var i = (y * width + x) * 4;
                // The occlusion byte becomes a factor of 1 to 256, so the shift by 8 leaves a
                // texel unchanged under full white. For example, 200 * 256 >> 8 = 200, 200 * 128
                // >> 8 = 100, and 200 * 1 >> 8 = 0.
                var shade = ao.G[row + x * ao.Width / width] + 1;
                // Only R, G and B are shaded. Alpha at i + 3 keeps the kit's own value.
                bytes[i] = (byte)(bytes[i] * shade >> 8);
                bytes[i + 1] = (byte)(bytes[i + 1] * shade >> 8);
                bytes[i + 2] = (byte)(bytes[i + 2] * shade >> 8);
            }
        }
        // The shaded bytes go straight back into the native array's memory, which SetPixels32 then
        // uploads.
        System.Runtime.InteropServices.Marshal.Copy(bytes, 0, Data(pixels), bytes.Length);
        shaded.SetPixels32(pixels);
        // This also builds the mips and drops the CPU copy, so the result cannot be read back
        // later.
        shaded.Apply(true, true);
        shaded.wrapMode = TextureWrapMode.Clamp;
        shaded.filterMode = FilterMode.Trilinear;
        shaded.anisoLevel = 16;
        // Unity's unused-asset sweep leaves these alone, so every cached copy has to be destroyed
        // by hand when it leaves the cache.
        shaded.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return shaded;
    }

    /// <summary>Loads a set's occlusion and normal maps ahead of their first use.</summary>
    public static void Preload(Set set)
    {
        try { Ao(set); Normal(set); }
        catch (Exception exception) { KitsPlugin.Logger.LogWarning($"[Kits] fabric preload: {exception.Message}"); }
    }

    private static readonly System.Collections.Generic.List<(Texture2D Source, Set Set, Texture2D? Shaded)> baked = new();
    private const int MaxBaked = 24;

    /// <summary>Decoded as linear data into a trilinear, clamped, mipped map.</summary>
    private static Texture2D? LoadNormal(string file)
    {
        var path = Path.Combine(Folder, file);
        if (!File.Exists(path)) { Missing(file); return null; }
        var time = Stopwatch.StartNew();
        // The final true marks the data as linear, so the normal vectors are not gamma-converted.
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true, true) { name = "ActionLink " + file };
        // The final true marks the texture non-readable after upload, which frees its CPU copy.
        if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(path), true)) { Missing(file); UnityEngine.Object.Destroy(texture); return null; }
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.filterMode = FilterMode.Trilinear;
        texture.anisoLevel = 16;
        texture.hideFlags = HideFlags.DontUnloadUnusedAsset;
        bool srgb;
        // This value is only used for the log, and any failure reading it is logged as false.
        try { srgb = texture.isDataSRGB; } catch { srgb = false; }
        KitsPlugin.Logger.LogInfo($"[Kits] {file}: {texture.width}x{texture.height} in {time.ElapsedMilliseconds} ms (sRGB {srgb})");
        return texture;
    }

    private static void Missing(string file)
    {
        // Each missing file is warned about once.
        if (failed.Add(file)) KitsPlugin.Logger.LogWarning($"[Kits] {file} missing from {Folder}: kits drawn without that fabric finish");
    }

    /// <summary>A Wavefront .obj file read into a mesh. The x axis is mirrored for Unity, and the file's indices start at one.</summary>
    private sealed class ObjData
    {
        private readonly List<Vector3> positions = new(), normals = new();
        private readonly List<Vector2> uvs = new();
        private readonly List<int> triangles = new();
        private readonly Dictionary<(int, int, int), int> corners = new();
        private readonly List<(int, int, int)> vertexCorners = new();

        public static ObjData Read(string path)
        {
            var data = new ObjData();
            var vertices = new List<Vector3>();
            var textures = new List<Vector2>();
            var directions = new List<Vector3>();
            foreach (var line in File.ReadLines(path))
            {
                if (line.Length < 2) continue;
                var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                float F(int i) => float.Parse(parts[i], CultureInfo.InvariantCulture);
                switch (parts[0])
                {
                    // Negating x mirrors the mesh, which reverses the winding. The triangles are
                    // therefore emitted in reverse order.
                    case "v": vertices.Add(new(-F(1), F(2), F(3))); break;
                    case "vt": textures.Add(new(F(1), F(2))); break;
                    case "vn": directions.Add(new(-F(1), F(2), F(3))); break;
                    case "f":
                        // A quad or an n-gon is split as a fan.
                        var corner = parts.Skip(1).Select(p =>
                        {
                            var fields = p.Split('/');
                            // A corner without a texture or normal index is stored as -1 and is
                            // filled in with a zero UV or an up normal.
                            return data.Corner(int.Parse(fields[0]) - 1, fields.Length > 1 && fields[1] != "" ? int.Parse(fields[1]) - 1 : -1,
                                fields.Length > 2 ? int.Parse(fields[2]) - 1 : -1);
                        }).ToList();
                        // A face of n corners gives n - 2 triangles, each reversed to undo the
                        // mirroring.
                        for (var i = 1; i + 1 < corner.Count; i++) data.triangles.AddRange(new[] { corner[0], corner[i + 1], corner[i] });
                        break;
                }
            }
            // There is one vertex per corner, shared through a map. Faces that share a corner share its position, normal and UV.
            foreach (var (p, t, n) in data.vertexCorners)
            {
                data.positions.Add(vertices[p]);
                data.uvs.Add(t >= 0 ? textures[t] : Vector2.zero);
                data.normals.Add(n >= 0 ? directions[n] : Vector3.up);
            }
            return data;
        }

        private int Corner(int p, int t, int n)
        {
            if (corners.TryGetValue((p, t, n), out var index)) return index;
            corners[(p, t, n)] = index = vertexCorners.Count;
            vertexCorners.Add((p, t, n));
            return index;
        }

        public Mesh ToMesh(string name)
        {
            // 32-bit indices let the mesh exceed 65535 vertices.
            var mesh = new Mesh { name = name, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            mesh.vertices = new Il2CppStructArray<Vector3>(positions.ToArray());
            mesh.normals = new Il2CppStructArray<Vector3>(normals.ToArray());
            mesh.uv = new Il2CppStructArray<Vector2>(uvs.ToArray());
            mesh.triangles = new Il2CppStructArray<int>(triangles.ToArray());
            mesh.RecalculateBounds();
            // Tangents need the normals and UVs, and the normal maps need the tangents. This must
            // run before the upload, because that releases the CPU data.
            mesh.RecalculateTangents();
            mesh.UploadMeshData(true);
            mesh.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return mesh;
        }
    }
}
