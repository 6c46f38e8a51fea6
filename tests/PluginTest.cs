using BepInEx.Logging;
using FMActionLink.Kits;
using FMActionLink.Updater;
using FM.Graphics.CharacterBuilder;
using FM.UI;
using Il2CppInterop.Runtime;
using SI.Bindable;
using Record = SI.Bindable.Record;
using SI.Core;
using SI.Translation;
using UnityEngine;
using UnityEngine.UIElements;
using Object = UnityEngine.Object;

// The plugin's static state (the index, the game folders, the heads) is one per process.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Kits.Tests;

/// <summary>A game folder of its own, the plugin's log, and frames; afterwards the plugin and the
/// game's screens are let go.</summary>
public abstract class PluginTest : IDisposable
{
    protected readonly Host Host = new();
    private readonly List<string> log = new();
    private readonly Action<LogLevel, string> listen;

    protected PluginTest()
    {
        listen = (_, line) => { lock (log) log.Add(line); };
        ManualLogSource.Logged += listen;
    }

    protected bool Logged(string text) { lock (log) return log.Any(l => l.Contains(text)); }

    internal static ClubKits Kits => Resources.FindObjectsOfTypeAll(Il2CppType.Of<ClubKits>()).Last().TryCast<ClubKits>();

    /// <summary>Frames until the condition holds, at most this much game time.</summary>
    protected static bool RunUntil(Func<bool> done, float seconds = 20f)
    {
        for (var frame = 0; frame < seconds * 30f; frame++)
        {
            if (done()) return true;
            UnityEngine.Time.Frame(1f / 30f);
            Thread.Sleep(5);
        }
        return done();
    }

    /// <summary>The host loads the plugin and shows the card; frames go by until the studio is ready.</summary>
    protected (VisualElement Root, VisualElement Tile, List<SI.UI.Image> Pictures) Card(long club, string idText = null)
    {
        Host.Load();
        var card = Host.ShowCard(club, idText);
        Assert.True(RunUntil(() => Logged("studio ready")));
        return card;
    }

    protected static Button ButtonIn(VisualElement tile, int index) =>
        Enumerable.Range(0, tile.hierarchy.childCount).Select(tile.hierarchy.ElementAt).OfType<Button>().ElementAt(index);

    /// <summary>A licensed kit the game holds for the club; its resource id.</summary>
    protected static string GameKit(long club, FM.Graphics.GraphicsUtils.KitType type, Texture2D texture)
    {
        KitCreator.KitMaterials.Licensed.Add((club, type));
        KitCreator.KitMaterials.TryGetLicensedKitTextureResourceID(club, type, out var id);
        ResourcesSubsystem.Assets[id] = texture;
        return id;
    }

    /// <summary>The game's data: a panel whose argument is the club, a node named Club holding it,
    /// the captain and the squad, each player with a UniqueId.</summary>
    protected static BindingSubsystem Tree(long captain, params long[] squad)
    {
        Record Player(long id) { var p = new Record("Player"); p.Fields["UniqueId"] = new TypedValue(id); return p; }
        var team = new Record("Team");
        team.Fields["Captain"] = new TypedValue(Player(captain));
        team.Fields["Players"] = new TypedValue(new Il2CppSystem.Collections.Generic.List<TypedValue>(squad.Select(id => new TypedValue(Player(id)))));
        var club = new Record("ClubReference");
        club.Fields["MainTeam"] = new TypedValue(team);
        var bindings = new BindingSubsystem();
        GameSubsystems.Set(bindings);
        bindings.Put("screen.site-variables.Club", new TypedValue(club));
        var module = new PanelHistoryManagerModule();
        var panel = new Panel();
        panel.Arguments.Add(new PanelArgument { Value = new TypedValue(club) });
        module.PanelHistoryManager.m_history.Add(panel);
        module.PanelHistoryManager.m_current.Value = 0;
        ManualSingleton<PanelHistoryManagerModule>.Instance = module;
        return bindings;
    }

    /// <summary>A head file as the heads folder holds it: a header of four ints, vertices of
    /// position, normal and UV padded to 64 bytes, indices, then the bone matrices.</summary>
    protected void WriteHead(long id, Vector3[] positions, Vector3 normal, int[] triangles, Vector3? bone = null)
    {
        var folder = Path.Combine(Host.Game, "heads2");
        Directory.CreateDirectory(folder);
        using (var w = new BinaryWriter(File.Create(Path.Combine(folder, id + ".skin"))))
        {
            w.Write(positions.Length); w.Write(triangles.Length); w.Write(bone.HasValue ? 1 : 0); w.Write(0);
            foreach (var p in positions)
            {
                foreach (var f in new[] { p.x, p.y, p.z, normal.x, normal.y, normal.z, 0f, 0f }) w.Write(f);
                w.Write(new byte[32]);
            }
            foreach (var t in triangles) w.Write((uint)t);
            if (bone is { } b)
                foreach (var f in new[] { 1f, 0f, 0f, b.x, 0f, 1f, 0f, b.y, 0f, 0f, 1f, b.z, 0f, 0f, 0f, 1f }) w.Write(f);
        }
        File.WriteAllBytes(Path.Combine(folder, id + ".png"), Png.Plain(16, 16, 190, 150, 120));
    }

    protected void WriteHead(long id) =>
        WriteHead(id, new[] { new Vector3(0, 0, 0), new Vector3(1, 0, 0), new Vector3(0, 1, 0) }, new Vector3(0, 0, 1), new[] { 0, 1, 2 });

    public virtual void Dispose()
    {
        ManualLogSource.Logged -= listen;
        // The plugin's component and the game's screens go with the test.
        foreach (var o in Resources.FindObjectsOfTypeAll(Il2CppType.Of<MonoBehaviour>()))
            Object.Destroy(o);
        TranslationManager.CurrentLanguage = null;
        PluginAutoUpdater.InstalledPendingRestart = null;
    }
}

static class Elements
{
    public static IEnumerable<VisualElement> Below(this VisualElement root) =>
        new[] { root }.Concat(Enumerable.Range(0, root.hierarchy.childCount).SelectMany(i => root.hierarchy.ElementAt(i).Below()));

    public static VisualElement Named(this VisualElement root, string name) => root.Below().FirstOrDefault(e => e.name == name);
}
