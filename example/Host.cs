using BepInEx;
using FMActionLink.Kits;
using SI.Core;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

/// <summary>
/// The host's part, played on the stand-in: BepInEx's paths and Load, the game's graphics folder,
/// the player meshes it holds, a club details card, and frames going by.
/// </summary>
public sealed class Host
{
    public static readonly string[] Slots = { "Home", "Away", "Third" };

    private static readonly string[] MeshNames =
    {
        "KitShortSleeveTop_Male_01_LOD0", "KitLongSleeveTop_Male_01_LOD0", "KitShorts_Male_01_LOD0", "KitSocks_Male_01_LOD0",
        "SkinArms_Male_01_LOD0", "SkinHands_01_Male_LOD0", "SkinKnees_Male_01_LOD0", "Face_Male_01_LOD0",
        "FootBoots_Male_01_LOD0", "KitGoalKeeperGloves_Male_01_LOD0",
    };

    public Host(string game = null)
    {
        Game = game ?? Path.Combine(Path.GetTempPath(), "kits3d-game-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(Graphics);
    }

    public string Game { get; }
    public string Graphics => Path.Combine(Game, "graphics");

    /// <summary>A kit pack in the graphics folder: a picture of each kind and the config.xml that declares them.</summary>
    public void WriteKits(string pack, long club, params string[] kinds)
    {
        var folder = Path.Combine(Graphics, pack);
        Directory.CreateDirectory(folder);
        foreach (var (kind, i) in kinds.Select((k, i) => (k, i)))
            File.WriteAllBytes(Path.Combine(folder, kind + ".png"), Png.Plain(64, 64, (byte)(200 - 60 * i), 40, (byte)(60 * i)));
        File.WriteAllText(Path.Combine(folder, "config.xml"), "<record>\n" + string.Concat(kinds.Select(kind =>
            $"  <record from=\"{kind}\" to=\"graphics/pictures/team/{club}/kit_textures/{kind}\"/>\n")) + "</record>\n");
    }

    /// <summary>BepInEx loads the plugin; the game then holds its meshes and registers its graphics folder.</summary>
    public void Load()
    {
        Paths.SetGameRoot(Game);
        Mouse.current ??= new Mouse();
        Keyboard.current ??= new Keyboard();
        new KitsPlugin().Load();
        foreach (var name in MeshNames)
            new Mesh { name = name, vertices = new[] { new Vector3(-0.3f, 0.9f, 0), new Vector3(0.3f, 0.9f, 0), new Vector3(0, 1.5f, 0.1f) } }
                .RecalculateBounds();
        ResourcesSubsystem.RegisterLocalPath(Graphics);
    }

    /// <summary>The club details card: the tile with its title and "(ID: n)", and the "kits" box
    /// with Home, Away and Third, each with its kits-t-shirt picture showing the game's image and
    /// naming its address.</summary>
    public (VisualElement Root, VisualElement Tile, List<SI.UI.Image> Pictures) ShowCard(long club, string idText = null)
    {
        var root = new GameObject("club details").AddComponent<UIDocument>().rootVisualElement;
        root.layout = new Rect(0, 0, 1920, 1080);
        var tile = Add(root, new VisualElement { name = "about club" }, new Rect(100, 100, 400, 320));
        tile.AddToClassList("anchor-aboutclub");
        Add(tile, new Label("Club details"), new Rect(10, 10, 200, 20));
        Add(tile, new Label(idText ?? "(ID: " + club + ")"), new Rect(10, 36, 120, 16));
        var box = Add(tile, new VisualElement { name = "kits" }, new Rect(10, 150, 380, 150));
        var pictures = new List<SI.UI.Image>();
        foreach (var (slotName, i) in Slots.Select((n, i) => (n, i)))
        {
            var slot = Add(box, new VisualElement { name = slotName }, new Rect(i * 125, 0, 120, 140));
            var picture = Add(slot, new SI.UI.Image { image = new Texture2D(100, 120) { name = "game kit " + slotName } }, new Rect(10, 10, 100, 120));
            picture.AddToClassList("kits-t-shirt");
            picture.m_imageAddressableID = $"kits/team/{club}/{slotName.ToLowerInvariant()}";
            pictures.Add(picture);
        }
        return (root, tile, pictures);
    }

    public static T Add<T>(VisualElement parent, T child, Rect layout) where T : VisualElement
    {
        parent.hierarchy.Add(child);
        child.layout = layout;
        return child;
    }

    /// <summary>Frames at 30 a second; a little real time goes by too, for the plugin's background work.</summary>
    public static void Frames(float seconds)
    {
        for (var frame = 0; frame < seconds * 30f; frame++)
        {
            UnityEngine.Time.Frame(1f / 30f);
            Thread.Sleep(2);
        }
    }

    /// <summary>What a picture shows: our render texture, or the game's own picture.</summary>
    public static string Shows(Image picture) => picture.image is RenderTexture ours
        ? $"render texture '{ours.name}' {ours.width}x{ours.height}, drawn {ours.Renders} times"
        : $"the game's own picture '{picture.image?.name}'";
}
