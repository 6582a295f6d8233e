/*
 * Draws the map view's orientation aids: the orienteering compass, a north rose, the heading bar
 * with degree ticks and labels, the scale ruler with its ratio label, leg length boxes and the
 * control description sheet. Drawing goes through Gfx primitives or raw GL immediate-mode batches
 * in screen coordinates. CompassShape and the heading helpers are static and take all geometry as
 * arguments, while the instance methods read the view's course c, race, Scale, Angle and settings.
 * The description sheet's width, shapes and texts each recompute DescriptionRect and
 * DescriptionCell from r and s, so they line up only when called with the same values. Headings
 * are wrapped into 0..360 and placed 3.2 px per degree times s.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using PointF = System.Drawing.PointF;

namespace GameOrient {

    internal sealed partial class MapView {

	// The orienteering compass: base plate, capsule with its orienting
	// lines turned to the house angle, and the needle at needleAt.
	// linesCol overrides the orienting lines' colour; opacity fades it all.
	internal static void CompassShape(Vector2 c0, Vector2 u, float k,
			float house, byte plateAlpha, float needleAt,
			Color? linesCol,
			float opacity = 1f) {
		// side is u turned a quarter turn, so Ortho places plate coordinates (x along side, y
		// along u, scaled by k around c0) and the plate follows u, while Rotated turns by an
		// explicit angle instead.
		var side = new Vector2(-u.y, u.x);
		Color plateCol = new Color32(232, 238, 244, plateAlpha);
		Color line = new Color32(60, 70, 80, 170);
		var light = new Vector2(-0.6f, -0.8f);

		Color Faded(Color col) {
			col.a *= opacity;
			return col;
		}
		Vector2 Ortho(float x, float y) => c0 + (side * x + u * y) * k;
		// Ring samples 64 points on an ellipse of half-width 46 and half-height 68 centred 12
		// units toward -u, shrunk by inset on both axes; each point carries its radial direction,
		// used as the normal for shading and gloss.
		List<(Vector2, Vector2)> Ring(float inset) {
			var ring = new List<(Vector2, Vector2)>();
			for (var i = 0; i < 64; i++) {
				var t = i * Mathf.PI * 2f / 64f;
				var dir = new Vector2(Mathf.Cos(t), Mathf.Sin(t));
				ring.Add((Ortho((46f - inset) * dir.x, -12f + (68f - inset) * dir.y),
					(side * dir.x + u * dir.y).normalized));
			}
			return ring;
		}
		Color Shade(Vector2 normal) {
			// dim runs from 1 down to 0.85: a normal pointing straight against light (dot -1)
			// gives 0.85, and one facing it keeps the full colour; alpha is left alone.
			var dim = 1f - 0.15f * Mathf.Clamp01(-Vector2.Dot(normal, light));
			return new Color(plateCol.r * dim, plateCol.g * dim, plateCol.b * dim, plateCol.a);
		}
		// Rotates (x, y) by angle in radians about c0 and scales by k, ignoring u.
		Vector2 Rotated(float x, float y, float angle) =>
			c0 + new Vector2(x * Mathf.Cos(angle) - y * Mathf.Sin(angle),
				x * Mathf.Sin(angle) + y * Mathf.Cos(angle)) * k;
		// One needle quarter: the hub, the tip 30 units along sy and the side 5 units along sx,
		// both turned by needleAt.
		List<Vector2> Of(float sx, float sy) => new List<Vector2> {
			c0, Rotated(0f, sy * 30f, needleAt), Rotated(sx * 5f, 0f, needleAt) };
		// Fans triangles out from wing[0]; a three-point wing gives a single triangle.
		void Quarter(List<Vector2> wing, Color col) {
			for (var i = 1; i + 1 < wing.Count; i++)
				Gfx.Tri(wing[0], wing[i], wing[i + 1], col);
		}

		// Shade reads plateCol through the closure, so after this line it works with the already
		// faded colour.
		plateCol = Faded(plateCol);
		line = Faded(line);
		var body = Ring(0f);
		var mid = Ortho(0f, -12f);
		// Shadow alpha is 0.14 times opacity times plateAlpha/170 clamped to 1; plateAlpha 85
		// halves it, 170 or more gives the full 0.14.
		var shade = new Color(0, 0, 0, 0.14f * opacity *
			Mathf.Clamp01(plateAlpha / 170f));
		// The shadow offset is fixed on screen and does not turn with u.
		var drop = new Vector2(2.5f, 3.5f) * k;
                // One triangle batch holds the shadow fan and then the plate fan; each ring
                // segment forms a triangle with the centre point mid.
                GL.Begin(GL.TRIANGLES);
                GL.Color(shade);
                for (var i = 0; i < body.Count; i++) {
                    var a = body[i].Item1 + drop;
                    var b = body[(i + 1) % body.Count].Item1 + drop;
                    var m = mid + drop;
                    GL.Vertex3(m.x, m.y, 0);
                    GL.Vertex3(a.x, a.y, 0);
                    GL.Vertex3(b.x, b.y, 0);
		}
                for (var i = 0; i < body.Count; i++) {
                    var (a, aOuter) = body[i];
                    var (b, bOuter) = body[(i + 1) % body.Count];
			// The centre vertex takes the plain plate colour and the rim vertices their shaded
			// colour, so the shading grades from the middle out to the edge.
			GL.Color(plateCol);
			GL.Vertex3(mid.x, mid.y, 0);
                    GL.Color(Shade(aOuter));
                    GL.Vertex3(a.x, a.y, 0);
                    GL.Color(Shade(bOuter));
                    GL.Vertex3(b.x, b.y, 0);
		}
		GL.End();
                for (var i = 0; i < body.Count; i++)
                    Gfx.Line(default, body[i].Item1, body[(i + 1) % body.Count].Item1, 1.2f * k, line);
		// Gloss along the rim where it faces the light
		var rim = Ring(2.2f);
                for (var i = 0; i < rim.Count; i++) {
			var (a, aOuter) = rim[i];
			var (b, bOuter) = rim[(i + 1) % rim.Count];
			// lit uses the segment's averaged normal; segments at or below 0.05 are skipped and
			// alpha is 0.75·lit, so a segment facing the light fully gets 0.75.
			var lit = Vector2.Dot(
				(aOuter + bOuter).normalized, light);
			if (lit <= 0.05f) continue;
			Gfx.Line(default,
				a, b, 1.3f * k,
				Faded(new Color(1, 1, 1, 0.75f * lit)));
		}

		// The fixed direction-of-travel arrow on the plate
		Color red = Faded(new Color32(200, 40, 40, 220));
		        // The arrow is in plate coordinates, so it follows u and not the needle or the
		        // house angle.
		        Gfx.Line(default, Ortho(0f, -44f), Ortho(0f, -62f), 2.4f * k, red);
		        Gfx.Tri(Ortho(0f, -74f), Ortho(-8f, -60f), Ortho(8f, -60f), red);
		// The capsule face is 15 more opaque than the plate, capped at 255 so the byte cast stays
		// in range.
		var blank = Faded(new Color32(245, 248, 250,
			(byte)Math.Min(255, plateAlpha + 15)));
		Gfx.Disc(c0, 40f * k, blank);
		// Shading band inside the capsule's edge
                GL.Begin(GL.QUADS);
                // 48 quads from radius 31 to 40, clear inside and darkened outside by s =
                // clamp(-dot(d, light)·0.6 + 0.25): the side away from the light gets 0.85, the
                // lit side 0. The directions are not turned with u, so the band stays fixed on
                // screen.
                for (var i = 0; i < 48; i++) {
                    var t0 = i * Mathf.PI * 2 / 48;
                    var t1 = (i + 1) * Mathf.PI * 2 / 48;
                    var d0 = new Vector2(Mathf.Cos(t0), Mathf.Sin(t0));
                    var d1 = new Vector2(Mathf.Cos(t1), Mathf.Sin(t1));
                    var s0 = Mathf.Clamp01(-Vector2.Dot(d0, light) * 0.6f + 0.25f);
                    var s1 = Mathf.Clamp01(-Vector2.Dot(d1, light) * 0.6f + 0.25f);
                    var clear = new Color(0.35f, 0.42f, 0.5f, 0f);
                    GL.Color(clear);
                    GL.Vertex3(c0.x + d0.x * 31f * k, c0.y + d0.y * 31f * k, 0);
                    GL.Color(new Color(0.35f, 0.42f, 0.5f, 0.32f * s0 * opacity));
                    GL.Vertex3(c0.x + d0.x * 40f * k, c0.y + d0.y * 40f * k, 0);
                    GL.Color(new Color(0.35f, 0.42f, 0.5f, 0.32f * s1 * opacity));
                    GL.Vertex3(c0.x + d1.x * 40f * k, c0.y + d1.y * 40f * k, 0);
                    GL.Color(clear);
                    GL.Vertex3(c0.x + d1.x * 31f * k, c0.y + d1.y * 31f * k, 0);
                }
                GL.End();
		Gfx.Ring(c0, 40f * k, 2 * k, Faded(new Color32(50, 55, 60, 220)));
		Gfx.Ring(c0, 38.3f * k, 1 * k, Faded(new Color(1, 1, 1, 0.5f)));
		// The orienting lines turn green as the needle settles into them
                var towards = house;
                // off is the unsigned gap between needle and house in degrees, 0..180, since both
                // angles are in radians.
                var off = Mathf.Abs(Mathf.DeltaAngle(needleAt * Mathf.Rad2Deg,
                    towards * Mathf.Rad2Deg));
                // ng is 0 at 9° off or more and 1 at 2° or less; at 5.5° InverseLerp gives 0.5 and
                // SmoothStep keeps 0.5.
                var ng = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(9f, 2f, off));
                var linesNow = Faded(linesCol ?? Color.Lerp(
                    new Color32(40, 90, 200, 200), new Color32(55, 215, 85, 255), ng));
		// Orienting lines at ±24 across: e = sqrt(1600 − 576) − 2 = 30, so each line stops 2 units
		// inside the capsule's radius 40.
		foreach (float s in new[] { -24, 24 }) {
			var e = Mathf.Sqrt(1600 - s*s) - 2;
                    Gfx.SoftLine(Rotated(s, -e, towards), Rotated(s, e, towards), 1.4f*k, linesNow);
		}
		var nw = 2f * k;
		        var nRed = Faded(new Color32(215, 35, 35, 255));
		// The orienting arrow's parallel pair at ±9: from 28 to −12 in the lines' colour, then
		// from −12 to −30 in red.
		foreach (float s in new[] { -9, 9 }) {
                    Gfx.SoftLine(Rotated(s, 28, towards), Rotated(s, -12, towards), nw, linesNow);
                    Gfx.SoftLine(Rotated(s, -12, towards), Rotated(s, -30, towards), nw, nRed);
		}
		var qRed = Faded(new Color32(215, 30, 30, 255));
		var qWht = Faded(new Color32(245, 245, 240, 255));
                // The sy = −1 half of the needle is red, the sy = +1 half white.
                Quarter(Of(-1, -1), qRed); Quarter(Of(1, -1), qRed);
                Quarter(Of(-1, 1), qWht); Quarter(Of(1, 1), qWht);
		var guide = Faded(new Color32(80, 80, 80, 255));
                // Only the white half's outer edges, tip to side, get a dark outline.
                foreach (var sx in new[] { -1f, 1f }) {
                    var wh = Of(sx, 1);
                    for (var i = 1; i + 1 < wh.Count; i++)
                        Gfx.Line(default, wh[i], wh[i + 1], 0.8f * k, guide);
                }
		// Pivot disc, then two soft highlights shifted toward light.
		Gfx.Disc(c0, 3.2f * k,
			Faded(new Color32(50, 50, 55, 255)));
                Gfx.SoftDisc(c0 + light * 1.1f * k, 1.6f * k,
                    Faded(new Color32(170, 170, 180, 255)));
                Gfx.SoftDisc(c0 + light * 1.4f * k, 0.7f * k,
                    Faded(new Color(1, 1, 1, 0.9f)));
	}

	/// <summary>
	/// A quad from a to b whose half-width tapers from wa to wb, drawn as two triangles across the
	/// perpendicular of a→b.
	/// </summary>
	static void Piece(Vector2 a, Vector2 b, float wa, float wb, Color col) {
		var d = (b - a).normalized;
		d = new Vector2(-d.y, d.x);
		Gfx.Tri(a + d * wa, b + d * wb, b - d * wb, col);
		Gfx.Tri(a + d * wa, b - d * wb, a - d * wa, col);
	}

	// The scale ruler up the right edge: a tick every 100 m, longer
	// every fifth, drawn over a light halo.
	void Ruler(Rect r) {
		// The ruler stands 12 px in from the right edge and runs from 12 px above the bottom up to
		// the vertical centre.
		var a = r.xMax - 12;
		var b = r.yMax - 12;
		var d = r.center.y;
		// Tick spacing in pixels; at under 3 px ticks are left out and only the bar is drawn.
		var f = 100 * Scale;
		var halo = new Color32(255, 255, 255, 200);
		var ink = new Color32(30, 30, 30, 255);
		// The halo pass at width 4 goes first and the ink pass at 1.6 over it, so this order keeps
		// the ink on top.
		Gfx.Line(r, new Vector2(a, b), new Vector2(a, d), 4, halo);
		if (f >= 3)
			for (int i = 0; b - i * f >= d - .5f; i++) {
				var e = b - i * f;
				var half = i % 5 == 0 ? 14 : 8;
				Gfx.Line(r, new Vector2(a - half, e),
					new Vector2(a + 1, e), 4, halo);
			}
		Gfx.Line(r, new Vector2(a, b), new Vector2(a, d), 1.6f, ink);
		if (f >= 3)
			for (int i = 0; b - i*f >= d - .5f; i++) {
				var e = b - i*f;
				var half = i % 5 == 0 ? 14 : 8;
				Gfx.Line(r, new Vector2(a - half, e),
					new Vector2(a, e), 1.6f, ink);
			}
	}

	// The map's scale on the screen, rounded to 50
	void RulerLabel(Rect r) {
		// ScreenHeightCm is floored at 1 so the divisor stays non-zero; with Scale 2 and 30 cm, m
		// = 108000/60 = 1800, shown as "1:1 800" after rounding to 50.
		var m = 108000 / (Scale * Math.Max(1, settings.ScreenHeightCm));
		m = Mathf.Round(m / 50) * 50;
		Gfx.Label(new Rect(r.xMax - 112, r.center.y - 22, 100, 18), $"1:{m:# ###}",
			12, new Color32(30, 30, 30, 255), true, TextAnchor.LowerRight, false, false, false);
	}

	// Length labels at the middle of each leg (or only the given one)
	void LegBoxes(Rect r, int? only, List<(Rect, string)> boxes) {
		// Leg i joins pts[i−1] and pts[i], so the given leg n matches i = n + 1. Distances are
		// rounded to whole metres, and labels whose midpoint is outside r are not added to boxes.
		var pts = new List<PointF>(c.Points());
		for (int i = 1; i < pts.Count; i++) {
			if (only.HasValue && i != only.Value + 1) continue;
			var a = ToScreen(r, V(pts[i - 1]));
			var b = ToScreen(r, V(pts[i]));
			var text = $"{World.Dist(pts[i - 1], pts[i]):0} m";
			var size = Gfx.Measure(text, 12, true) + new Vector2(8, 4);
			var mid = (a + b) / 2;
			if (r.Contains(mid))
				boxes.Add((new Rect(mid.x - size.x / 2, mid.y - size.y / 2,
					size.x, size.y), text));
		}
	}

	// The description sheet's cell size, never under 8.7
	float DescriptionCell(float s) {
		// baseCell is 13.33 above a 500 px frame, else 11.33; baseCell·s is floored at 8.7, giving
		// a cell of at least (8.7·1.35 + 1)·1.3 ≈ 16.6. With baseCell 13.33 and s 1 the cell is
		// about 24.7.
		var baseCell = (Frame().height > 500f ? 10f : 8.5f) * 4f / 3f;
		var scale = Mathf.Max(baseCell * s, 8.7f) / baseCell;
		return (baseCell * scale * 1.35f + 1f) * 1.3f;
	}

	Rect DescriptionRect(Rect r, float s) {
		var cell = DescriptionCell(s);
		// Eight symbol columns plus the text column; rows are the map name, title and length,
		// start, one per control, then the finish.
		return new Rect(24f, 48f, 8f * cell + DescriptionTextWidth(cell),
			cell * (c.Controls.Count + 4));
	}

	// Width of the text column beside the symbol grid
	float DescriptionTextWidth(float cell) {
		// Text is half a cell high. The width is the widest of the Start label, each description
		// and each non-empty symbol's explanation, plus 0.8 cell, never under four cells.
		var px = cell * 0.5f;
		var widest = Gfx.Measure(Lang.T("Start", "Start", "Start"), px, false).x;
		foreach (Post p in c.Controls)
			widest = Math.Max(widest, Gfx.Measure(p.Description, px, false).x);
		for (int i = 0; i < c.Controls.Count; i++) {
			var row = ControlSymbols.Of(c.Controls[i].Feature);
			for (int col = 0; col < 8; col++)
				if (!ControlSymbols.Empty(row, col))
					widest = Math.Max(widest, Gfx.Measure(
						ControlSymbols.Explain(row, col, i + 1, c.Controls[i].Code), px, false).x);
		}
		return Math.Max(4f * cell, widest + cell * 0.8f);
	}

	// Taken controls grey, the next one purple while running
	Color DescriptionInk(int control) {
		// race.Next is the index of the next control, so lower indices are taken.
		if (control < race.Next)
			return Color.gray;
		if (control == race.Next && Running)
			return PurpleCol;
		return new Color(0.08f, 0.08f, 0.08f);
	}

	void DescriptionShapes(Rect r, float s) {
		var box = DescriptionRect(r, s);
		var cell = DescriptionCell(s);
		Rect Cell(int col, int row) =>
			new Rect(box.x + col * cell, box.y + row * cell, cell, cell);
		var thin = Mathf.Max(1f, cell * 0.04f);
		var thick = Mathf.Max(2f, cell * 0.1f);
		var grid = new Color(0.1f, 0.1f, 0.1f);
		var count = c.Controls.Count;
		// Every third control row gets a heavier line
		for (int i = 1; i < count + 4; i++) {
			var control = i - 3;
			var heavy = control > 0 && control % 3 == 0 && control < count;
			var y = box.y + i * cell;
			var lw = heavy ? thick : thin;
			Gfx.Fill(new Rect(box.x, y - lw / 2f, box.width, lw), grid);
		}
		// A divider in row 1 after column 3, inner column lines from row 2 down to the last
		// control row, and the grid's right edge from row 1 to the bottom.
		Gfx.Fill(new Rect(box.x + 3f * cell - thin / 2f, box.y + cell, thin, cell), grid);
		for (int i = 1; i < 8; i++)
			Gfx.Fill(new Rect(box.x + i * cell - thin / 2f, box.y + 2f * cell, thin, (count + 1) * cell), grid);
		Gfx.Fill(new Rect(box.x + 8f * cell - thin / 2f, box.y + cell, thin, (count + 3) * cell), grid);
		var ink = new Color(0.08f, 0.08f, 0.08f);
		ControlSymbols.DrawStart(Cell(0, 2), ink);
		// The start row gets a path symbol in column 3 when the start lies within 3 of a path.
		if (w.OnPath(c.Start.X, c.Start.Y, 3f) != PathKind.None)
			ControlSymbols.Draw(Cell(3, 2), ControlSymbols.Feature.Path, ink);
		for (int i = 0; i < count; i++) {
			var row = ControlSymbols.Of(c.Controls[i].Feature);
			var col = DescriptionInk(i);
			// D goes in column 3, E in 4, a junction in 5 and G with its Way in 6; E and G are
			// skipped when default. The F text is written by DescriptionTexts.
			ControlSymbols.Draw(Cell(3, 3 + i), row.D, col);
			if (row.E != default)
				ControlSymbols.Draw(Cell(4, 3 + i), row.E, col);
			if (row.Junction)
				ControlSymbols.DrawJunction(Cell(5, 3 + i), col);
			if (row.G != default)
				ControlSymbols.Draw(Cell(6, 3 + i), row.G, row.Way, col);
		}
		ControlSymbols.DrawFinishLine(new Rect(box.x + cell * 0.3f, box.y + (count + 3) * cell,
			8f * cell - cell * 0.6f, cell), ink);
	}

	void DescriptionTexts(Rect r, float s) {
		// Words reads tx and tw, so both must be set before its first call below.
		float tx, tw;
		var box = DescriptionRect(r, s);
		var cell = DescriptionCell(s);
		var px = cell * 0.5f;
		Rect Span(int col, int cols, int row) =>
			new Rect(box.x + col * cell, box.y + row * cell, cols * cell, cell);
		// Shrinks the text until it fits, down to 7
		void FitLeft(Rect at, string t, Color col) {
			var size = px;
			while (size > 7f && Gfx.Measure(t, size, false).x > at.width)
				size -= 0.5f;
			Gfx.Label(at, t, size, col, false, TextAnchor.MiddleLeft, false, false, false);
		}
		// Same as FitLeft, but leaves 4 px of margin, centres and can be bold.
		void Fit(Rect at, string t, Color col, bool bold) {
			var size = px;
			while (size > 7f && Gfx.Measure(t, size, bold).x > at.width - 4f)
				size -= 0.5f;
			Gfx.Label(at, t, size, col, bold, TextAnchor.MiddleCenter, false, false, false);
		}
		Rect Words(int row) => new Rect(tx, box.y + row * cell, tw, cell);

		var count = c.Controls.Count;
		var ink = new Color(0.08f, 0.08f, 0.08f);
		Fit(new Rect(box.x, box.y, box.width, cell), race.MapName, ink, true);
		Fit(Span(0, 3, 1), c.Spec.Title, ink, true);
		// Course length in km with one decimal, e.g. 4200 gives "4.2 km".
		Fit(Span(3, 5, 1), $"{c.Length / 1000f:0.0} km", ink, true);
		tx = box.x + 8f * cell + cell * 0.35f;
		tw = box.xMax - tx - 2f;
		// The symbol under the mouse is explained in the text column
		int hitRow = -1, hitCol = -1;
		var mouse = ControlSymbols.MousePoint();
		if (mouse.HasValue) {
			var p = mouse.Value;
			// A hit counts only inside the symbol grid below row 1; row 2 is the start, and row 3
			// + i is control i.
			if (p.x >= box.x && p.x < box.x + 8f * cell && p.y >= box.y + 2f * cell && p.y < box.yMax) {
				hitRow = (int)((p.y - box.y) / cell);
				hitCol = (int)((p.x - box.x) / cell);
			}
		}
		var startOnPath = w.OnPath(c.Start.X, c.Start.Y, 3f) != PathKind.None;
		Gfx.Label(Words(2), hitRow == 2 ? ControlSymbols.ExplainStart(hitCol, startOnPath) : Lang.T("Start", "Start", "Start"),
			px, ink, false, TextAnchor.MiddleLeft, false, false, false);
		for (int i = 0; i < count; i++) {
			var row = ControlSymbols.Of(c.Controls[i].Feature);
			// A symbol's explanation replaces the description only when the hovered cell holds a
			// symbol.
			var text = hitRow == 3 + i && !ControlSymbols.Empty(row, hitCol)
				? ControlSymbols.Explain(row, hitCol, i + 1, c.Controls[i].Code)
				: c.Controls[i].Description;
			FitLeft(Words(3 + i), text, DescriptionInk(i));
		}
		// Distance from the last control, or the start when there are none, to the finish, rounded
		// to 10 m: 347 m shows as 350 m.
		var toFinish = Mathf.RoundToInt(World.Dist(count > 0 ? c.Controls[count - 1].Pos : c.Start, c.Finish) / 10f) * 10;
		Fit(Span(1, 6, count + 3), $"{toFinish} m", ink, false);
		for (int i = 0; i < count; i++) {
			var col = DescriptionInk(i);
			// Column 0 holds the number, column 1 the code, and column 5 the F text unless a
			// junction symbol is there.
			Fit(Span(0, 1, 3 + i), $"{i + 1}", col, true);
			Fit(Span(1, 1, 3 + i), $"{c.Controls[i].Code}", col, false);
			var row = ControlSymbols.Of(c.Controls[i].Feature);
			if (!row.Junction && row.F != "")
				Fit(Span(5, 1, 3 + i), row.F, col, false);
		}
	}

	// Small north rose turned with the map
	void Rose(Vector2 c0, float s) {
		Gfx.Disc(c0, 32f * s, new Color32(250, 250, 245, 215));
		Gfx.Ring(c0, 32f * s, 1.5f, new Color32(90, 90, 90, 255));
		var angle = Angle;
		Vector2 R(float x, float y) =>
			c0 + new Vector2(x * Mathf.Cos(angle) - y * Mathf.Sin(angle),
				x * Mathf.Sin(angle) + y * Mathf.Cos(angle)) * s;
		// The diamond is 21 long and 10 wide, turned by Angle; the red half points along the
		// rotated −y.
		Gfx.Tri(R(0f, -21f), R(-5f, 0f), R(5f, 0f), Gfx.Red);
		Gfx.Tri(R(0f, 21f), R(-5f, 0f), R(5f, 0f), new Color32(240, 240, 235, 255));
		var edge = new Color32(90, 90, 90, 255);
		Gfx.Line(default, R(0f, -21f), R(-5f, 0f), 1f, edge);
		Gfx.Line(default, R(-5f, 0f), R(0f, 21f), 1f, edge);
		Gfx.Line(default, R(0f, 21f), R(5f, 0f), 1f, edge);
		Gfx.Line(default, R(5f, 0f), R(0f, -21f), 1f, edge);
	}

	void RoseLetter(Vector2 c0, float s) {
		var angle = Angle;
		// The N sits 27·s out along the same direction as the red point R(0, −21).
		var at = c0 + new Vector2(27f * Mathf.Sin(angle), -27f * Mathf.Cos(angle)) * s;
		Gfx.Label(new Rect(at.x - 10f, at.y - 10f, 20f, 20f), "N", 10f * s, Gfx.Red, true,
			TextAnchor.MiddleCenter, false, false, false);
	}

	static Rect MapCompassRect(Rect r, float s) {
		// At most 440·s wide with 8·s to spare on each side, centred, and 8·s above the bottom.
		var width = Mathf.Min(r.width - 16f * s, 440f * s);
		var height = 34f * s;
		return new Rect(r.x + (r.width - width) / 2f, r.yMax - height - 8f * s, width, height);
	}

	// Degree ticks every 5°, longer every 15°, centred on the heading
	internal static void Ticks(Rect box, float heading, float s) {
		// Wraps the heading into 0..360: −30 gives 330. reach is half the box in degrees plus 5;
		// with width 320, s 1 and heading 10 the ticks run from −45 to 65.
		heading = (heading % 360f + 360f) % 360f;
		var perDegree = 3.2f * s;
		var reach = box.width / 2f / perDegree + 5f;
		var ink = new Color32(60, 60, 50, 255);
		for (int deg = Mathf.FloorToInt((heading - reach) / 5f) * 5; deg <= heading + reach; deg += 5) {
			var x = box.center.x + (deg - heading) * perDegree;
			if (x < box.xMin || x > box.xMax) continue;
			// deg can go negative or past 360, so it is wrapped before choosing tick length;
			// multiples of 15 get 10·s, others 5·s.
			var norm = (deg % 360 + 360) % 360;
			Gfx.Line(default, new Vector2(x, box.yMax - (norm % 15 == 0 ? 10 : 5) * s),
				new Vector2(x, box.yMax), 1f, ink);
		}
	}

	// Cardinal letters, and degrees every 30°
	internal static void ScaleLabels(Rect box, float heading, float s, float px) {
		heading = (heading % 360f + 360f) % 360f;
		var perDegree = 3.2f * s;
		var reach = box.width / 2f / perDegree + 5f;
		for (int deg = Mathf.FloorToInt((heading - reach) / 5f) * 5; deg <= heading + reach; deg += 5) {
			var norm = (deg % 360 + 360) % 360;
			string label;
			switch (norm) {
			case 0: label = "N"; break;
			case 90: label = Lang.T("Ø", "E", "Ö"); break;
			case 180: label = "S"; break;
			case 270: label = Lang.T("V", "W", "V"); break;
			// Cardinal letters at 0, 90, 180 and 270, other multiples of 30 as numbers; a label
			// that would cross the box edge is skipped.
			default: label = norm % 30 == 0 ? norm.ToString() : null; break;
			}
			if (label == null) continue;
			var x = box.center.x + (deg - heading) * perDegree;
			var half = Gfx.Measure(label, px, true).x / 2f;
			if (x - half < box.xMin || x + half > box.xMax) continue;
			Gfx.Label(new Rect(x - 30f, box.y + 2f * s, 60f, px * 1.4f), label, px,
				label == "N" ? Gfx.Red : Gfx.Ink, true, TextAnchor.UpperCenter, false, false, false);
		}
	}

	bool Wide => Room > 1100f;

	// The hint button for the compass, with its tip on hover
	void CompassButton() {
		var width = 440f;
		var height = 34f;
		var mid = ViewMid;
		// The bar is centred on ViewMid 14 px above the bottom and stored in CompassBar; the
		// triangle points up from its top edge.
		var bar = new Rect(mid - width / 2f, Height - height - 14f, width, height);
		CompassBar = bar;
		var mouse = MousePoint();
		var hover = mouse.HasValue && bar.Contains(mouse.Value);
		Color32 fill = hover ? new Color32(235, 232, 220, 230) : new Color32(245, 243, 235, 200);
		Gfx.Begin(shapeMat);
		Gfx.RoundRect(bar, 4f, fill, 15);
		Gfx.Tri(new Vector2(mid - 9.1f, bar.y), new Vector2(mid + 9.1f, bar.y),
			new Vector2(mid, bar.y - 13f), fill);
		Gfx.End();
		Gfx.Label(bar, Lang.T("K eller Ctrl+Space for kompass", "K or Ctrl+Space for the compass",
			"K eller Ctrl+Space för kompassen"), 15f, new Color32(30, 30, 25, 255), true,
			TextAnchor.MiddleCenter, false, false, false);
		// The tip shows only on hover and not in Realistic mode; before the start (AwaitGo) it
		// shows FreeHere.
		if (hover && !Realistic)
			BarTip(bar, race.AwaitGo ? FreeHere : Lang.T(
				$"Løpsperioder uten kompass gir {CompassCost} % bedre resultat",
				$"Running without the compass gives a {CompassCost} % better result",
				$"Löpperioder utan kompass ger {CompassCost} % bättre resultat"));
	}

	// The heading bar with the leg's direction marked in red
	internal static void BarPicture(Material shapes, Rect box, float heading, float legOff) {
		Gfx.Begin(shapes);
		Gfx.RoundRect(box, 4f, new Color32(245, 243, 235, 215), 15);
		Ticks(box, heading, 1f);
		// legOff is degrees from the heading at the same 3.2 px per degree as Ticks at s 1; the
		// red marker shows the leg and the small white one the current heading.
		var leg = box.center.x + legOff * 3.2f;
		Gfx.Tri(new Vector2(leg - 12f, box.y - 16f), new Vector2(leg + 12f, box.y - 16f),
			new Vector2(leg, box.y), Gfx.Red);
		Gfx.Tri(new Vector2(box.center.x - 6f, box.y - 8f), new Vector2(box.center.x + 6f, box.y - 8f),
			new Vector2(box.center.x, box.y), Color.white);
		Gfx.End();
		// Labels are drawn after Gfx.End, outside the shape batch.
		ScaleLabels(box, heading, 1f, 12f);
	}
    }
}
