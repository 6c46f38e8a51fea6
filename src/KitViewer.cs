/*
 * Shows one club's kit as a modal overlay. The kit is drawn by `KitStudio` into a `RenderTexture`
 * that serves as the background image of the stage element. `Open` builds the element tree, adds
 * one tab for each kit kind the club has, and selects a starting tab. `Select` then loads that
 * kind's texture and sets its badge. `Tick` must run every frame while the viewer is open: it
 * closes on Escape or a click outside the card, handles wheel zoom, drag rotation and double-click
 * reset, turns the kit when idle, and asks the studio to re-render. `Close` drops the elements but
 * keeps the render texture for the next opening.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace FMActionLink.Kits;

/// <summary>A club's full kit, large, turning slowly, on a dimmed screen. Goalkeeper shirts use the keeper model.</summary>
internal sealed class KitViewer
{
    /// <summary>
    /// The stage is drawn at 520 panel units, while the kit is rendered at 768 pixels, so the image
    /// is scaled down to fit.
    /// </summary>
    private const int StageSize = 520;
    private const int TargetSize = 768;
    private const float TurnDegreesPerSecond = 30f;
    private const float DragDegreesPerPixel = 0.45f;
    /// <summary>
    /// The automatic turn waits this long after the last drag before it starts again.
    /// </summary>
    private const float ResumeAfterSeconds = 2f;
    private const float MaxZoom = 3f;
    /// <summary>
    /// Each wheel notch multiplies the zoom by this factor, within 1 to `MaxZoom`: two notches from
    /// 1 give 1.3225.
    /// </summary>
    private const float ZoomPerNotch = 1.15f;
    /// <summary>
    /// Two presses on the stage within this many seconds reset the zoom and focus.
    /// </summary>
    private const float DoubleClickSeconds = 0.3f;

    /// <summary>Outfield players first: home, away, third; then the goalkeeper's.</summary>
    private static readonly (string Kind, StudioView View)[] Tabs =
    {
        ("home", StudioView.Player), ("away", StudioView.Player), ("third", StudioView.Player),
        ("gk_home", StudioView.Goalkeeper), ("gk_away", StudioView.Goalkeeper), ("gk_third", StudioView.Goalkeeper),
    };

    private static readonly Color TextColour = new(0.90f, 0.92f, 0.95f, 1f);
    private static readonly Color SecondaryText = new(0.62f, 0.67f, 0.74f, 1f);
    private static readonly Color CardColour = new(0.075f, 0.10f, 0.135f, 0.98f);
    private static readonly Color Edge = new(1f, 1f, 1f, 0.08f);
    private static readonly Color TabSelected = new(1f, 1f, 1f, 0.12f);
    private static readonly Color TabHover = new(1f, 1f, 1f, 0.06f);

    /// <summary>
    /// Besides textures and rendering, the studio holds the lighting and model choices; only the
    /// lighting is reset on `Open`.
    /// </summary>
    private readonly KitStudio studio;

    private VisualElement backdrop;
    private VisualElement card;
    private VisualElement stage;
    private VisualElement badge;
    private Button lightButton;
    private Button modelButton;
    private readonly List<(Button Tab, string Kind, StudioView View)> tabs = new();

    /// <summary>
    /// Centre of the view in stage space (-1..1, y up), kept by `ClampFocus` within ±(1 − 1/zoom).
    /// </summary>
    private Vector2 focus;
    /// <summary>
    /// Kept across `Close` and reused; it is replaced only when `RenderTextures.IsAlive` reports it
    /// gone.
    /// </summary>
    private RenderTexture target;
    private long club;
    private string kind;
    private StudioView view;
    private Texture2D kit;
    /// <summary>
    /// Degrees; drag and automatic turn add to it without wrapping.
    /// </summary>
    private float angle;
    private float lastMouseX;
    private bool dragging;
    /// <summary>
    /// Starting at -100 lets the automatic turn begin at once and keeps the first click from
    /// counting as a double click.
    /// </summary>
    private float lastDragAt = -100f;
    private float zoom = 1f;
    private float lastClickAt = -100f;

    public KitViewer(KitStudio studio) => this.studio = studio;

    /// <summary>
    /// Open means the backdrop is attached to a panel. If the root is removed elsewhere, this
    /// reports closed even though the fields are still set.
    /// </summary>
    public bool IsOpen => backdrop?.panel is not null;
    public Texture2D CurrentKit => IsOpen ? kit : null;

    /// <summary>Opens the viewer on this club, starting at its home shirt.</summary>
    public void Open(VisualElement root, long clubId, string firstKind = "home")
    {
        // Closing first means a second `Open` replaces the overlay rather than stacking another.
        Close();
        club = clubId;
        angle = 0f;
        zoom = 1f;
        focus = Vector2.zero;
        studio.ViewerLighting = studio.ConfiguredPreset; // each opening starts at the chosen default

        // `NewTarget` can return null; the stage then has no image until `Tick` manages to create
        // one.
        if (target is null) target = NewTarget();

        backdrop = new VisualElement { name = "actionlink-kit-viewer" };
        backdrop.style.position = Position.Absolute;
        // Fills the root, so the dimmed area catches clicks outside the card.
        backdrop.style.left = backdrop.style.top = backdrop.style.right = backdrop.style.bottom = 0;
        backdrop.style.backgroundColor = new Color(0, 0, 0, 0.6f);
        backdrop.style.alignItems = Align.Center;
        backdrop.style.justifyContent = Justify.Center;

        card = new VisualElement();
        card.style.backgroundColor = CardColour;
        card.style.paddingLeft = card.style.paddingRight = 16;
        card.style.paddingTop = 12;
        card.style.paddingBottom = 14;
        Round(card, 8);
        Border(card, Edge);
        backdrop.hierarchy.Add(card);

        var words = Texts.Current;
        var head = new VisualElement { style = { flexDirection = FlexDirection.Row, alignItems = Align.Center } };
        var name = new Label(words.Title);
        name.style.color = TextColour;
        name.style.fontSize = 16;
        name.style.unityFontStyleAndWeight = FontStyle.Bold;
        name.style.flexGrow = 1;
        head.hierarchy.Add(name);
        modelButton = PlainButton(ModelName(), 12);
        modelButton.tooltip = Texts.ModelWords.ViewerTooltip;
        modelButton.style.backgroundColor = TabHover;
        modelButton.style.paddingLeft = modelButton.style.paddingRight = 10;
        modelButton.style.paddingTop = modelButton.style.paddingBottom = 4;
        modelButton.style.marginRight = 6;
        Round(modelButton, 6);
        // `Support` wraps the managed lambda as an Il2Cpp `Action`, which the Il2Cpp
        // `Button.clicked` event requires.
        modelButton.clicked += Support(() =>
        {
            // `Open` does not reset this flag, so the model choice carries over to later openings.
            // `Tick` passes it to `Render` every frame.
            studio.ViewerOriginal = !studio.ViewerOriginal;
            modelButton.text = ModelName();
            KitsPlugin.Logger.LogInfo($"[Kits] full view model: {(studio.ViewerOriginal ? "original" : "ekit")}");
        });
        head.hierarchy.Add(modelButton);
        lightButton = PlainButton(LightName(), 12);
        lightButton.tooltip = Texts.Viewer.LightTooltip;
        lightButton.style.backgroundColor = TabHover;
        lightButton.style.paddingLeft = lightButton.style.paddingRight = 10;
        lightButton.style.paddingTop = lightButton.style.paddingBottom = 4;
        lightButton.style.marginRight = 6;
        Round(lightButton, 6);
        lightButton.clicked += Support(NextLight);
        head.hierarchy.Add(lightButton);
        var close = PlainButton("×", 20);
        close.clicked += Support(Close);
        head.hierarchy.Add(close);
        card.hierarchy.Add(head);

        stage = new VisualElement { pickingMode = PickingMode.Position };
        stage.style.width = StageSize;
        stage.style.height = StageSize;
        stage.style.marginTop = 6;
        if (target is not null)
            stage.style.backgroundImage = new StyleBackground(Background.FromRenderTexture(target));
        card.hierarchy.Add(stage);

        badge = OfficialBadge.Create(words.OfficialKit, 1.2f);
        badge.style.position = Position.Absolute;
        badge.style.top = 10;
        badge.style.right = 10;
        stage.hierarchy.Add(badge);

        var strip = new VisualElement { style = { flexDirection = FlexDirection.Row, flexWrap = Wrap.Wrap, width = StageSize, justifyContent = Justify.Center, marginTop = 8 } };
        tabs.Clear();
        foreach (var (tabKind, tabView) in Tabs)
        {
            // A kind gets a tab only if `KitIndex` or `GameKits` has it. A club with neither gets
            // no tabs, so `Select` never runs and nothing renders.
            if (KitIndex.Find(clubId, tabKind) is null && !GameKits.Has(clubId, tabKind)) continue;
            var tab = PlainButton(Texts.Tab(words, tabKind), 12);
            tab.style.paddingLeft = tab.style.paddingRight = 8;
            tab.style.paddingTop = tab.style.paddingBottom = 5;
            tab.style.marginLeft = tab.style.marginRight = tab.style.marginTop = 3;
            Round(tab, 6);
            tab.clicked += Support(() => Select(tabKind, tabView));
            strip.hierarchy.Add(tab);
            tabs.Add((tab, tabKind, tabView));
        }
        card.hierarchy.Add(strip);

        var hint = new Label(Texts.Viewer.Hint);
        hint.style.color = SecondaryText;
        hint.style.fontSize = 11;
        hint.style.alignSelf = Align.Center;
        hint.style.marginTop = 6;
        card.hierarchy.Add(hint);

        // Attaching the backdrop is what makes `IsOpen` true.
        root.hierarchy.Add(backdrop);

        // `Find` returns a default tuple with a null `Tab` when nothing matches, so the first
        // available tab is used instead.
        var first = tabs.Find(t => t.Kind == firstKind);
        if (first.Tab is null && tabs.Count > 0) first = tabs[0];
        if (first.Tab is not null) Select(first.Kind, first.View);
        KitsPlugin.Logger.LogInfo($"[Kits] full view opened: club {clubId}, {tabs.Count} kits");
    }

    public void Close()
    {
        backdrop?.RemoveFromHierarchy();
        backdrop = card = stage = badge = null;
        lightButton = null;
        tabs.Clear();
        // Dropping the kit keeps `CurrentKit` null until the next `Select`; the render texture
        // stays for reuse.
        kit = null;
        // Reset so that a drag held during closing does not rotate the kit on the next opening.
        dragging = false;
    }

    private void Select(string newKind, StudioView newView)
    {
        kind = newKind;
        view = newView;
        // The studio's texture comes first and the game's kit is the fallback. If both are null,
        // `Tick` retries each frame.
        kit = studio.KitTexture(club, kind) ?? GameKits.Get(club, kind);
        badge.style.display = ClubKits.IsOfficial(club, kind) ? DisplayStyle.Flex : DisplayStyle.None;
        OfficialBadge.Refresh(badge);
        foreach (var (tab, tabKind, _) in tabs)
            tab.style.backgroundColor = tabKind == kind ? TabSelected : new Color(0, 0, 0, 0);
    }

    private void NextLight()
    {
        var count = Enum.GetValues(typeof(LightPreset)).Length;
        // Wraps around by counting the enum's values, which relies on their being numbered 0 to
        // count−1. With five values, 4 steps to (4+1)%5 = 0.
        studio.ViewerLighting = (LightPreset)(((int)studio.ViewerLighting + 1) % count);
        if (lightButton is not null) lightButton.text = LightName();
        KitsPlugin.Logger.LogInfo($"[Kits] full view lighting: {studio.ViewerLighting}");
    }

    private string ModelName() => studio.ViewerOriginal ? Texts.ModelWords.Original : "eKit";

    private string LightName()
    {
        var words = Texts.Viewer;
        // Any value not matched here, including `Studio`, shows the `Studio` word.
        return studio.ViewerLighting switch
        {
            LightPreset.Day => words.Day,
            LightPreset.Night => words.Night,
            LightPreset.Soft => words.Soft,
            LightPreset.Dramatic => words.Dramatic,
            _ => words.Studio,
        };
    }

    private void ZoomAt(float notches, Vector2 cursor)
    {
        var next = Mathf.Clamp(zoom * Mathf.Pow(ZoomPerNotch, notches), 1f, MaxZoom);
        // At either limit nothing changes, so the focus does not drift while the wheel keeps
        // turning.
        if (Mathf.Approximately(next, zoom)) return;
        // Keep the point under the cursor where it is: focus moves toward it as the view closes in.
        focus += cursor * (1f / zoom - 1f / next);
        // Example: zoom from 1 to 1.15 with the cursor at (1, 0) moves focus.x by 1 × (1 − 0.8696)
        // = 0.1304.
        zoom = next;
        ClampFocus();
    }

    /// <summary>The frame never leaves the cloth, at any level of zoom.</summary>
    private void ClampFocus()
    {
        // At zoom 1 the limit is 0, so the focus is pinned to the centre; at zoom 3 it is ±0.667.
        var limit = 1f - 1f / zoom;
        focus = new Vector2(Mathf.Clamp(focus.x, -limit, limit), Mathf.Clamp(focus.y, -limit, limit));
    }

    /// <summary>The cursor in the same space <see cref="KitStudio.Render"/> reads: x and y in -1..1,
    /// y up, measured from the centre of the stage.</summary>
    private Vector2 CursorOnStage(Vector2 screen)
    {
        // Input System screen y grows upward, while panel y grows downward, hence the flip before
        // converting.
        var panel = RuntimePanelUtils.ScreenToPanel(stage.panel, new Vector2(screen.x, Screen.height - screen.y));
        var bounds = stage.worldBound;
        // The left edge maps to -1 and the right to +1; the top maps to +1 and the bottom to -1.
        return new Vector2((panel.x - bounds.xMin) / bounds.width * 2f - 1f,
            1f - (panel.y - bounds.yMin) / bounds.height * 2f);
    }

    public void Tick()
    {
        // The owner must call this every frame; it does nothing while the viewer is closed.
        if (!IsOpen) return;
        var keyboard = Keyboard.current;
        // Returns straight after closing, because the elements used below are now null.
        if (keyboard?.escapeKey.wasPressedThisFrame == true) { Close(); return; }

        var mouse = Mouse.current;
        if (mouse is not null)
        {
            var position = mouse.position.ReadValue();
            var mouseX = position.x;
            if (mouse.leftButton.wasPressedThisFrame)
            {
                if (Over(stage))
                {
                    // Uses unscaled time, so the double click and the turn still work when the
                    // game's time scale is changed.
                    if (Time.unscaledTime - lastClickAt < DoubleClickSeconds)
                    {
                        zoom = 1f;
                        focus = Vector2.zero;
                    }
                    lastClickAt = Time.unscaledTime;
                    dragging = true;
                    lastMouseX = mouseX;
                }
                else if (!Over(card)) { Close(); return; }
            }

            if (Over(stage))
            {
                var scroll = mouse.scroll.ReadValue().y;
                // One notch is 120 scroll units. Any smaller non-zero value still counts as one
                // notch: 240 gives 2, and 1 gives 1.
                if (scroll != 0f) ZoomAt(Mathf.Sign(scroll) * Mathf.Max(1f, Mathf.Abs(scroll) / 120f), CursorOnStage(position));
            }

            if (dragging)
            {
                if (mouse.leftButton.isPressed)
                {
                    // Only horizontal movement turns the kit: 100 pixels of drag is 45 degrees.
                    angle += (mouseX - lastMouseX) * DragDegreesPerPixel;
                    lastMouseX = mouseX;
                    lastDragAt = Time.unscaledTime;
                }
                else dragging = false;
            }

            // Hover shading skips the selected tab so its highlight stays.
            foreach (var (tab, tabKind, _) in tabs)
                if (tabKind != kind)
                    tab.style.backgroundColor = Over(tab) ? TabHover : new Color(0, 0, 0, 0);
        }

        // The kit turns by itself at 30°/s, but only when not dragging, at zoom 1 (within 1.01),
        // and 2 seconds after the last drag.
        if (!dragging && zoom <= 1.01f && Time.unscaledTime - lastDragAt > ResumeAfterSeconds)
            angle += TurnDegreesPerSecond * Time.unscaledDeltaTime;

        // Retries loading in case the texture was not ready when `Select` ran.
        if (kit == null && kind != null) kit = studio.KitTexture(club, kind) ?? GameKits.Get(club, kind);
        if (kit != null)
        {
            // Recreates the target if it has been lost; `NewTarget` also rebinds the stage
            // background.
            if (!RenderTextures.IsAlive(target)) target = NewTarget();
            // The stage is repainted only when `Render` reports that it drew.
            if (target != null && studio.Render(kit, target, angle, view, zoom, focus, studio.ViewerOriginal)) stage.MarkDirtyRepaint();
        }
    }

    private RenderTexture NewTarget()
    {
        // Frees the previous texture first; on the first call `target` is still null.
        RenderTextures.SafeDestroy(target);
        try
        {
            // A 24-bit depth buffer and 4× MSAA. `DontUnloadUnusedAsset` keeps the texture through
            // unused-asset unloads.
            var made = new RenderTexture(TargetSize, TargetSize, 24)
            {
                name = "ActionLink full kit",
                antiAliasing = 4,
                hideFlags = HideFlags.DontUnloadUnusedAsset,
            };
            made.Create();
            // If creation fails, the method returns null so the callers skip rendering instead of
            // drawing into an invalid texture.
            if (!made.IsCreated())
            {
                RenderTextures.SafeDestroy(made);
                return null;
            }
            // When the viewer is open, the stage is pointed at the new texture.
            if (stage is not null)
                stage.style.backgroundImage = new StyleBackground(Background.FromRenderTexture(made));
            return made;
        }
        catch (Exception caught)
        {
            KitsPlugin.Logger.LogWarning($"[Kits] full view texture could not be made: {caught.GetType().Name}: {caught.Message}");
            return null;
        }
    }

    private static bool Over(VisualElement element)
    {
        var mouse = Mouse.current;
        // A null element, or one not attached to a panel, never counts as under the mouse.
        if (mouse is null || element?.panel == null) return false;
        var position = mouse.position.ReadValue();
        var panel = RuntimePanelUtils.ScreenToPanel(element.panel, new Vector2(position.x, Screen.height - position.y));
        return element.worldBound.Contains(panel);
    }

    private static Button PlainButton(string text, int fontSize)
    {
        var button = new Button { text = text };
        // Removing the default classes drops Unity's button styling, so the inline styles alone
        // set the look.
        button.ClearClassList();
        button.style.backgroundColor = new Color(0, 0, 0, 0);
        button.style.color = TextColour;
        button.style.fontSize = fontSize;
        button.style.borderLeftWidth = button.style.borderRightWidth = 0;
        button.style.borderTopWidth = button.style.borderBottomWidth = 0;
        button.style.paddingLeft = button.style.paddingRight = 6;
        return button;
    }

    private static void Round(VisualElement element, float radius)
    {
        element.style.borderTopLeftRadius = element.style.borderTopRightRadius = radius;
        element.style.borderBottomLeftRadius = element.style.borderBottomRightRadius = radius;
    }

    private static void Border(VisualElement element, Color colour)
    {
        element.style.borderLeftWidth = element.style.borderRightWidth = element.style.borderTopWidth = element.style.borderBottomWidth = 1f;
        element.style.borderLeftColor = element.style.borderRightColor = element.style.borderTopColor = element.style.borderBottomColor = colour;
    }

    private static Il2CppSystem.Action Support(Action action) => DelegateSupport.ConvertDelegate<Il2CppSystem.Action>(action);
}
