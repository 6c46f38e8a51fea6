// Stand-in for Unity's UI Toolkit: the element tree, inline styles, layouts the host side sets,
// buttons it clicks and vector content it asks for. It lays nothing out and draws nothing.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.TextCore.Text;

namespace UnityEngine.UIElements
{
    public enum Position { Relative, Absolute }
    public enum Align { Auto, FlexStart, Center, FlexEnd, Stretch }
    public enum Justify { FlexStart, Center, FlexEnd, SpaceBetween, SpaceAround }
    public enum FlexDirection { Column, ColumnReverse, Row, RowReverse }
    public enum Wrap { NoWrap, Wrap, WrapReverse }
    public enum DisplayStyle { Flex, None }
    public enum Visibility { Visible, Hidden }
    public enum PickingMode { Position, Ignore }
    public enum WhiteSpace { Normal, NoWrap }
    public enum LineJoin { Miter, Bevel, Round }
    public enum StyleKeyword { Undefined, Null, Auto, None, Initial }

    public struct StyleLength
    {
        public float value; public bool set;
        public static implicit operator StyleLength(float v) => new() { value = v, set = true };
    }

    public struct StyleFloat
    {
        public float value; public bool set;
        public static implicit operator StyleFloat(float v) => new() { value = v, set = true };
    }

    public struct StyleColor
    {
        public Color value; public bool set;
        public static implicit operator StyleColor(Color v) => new() { value = v, set = true };
    }

    public struct StyleEnum<T> where T : struct, Enum
    {
        public T value; public bool set;
        public static implicit operator StyleEnum<T>(T v) => new() { value = v, set = true };
    }

    public struct StyleBackground
    {
        public Background value;
        public StyleBackground(Background v) => value = v;
        public StyleBackground(Texture2D v) => value = Background.FromTexture2D(v);
        /// <summary>A keyword clears the inline picture, so the stylesheet's shows.</summary>
        public static implicit operator StyleBackground(StyleKeyword keyword) => default;
    }

    public struct FontDefinition
    {
        public FontAsset fontAsset;
        public static FontDefinition FromSDFFont(FontAsset f) => new() { fontAsset = f };
    }

    public struct StyleFontDefinition
    {
        public FontDefinition value;
        public StyleFontDefinition(FontDefinition v) => value = v;
    }

    public struct Background
    {
        public Texture2D texture; public Sprite sprite; public RenderTexture renderTexture; public VectorImage vectorImage;
        public static Background FromTexture2D(Texture2D t) => new() { texture = t };
        public static Background FromRenderTexture(RenderTexture t) => new() { renderTexture = t };
    }

    public sealed class VectorImage : Object { }

    /// <summary>The inline style of an element.</summary>
    public sealed class IStyle
    {
        public StyleEnum<Position> position { get; set; }
        public StyleLength left { get; set; }
        public StyleLength top { get; set; }
        public StyleLength right { get; set; }
        public StyleLength bottom { get; set; }
        public StyleLength width { get; set; }
        public StyleLength height { get; set; }
        public StyleLength marginLeft { get; set; }
        public StyleLength marginRight { get; set; }
        public StyleLength marginTop { get; set; }
        public StyleLength marginBottom { get; set; }
        public StyleLength paddingLeft { get; set; }
        public StyleLength paddingRight { get; set; }
        public StyleLength paddingTop { get; set; }
        public StyleLength paddingBottom { get; set; }
        public StyleLength borderTopLeftRadius { get; set; }
        public StyleLength borderTopRightRadius { get; set; }
        public StyleLength borderBottomLeftRadius { get; set; }
        public StyleLength borderBottomRightRadius { get; set; }
        public StyleFloat borderLeftWidth { get; set; }
        public StyleFloat borderRightWidth { get; set; }
        public StyleFloat borderTopWidth { get; set; }
        public StyleFloat borderBottomWidth { get; set; }
        public StyleColor borderLeftColor { get; set; }
        public StyleColor borderRightColor { get; set; }
        public StyleColor borderTopColor { get; set; }
        public StyleColor borderBottomColor { get; set; }
        public StyleColor backgroundColor { get; set; }
        public StyleColor color { get; set; }
        public StyleLength fontSize { get; set; }
        public StyleEnum<FontStyle> unityFontStyleAndWeight { get; set; }
        public StyleFontDefinition unityFontDefinition { get; set; }
        public StyleEnum<TextAnchor> unityTextAlign { get; set; }
        public StyleEnum<WhiteSpace> whiteSpace { get; set; }
        public StyleEnum<FlexDirection> flexDirection { get; set; }
        public StyleEnum<Wrap> flexWrap { get; set; }
        public StyleFloat flexGrow { get; set; }
        public StyleFloat flexShrink { get; set; }
        public StyleEnum<Align> alignItems { get; set; }
        public StyleEnum<Align> alignSelf { get; set; }
        public StyleEnum<Justify> justifyContent { get; set; }
        public StyleEnum<DisplayStyle> display { get; set; }
        public StyleEnum<Visibility> visibility { get; set; }
        public StyleBackground backgroundImage { get; set; }
    }

    /// <summary>The style as resolved: the inline style over the stylesheet's (the host's own).</summary>
    public sealed class IResolvedStyle
    {
        private readonly VisualElement e;
        internal IResolvedStyle(VisualElement e) => this.e = e;
        /// <summary>
        /// Only the inline value counts here, so a display or visibility set by a stylesheet class
        /// reads as Flex and Visible. Unity's resolved style includes stylesheet rules.
        /// </summary>
        public DisplayStyle display => e.style.display.set ? e.style.display.value : DisplayStyle.Flex;
        public Visibility visibility => e.style.visibility.set ? e.style.visibility.value : Visibility.Visible;
        public Background backgroundImage
        {
            get
            {
                var inline = e.style.backgroundImage.value;
                return inline.texture is null && inline.renderTexture is null && inline.sprite is null && inline.vectorImage is null
                    ? e.StylesheetBackground : inline;
            }
        }
    }

    public sealed class IPanel { }

    public struct Angle
    {
        public float degrees;
        public Angle(float value) => degrees = value;
    }

    /// <summary>Keeps the path it is given, as text commands, and counts what it fills and strokes.</summary>
    public sealed class Painter2D
    {
        public readonly List<string> Path = new();
        public int Fills, Strokes;
        public Color fillColor { get; set; }
        public Color strokeColor { get; set; }
        public float lineWidth { get; set; }
        public LineJoin lineJoin { get; set; }
        public void BeginPath() => Path.Add("begin");
        public void MoveTo(Vector2 p) => Path.Add($"M {p}");
        public void LineTo(Vector2 p) => Path.Add($"L {p}");
        public void BezierCurveTo(Vector2 a, Vector2 b, Vector2 p) => Path.Add($"C {a} {b} {p}");
        public void Arc(Vector2 centre, float radius, Angle from, Angle to) => Path.Add($"A {centre} {radius} {from.degrees} {to.degrees}");
        public void ClosePath() => Path.Add("Z");
        public void Fill() => Fills++;
        public void Stroke() => Strokes++;
    }

    public sealed class MeshGenerationContext
    {
        public Painter2D painter2D { get; } = new();
    }

    public class VisualElement : Il2CppSystem.Object
    {
        private readonly List<VisualElement> children = new();
        private readonly Il2CppSystem.Collections.Generic.List<string> classes = new();
        private VisualElement parent;
        internal IPanel OwnPanel;
        internal Background StylesheetBackground;

        public VisualElement() => resolvedStyle = new IResolvedStyle(this);

        public string name { get; set; }
        public string tooltip { get; set; }
        public PickingMode pickingMode { get; set; }
        public IStyle style { get; set; } = new();
        public IResolvedStyle resolvedStyle { get; }
        public Il2CppSystem.Action<MeshGenerationContext> generateVisualContent { get; set; }

        /// <summary>Set by the host side, as a layout pass would; empty until then.</summary>
        public Rect layout { get; set; }

        public Rect worldBound
        {
            get
            {
                var at = parent?.worldBound ?? default;
                // Only the parents' layout offsets are summed here. Unity also applies each
                // element's transform, such as translate and scale.
                return new Rect(at.x + layout.x, at.y + layout.y, layout.width, layout.height);
            }
        }

        /// <summary>
        /// Here this is the whole layout size. Unity's content rect leaves out the padding and
        /// border widths.
        /// </summary>
        public Rect contentRect => new(0, 0, layout.width, layout.height);
        public IPanel panel => OwnPanel ?? parent?.panel;

        /// <summary>How often the element asked to be repainted (the host's to read).</summary>
        public int Repaints { get; private set; }
        /// <summary>
        /// Only counts here. In Unity this schedules a repaint that calls generateVisualContent
        /// again.
        /// </summary>
        public void MarkDirtyRepaint() => Repaints++;

        public Hierarchy hierarchy => new(this);

        public struct Hierarchy
        {
            private readonly VisualElement owner;
            internal Hierarchy(VisualElement owner) => this.owner = owner;
            public VisualElement parent => owner.parent;
            public int childCount => owner.children.Count;
            public VisualElement ElementAt(int index) => owner.children[index];
            public void Add(VisualElement child)
            {
                child.RemoveFromHierarchy();
                child.parent = owner;
                owner.children.Add(child);
            }
        }

        public void RemoveFromHierarchy()
        {
            parent?.children.Remove(this);
            parent = null;
        }

        public Il2CppSystem.Collections.Generic.List<string> GetClasses() => classes;
        /// <summary>
        /// A class already in the list is added a second time here, whereas Unity's AddToClassList
        /// ignores a repeat.
        /// </summary>
        public void AddToClassList(string className) => classes.Add(className);
        public void ClearClassList() => classes.Clear();

        /// <summary>The picture a stylesheet gives the element (the host's to set).</summary>
        public void SetStylesheetBackground(Background background) => StylesheetBackground = background;
    }

    public class TextElement : VisualElement
    {
        public string text { get; set; } = "";
    }

    public class Label : TextElement
    {
        public Label() { }
        public Label(string text) => this.text = text;
    }

    public class Button : TextElement
    {
        public Button() => AddToClassList("unity-button");
        public Il2CppSystem.Action clicked { get; set; }

        /// <summary>A click by the host side.</summary>
        public void Click() => clicked?.Invoke();
    }

    public class Image : VisualElement
    {
        public Texture image { get; set; }
        public Sprite sprite { get; set; }
        public VectorImage vectorImage { get; set; }
    }

    public sealed class UIDocument : MonoBehaviour
    {
        public UIDocument() => rootVisualElement = new VisualElement { name = "root", OwnPanel = new IPanel() };
        public VisualElement rootVisualElement { get; }
        protected override void OnDestroy() => rootVisualElement.OwnPanel = null;
    }

    public static class RuntimePanelUtils
    {
        /// <summary>
        /// Returns the point unchanged. Unity maps it through the panel's scale and flips y,
        /// because screen y runs up and panel y runs down.
        /// </summary>
        public static Vector2 ScreenToPanel(IPanel panel, Vector2 screen) => screen;
    }
}

namespace UnityEngine.TextCore.Text
{
    public sealed class FontAsset : Object
    {
        /// <summary>
        /// This stub only checks that the file exists and names the asset after it. Unity reads the
        /// font file and builds its glyph atlas.
        /// </summary>
        public static FontAsset CreateFontAsset(string path, int faceIndex, int samplingPointSize, int atlasPadding,
            LowLevel.GlyphRenderMode renderMode, int atlasWidth, int atlasHeight) =>
            System.IO.File.Exists(path) ? new FontAsset { name = System.IO.Path.GetFileNameWithoutExtension(path) } : null;
    }
}

namespace UnityEngine.TextCore.LowLevel
{
    public enum GlyphRenderMode { SMOOTH = 4121, SDFAA = 4169 }
}
