using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace FMActionLink.Kits;

/// <summary>Meshes and textures of the HeadHunter heads. They are binary files:
/// triangles as uint32, vertices as float[8] (position, normal,
/// UV), and a trailing 4x4 transform when there is a bone.</summary>
internal static class PlayerHeads
{
    private static readonly Dictionary<long, PlayerHead> loaded = [];
    private static readonly HashSet<long> failed = [];
    private static Mesh? sharedEye;
    private static Texture2D? sharedEyeTexture;

    private sealed class Layout(string folder, string configExtension, string hairTexture)
    {
        public readonly string Folder = folder;
        public readonly string ConfigExtension = configExtension;
        public readonly string HairTexture = hairTexture;
    }

    /// <summary>The HeadHunter folders that carry this plugin's heads.</summary>
    private static IEnumerable<Layout> Layouts()
    {
        string game = Paths.GameRootPath;
        string four = Path.Combine(game, "heads2");
        if (Directory.Exists(four))
        {
            yield return new Layout(four, ".cfg", "_hair.png");
        }

        string three = Path.Combine(game, "heads");
        if (Directory.Exists(three))
        {
            yield return new Layout(three, ".cfg2", "_hair2.png");
        }

        foreach (string dir in GameFolders.Inside("heads"))
        {
            yield return new Layout(dir, ".cfg2", "_hair2.png");
        }
    }

    /// <summary>
    /// The first layout holding the .skin wins, so "heads2" takes precedence over "heads" and the
    /// game folders.
    /// </summary>
    private static Layout? Folder(long id) =>
        Layouts().FirstOrDefault(l => File.Exists(Path.Combine(l.Folder, id + ".skin")));

    /// <summary>A layout of any version with the eye pair (the .skin may
    /// come from another source when the eyes are alone).</summary>
    private static string? EyeFolder(string preferred) =>
        new[] { preferred }.Concat(Layouts().Select(l => l.Folder))
            .FirstOrDefault(f => File.Exists(Path.Combine(f, "_eye.bin"))
                && File.Exists(Path.Combine(f, "_eye.png")));

    /// <summary>A player has a head when the plugin has loaded it, or can find
    /// it afterwards, unless loading it has already failed.</summary>
    public static bool Exists(long id) =>
        loaded.ContainsKey(id) || (!failed.Contains(id) && Folder(id) is not null);

    /// <summary>The player's head, read from HeadHunter's files, or null when it
    /// has none.</summary>
    public static PlayerHead? Get(long id)
    {
        if (loaded.TryGetValue(id, out PlayerHead? head))
        {
            return head;
        }

        if (failed.Contains(id))
        {
            return null;
        }

        Layout? layout = Folder(id);
        if (layout is null)
        {
            // A missing head is remembered like a failed one. Exists then stays false, and a head
            // installed later is not seen while the game runs.
            failed.Add(id);
            KitsPlugin.Logger.LogInfo($"[Kits] no HeadHunter head for player {id}");
            return null;
        }

        try
        {
            head = Load(layout, id);
            loaded[id] = head;
            KitsPlugin.Logger.LogInfo($"[Kits] head of player {id} loaded from {layout.Folder}" +
                $" (hair: {head.Hair != null}, eyes: {head.Eye != null})");
            return head;
        }
        catch (Exception error)
        {
            // One player's head is there for good; the files do not read themselves better later
            failed.Add(id);
            KitsPlugin.Logger.LogWarning(
                $"[Kits] head of player {id} not loaded: {error.GetType().Name}: {error.Message}");
            return null;
        }
    }

    /// <summary>Whether heads of any kind are installed. Scanned once in a
    /// while, for screens that decide whether to step out of the path of the
    /// character designer.</summary>
    private static float nextInstalledCheck;

    private static bool installed;

    public static bool Installed
    {
        get
        {
            if (Time.unscaledTime >= nextInstalledCheck)
            {
                // The next check is scheduled before scanning, so a scan that throws waits 30
                // seconds before trying again instead of running every frame.
                nextInstalledCheck = Time.unscaledTime + 30f;
                try
                {
                    installed = Layouts().Any(l => Directory.EnumerateFiles(
                        l.Folder, "*.skin").Any());
                }
                catch
                {
                    installed = false;
                }
            }

            return installed;
        }
    }

    private static PlayerHead Load(Layout layout, long id)
    {
        PlayerHead head = new() { Id = id };

        string InFolder(string name) => Path.Combine(layout.Folder, name);
        (Mesh face, Vector3 faceBone) = ReadHead(InFolder(id + ".skin"));
        head.Face = face;
        head.FaceTexture = ReadTexture(InFolder(id + ".png"));
        head.Skin = SkinTone(head.FaceTexture);

        Dictionary<string, string> config = ReadConfig(InFolder(id + layout.ConfigExtension));
        string skin = InFolder(id + "_hair.skin");
        // Hair needs both the mesh and its texture. The colour is optional and needs a valid HTML
        // colour string.
        if (File.Exists(skin) && File.Exists(InFolder(id + layout.HairTexture)))
        {
            // Hair is moved by the face's bone offset so it sits on the head.
            head.Hair = ReadSimple(skin, faceBone, "hair " + id);
            head.HairTexture = ReadTexture(InFolder(id + layout.HairTexture));
            if (config.TryGetValue("hair_color", out string? hex)
                && ColorUtility.TryParseHtmlString(hex, out Color colour))
            {
                head.HairColour = colour;
            }
        }

        if (EyeFolder(layout.Folder) is string eyeFolder)
        {
            string InEyeFolder(string name) => Path.Combine(eyeFolder, name);
            // Eyes are only attached when both positions are configured.
            if (config.TryGetValue("eye_l", out string? l) && config.TryGetValue("eye_r", out string? r))
            {
                // Every head carries the same pair of eyes: loaded once, shared
                sharedEye ??= ReadSimple(InEyeFolder("_eye.bin"), Vector3.zero, "eye");
                sharedEyeTexture ??= ReadTexture(InEyeFolder("_eye.png"));
                head.Eye = sharedEye;
                head.EyeTexture = sharedEyeTexture;
                // Eye positions in the config are relative to the bone, so they get the same
                // offset as the hair.
                head.LeftEye = ParseVector(l) + faceBone;
                head.RightEye = ParseVector(r) + faceBone;
                if (config.TryGetValue("eye_s", out string? s)
                    && float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float sc))
                {
                    head.EyeScale = sc;
                }
            }
        }

        return head;
    }

    /// <summary>A head's .skin: the shape, and the offset of its bone, carried as
    /// the matrix of its last bone (its negated translation).</summary>
    private static (Mesh Mesh, Vector3 Offset) ReadHead(string path)
    {
        using BinaryReader r = new(File.OpenRead(path));
        int v = r.ReadInt32();
        int t = r.ReadInt32();
        int b = r.ReadInt32();
        r.ReadInt32();

        Vector3[] pos = new Vector3[v];
        Vector3[] nrm = new Vector3[v];
        Vector2[] uv = new Vector2[v];
        for (int i = 0; i < v; i++)
        {
            pos[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            nrm[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            uv[i] = new Vector2(r.ReadSingle(), r.ReadSingle());
            // These 32 skipped bytes make each vertex 64 bytes long, which the seek to the bone
            // matrix relies on.
            r.ReadBytes(32); // influences and weights unused
        }

        int[] tri = ReadIndices(r, t);
        Vector3 offset = Vector3.zero;
        if (b > 0)
        {
            // Header 16 bytes (four ints), 64 bytes per vertex, 4 per index, then 64 per bone
            // matrix. This lands on the last matrix: v=100, t=300, b=2 gives 16+6400+1200+64 =
            // 7680.
            r.BaseStream.Seek(16 + v * 64 + t * 4 + (b - 1) * 64, SeekOrigin.Begin);
            float[] m = new float[16];
            for (int i = 0; i < 16; i++)
            {
                m[i] = r.ReadSingle();
            }

            // Row-major matrix: elements 3, 7 and 11 are the translation, negated to give the
            // offset.
            offset = new Vector3(-m[3], -m[7], -m[11]);
        }

        return (BuildMesh("head " + Path.GetFileNameWithoutExtension(path), pos, nrm, uv, tri), offset);
    }

    /// <summary>A mesh with a three-int header (eyes, or hair), shifted by the bone offset.</summary>
    private static Mesh ReadSimple(string path, Vector3 offset, string name)
    {
        using BinaryReader r = new(File.OpenRead(path));
        int v = r.ReadInt32();
        int t = r.ReadInt32();
        // Simple meshes have a 12-byte header and 32-byte vertices, with no influences to skip.
        r.ReadInt32();

        Vector3[] p = new Vector3[v];
        Vector3[] nrm = new Vector3[v];
        Vector2[] uv = new Vector2[v];
        for (int i = 0; i < v; i++)
        {
            p[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()) + offset;
            nrm[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            uv[i] = new Vector2(r.ReadSingle(), r.ReadSingle());
        }

        return BuildMesh(name, p, nrm, uv, ReadIndices(r, t));
    }

    private static int[] ReadIndices(BinaryReader r, int count)
    {
        int[] tri = new int[count];
        for (int i = 0; i < count; i++)
        {
            tri[i] = (int)r.ReadUInt32();
        }

        return tri;
    }

    private static Mesh BuildMesh(string name, Vector3[] pos, Vector3[] nrm, Vector2[] uv, int[] tri)
    {
        // The winding is flipped when fewer than half of the triangles agree
        // with the normals recorded at their vertices
        int agreeing = 0;
        for (int i = 0; i + 2 < tri.Length; i += 3)
        {
            // The cross product's sign follows the winding order, so its dot with the summed
            // vertex normals tells whether they agree.
            Vector3 geometric = Vector3.Cross(pos[tri[i + 1]] - pos[tri[i]], pos[tri[i + 2]] - pos[tri[i]]);
            Vector3 recorded = nrm[tri[i]] + nrm[tri[i + 1]] + nrm[tri[i + 2]];
            if (Vector3.Dot(geometric, recorded) > 0f)
            {
                agreeing++;
            }
        }

        // tri.Length / 6 is half the triangle count: 600 indices are 200 triangles, and the
        // winding flips when fewer than 100 agree.
        if (agreeing < tri.Length / 6)
        {
            for (int i = 0; i + 2 < tri.Length; i += 3)
            {
                (tri[i + 1], tri[i + 2]) = (tri[i + 2], tri[i + 1]);
            }
        }

        Mesh mesh = new() { name = "ActionLink " + name };
        // 16-bit indices address at most 65536 vertices. The format is set before triangles are
        // assigned so larger meshes keep their indices.
        if (pos.Length > 65535)
        {
            mesh.indexFormat = IndexFormat.UInt32;
        }

        // Vertices go in before triangles because Unity checks each index against the current
        // vertex count.
        mesh.vertices = pos;
        mesh.normals = nrm;
        mesh.uv = uv;
        mesh.triangles = tri;
        mesh.RecalculateBounds();
        // Keeps the cached meshes alive through Resources.UnloadUnusedAssets while no renderer
        // uses them.
        mesh.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return mesh;
    }

    private static Texture2D ReadTexture(string path)
    {
        // The 2x2 size is only a placeholder, since LoadImage replaces size and contents.
        Texture2D texture = new(2, 2, TextureFormat.RGBA32, true)
        {
            name = "ActionLink " + Path.GetFileName(path),
            anisoLevel = 4
        };
        if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(path)))
        {
            throw new InvalidDataException("not an image: " + path);
        }

        texture.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return texture;
    }

    /// <summary>The skin, from the very image it paints: the per-channel median
    /// of two regions free of features (the forehead and the cheeks), sampled
    /// on a grid of every fourth pixel.</summary>
    private static Color SkinTone(Texture2D face)
    {
        try
        {
            Il2CppStructArray<Color32> pixels = face.GetPixels32();
            int w = face.width;
            int h = face.height;
            List<Color32> samples = [];

            void Area(float top, float bottom, float left, float right)
            {
                // The image is stored from the bottom: rows are measured from the top
                for (int y = (int)(top * h); y < (int)(bottom * h); y += 4)
                {
                    for (int x = (int)(left * w); x < (int)(right * w); x += 4)
                    {
                        // Flips the row. With h=512, y=0 reads stored row 511.
                        samples.Add(pixels[(h - 1 - y) * w + x]);
                    }
                }
            }

            // When no sample falls in the regions (a tiny image), ElementAt throws and the catch
            // returns the fallback tone.
            byte Median(Func<Color32, byte> channel) =>
                samples.Select(channel).OrderBy(v => v).ElementAt(samples.Count / 2);

            Area(0.27f, 0.35f, 0.39f, 0.61f); // the forehead, between the temples
            Area(0.78f, 0.88f, 0.23f, 0.77f); // the cheeks, between the side lock and the jaw
            return new Color32(Median(c => c.r), Median(c => c.g), Median(c => c.b), 255);
        }
        catch
        {
            // Used when the pixels cannot be read or sampled.
            return new Color(0.78f, 0.6f, 0.48f, 1f);
        }
    }

    internal static Dictionary<string, string> ReadConfig(string path)
    {
        Dictionary<string, string> values = [];
        if (!File.Exists(path))
        {
            return values;
        }

        foreach (string line in File.ReadAllLines(path))
        {
            int equal = line.IndexOf('=');
            // Lines without '=', or with an empty key, are ignored. A repeated key keeps its last
            // value.
            if (equal > 0 && !line.StartsWith("#"))
            {
                values[line[..equal].Trim()] = line[(equal + 1)..].Trim();
            }
        }

        return values;
    }

    private static Vector3 ParseVector(string text)
    {
        float[] parts = text.Split(',').Select(s =>
            float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture)).ToArray();
        // Throws on fewer than three parts or a bad number. Inside Load, that makes Get mark the
        // player as failed.
        return new Vector3(parts[0], parts[1], parts[2]);
    }
}
