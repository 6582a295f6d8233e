/*
 * Draws the map's on-screen interface in Unity immediate mode. Text goes through one shared
 * GUIStyle that is rescaled by MapView.Ui on every call, and shapes are emitted as GL quads and
 * triangles in a virtual map space 1080 units high with y pointing down. Anti-aliasing comes from
 * a thin fringe around each solid core, faded to zero alpha over Feather units. Shape calls belong
 * between Begin and End, which set the material pass and the pixel matrix.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GameOrient
{
/// <summary>Global IMGUI helpers: a label styled at the map's UI scale, a lazily created OS font, and GL primitives.</summary>
internal static class Gfx
{
    // Palette.
    public static Color Purple => MapPicture.Purple;
    /// <summary>
    /// Palette entries are full-opacity Color32 values; Panel's fill is built separately so its
    /// alpha can vary.
    /// </summary>
    public static readonly Color Ink = new Color32(0x28, 0x28, 0x23, 255);
    public static readonly Color Red = new Color32(0xBE, 0x1E, 0x1E, 255);
    public static readonly Color Hint = new Color32(0x5A, 0x55, 0x46, 255);
    public const float PanelRadius = 10f, ButtonRadius = 7f;
    
    /// <summary>
    /// Every call rewrites and returns the same cached style object, so a returned style is only
    /// valid until the next Style, Label, Measure or Tall call. Font size is px times MapView.Ui,
    /// rounded and floored at 1; for example px 14 at Ui 1.5 gives 21.
    /// </summary>
    public static GUIStyle Style(float px, Color col, bool bold = false, TextAnchor anchor = TextAnchor.UpperLeft, bool wrap = false, bool italic = false)
    {
        if (text == null)
        {
            // Built lazily on first use because GUI.skin can only be read during OnGUI. Zero
            // padding and clipping keep measured sizes equal to drawn sizes.
            text = new GUIStyle(GUI.skin.label) { clipping = TextClipping.Clip, padding = new RectOffset(0, 0, 0, 0), richText = false };
            // Tries the listed OS fonts once; if none loads, the font is null and the skin's label
            // font stays in place.
            font = Font.CreateDynamicFontFromOSFont(new[] { "Segoe UI", "Arial" }, 16);
            if (font != null) text.font = font;
        }
        text.fontSize = Mathf.Max(1, Mathf.RoundToInt(px * MapView.Ui));
        // Nested conditionals map the two flags onto the four FontStyle values.
        text.fontStyle = bold ? italic ? FontStyle.BoldAndItalic : FontStyle.Bold : italic ? FontStyle.Italic : FontStyle.Normal;
        text.alignment = anchor; text.wordWrap = wrap; text.richText = false;
        // Every state gets the same colour so the label looks the same when hovered or focused.
        text.normal.textColor = text.hover.textColor = text.active.textColor = text.focused.textColor = col;
        text.onNormal.textColor = text.onHover.textColor = text.onActive.textColor = text.onFocused.textColor = col;
        return text;
    }
    public static void Label(Rect r, string s, float px, Color col, bool bold = false, TextAnchor align = TextAnchor.UpperLeft, bool wrap = false, bool italic = false, bool rich = false)
    {
        // The caller's rect is in map units and is scaled by the same Ui factor that sizes the
        // font.
        float u = MapView.Ui; GUIStyle st = Style(px, col, bold, align, wrap, italic);
        // Rich text is switched on only for this draw and reset straight after, because the style
        // is shared and other callers expect it off.
        st.richText = rich; GUI.Label(new Rect(r.x * u, r.y * u, r.width * u, r.height * u), s, st); st.richText = false;
    }
    /// <summary>
    /// Divides the pixel size by Ui, so the result is in the same map units that Label takes.
    /// </summary>
    public static Vector2 Measure(string s, float px, bool bold = false) { return Style(px, Color.black, bold).CalcSize(new GUIContent(s)) / MapView.Ui; }
    public static float Tall(string s, float px, float width, bool bold = false, bool rich = false)
    {
        // Height is measured with word wrap on, and with rich text when asked, so that markup tags
        // are not counted as text.
        GUIStyle st = Style(px, Color.black, bold, TextAnchor.UpperLeft, true); st.richText = rich;
        // The width is scaled up to pixels for CalcHeight and the result is scaled back down to
        // map units.
        float h = st.CalcHeight(new GUIContent(s), width * MapView.Ui) / MapView.Ui; st.richText = false; return h;
    }
    /// <summary>
    /// Uses PanelRadius with all corners rounded. The alpha default of 225 lets the map show
    /// faintly through.
    /// </summary>
    public static void Panel(Rect r, int alpha = 225) { RoundRect(r, PanelRadius, new Color32(248, 246, 238, (byte) alpha)); }
    #region Smiley
    /// <summary>Smiley: yellow disc, black ring and dots; the smile bends with the score (50 straight, 100 smiley, 0 frowney). Fades with alpha.</summary>
    public static void Smiley(Vector2 c, float rad, int score, float alpha = 1)
    {
        // Every part uses the same alpha byte, so the whole face fades as one.
        byte a = (byte) (255 * alpha);
        SoftDisc(c, rad, new Color32(255, 214, 0, a));
        Color32 k = new Color32(20, 20, 20, a);
        float width = Mathf.Max(1.2f, rad * 0.12f);
        SoftRing(c, rad, width, k);
        SoftDisc(c + new Vector2(-rad * 0.33f, -rad * 0.30f), rad * 0.11f, k);
        SoftDisc(c + new Vector2(rad * 0.33f, -rad * 0.30f), rad * 0.11f, k);
        // Maps score onto a signed bend of up to 0.45·rad. Score 100 gives +0.45·rad, which pushes
        // the inner control points down in this y-down space to make a smile. Score 0 gives the
        // opposite, a frown, and score 50 gives 0, a straight mouth. Scores outside 0–100 are
        // clamped first.
        float bend = (Mathf.Clamp(score, 0, 100) - 50) / 50f * rad * 0.45f;
        // The mouth's end height moves against the bend by 35% of it, which keeps the curve
        // roughly centred below the eyes.
        float sy = c.y + rad * 0.35f - bend * 0.35f, half = rad * 0.5f;
        Vector2 p0 = new Vector2(c.x - half, sy), p1 = new Vector2(c.x - half * 0.45f, sy + bend);
        Vector2 p2 = new Vector2(c.x + half * 0.45f, sy + bend), p3 = new Vector2(c.x + half, sy);
        List<Vector2> arc = new List<Vector2>();
        // Samples the cubic Bézier p0–p3 at 17 evenly spaced t values, giving 16 segments for
        // SoftPolyline.
        for (int i = 0; i <= 16; i++)
        {
            float t = i / 16f, u = 1 - t;
            arc.Add(u * u * u * p0 + 3 * u * u * t * p1 + 3 * u * t * t * p2 + t * t * t * p3);
        }
        SoftPolyline(arc, width, k);
    }
    #endregion
    static GUIStyle text;
    static Font font;
    #region Soft edges (feathered fringe)
    /// <summary>
    /// Segment count for Band, and so for SoftRing.
    /// </summary>
    const int SoftSegs = 48;
    /// <summary>~1.3 screen px of coverage falloff, converted to map units via the GUI scale.</summary>
    static float Feather => 1.3f / Mathf.Max(0.5f, MapView.Ui);

    /// <summary>Anti-aliased ring centred at c with feathered inner and outer edges.</summary>
    public static void SoftRing(Vector2 c, float r, float width, Color col)
    {
        // With f wider than the stroke, the middle band has r1 ≤ r0 and Band drops it, leaving
        // only the two fringes.
        float f = Feather, inner = r - width / 2, outer = r + width / 2;
        Color clear = new Color(col.r, col.g, col.b, 0);
        Band(c, inner - f / 2, inner + f / 2, clear, col);
        Band(c, inner + f / 2, outer - f / 2, col, col);
        Band(c, outer - f / 2, outer + f / 2, col, clear);
    }

    /// <summary>
    /// Draws an annulus from r0 to r1 as SoftSegs quads. The colour goes from c0 on the inner edge
    /// to c1 on the outer edge, and GL interpolates between them to form the fade.
    /// </summary>
    static void Band(Vector2 c, float r0, float r1, Color c0, Color c1)
    {
        if (r1 <= r0) return;
        GL.Begin(GL.QUADS);
        for (int i = 0; i < SoftSegs; i++)
        {
            float a0 = i * 2 * Mathf.PI / SoftSegs, a1 = (i + 1) * 2 * Mathf.PI / SoftSegs;
            float cos0 = Mathf.Cos(a0), sin0 = Mathf.Sin(a0), cos1 = Mathf.Cos(a1), sin1 = Mathf.Sin(a1);
            GL.Color(c0); GL.Vertex3(c.x + cos0 * r0, c.y + sin0 * r0, 0);
            GL.Color(c1); GL.Vertex3(c.x + cos0 * r1, c.y + sin0 * r1, 0); GL.Vertex3(c.x + cos1 * r1, c.y + sin1 * r1, 0);
            GL.Color(c0); GL.Vertex3(c.x + cos1 * r0, c.y + sin1 * r0, 0);
        }
        GL.End();
    }

    /// <summary>Anti-aliased polyline with rounded half-cap ends.</summary>
    public static void SoftPolyline(List<Vector2> pts, float width, Color col)
    {
        if (pts.Count < 2) return;
        // The solid core is shrunk by half a feather and the fringe reaches half a feather past
        // the nominal edge, so the fade is centred on width/2.
        float f = Feather, half = Mathf.Max(0, width / 2 - f / 2), wr = width / 2 + f / 2;
        Color clear = new Color(col.r, col.g, col.b, 0);
        Vector2[] normal = new Vector2[pts.Count];
        for (int i = 0; i < pts.Count; i++)
        {
            // Each normal comes from a central difference. Endpoints use their single neighbour,
            // so joints between segments share one offset direction and leave no cracks.
            Vector2 d = pts[Mathf.Min(i + 1, pts.Count - 1)] - pts[Mathf.Max(i - 1, 0)];
            normal[i] = new Vector2(-d.y, d.x).normalized;
        }
        GL.Begin(GL.QUADS);
        for (int i = 0; i + 1 < pts.Count; i++)
        {
            Vector2 p0 = pts[i], p1 = pts[i + 1], n0 = normal[i], n1 = normal[i + 1];
            GL.Color(col); GL.Vertex3(p0.x + n0.x * half, p0.y + n0.y * half, 0); GL.Vertex3(p1.x + n1.x * half, p1.y + n1.y * half, 0);
            GL.Vertex3(p1.x - n1.x * half, p1.y - n1.y * half, 0); GL.Vertex3(p0.x - n0.x * half, p0.y - n0.y * half, 0);
            // Emits one fringe quad on each side of the segment (s = −1, then +1), fading from the
            // core edge out to wr.
            for (int s = -1; s <= 1; s += 2)
            {
                GL.Color(col); GL.Vertex3(p0.x + s * n0.x * half, p0.y + s * n0.y * half, 0); GL.Vertex3(p1.x + s * n1.x * half, p1.y + s * n1.y * half, 0);
                GL.Color(clear); GL.Vertex3(p1.x + s * n1.x * wr, p1.y + s * n1.y * wr, 0); GL.Vertex3(p0.x + s * n0.x * wr, p0.y + s * n0.y * wr, 0);
            }
        }
        GL.End();
        // The caps point away from the line, using the first and last segment directions reversed.
        HalfCap(pts[0], pts[0] - pts[1], width / 2, col);
        HalfCap(pts[pts.Count - 1], pts[pts.Count - 1] - pts[pts.Count - 2], width / 2, col);
    }

    /// <summary>Half-disc centred on the outward direction with an anti-aliased semicircular fringe.</summary>
    static void HalfCap(Vector2 c, Vector2 dir, float r, Color col)
    {
        float f = Feather, inner = Mathf.Max(0, r - f / 2), outer = r + f / 2;
        Color clear = new Color(col.r, col.g, col.b, 0);
        // Starts a quarter turn before dir, so the 16 steps of π/16 sweep a half circle centred on
        // dir.
        float a0 = Mathf.Atan2(dir.y, dir.x) - Mathf.PI / 2;
        for (int i = 0; i < 16; i++)
        {
            float ang1 = a0 + i * Mathf.PI / 16, ang2 = a0 + (i + 1) * Mathf.PI / 16;
            float cos0 = Mathf.Cos(ang1), sin0 = Mathf.Sin(ang1), cos1 = Mathf.Cos(ang2), sin1 = Mathf.Sin(ang2);
            // Each step opens its own triangle and quad batch, because GL's primitive type cannot
            // change inside one Begin/End.
            GL.Begin(GL.TRIANGLES);
            GL.Color(col); GL.Vertex3(c.x, c.y, 0); GL.Vertex3(c.x + cos0 * inner, c.y + sin0 * inner, 0); GL.Vertex3(c.x + cos1 * inner, c.y + sin1 * inner, 0);
            GL.End();
            GL.Begin(GL.QUADS);
            GL.Color(col); GL.Vertex3(c.x + cos0 * inner, c.y + sin0 * inner, 0);
            GL.Color(clear); GL.Vertex3(c.x + cos0 * outer, c.y + sin0 * outer, 0); GL.Vertex3(c.x + cos1 * outer, c.y + sin1 * outer, 0);
            GL.Color(col); GL.Vertex3(c.x + cos1 * inner, c.y + sin1 * inner, 0);
            GL.End();
        }
    }
    #endregion
    /// <summary>GL setup for a batch of primitives: pixel matrix over the virtual map with the given material.</summary>
    public static void Begin(Material mat)
    {
        mat.SetPass(0);
        GL.PushMatrix();
        // Maps x from 0 to MapView.Width and y from 0 at the top to 1080 at the bottom. Every
        // coordinate in this class is read in that space, and each Begin must be paired with End
        // to pop the matrix.
        GL.LoadPixelMatrix(0, MapView.Width, 1080, 0);
    }

    /// <summary>Dim the whole map with a transparent wash (help overlay).</summary>
    public static void Dim() { Fill(new Rect(0, 0, MapView.Width, 1080), new Color32(20, 24, 20, 140)); }
    /// <summary>
    /// Restores the matrix pushed by Begin.
    /// </summary>
    public static void End() { GL.PopMatrix(); }
    /// <summary>Clips the segment a-b to r; false when nothing of it lies inside.</summary>
    public static bool Clip(Rect r, ref Vector2 a, ref Vector2 b)
    {
        // Liang–Barsky clipping: t0 and t1 are the surviving part of a→b as fractions of its
        // length.
        float t0 = 0, t1 = 1;
        bool Edge(float p, float q)
        {
            // p is zero when the segment runs parallel to this edge, so it survives only if it
            // already lies on the inner side.
            if (p == 0) return q >= 0;
            float t = q / p;
            // A negative p means the segment enters across this edge, which can only raise t0. A
            // positive p means it leaves, which can only lower t1. Once t0 would pass t1, nothing
            // is inside. For example, a = (−10, 5) and b = (10, 5) against x 0..20 gives t0 = 0.5,
            // so a moves to (0, 5).
            if (p < 0) { if (t > t1) return false; if (t > t0) t0 = t; }
            else { if (t < t0) return false; if (t < t1) t1 = t; }
            return true;
        }
        float dx = b.x - a.x, dy = b.y - a.y;
        if (!Edge(-dx, a.x - r.xMin) || !Edge(dx, r.xMax - a.x) || !Edge(-dy, a.y - r.yMin) || !Edge(dy, r.yMax - a.y)) return false;
        // Both new ends are computed from the saved start, because a is overwritten before b is
        // set.
        Vector2 o = a; a = o + new Vector2(dx, dy) * t0; b = o + new Vector2(dx, dy) * t1;
        return true;
    }
    public static void Colour(Color c) { GL.Color(c); }
    public static void Tri(Vector2 a, Vector2 b, Vector2 c, Color col)
    {
        GL.Begin(GL.TRIANGLES); Colour(col); GL.Vertex3(a.x, a.y, 0); GL.Vertex3(b.x, b.y, 0); GL.Vertex3(c.x, c.y, 0); GL.End();
    }
    public static void Tri(Vector2 a, Vector2 b, Vector2 c, Color ca, Color cb, Color cc)
    {
        GL.Begin(GL.TRIANGLES);
        GL.Color(ca); GL.Vertex3(a.x, a.y, 0); GL.Color(cb); GL.Vertex3(b.x, b.y, 0); GL.Color(cc); GL.Vertex3(c.x, c.y, 0);
        GL.End();
    }
    public static void Fill(Rect r, Color col)
    {
        // Hard-edged quad with no feather, for straight-edged fills.
        GL.Begin(GL.QUADS); Colour(col);
        GL.Vertex3(r.xMin, r.yMin, 0); GL.Vertex3(r.xMax, r.yMin, 0); GL.Vertex3(r.xMax, r.yMax, 0); GL.Vertex3(r.xMin, r.yMax, 0);
        GL.End();
    }
    /// <summary>Frame straddling r by width/2, with square corners.</summary>
    public static void Outline(Rect r, float width, Color col)
    {
        float a = width / 2;
        // The top and bottom bars reach width/2 past each side to cover the corners. The side bars
        // fit between them, so no pixel is drawn twice and translucent colours stay even. For a
        // 100×50 rect at width 4, the top bar is 104 wide and the sides are 46 tall.
        Fill(new Rect(r.xMin - a, r.yMin - a, r.width + width, width), col);
        Fill(new Rect(r.xMin - a, r.yMax - a, r.width + width, width), col);
        Fill(new Rect(r.xMin - a, r.yMin + a, width, r.height - width), col);
        Fill(new Rect(r.xMax - a, r.yMin + a, width, r.height - width), col);
    }

    /// <summary>Solid segment, optionally clipped to a rectangle.</summary>
    public static void Line(Rect? clip, Vector2 a, Vector2 b, float width, Color col)
    {
        if (clip.HasValue && !Clip(clip.Value, ref a, ref b)) return;
        Vector2 dir = b - a;
        // A segment shorter than about 0.001 units, including one clipped to a single point, has
        // no usable direction, so nothing is drawn.
        if (dir.sqrMagnitude < 1e-6f) return;
        // The perpendicular is scaled to half the width, so the quad straddles the segment with
        // square, unextended ends.
        Vector2 n = new Vector2(-dir.y, dir.x).normalized * (width / 2);
        GL.Begin(GL.QUADS); Colour(col);
        GL.Vertex3(a.x + n.x, a.y + n.y, 0); GL.Vertex3(b.x + n.x, b.y + n.y, 0); GL.Vertex3(b.x - n.x, b.y - n.y, 0); GL.Vertex3(a.x - n.x, a.y - n.y, 0);
        GL.End();
    }

    /// <summary>Anti-aliased segment; strokes thinner than the feather fade via alpha.</summary>
    public static void SoftLine(Vector2 a, Vector2 b, float width, Color col)
    {
        Vector2 dir = b - a;
        if (dir.sqrMagnitude < 1e-6f) return;
        // Only the sides are feathered; the two ends stay cut square at a and b.
        float f = Feather; Vector2 t = dir.normalized, n = new Vector2(-t.y, t.x);
        // Fills the strip between offsets u0 and u1 along the normal, coloured c0 at u0 and c1 at
        // u1. It shadows the class's radial Band.
        void Band(float u0, Color c0, float u1, Color c1)
        {
            GL.Color(c0); GL.Vertex3(a.x + n.x * u0, a.y + n.y * u0, 0); GL.Vertex3(b.x + n.x * u0, b.y + n.y * u0, 0);
            GL.Color(c1); GL.Vertex3(b.x + n.x * u1, b.y + n.y * u1, 0); GL.Vertex3(a.x + n.x * u1, a.y + n.y * u1, 0);
        }
        float inner = Mathf.Max(0, width / 2 - f / 2), outer = width / 2 + f / 2;
        Color clear = new Color(col.r, col.g, col.b, 0);
        // A stroke thinner than the feather cannot have a solid core, so it drops the core and
        // lowers the alpha in proportion. For example, width 0.65 with f 1.3 draws two fringes at
        // half opacity.
        if (width < f) { col.a *= width / f; inner = 0; }
        GL.Begin(GL.QUADS);
        if (inner > 0) Band(-inner, col, inner, col);
        Band(inner, col, outer, clear); Band(-inner, col, -outer, clear);
        GL.End();
    }
    /// <summary>Dashed segment clipped to r; mark=on×width, gap=off×width.</summary>
    public static void Dashed(Rect clip, Vector2 a, Vector2 b, float width, Color col, float on, float off)
    {
        // The dash period scales with the stroke width. For width 2 with on 3 and off 2, dashes
        // are 6 units long every 10 units.
        float len = (b - a).magnitude, step = (on + off) * width;
        for (float s = 0; s < len; s += step)
            Line(clip, a + (b - a) * (s / len), a + (b - a) * (Mathf.Min(len, s + on * width) / len), width, col);
    }

    public static void Disc(Vector2 c, float r, Color col)
    {
        // 32-triangle fan with a hard edge. SoftDisc uses it for its solid interior.
        const int n = 32;
        GL.Begin(GL.TRIANGLES); Colour(col);
        for (int i = 0; i < n; i++)
        {
            float a = i * 2 * Mathf.PI / n, b = (i + 1) * 2 * Mathf.PI / n;
            GL.Vertex3(c.x, c.y, 0); GL.Vertex3(c.x + Mathf.Cos(a) * r, c.y + Mathf.Sin(a) * r, 0); GL.Vertex3(c.x + Mathf.Cos(b) * r, c.y + Mathf.Sin(b) * r, 0);
        }
        GL.End();
    }
    /// <summary>Rim points of a rounded r: arcs centred at the inset corners, each with its outward unit normal.</summary>
    static List<(Vector2 p, Vector2 n)> Rim(Rect r, float rad, int corners = TopLeft | TopRight | BottomRight | BottomLeft)
    {
        // The radius is kept between 0.01 and half the shorter side, so opposite corner arcs never
        // cross.
        rad = Mathf.Clamp(rad, 0.01f, Mathf.Min(r.width, r.height) / 2);
        // Points per arc grow about one for every 1.2 units of radius, limited to 3–16. Radius 10
        // gives 9 steps, which is 10 points per corner and 40 in total. Corners not in the mask
        // get radius 0.01, which makes them effectively square.
        int n = Mathf.Clamp(Mathf.CeilToInt(rad / 1.2f), 3, 16); float eff(int c) { return (corners & c) != 0 ? rad : 0.01f; };
        List<(Vector2, Vector2)> pts = new List<(Vector2, Vector2)>(4 * (n + 1));
        for (int corner = 0; corner < 4; corner++)
        {
            // Corner index i tests bit 1 << i, so 0–3 match TopLeft, TopRight, BottomRight and
            // BottomLeft.
            float e = eff(1 << corner); Vector2 c = corner == 0 ? new Vector2(r.xMin + e, r.yMin + e) :
                corner == 1 ? new Vector2(r.xMax - e, r.yMin + e) : corner == 2 ? new Vector2(r.xMax - e, r.yMax - e) : new Vector2(r.xMin + e, r.yMax - e);
            // Each corner starts a quarter turn later, beginning at π (pointing left), so the rim
            // runs clockwise on the y-down screen. Each direction d also serves as that point's
            // outward normal.
            float a0 = Mathf.PI * (1 + corner * 0.5f);
            for (int i = 0; i <= n; i++)
            {
                float a = a0 + i * Mathf.PI / 2 / n; Vector2 d = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                pts.Add((c + d * e, d));
            }
        }
        return pts;
    }
    /// <summary>Anti-aliased rounded rect filled from its centre. Corners flagged in the mask get rounded; the rest stay square.</summary>
    public static void RoundRect(Rect r, float rad, Color col, int corners = TopLeft | TopRight | BottomRight | BottomLeft)
    {
        if (r.width <= 0 || r.height <= 0) return;
        // The radius is at least one feather, so the corners still have a rim to fringe.
        float f = Feather; List<(Vector2 p, Vector2 n)> rim = Rim(r, Mathf.Max(rad, f), corners);
        Color clear = new Color(col.r, col.g, col.b, 0);
        Vector2 c = r.center;
        GL.Begin(GL.TRIANGLES); GL.Color(col);
        // Fans triangles from the centre to the rim pulled in by half a feather. This works
        // because the rounded rect is convex.
        for (int i = 0; i < rim.Count; i++) { (Vector2 p, Vector2 n) q = rim[i]; (Vector2 p, Vector2 n) m = rim[(i + 1) % rim.Count]; GL.Vertex3(c.x, c.y, 0); GL.Vertex3(q.p.x - q.n.x * f / 2, q.p.y - q.n.y * f / 2, 0); GL.Vertex3(m.p.x - m.n.x * f / 2, m.p.y - m.n.y * f / 2, 0); }
        GL.End();
        GL.Begin(GL.QUADS);
        // Fringe quads run from half a feather inside the rim in full colour out to half a feather
        // outside at zero alpha.
        for (int i = 0; i < rim.Count; i++) { (Vector2 p, Vector2 n) q = rim[i]; (Vector2 p, Vector2 n) m = rim[(i + 1) % rim.Count]; GL.Color(col); GL.Vertex3(q.p.x - q.n.x * f / 2, q.p.y - q.n.y * f / 2, 0); GL.Color(clear); GL.Vertex3(q.p.x + q.n.x * f / 2, q.p.y + q.n.y * f / 2, 0); GL.Vertex3(m.p.x + m.n.x * f / 2, m.p.y + m.n.y * f / 2, 0); GL.Color(col); GL.Vertex3(m.p.x - m.n.x * f / 2, m.p.y - m.n.y * f / 2, 0); }
        GL.End();
    }
    /// <summary>
    /// Bit flags for the corners mask; AllCorners is their sum, 15.
    /// </summary>
    public const int TopLeft = 1, TopRight = 2, BottomRight = 4, BottomLeft = 8, AllCorners = 15;
    /// <summary>Anti-aliased stroke centred on the rounded outline: solid band over width/2, feathered fringe on both sides.</summary>
    public static void RoundOutline(Rect r, float rad, float width, Color col)
    {
        if (r.width <= 0 || r.height <= 0) return;
        // All four corners are always rounded here, since no mask is passed to Rim.
        float f = Feather, h = width / 2; List<(Vector2 p, Vector2 n)> rim = Rim(r, Mathf.Max(rad, f));
        Color clear = new Color(col.r, col.g, col.b, 0);
        GL.Begin(GL.QUADS);
        for (int i = 0; i < rim.Count; i++)
        {
            (Vector2 p, Vector2 n) q = rim[i], m = rim[(i + 1) % rim.Count];
            // Four offsets along the normal give three bands across the stroke: fade in, solid,
            // fade out.
            float[] t = { -h - f / 2, -h + f / 2, h - f / 2, h + f / 2 }; Color[] ccol = { clear, col, col, clear };
            for (int k = 0; k < 3; k++)
            {
                // Taking the larger offset keeps each band from turning inside out when the stroke
                // is thinner than the feather. For example, width 1 with f 1.3 gives offsets
                // −1.15, 0.15, −0.15 and 1.15, so the middle band shrinks to zero thickness.
                float t0 = t[k], t1 = Mathf.Max(t[k], t[k + 1]);
                GL.Color(ccol[k]); GL.Vertex3(q.p.x + q.n.x * t0, q.p.y + q.n.y * t0, 0);
                GL.Color(ccol[k + 1]); GL.Vertex3(q.p.x + q.n.x * t1, q.p.y + q.n.y * t1, 0); GL.Vertex3(m.p.x + m.n.x * t1, m.p.y + m.n.y * t1, 0);
                GL.Color(ccol[k]); GL.Vertex3(m.p.x + m.n.x * t0, m.p.y + m.n.y * t0, 0);
            }
        }
        GL.End();
    }

    /// <summary>Disc with an anti-aliased edge straddling the radius.</summary>
    public static void SoftDisc(Vector2 c, float r, Color col)
    {
        // Computes the feather with the same formula as Feather, straddling r by half a feather on
        // each side.
        const int n = 64; float f = 1.3f / Mathf.Max(0.5f, MapView.Ui), inner = r - f / 2, outer = r + f / 2;
        Disc(c, inner, col); Color clear = new Color(col.r, col.g, col.b, 0);
        GL.Begin(GL.QUADS);
        for (int i = 0; i < n; i++)
        {
            float a0 = i * 2 * Mathf.PI / n, a1 = (i + 1) * 2 * Mathf.PI / n;
            GL.Color(col); GL.Vertex3(c.x + Mathf.Cos(a0) * inner, c.y + Mathf.Sin(a0) * inner, 0);
            GL.Color(clear); GL.Vertex3(c.x + Mathf.Cos(a0) * outer, c.y + Mathf.Sin(a0) * outer, 0);
            GL.Color(clear); GL.Vertex3(c.x + Mathf.Cos(a1) * outer, c.y + Mathf.Sin(a1) * outer, 0);
            GL.Color(col); GL.Vertex3(c.x + Mathf.Cos(a1) * inner, c.y + Mathf.Sin(a1) * inner, 0);
        }
        GL.End();
    }

    /// <summary>Ring (annulus) between r-width/2 and r+width/2 with feathered inner and outer edges. Segment count follows the pixel perimeter.</summary>
    public static void Ring(Vector2 c, float r, float width, Color col)
    {
        // Here clear is the radius where the inner fade starts, floored at zero so it cannot pass
        // the centre, and fade is the matching colour.
        float f = Feather, a = r - width / 2, b = r + width / 2, clear = Mathf.Max(0, a - f / 2), outer = b + f / 2;
        // The solid limits are pulled in by half a feather but never past r, so a stroke thinner
        // than the feather has a=b=r. The solid band is then skipped and only the two fringes meet
        // at r.
        a = Mathf.Min(a + f / 2, r); b = Mathf.Max(b - f / 2, r); Color fade = new Color(col.r, col.g, col.b, 0);
        // Segments scale with the outer radius in screen pixels, limited to 32–256. For example,
        // outer 100 at Ui 1 gives 80.
        int n = Mathf.Clamp(Mathf.CeilToInt(outer * MapView.Ui * 0.8f), 32, 256);
        void Band(float r0, Color c0, float r1, Color c1)
        {
            for (int i = 0; i < n; i++)
            {
                float a0 = i * 2 * Mathf.PI / n, a1 = (i + 1) * 2 * Mathf.PI / n;
                float cos0 = Mathf.Cos(a0), sin0 = Mathf.Sin(a0), cos1 = Mathf.Cos(a1), sin1 = Mathf.Sin(a1);
                GL.Color(c0); GL.Vertex3(c.x + cos0 * r0, c.y + sin0 * r0, 0);
                GL.Color(c1); GL.Vertex3(c.x + cos0 * r1, c.y + sin0 * r1, 0); GL.Vertex3(c.x + cos1 * r1, c.y + sin1 * r1, 0);
                GL.Color(c0); GL.Vertex3(c.x + cos1 * r0, c.y + sin1 * r0, 0);
            }
        }
        GL.Begin(GL.QUADS);
        Band(clear, fade, a, col); if (b > a) Band(a, col, b, col); Band(b, col, outer, fade);
        GL.End();
    }
}
}
