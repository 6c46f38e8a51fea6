/*
 * Builds a small gold pill badge as a UI Toolkit element with three children: a full-size painted
 * surface, an emblem slot and a text label. Create adds these children in a fixed order. Refresh
 * finds the emblem by that position, as the second child. The recoloured emblem texture and the
 * font are loaded lazily and cached in static fields shared by every badge. The emblem search is
 * throttled by unscaled time, so Refresh can be called repeatedly until the game's texture is
 * loaded.
 */
using System.IO;
using UnityEngine;
using UnityEngine.UIElements;
using Il2CppInterop.Runtime;

namespace FMActionLink.Kits;

/// <summary>Pill-shaped "official" marker with the game's emblem and a label.</summary>
internal static class OfficialBadge
{
    /// <summary>Pill height at scale 1.</summary>
    public const float Height = 13f;

    private static readonly Color GoldLight = Kit3DIcon.Hex(0xF6DD92), Gold = Kit3DIcon.Hex(0xE9C46A), GoldMid = Kit3DIcon.Hex(0xD4AD4C), GoldDark = Kit3DIcon.Hex(0xB8902F), Ink = Kit3DIcon.Hex(0x3B2A07), Highlight = new(1f, 1f, 1f, 0.55f);
    private const float EmblemSize = 10f, TextSize = 7.5f;
    private const string EmblemName = "feature1_logo", FontFile = "fonts/Inter-Bold.ttf";
    /// <summary>
    /// Cached ink-coloured emblem; stays null until a source texture is found and converted.
    /// </summary>
    private static Texture2D? inkEmblem;
    /// <summary>
    /// Unscaled time before which Emblem will not search again.
    /// </summary>
    private static float nextEmblemSearch;
    private static UnityEngine.TextCore.Text.FontAsset? font;
    /// <summary>
    /// Set on the first Font call, so a missing or failing font is attempted only once.
    /// </summary>
    private static bool fontTried;

    public static VisualElement Create(string tooltip, float scale = 1f)
    {
        var pill = new VisualElement { name = "actionlink-kit-official", tooltip = tooltip, style = { flexDirection = FlexDirection.Row, alignItems = Align.Center, flexShrink = 0, height = Height * scale, paddingLeft = 1.6f * scale, paddingRight = 5f * scale } };
        var surface = new VisualElement { pickingMode = PickingMode.Ignore };
        surface.style.position = Position.Absolute; surface.style.left = 0f; surface.style.top = 0f; surface.style.right = 0f; surface.style.bottom = 0f;
        // The managed lambda is converted for the Il2Cpp callback; it reads surface.contentRect at
        // paint time, so the drawing follows the element's laid-out size.
        surface.generateVisualContent = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<MeshGenerationContext>>(
            new System.Action<MeshGenerationContext>(ctx => DrawPill(ctx.painter2D, surface.contentRect)));
        // Added first so it paints beneath the emblem and label; the emblem must then be child
        // index 1 for Refresh.
        pill.hierarchy.Add(surface);
        var emblem = new VisualElement { name = "emblem", pickingMode = PickingMode.Ignore };
        emblem.style.width = EmblemSize * scale; emblem.style.height = EmblemSize * scale; emblem.style.flexShrink = 0; emblem.style.marginRight = 2.5f * scale;
        pill.hierarchy.Add(emblem);
        var name = Texts.Current.Official;
        var label = new TextElement { text = name, pickingMode = PickingMode.Ignore };
        // Removes the element's default classes, so stylesheet rules aimed at those classes no
        // longer apply to it.
        label.ClearClassList();
        label.style.fontSize = TextSize * scale; label.style.color = Ink; label.style.height = Height * scale;
        label.style.whiteSpace = WhiteSpace.NoWrap; label.style.flexShrink = 0; label.style.unityTextAlign = TextAnchor.MiddleLeft;
        label.style.marginTop = 0f; label.style.marginBottom = 0f; label.style.marginLeft = 0f; label.style.marginRight = 0f;
        label.style.paddingTop = 0f; label.style.paddingBottom = 0f; label.style.paddingLeft = 0f; label.style.paddingRight = 0f;
        // The bundled font is used only for text Texts.IsLatin accepts. Otherwise, or when the
        // font fails to load, the default font is made bold instead.
        var fontAsset = Texts.IsLatin(name) ? Font() : null;
        if (fontAsset != null) label.style.unityFontDefinition = new StyleFontDefinition(FontDefinition.FromSDFFont(fontAsset));
        else label.style.unityFontStyleAndWeight = FontStyle.Bold;
        pill.hierarchy.Add(label);
        // Shows or hides the emblem straight away; callers can call Refresh again later once the
        // game's texture appears.
        Refresh(pill);
        return pill;
    }

    /// <summary>Show the FM-official emblem when the game's asset is loaded.</summary>
    public static void Refresh(VisualElement? pill)
    {
        // Guards against null or a different element, since the emblem is looked up by position.
        if (pill == null || pill.hierarchy.childCount < 2) return;
        var emblem = pill.hierarchy.ElementAt(1);
        var texture = Emblem();
        // Display None removes the emblem from layout, so the label moves left instead of leaving
        // a gap.
        emblem.style.display = texture != null ? DisplayStyle.Flex : DisplayStyle.None;
        // Assigns the image only once, while none is resolved yet.
        if (texture != null && emblem.resolvedStyle.backgroundImage.texture == null)
            emblem.style.backgroundImage = new StyleBackground(texture);
    }

    /// <summary>
    /// Vertical gold gradient drawn in horizontal slices clipped to the
    /// round ends (radius = height/2), then an outline and a highlight line.
    /// </summary>
    private static void DrawPill(Painter2D p, Rect r)
    {
        if (r.width < 4f || r.height < 4f) return;
        var radius = r.height * 0.5f;
        // Half-chord of the end discs at a row.
        float Chord(float y)
        {
            // With height 13 (radius 6.5), a row at r.y + 6.5 gives dy 0 and chord 6.5, so it
            // spans the full width; the top row gives chord 0, so it starts at the cap centre. The
            // clamp keeps rows outside the rect from taking a root of a negative number.
            var dy = Mathf.Clamp(y - r.y - radius, -radius, radius);
            return Mathf.Sqrt(Mathf.Max(0f, radius * radius - dy * dy));
        }
        float Left(float y) => r.x + radius - Chord(y);
        float Right(float y) => r.xMax - radius + Chord(y);
        const int steps = 14;
        for (var k = 0; k < steps; k++)
        {
            var y0 = r.y + r.height * k / steps;
            var y1 = r.y + r.height * (k + 1) / steps;
            // t is the slice midpoint in 0..1. For example, k = 0 gives t ≈ 0.036, which is almost
            // pure GoldLight.
            var t = (k + 0.5f) / steps;
            p.fillColor = t < 0.48f ? Color.Lerp(GoldLight, Gold, t / 0.48f)
                        : t < 0.52f ? GoldMid
                        : Color.Lerp(GoldMid, GoldDark, (t - 0.52f) / 0.48f);
            var yHi = Mathf.Min(y1 + 0.3f, r.yMax); // overlap hides the strip seams
            p.BeginPath();
            p.MoveTo(new Vector2(Left(y0), y0));
            p.LineTo(new Vector2(Right(y0), y0));
            p.LineTo(new Vector2(Right(yHi), yHi));
            p.LineTo(new Vector2(Left(yHi), yHi));
            p.ClosePath();
            p.Fill();
        }
        p.strokeColor = GoldDark;
        p.lineWidth = 0.7f;
        p.BeginPath();
        // Inset by 0.35, half the 0.7 line width, so the stroke stays inside the rect.
        p.MoveTo(new Vector2(r.x + radius, r.y + 0.35f));
        p.LineTo(new Vector2(r.xMax - radius, r.y + 0.35f));
        // In UI coordinates y grows downward, so -90° to 90° sweeps the right cap from top to
        // bottom, and 90° to 270° sweeps the left cap from bottom back to top.
        p.Arc(new Vector2(r.xMax - radius, r.y + radius), radius - 0.35f, new Angle(-90f), new Angle(90f));
        p.LineTo(new Vector2(r.x + radius, r.yMax - 0.35f));
        p.Arc(new Vector2(r.x + radius, r.y + radius), radius - 0.35f, new Angle(90f), new Angle(270f));
        p.ClosePath();
        p.Stroke();
        p.strokeColor = Highlight;
        p.lineWidth = 0.6f;
        p.BeginPath();
        // Inset by 0.9 of the radius at each end, so the highlight stays inside the rounded caps.
        p.MoveTo(new Vector2(r.x + radius * 0.9f, r.y + 1.2f));
        p.LineTo(new Vector2(r.xMax - radius * 0.9f, r.y + 1.2f));
        p.Stroke();
    }

    /// <summary>The bold typeface shipped beside the plugin, loaded once; null when missing.</summary>
    private static UnityEngine.TextCore.Text.FontAsset? Font()
    {
        if (fontTried) return font;
        fontTried = true;
        // Looks beside the plugin assembly; if the directory is null, the path becomes relative.
        var path = Path.Combine(Path.GetDirectoryName(typeof(KitsPlugin).Assembly.Location) ?? "", FontFile);
        try
        {
            // Arguments are face index 0, sampling size 90, atlas padding 9, anti-aliased SDF
            // glyphs and a 512×512 atlas.
            font = File.Exists(path)
                ? UnityEngine.TextCore.Text.FontAsset.CreateFontAsset(path, 0, 90, 9, UnityEngine.TextCore.LowLevel.GlyphRenderMode.SDFAA, 512, 512)
                : null;
            if (font == null) KitsPlugin.Logger.LogWarning($"[Kits] badge font not loaded: {path}");
        }
        catch (System.Exception e) { KitsPlugin.Logger.LogWarning($"[Kits] badge font: {e.Message}"); }
        return font;
    }

    /// <summary>
    /// The game's emblem texture (the widest match), recoloured in ink.
    /// While it is not loaded, the search is retried at most every five seconds.
    /// </summary>
    private static Texture2D? Emblem()
    {
        // Returns the cache, or null while the five-second wait is still running.
        if (inkEmblem != null || Time.unscaledTime < nextEmblemSearch) return inkEmblem;
        // The deadline is set before searching, so a failed search or a failed conversion also
        // waits five seconds.
        nextEmblemSearch = Time.unscaledTime + 5f;
        Texture2D? source = null;
        foreach (var o in Resources.FindObjectsOfTypeAll(Il2CppType.Of<Texture2D>()))
        {
            // Prefix match; the widest match is kept for the best resolution.
            if (!o.name.StartsWith(EmblemName)) continue;
            var tex = o.TryCast<Texture2D>();
            if (tex != null && (source == null || tex.width > source.width)) source = tex;
        }
        if (source == null) return null;
        try
        {
            inkEmblem = StrokesOnly(source);
            KitsPlugin.Logger.LogInfo($"[Kits] FM emblem prepared from {source.name} {source.width}x{source.height}");
        }
        catch (System.Exception e) { KitsPlugin.Logger.LogWarning($"[Kits] FM emblem: {e.Message}"); }
        return inkEmblem;
    }

    /// <summary>
    /// Copies the source through a render texture and turns each pixel into
    /// ink whose opacity follows the pixel's darkness.
    /// </summary>
    private static Texture2D StrokesOnly(Texture2D source)
    {
        var width = source.width;
        var height = source.height;
        var target = RenderTexture.GetTemporary(width, height);
        // Copying through a render texture lets ReadPixels get the pixels even when the source is
        // not CPU-readable.
        Graphics.Blit(source, target);
        var previous = RenderTexture.active;
        RenderTexture.active = target;
        var result = new Texture2D(width, height, TextureFormat.RGBA32, true) { name = "ActionLink FM emblem" };
        result.ReadPixels(new Rect(0, 0, width, height), 0, 0);
        // Restores the caller's active render texture before releasing the temporary one.
        RenderTexture.active = previous;
        RenderTexture.ReleaseTemporary(target);
        var pixels = result.GetPixels32();
        // Light pixels fade out, dark ones keep their alpha in the ink colour.
        var ir = (byte)(Ink.r * 255f); var ig = (byte)(Ink.g * 255f); var ib = (byte)(Ink.b * 255f);
        for (var i = 0; i < pixels.Length; i++)
        {
            var px = pixels[i];
            // A white pixel gives darkness 0 and becomes transparent. Black gives 1, so 1.15
            // clamps to 1 and the alpha is kept. Grey 128 gives ≈0.498, so alpha is scaled by
            // ≈0.573.
            var darkness = 1f - (px.r + px.g + px.b) / (3f * 255f);
            pixels[i] = new Color32(ir, ig, ib, (byte)(px.a * Mathf.Clamp01(darkness * 1.15f)));
        }
        result.SetPixels32(pixels);
        // Rebuilds the mipmaps the texture was created with, for trilinear filtering, and keeps it
        // readable.
        result.Apply(true, false);
        result.filterMode = FilterMode.Trilinear;
        // Protects the statically cached texture from being unloaded as unused.
        result.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return result;
    }

}
