/*
 * Runs the kit plugin against a simulated game host and checks the rules its jobs depend on. The
 * rules covered are kit lookup across folders, working out the club, sizing the render textures,
 * reading head and mannequin meshes, baking the fabric shading, the look file, giving up on game
 * kits, the 3D viewer's controls, choosing the club face and the asf card layout. Each test writes
 * its inputs to disk or builds UI elements through the host. It then drives frames with RunUntil
 * or manual frames and asserts on the results or on log lines.
 */
using BepInEx;
using FMActionLink.Kits;
using Il2CppInterop.Runtime;
using SI.Core;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Kits.Tests;

/// <summary>The rules, branches and error paths the jobs rest on.</summary>
public class RuleTests : PluginTest
{
    [Fact]
    public void Index_prefers_earlier_folders_skips_missing_pictures_and_rereads_a_changed_config()
    {
        // A second host adds a graphics folder that is registered after the first host's folders
        // are loaded, so it ranks later in the index.
        var later = new Host();
        later.WriteKits("pack", 20001, "home", "away");
        Host.WriteKits("pack", 20001, "home", "THIRD");
        // The first pack's third kit is left with a config entry but no picture, so 20001 should
        // have no third kit at all.
        File.Delete(Path.Combine(Host.Graphics, "pack", "THIRD.png"));
        Host.WriteKits("other", 20002, "THIRD");
        Host.Load();
        ResourcesSubsystem.RegisterLocalPath(later.Graphics);
        KitIndex.Build();
        Assert.Equal(Path.Combine(Host.Graphics, "pack", "home.png"), KitIndex.Find(20001, "home"));
        Assert.Equal(Path.Combine(later.Graphics, "pack", "away.png"), KitIndex.Find(20001, "away"));
        // The lookups are case-insensitive: "third" finds the kit written as "THIRD", but only in
        // the pack whose picture still exists.
        Assert.Null(KitIndex.Find(20001, "third"));
        Assert.NotNull(KitIndex.Find(20002, "third"));
        // Emptying the first pack's config should trigger a reread, after which home falls through
        // to the later folder.
        File.WriteAllText(Path.Combine(Host.Graphics, "pack", "config.xml"), "<record></record>");
        Assert.True(RunUntil(() => KitIndex.Find(20001, "home") == Path.Combine(later.Graphics, "pack", "home.png"), 20f));
    }

    [Fact]
    public void Club_comes_from_the_id_text_or_else_from_a_picture_address()
    {
        Host.WriteKits("pack", 20101, "home");
        Host.WriteKits("other", 20102, "home");
        // The first card carries the club id in its text, so its kit can be matched directly.
        var (_, tile, pictures) = Card(20101, "(编号：20101)");
        Assert.True(RunUntil(() => pictures[0].image?.name == "ActionLink kit 20101 home"));
        // The first tile is hidden so that only the second card is live; that card's text has no
        // id, so the club must come from the picture address.
        tile.style.display = DisplayStyle.None;
        var (_, _, second) = Host.ShowCard(20102, "Club details");
        Assert.True(RunUntil(() => second[0].image?.name == "ActionLink kit 20102 home"));
        Assert.True(Logged("2D kit picture address: 'kits/team/20102/home'"));
    }

    [Fact]
    public void Textures_follow_the_pictures_size_and_wait_for_a_layout()
    {
        Host.WriteKits("pack", 20201, "home", "away", "third");
        Host.Load();
        var (_, _, pictures) = Host.ShowCard(20201);
        // The expected sizes fit twice the layout size with the longer side capped at 1024:
        // 600×400 gives 1200×800, which scales to 1024×683 (400·1024/600 ≈ 682.7), and 300×300
        // gives 600×600.
        pictures[0].layout = new Rect(10, 10, 600, 400);
        pictures[1].layout = new Rect(10, 10, 20, 20);
        pictures[2].layout = new Rect(10, 10, 300, 300);
        Assert.True(RunUntil(() => pictures[0].image is RenderTexture && pictures[2].image is RenderTexture));
        Assert.Equal((1024, 683), (pictures[0].image.width, pictures[0].image.height));
        Assert.Equal((600, 600), (pictures[2].image.width, pictures[2].image.height));
        // The 20×20 picture never gets a usable size, so after the wait it keeps the game's own
        // away texture.
        Assert.True(RunUntil(() => Logged("a kit picture never got a size"), 20f));
        Assert.Equal("game kit Away", pictures[1].image.name);
    }

    [Fact]
    public void Head_files_turn_their_winding_to_the_normals_and_shift_hair_and_eyes_by_the_bone()
    {
        Paths.SetGameRoot(Host.Game);
        var square = new[] { new Vector3(0, 0, 0), new Vector3(1, 0, 0), new Vector3(1, 1, 0), new Vector3(0, 1, 0) };
        // The declared normal is −z, while every triangle listed winds toward +z, so all four
        // triangles are expected to come back reversed.
        WriteHead(20301, square, new Vector3(0, 0, -1), new[] { 0, 1, 2, 0, 2, 3, 0, 1, 3, 1, 2, 3 }, new Vector3(1, 2, 3));
        var folder = Path.Combine(Host.Game, "heads2");
        File.WriteAllText(Path.Combine(folder, "20301.cfg"), "hair_color=#FF0000\neye_l=0.5,0,0\neye_r=-0.5,0,0\neye_s=2\n");
        foreach (var file in new[] { "20301_hair.skin", "_eye.bin" })
            using (var w = new BinaryWriter(File.Create(Path.Combine(folder, file))))
            {
                // The hair and the shared eye file each hold three ints, then three vertices of
                // eight floats (position, a +z normal, two zeros), then three uint indices.
                w.Write(3); w.Write(3); w.Write(0);
                foreach (var p in square.Take(3))
                    foreach (var f in new[] { p.x, p.y, p.z, 0f, 0f, 1f, 0f, 0f }) w.Write(f);
                foreach (var t in new[] { 0, 1, 2 }) w.Write((uint)t);
            }
        foreach (var file in new[] { "20301_hair.png", "_eye.png" })
            File.WriteAllBytes(Path.Combine(folder, file), Png.Plain(4, 4, 20, 20, 20));
        var head = PlayerHeads.Get(20301);
        Assert.Equal(new[] { 0, 2, 1, 0, 3, 2, 0, 3, 1, 1, 3, 2 }, head.Face.triangles.ToArray());
        // The hair is shifted back by the bone (1,2,3), so vertex (1,0,0) becomes (0,−2,−3).
        Assert.Equal(new Vector3(0, -2, -3), head.Hair.vertices[1]);
        // The eyes get the same shift: 0.5−1 = −0.5 and −0.5−1 = −1.5 on x, with y and z at −2 and
        // −3.
        Assert.Equal((new Vector3(-0.5f, -2, -3), new Vector3(-1.5f, -2, -3), 2f), (head.LeftEye, head.RightEye, head.EyeScale));
        Assert.Equal(new Color(1, 0, 0, 1), head.HairColour);
        Assert.Equal((190, 150, 120), (Math.Round(head.Skin.r * 255), Math.Round(head.Skin.g * 255), Math.Round(head.Skin.b * 255)));
        // An id with no written head files must not be reported as present.
        Assert.False(PlayerHeads.Exists(20399));
    }

    [Fact]
    public void Mannequin_shirt_is_read_from_the_obj_in_fans_mirrored_with_its_winding_kept()
    {
        StudioFinish.Prepare();
        Assert.True(RunUntil(() => StudioFinish.MannequinShirt() != null, 20f));
        var shirt = StudioFinish.MannequinShirt();
        var (v, n, t) = (shirt.vertices.ToArray(), shirt.normals.ToArray(), shirt.triangles.ToArray());
        // 72 vertices and 108 indices make 36 triangles.
        Assert.Equal((72, 108), (v.Length, t.Length));
        for (var i = 0; i < t.Length; i += 3)
            Assert.True(Vector3.Dot(Vector3.Cross(v[t[i + 1]] - v[t[i]], v[t[i + 2]] - v[t[i]]), n[t[i]]) > 0);
        // The left edge of the bounds sits at x = −0.5.
        Assert.Equal(-0.5f, shirt.bounds.center.x - shirt.bounds.extents.x, 3);
    }

    [Fact]
    public void Fabric_copy_is_the_kits_pixels_times_the_occlusion_map()
    {
        // This test overwrites the occlusion map shipped beside the plugin, so the finally block
        // restores its bytes.
        var map = Path.Combine(Path.GetDirectoryName(typeof(KitsPlugin).Assembly.Location), "models", "manequim.kit_longa_ao.png");
        var shipped = File.ReadAllBytes(map);
        Host.Load();
        try
        {
            // Top row of the picture 255 and 127, bottom row 0 and 63; Unity keeps rows from the bottom.
            File.WriteAllBytes(map, Png.Encode(2, 2, (x, y) => (9, (byte)(y == 0 ? 255 - 128 * x : 63 * x), 9, 255)));
            // The kit is twice as wide as the map, so each map pixel shades two kit pixels.
            var kit = new Texture2D(4, 2) { name = "striped" };
            kit.SetPixels32(Enumerable.Repeat(new Color32(200, 100, 50, 77), 8).ToArray());
            var shaded = StudioFinish.Baked(kit, StudioFinish.Set.LongSleeves).GetPixels32();
            // The first output row takes the map's bottom row (0, 63) and the second row its top
            // row (255, 127), so red 200 becomes 0, 50, 200 and 100. The map's red and blue are 9
            // throughout, so these values show that only the green channel shades the kit.
            Assert.Equal("0 0 50 50 200 200 100 100", string.Join(" ", shaded.Select(p => p.r)));
            // Pixel 6 is shaded by 127: green 100 becomes 50, blue 50 becomes 25, and alpha 77 is
            // kept.
            Assert.Equal((50, 25, 77), (shaded[6].g, shaded[6].b, shaded[6].a));
        }
        finally { File.WriteAllBytes(map, shipped); }
    }

    [Fact]
    public void Look_file_keeps_defaults_for_bad_values_and_saves_one_line()
    {
        Paths.SetGameRoot(Host.Game);
        var file = Path.Combine(Paths.ConfigPath, "actionlink_kits.cfg");
        StudioLook.Save("cardModel", "original");
        Assert.Equal(new[] { "cardModel=original" }, File.ReadAllLines(file));
        Assert.Equal(CardModel.Original, StudioLook.ReadIfChanged().CardModel);
        // A second read with no change to the file returns null.
        Assert.Null(StudioLook.ReadIfChanged());
        // The commented-out brightness, the non-numeric spin time and "no" for cardKits3D all keep
        // their defaults. The valid preset, skin and mannequin brightness are taken, and 1 still
        // gives Ekit, the same model as with no file.
        File.WriteAllText(file, "# kitBrightness=0.1\ncardSpinSeconds=soon\nlightPreset=Dramatic\ncardModel=1\nskin=asf\ncardKits3D=no\nmannequinBrightness=1.5\n");
        var look = StudioLook.ReadIfChanged();
        Assert.Equal((0.95f, 8f, LightPreset.Dramatic, CardModel.Ekit, "asf", true, 1.5f),
            (look.KitBrightness, look.CardSpinSeconds, look.LightPreset, look.CardModel, look.Skin, look.CardKits3D, look.MannequinBrightness));
        StudioLook.Save("skin", "default");
        // Saving a key that already exists rewrites its own line in place and keeps the other six
        // lines, the comment line included.
        Assert.Equal("skin=default", File.ReadAllLines(file)[4]);
        Assert.Equal(7, File.ReadAllLines(file).Length);
        File.Delete(file);
        Assert.Equal(CardModel.Ekit, StudioLook.ReadIfChanged().CardModel);
    }

    [Fact]
    public void Game_kits_that_never_load_or_load_empty_are_given_up_and_a_club_without_kits_is_diagnosed()
    {
        // The home kit loads as null, and the away kit is held back so that it never finishes
        // loading.
        GameKit(20601, FM.Graphics.GraphicsUtils.KitType.HOME, null);
        ResourcesSubsystem.HeldBack.Add(GameKit(20601, FM.Graphics.GraphicsUtils.KitType.AWAY, new Texture2D(2, 2)));
        Host.Load();
        // Club 20602 has no kits, which should produce the diagnose line checked at the end.
        Host.ShowCard(20602);
        Assert.Null(GameKits.Get(20601, "home"));
        Assert.Null(GameKits.Get(20601, "away"));
        Assert.Null(GameKits.Get(20601, "gk_home"));
        Assert.True(RunUntil(() => Logged("did not load in 15 s"), 20f));
        Assert.True(Logged("'licensed/kits/team/20601/home' finished empty"));
        Assert.False(GameKits.Has(20601, "home") || GameKits.Has(20601, "away"));
        Assert.True(Logged("diagnose club 20602 home: ResolveKitResourceID='kits/team/20602/home' licensed='(none)'"));
    }

    [Fact]
    public void Viewer_turns_by_drag_zooms_by_wheel_resets_on_double_click_and_closes_outside()
    {
        Host.WriteKits("pack", 20701, "home");
        var (root, tile, pictures) = Card(20701);
        Assert.True(RunUntil(() => pictures[0].image is RenderTexture));
        ButtonIn(tile, 0).Click();
        var viewer = root.Named("actionlink-kit-viewer");
        var stage = viewer.Below().Single(e => e.resolvedStyle.backgroundImage.renderTexture is not null);
        viewer.layout = new Rect(0, 0, 1920, 1080);
        // With the stage at (716, 240) and 520 wide, its centre is x 976 and y 500, and 1080 − 580
        // = 500 in the mouse's bottom-up coordinates.
        stage.hierarchy.parent.layout = new Rect(700, 200, 552, 650);
        stage.layout = new Rect(16, 40, 520, 520);
        var mouse = Mouse.current;
        var camera = JobTests.Named<Transform>("camera");
        var pivot = JobTests.Named<Transform>("body pivot");
        float Angle() => 2f * MathF.Atan2(pivot.localRotation.y, pivot.localRotation.w) * 180f / MathF.PI;
        void Frame() => UnityEngine.Time.Frame(1f / 30f);

        mouse.position.Value = new Vector2(976, 580);
        Frame();
        var far = camera.localPosition.z;
        mouse.scroll.Value = new Vector2(0, 120);
        Frame();
        // One wheel step of 120 brings the camera 1.15 times closer.
        Assert.Equal(far / 1.15f, camera.localPosition.z, 3);
        mouse.leftButton.Press(); Frame(); mouse.leftButton.Release(); Frame();
        // Two quick clicks count as a double click and restore the starting distance.
        mouse.leftButton.Press(); Frame(); mouse.leftButton.Release(); Frame();
        Assert.Equal(far, camera.localPosition.z, 3);
        // The pause keeps the next press from being taken as part of another double click.
        RunUntil(() => false, 0.5f);
        mouse.leftButton.Press(); Frame();
        var before = Angle();
        // Dragging 100 pixels to the right turns the body by 45 degrees.
        mouse.position.Value = new Vector2(1076, 580);
        Frame();
        Assert.Equal(before + 45f, Angle(), 2);
        // The turn is kept after release.
        mouse.leftButton.Release(); Frame(); Frame();
        Assert.Equal(before + 45f, Angle(), 2);
        mouse.position.Value = new Vector2(100, 100);
        // A click outside the stage closes the viewer and detaches it from its panel.
        mouse.leftButton.Press(); Frame(); mouse.leftButton.Release();
        Assert.Null(viewer.panel);
    }

    [Fact]
    public void Club_face_is_the_captain_with_a_head_else_nobody()
    {
        Host.Load();
        Tree(20801, 20802);
        WriteHead(20801);
        // The first call only starts the lookup, and the answer arrives on later calls.
        ClubFace.Get(20800);
        // 20801 has a head written, so it becomes the face.
        Assert.True(RunUntil(() => ClubFace.Get(20800) == 20801));
        Tree(20811, 20812, 20813);
        ClubFace.Get(20810);
        // No player of the second club has a head, so the face is 0.
        Assert.True(RunUntil(() => ClubFace.Get(20810) == 0));
        Assert.True(Logged("face of club 20810: nobody of 2 players has a head"));
    }

    [Fact]
    public void Asf_card_takes_the_largest_picture_beside_each_text_and_steps_its_motion()
    {
        Host.Load();
        // The skin must be asf before the card is built so that the asf layout rules apply.
        File.WriteAllText(Path.Combine(Paths.ConfigPath, "actionlink_kits.cfg"), "skin=asf\n");
        Host.WriteKits("pack", 20901, "home", "away", "third");
        var root = new GameObject("asf").AddComponent<UIDocument>().rootVisualElement;
        var block = Host.Add(root, new VisualElement { name = "kits frame" }, new Rect(0, 0, 400, 300));
        Host.Add(block, new Label("(ID: 20901)"), new Rect(0, 0, 100, 20));
        var pictures = new List<VisualElement>();
        foreach (var (slot, i) in Host.Slots.Select((s, i) => (s, i)))
        {
            var box = Host.Add(block, new VisualElement(), new Rect(i * 130, 40, 130, 200));
            Host.Add(box, new Label(slot) { name = slot + "Text" }, new Rect(0, 0, 100, 20));
            // Each box also holds a smaller 40×40 picture, and only the larger 100×120 picture
            // beside the slot text should be replaced.
            Host.Add(box, new VisualElement(), new Rect(0, 20, 40, 40)).SetStylesheetBackground(Background.FromTexture2D(new Texture2D(4, 4)));
            var picture = Host.Add(box, new VisualElement(), new Rect(0, 60, 100, 120));
            picture.SetStylesheetBackground(Background.FromTexture2D(new Texture2D(4, 4) { name = "asf " + slot }));
            pictures.Add(picture);
        }
        Assert.True(RunUntil(() => pictures.All(p => p.resolvedStyle.backgroundImage.renderTexture != null)));
        var repaints = pictures[0].Repaints;
        RunUntil(() => false, 1f);
        // About 15 repaints in one second show that the motion is stepped rather than redrawn
        // every frame.
        Assert.InRange(pictures[0].Repaints - repaints, 14, 16);
        block.style.visibility = Visibility.Hidden;
        // Hiding the block returns the picture to its own texture.
        Assert.True(RunUntil(() => pictures[0].resolvedStyle.backgroundImage.texture?.name == "asf Home"));
    }
}
