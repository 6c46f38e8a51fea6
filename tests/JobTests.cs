using BepInEx;
using FMActionLink.Kits;
using FMActionLink.Updater;
using Il2CppInterop.Runtime;
using SI.Core;
using SI.Translation;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using static FM.Graphics.GraphicsUtils;

namespace Kits.Tests;

/// <summary>One test a job, through the plugin as the host runs it.</summary>
public class JobTests : PluginTest
{
    private string LookFile => Path.Combine(Paths.ConfigPath, "actionlink_kits.cfg");

    [Fact]
    public void Load_hooks_the_graphics_folders_starts_the_component_and_the_updater()
    {
        Host.Load();
        Assert.True(Logged("[Kits] 1.2.0 loaded"));
        Assert.True(Logged("FMActionLink.Kits3D 1.2.0: no update is looked for here"));
        Assert.Contains(Host.Graphics, GameFolders.Inside("graphics"));
        Assert.NotNull(Kits);
        Assert.True(RunUntil(() => Logged("studio ready")));
    }

    [Fact]
    public void Game_folders_are_the_parents_of_registered_graphics_folders_in_order()
    {
        var other = new Host();
        Directory.CreateDirectory(Path.Combine(other.Game, "heads"));
        Host.Load();
        ResourcesSubsystem.RegisterLocalPath(Path.Combine(other.Graphics, "kits", "pack"));
        ResourcesSubsystem.RegisterLocalPath(other.Game);
        var graphics = GameFolders.Inside("graphics").ToList();
        // The range runs from 0 to one below the other host's index, so this fails if this host's
        // graphics folder is missing (index -1) or comes after the folder registered later.
        Assert.InRange(graphics.IndexOf(Host.Graphics), 0, graphics.IndexOf(other.Graphics) - 1);
        Assert.Single(GameFolders.Inside("heads"), Path.Combine(other.Game, "heads"));
        // Folders are compared with trailing slashes trimmed: the folder one level above
        // other.Game must not appear among the game folders listed for an empty name.
        Assert.DoesNotContain(GameFolders.Inside(""), d => d.TrimEnd('/') == Path.GetDirectoryName(other.Game));
    }

    [Fact]
    public void Kit_index_finds_declared_files_and_follows_the_disk()
    {
        Host.WriteKits("pack", 3001, "home", "gk_home");
        Host.Load();
        Assert.True(RunUntil(() => KitIndex.Find(3001, "gk_home") != null));
        Assert.Equal(Path.Combine(Host.Graphics, "pack", "home.png"), KitIndex.Find(3001, "home"));
        Assert.Null(KitIndex.Find(3001, "away"));
        Host.WriteKits("later", 3002, "away");
        // Second argument gives RunUntil a longer limit: files written after loading only appear
        // once the index sees the disk change, and deleting the pack must also drop its entries.
        Assert.True(RunUntil(() => KitIndex.Find(3002, "away") != null, 20f));
        Directory.Delete(Path.Combine(Host.Graphics, "pack"), true);
        Assert.True(RunUntil(() => KitIndex.Find(3001, "home") == null, 20f));
    }

    [Fact]
    public void Card_shows_kits_as_render_textures_and_gives_the_game_pictures_back()
    {
        Host.WriteKits("pack", 4001, "home", "away");
        var (_, tile, pictures) = Card(4001);
        // Home and away have files in the pack, so both pictures turn into render textures; the
        // third picture has no file and keeps the game's own texture (checked at 364).
        Assert.True(RunUntil(() => pictures[0].image is RenderTexture && pictures[1].image is RenderTexture));
        var home = (RenderTexture)pictures[0].image;
        Assert.Equal(("ActionLink kit 4001 home", 267, 320), (home.name, home.width, home.height));
        var repaints = pictures[0].Repaints;
        RunUntil(() => false, 1f);
        // Over one more second of host frames the first picture is repainted exactly 30 times.
        Assert.Equal(30, pictures[0].Repaints - repaints);
        Assert.Equal("game kit Third", pictures[2].image.name);
        // Hiding the tile makes the plugin hand the game's pictures back and release the render
        // texture it used, so `IsAlive` must report it gone.
        tile.style.display = DisplayStyle.None;
        Assert.True(RunUntil(() => pictures[0].image.name == "game kit Home" && pictures[1].image.name == "game kit Away"));
        Assert.False(RenderTextures.IsAlive(home));
        // A kits box with no tile within ten levels above it is no card.
        var (_, other, second) = Host.ShowCard(4001);
        other.ClearClassList();
        var wrapper = other;
        // Each pass nests a new element under the previous one, so the box moved in at 373 ends up
        // ten levels under `other`, whose classes were cleared at 370.
        for (var level = 0; level < 10; level++) wrapper = Host.Add(wrapper, new VisualElement(), other.layout);
        wrapper.hierarchy.Add(second[0].hierarchy.parent.hierarchy.parent);
        RunUntil(() => false, 1f);
        Assert.Equal("game kit Home", second[0].image.name);
    }

    [Fact]
    public void Model_button_cycles_the_card_model_and_saves_it()
    {
        Host.WriteKits("pack", 5001, "home");
        var (_, tile, pictures) = Card(5001);
        File.WriteAllText(LookFile, "# mine\nkitBrightness=0.9\n");
        Assert.True(RunUntil(() => pictures[0].image is RenderTexture));
        var model = ButtonIn(tile, 1);
        // The first press moves from eKit to Mannequin and writes only the cardModel line, leaving
        // the user's existing lines in place and in order.
        Assert.Equal("eKit", model.text);
        model.Click();
        Assert.Equal("Mannequin", model.text);
        Assert.Equal(new[] { "# mine", "kitBrightness=0.9", "cardModel=mannequin" }, File.ReadAllLines(LookFile));
        RunUntil(() => false, 0.2f);
        var shirt = Named<MeshFilter>("mannequin shirt").sharedMesh;
        // Camera distance check, worked: with shirt extents y=0.5 and x=0.4, 0.4/(267/320)≈0.48,
        // the larger is 0.5, times 1.144 gives 0.572, and 0.572/tan(10°)≈3.244 is the expected z,
        // compared to three decimals.
        var visible = Mathf.Max(shirt.bounds.extents.y, shirt.bounds.extents.x / (267f / 320f)) * 1.144f;
        Assert.Equal(visible / Mathf.Tan(10f * Mathf.Deg2Rad), Named<Transform>("camera").localPosition.z, 3);
        model.Click();
        // Two more presses complete a three-step cycle back to eKit, and the file then holds
        // cardModel=ekit.
        model.Click();
        Assert.Equal("eKit", model.text);
        Assert.Contains("cardModel=ekit", File.ReadAllLines(LookFile));
    }

    [Fact]
    public void Open_button_opens_the_full_viewer_on_the_clubs_kits()
    {
        Host.WriteKits("pack", 6001, "home", "gk_away");
        var (root, tile, pictures) = Card(6001);
        Assert.True(RunUntil(() => pictures[0].image is RenderTexture));
        var open = ButtonIn(tile, 0);
        var icon = new MeshGenerationContext();
        // The icon is drawn by the first child's generateVisualContent, so it is given a 24 by 24
        // layout and invoked by hand; the stub painter counts 11 fills.
        open.hierarchy.ElementAt(0).layout = new Rect(0, 0, 24, 24);
        open.hierarchy.ElementAt(0).generateVisualContent.Invoke(icon);
        Assert.Equal(11, icon.painter2D.Fills);
        open.Click();
        var viewer = root.Named("actionlink-kit-viewer");
        // The gk_away file is shown as the tab "GK away", after Home.
        Assert.Equal(new[] { "Home", "GK away" }, TabTexts(viewer));
        var stage = viewer.Below().Single(e => e.resolvedStyle.backgroundImage.renderTexture is not null);
        // Renders is counted by the stub Camera.Render, so more than three shows the stage camera
        // keeps rendering into the viewer's texture frame after frame.
        Assert.True(RunUntil(() => stage.resolvedStyle.backgroundImage.renderTexture.Renders > 3));
        Keyboard.current.escapeKey.Press();
        RunUntil(() => false, 0.1f);
        Assert.Null(root.Named("actionlink-kit-viewer"));
    }

    internal static string[] TabTexts(VisualElement viewer) =>
        viewer.Below().OfType<Button>().Where(b => b.style.marginTop.value == 3).Select(b => b.text).ToArray();

    [Fact]
    public void Game_kits_load_through_the_game_and_carry_the_official_badge()
    {
        var licensed = new Texture2D(32, 32) { name = "licensed home" };
        GameKit(7001, KitType.HOME, licensed);
        var emblem = new Texture2D(2, 1) { name = "feature1_logo" };
        // The emblem is 2 by 1, black then white; the badge emblem must come out with its dark
        // pixel as opaque ink (59, 42, 7) and its white pixel fully transparent.
        emblem.SetPixels32(new[] { new Color32(0, 0, 0, 255), new Color32(255, 255, 255, 255) });
        var (_, tile, pictures) = Card(7001);
        Assert.True(RunUntil(() => pictures[0].image is RenderTexture));
        // Kit comes back as the very texture object registered through GameKit, loaded under the
        // path logged next.
        Assert.Same(licensed, GameKits.Get(7001, "home"));
        Assert.True(Logged("loading the game's kit 'licensed/kits/team/7001/home'"));
        Assert.Equal("game kit Away", pictures[1].image.name);
        var badge = tile.Named("actionlink-kit-official");
        Assert.Equal(DisplayStyle.Flex, badge.resolvedStyle.display);
        var ink = tile.Named("emblem").resolvedStyle.backgroundImage.texture.GetPixels32();
        Assert.Equal((59, 42, 7, 255, 0), (ink[0].r, ink[0].g, ink[0].b, ink[0].a, ink[1].a));
    }

    [Fact]
    public void Full_view_wears_the_head_of_the_first_squad_player_who_has_one()
    {
        Tree(8101, 8102, 8103, 8104);
        // Only 8103 and 8104 get head files, so the captain 8101 and player 8102 have none; the
        // full view must pick 8103 and log that the captain lacks a head.
        WriteHead(8103);
        WriteHead(8104);
        Host.WriteKits("pack", 8001, "home");
        var (_, tile, pictures) = Card(8001);
        Assert.True(RunUntil(() => pictures[0].image is RenderTexture));
        ButtonIn(tile, 0).Click();
        Assert.True(RunUntil(() => Logged("full view: head of player 8103"), 40f));
        Assert.True(Logged("captain 8101 of club 8001 has no head"));
    }

    [Fact]
    public void Fabric_finish_shades_a_copy_of_each_kit_from_the_models_folder()
    {
        Host.WriteKits("pack", 9001, "home");
        var (_, _, pictures) = Card(9001);
        Assert.True(RunUntil(() => pictures[0].image is RenderTexture));
        Assert.False(Logged("missing from"));
        // Most recently created texture with this name is taken; every pixel of the fabric copy
        // must be (200, 40, 0, 255), and nothing may be logged as missing.
        var shaded = Resources.FindObjectsOfTypeAll(Il2CppType.Of<Texture2D>()).Last(t => t.name == "home.png (fabric)").TryCast<Texture2D>();
        Assert.All(shaded.GetPixels32(), p => Assert.Equal((200, 40, 0, 255), (p.r, p.g, p.b, p.a)));
    }

    [Fact]
    public void Look_settings_reach_the_studio_and_the_card_within_a_second()
    {
        Host.WriteKits("pack", 10001, "home");
        var (_, tile, pictures) = Card(10001);
        Assert.True(RunUntil(() => pictures[0].image is RenderTexture));
        File.WriteAllText(LookFile, "userKitBrightness=0.5\nkitBrightness=bright\nlightPreset=night\ncardSpin=true\ncardSpinSeconds=4\n");
        var kit = Resources.FindObjectsOfTypeAll(Il2CppType.Of<Material>()).Last(m => m.name == "ActionLink kit").TryCast<Material>();
        // userKitBrightness=0.5 must reach the kit material's red channel within 1.2 seconds,
        // while the unreadable kitBrightness value is only logged.
        Assert.True(RunUntil(() => kit.GetColor("_BaseColor").r == 0.5f, 1.2f));
        Assert.True(Logged("kitBrightness=bright not understood"));
        Assert.Equal(0.9f, Named<Light>("main light").intensity);
        // Spin angle, worked: with cardSpinSeconds=4 and unscaledTime 5, (5 % 4)/4 is 0.25, so the
        // pivot should sit at 90° about y; quaternion y parts are compared to three decimals.
        var turn = Quaternion.Euler(0, 360f * (UnityEngine.Time.unscaledTime % 4f) / 4f, 0);
        var pivot = Named<Transform>("shirt pivot").localRotation;
        Assert.Equal(turn.y, pivot.y, 3);
        // Turning cardKits3D off must return the game's pictures, and a cardModel written to the
        // file must show on the model button within 1.6 seconds.
        File.WriteAllText(LookFile, "cardKits3D=false\ncardModel=mannequin\n");
        Assert.True(RunUntil(() => pictures[0].image.name == "game kit Home", 1.2f));
        var model = ButtonIn(tile, 1);
        Assert.True(RunUntil(() => model.text == "Mannequin", 1.6f));
        File.WriteAllText(LookFile, "cardKits3D=false\ncardModel=original\n");
        Assert.True(RunUntil(() => model.text == "Original", 1.6f));
        model.Click();
        // A press from Original goes to eKit and leaves cardModel=ekit as the file's last line.
        Assert.Equal(("eKit", "cardModel=ekit"), (model.text, File.ReadAllLines(LookFile)[^1]));
    }

    internal static T Named<T>(string name) where T : Component =>
        Resources.FindObjectsOfTypeAll(Il2CppType.Of<T>()).Last(c => c.TryCast<T>().gameObject.name == name).TryCast<T>();

    [Fact]
    public void Live_console_answers_the_console_file_in_the_out_file()
    {
        Tree(11101, 11102, 11103);
        Host.Load();
        // The .on file must exist for the console to read commands; the loop waits up to 15
        // seconds for the P1 answer to appear in the out file before reading the rest.
        File.WriteAllText(Path.Combine(Paths.BepInExRootPath, "actionlink_console.on"), "");
        File.WriteAllLines(Path.Combine(Paths.BepInExRootPath, "actionlink_console.txt"), new[]
        {
            "anchors", "tree Club 1", "bindabs screen.site-variables.Club.MainTeam.Captain.UniqueId", "bind Club MainTeam.Captain",
            "peruid Club MainTeam.Players 2", "list Club MainTeam", "span a.b", "bind", "bind nowhere x", "frobnicate",
        });
        var output = Path.Combine(Paths.BepInExRootPath, "actionlink_console_out.txt");
        Assert.True(RunUntil(() => File.Exists(output) && File.ReadAllText(output).Contains("P1.UniqueId] -> 11103"), 15f));
        var said = File.ReadAllText(output);
        // Covers each command kind: bare "bind" must report an IndexOutOfRangeException as an
        // error line, "bind nowhere x" finds no node, "span" lists two ways, "list" on a team
        // reports it is not a list, and an unknown word is rejected.
        foreach (var line in new[]
        {
            "  screen.site-variables.Club = ClubReference [ClubReference]",
            "  screen.site-variables.Club = ClubReference [ClubReference] (callbacks 0, alias no)",
            "  [screen.site-variables.Club.MainTeam.Captain.UniqueId] -> 11101 [Int64]",
            "bound at screen.site-variables.Club",
            "  [screen.site-variables.Club + MainTeam.Captain] -> Player [Player]",
            "  2 items", "  [1] Player [Player]", "[ActionLinkConsole.P0.UniqueId] -> 11102 [Int64]",
            "  not a list yet: Team [Team]",
            "  way 0: 'a.b'", "  way 1: 'a.b'",
            "error: IndexOutOfRangeException", "no node matches", "unknown command",
        })
            Assert.Contains(line, said);
    }

    [Fact]
    public void Card_shows_the_updaters_restart_notice_in_the_games_language()
    {
        TranslationManager.CurrentLanguage = "pt-BR";
        var (_, tile, _) = Card(12001);
        // Restart notice is the tile's last Label: hidden until InstalledPendingRestart holds a
        // version, shown with that version in Portuguese, and hidden again when it is set back to
        // null.
        var notice = tile.Below().OfType<Label>().Last();
        Assert.Equal(DisplayStyle.None, notice.resolvedStyle.display);
        PluginAutoUpdater.InstalledPendingRestart = "1.3.0";
        Assert.True(RunUntil(() => notice.resolvedStyle.display == DisplayStyle.Flex));
        Assert.Equal("Versão 1.3.0 instalada: reinicie o jogo", notice.text);
        PluginAutoUpdater.InstalledPendingRestart = null;
        Assert.True(RunUntil(() => notice.resolvedStyle.display == DisplayStyle.None));
    }

    [Fact]
    public void Card_badge_and_viewer_speak_the_games_language()
    {
        TranslationManager.CurrentLanguage = "zh-CN";
        GameKit(13001, KitType.HOME, new Texture2D(8, 8));
        Host.WriteKits("pack", 13001, "away");
        var (root, tile, pictures) = Card(13001);
        Assert.True(RunUntil(() => pictures[0].image is RenderTexture && pictures[1].image is RenderTexture));
        // With zh-CN, the model button's tooltip, the bold badge label, the viewer's tabs, title,
        // studio label and controls hint must all come out in Chinese.
        Assert.Equal("卡片球衣所用的模型（点击切换）", ButtonIn(tile, 1).tooltip);
        var label = tile.Named("actionlink-kit-official").Below().OfType<TextElement>().Single();
        Assert.Equal(("官方", FontStyle.Bold), (label.text, label.style.unityFontStyleAndWeight.value));
        ButtonIn(tile, 0).Click();
        var viewer = root.Named("actionlink-kit-viewer");
        Assert.Equal(new[] { "主场", "客场" }, TabTexts(viewer));
        var texts = viewer.Below().OfType<TextElement>().Select(t => t.text).ToList();
        Assert.Contains("俱乐部球衣", texts);
        Assert.Contains("影棚", texts);
        Assert.Contains("拖动旋转 · 滚轮缩放 · 双击复位 · Esc 关闭", texts);
        TranslationManager.CurrentLanguage = null;
        // A null language gives English, and the full name "Português" is accepted as well as the
        // "pt-BR" code.
        Assert.Equal("Club kits", Texts.Current.Title);
        TranslationManager.CurrentLanguage = "Português";
        Assert.Equal("Oficial", Texts.Current.Official);
    }
}
