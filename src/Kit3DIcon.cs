/*
 * Builds a small shirt icon as a UI Toolkit element that draws itself through
 * generateVisualContent each time its content is generated. Coordinates are written in a 24-unit
 * design box and scaled by the element's smaller side. Shapes are given as SVG-like path strings
 * that Trace turns into Painter2D calls. Drawing follows painter's order: ground shadow and base
 * ellipse, collar interior, back sleeve, side panel, front, small detail shapes, then a neckline
 * stroke on top.
 */
using System.Globalization;
using UnityEngine;
using UnityEngine.UIElements;

namespace FMActionLink.Kits
{
    /// <summary>
    /// The placeholder icon: a shirt drawn in UI Toolkit vector code with Painter2D,
    /// on a 24-unit box scaled to the element's size.
    /// </summary>
    internal static class Kit3DIcon
    {
        public static VisualElement Create(float size)
        {
            var icon = new VisualElement { pickingMode = PickingMode.Ignore }; // the owner takes every hit
            icon.style.width = size;
            icon.style.height = size;
            // The managed lambda is converted to an Il2Cpp delegate for the game's runtime; it
            // reads icon.contentRect at draw time, so a resized element redraws at its new scale.
            icon.generateVisualContent = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<MeshGenerationContext>>(
                (System.Action<MeshGenerationContext>)(ctx => Draw(ctx.painter2D, icon.contentRect)));
            return icon;
        }

        // The shirt is scaled down and shifted right inside the 24-unit box.
        const float ShirtScale = 0.84f;
        const float ShirtOffsetX = 1.9f;

        static readonly Color Front = Hex(0xE3E9EF);
        static readonly Color Side = Hex(0x8E9AA8);
        static readonly Color Back = Hex(0xB3BDC9);
        static readonly Color Inside = Hex(0x3A4856);
        static readonly Color Edge = Hex(0x13202C);
        static readonly Color Shine = new Color(1f, 1f, 1f, 0.55f);

        /// <summary>
        /// The same RGB as Side (0x8E, 0x9A, 0xA8 over 255 gives 0.557, 0.604, 0.659) at 55% alpha.
        /// </summary>
        static readonly Color BaseShadow = new Color(0.557f, 0.604f, 0.659f, 0.55f);

        static void Draw(Painter2D p, Rect r)
        {
            // Elements smaller than 4 units on either side draw nothing.
            if (r.width < 4 || r.height < 4)
                return;
            // The scale uses the smaller side and the drawing is anchored at the top-left with no
            // centering; for example, a 48x32 rect gives k = 32/24 ≈ 1.33 and leaves empty space
            // on the right.
            float k = Mathf.Min(r.width, r.height) / 24f;

            Vector2 At(float x, float y) => new Vector2(r.x + x * k, r.y + y * k);
            // For example, OnShirt(10, 10) gives At(1.9 + 8.4, 8.4) = At(10.3, 8.4) in design
            // units.
            Vector2 OnShirt(float x, float y) => At(ShirtOffsetX + x * ShirtScale, y * ShirtScale);

            // The shadow sits 0.4 units below the base ellipse, so only a thin translucent band
            // shows beneath it.
            Ellipse(p, At(11.8f, 21.6f), 8.2f * k, 1.7f * k, BaseShadow);
            Ellipse(p, At(11.8f, 21.2f), 8.2f * k, 1.7f * k, Back);
            Shape(p, OnShirt, Inside, false, "M 6.3 4.3 C 7.7 3.4 11.2 3.5 12.8 4.7 C 12 5.9 10.9 6.6 9.6 6.6 C 8.3 6.6 7.3 6 6.3 4.3 Z");

            // Later shapes cover earlier ones, so the front panel drawn after the back sleeve and
            // side hides their overlaps.
            Shape(p, OnShirt, Back, true, "M 12.8 4.7 L 16.3 5.5 L 19.7 7.9 L 21.2 11 L 18.9 12 L 17.3 10.3 L 13.6 9.2 Z");
            Shape(p, OnShirt, Side, true,
                "M 13.6 9.2 L 17.3 10.3 L 17.6 20 L 13.6 21 Z");
            Shape(p, OnShirt, Front, true,
                "M 6.3 4.3 C 7.3 6 8.3 6.6 9.6 6.6 C 10.9 6.6 12 5.9 12.8 4.7 L 13.6 9.2 L 13.6 21 L 6.2 20.6 L 5.9 10 L 4.4 11 L 2.1 9.7 L 3.3 6.3 Z");

            Shape(p, OnShirt, Shine, false, "M 8.4 8.3 L 9.3 8.35 L 9.1 19.8 L 8.2 19.75 Z");
            Shape(p, OnShirt, Side, false, "M 2.1 9.7 L 4.4 11 L 4.75 10.2 L 2.45 8.9 Z");
            Shape(p, OnShirt, Inside, false, "M 21.2 11 L 18.9 12 L 18.55 11.2 L 20.85 10.25 Z");
            Shape(p, OnShirt, Back, false, "M 6.2 19.7 L 13.6 20.1 L 13.6 21 L 6.2 20.6 Z");
            Shape(p, OnShirt, Inside, false, "M 13.6 20.1 L 17.6 19.2 L 17.6 20 L 13.6 21 Z");

            // Neckline stroke.
            p.strokeColor = Side;
            // Unlike Shape's fixed outline width, this stroke scales with k, and it is set after
            // every Shape call has changed lineWidth.
            p.lineWidth = 0.756f * k;
            p.BeginPath();
            Trace(p, OnShirt, "M 6.3 4.3 C 7.3 6 8.3 6.6 9.6 6.6 C 10.9 6.6 12 5.9 12.8 4.7");
            p.Stroke();
        }

        static void Shape(Painter2D p, System.Func<float, float, Vector2> at, Color fill, bool outlined, string path)
        {
            p.fillColor = fill;
            p.BeginPath();
            Trace(p, at, path);
            p.Fill();

            if (!outlined)
                return;
            p.strokeColor = Edge;
            // Not multiplied by k, so outlines keep the same thickness at any icon size.
            p.lineWidth = 0.35f;
            p.lineJoin = LineJoin.Round;
            p.Stroke();
        }

        static void Trace(Painter2D p, System.Func<float, float, Vector2> at, string path)
        {
            // Every command and number must be its own space-separated token; "M6.3,4.3" would not
            // parse.
            string[] t = path.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);

            // Invariant culture keeps "6.3" parsing as six point three under locales that use a
            // decimal comma.
            float F(int i) => float.Parse(t[i], CultureInfo.InvariantCulture);

            for (int i = 0; i < t.Length;)
            {
                switch (t[i])
                {
                    // M and L take one point, so the index moves past the command and two numbers;
                    // C takes three points and moves past seven tokens.
                    case "M": p.MoveTo(at(F(i + 1), F(i + 2))); i += 3; break;
                    case "L": p.LineTo(at(F(i + 1), F(i + 2))); i += 3; break;
                    case "C":
                        p.BezierCurveTo(at(F(i + 1), F(i + 2)), at(F(i + 3), F(i + 4)), at(F(i + 5), F(i + 6)));
                        i += 7; break;
                    case "Z": p.ClosePath(); i++; break;
                    default: i++; break;                // any other command is skipped
                }
            }
        }

        static void Ellipse(Painter2D p, Vector2 c, float rx, float ry, Color fill)
        {
            p.fillColor = fill;
            p.BeginPath();
            p.MoveTo(new Vector2(c.x + rx, c.y));
            // Four cubic Béziers, each a quarter of the ellipse, go from the right point through
            // the bottom, left and top; 0.5523 is the usual control-point factor for approximating
            // a quarter circle.
            p.BezierCurveTo(new Vector2(c.x + rx, c.y + ry * .5523f), new Vector2(c.x + rx * .5523f, c.y + ry), new Vector2(c.x, c.y + ry));
            p.BezierCurveTo(new Vector2(c.x - rx * .5523f, c.y + ry), new Vector2(c.x - rx, c.y + ry * .5523f), new Vector2(c.x - rx, c.y));
            p.BezierCurveTo(new Vector2(c.x - rx, c.y - ry * .5523f), new Vector2(c.x - rx * .5523f, c.y - ry), new Vector2(c.x, c.y - ry));
            p.BezierCurveTo(new Vector2(c.x + rx * .5523f, c.y - ry), new Vector2(c.x + rx, c.y - ry * .5523f), new Vector2(c.x + rx, c.y));
            p.ClosePath();
            p.Fill();
        }

        /// <summary>
        /// Unpacks 0xRRGGBB into an opaque color; for example, 0xFF8000 gives (1, 0.502, 0, 1).
        /// </summary>
        internal static Color Hex(int rgb) =>
            new Color(((rgb >> 16) & 0xFF) / 255f, ((rgb >> 8) & 0xFF) / 255f, (rgb & 0xFF) / 255f, 1f);
    }
}
