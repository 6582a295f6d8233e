/*
 * Reads input for several menu pages and draws them each frame: the settings list, the compass
 * choice, the demo list, the scrolling map-symbol browser with its enlarged view, and the start
 * page of the hikes. Each page has a Keys method and a Draw method, and both get their rectangles
 * from the same layout helpers, so a click is tested against the spot where the item is drawn.
 * They share state in fields: a cursor row per list, drawnBack, the symbol scroll offset, the drag
 * state, symBig for the enlarged symbol, and symPics. symPics is filled by DrawMapSymbols and read
 * by MapSymbolsKeys.
 */
using System;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.InputSystem;
using Control = UnityEngine.InputSystem.Controls.ButtonControl;
using UnityEngine.InputSystem.Controls;
using UnityEngine.SceneManagement;

namespace GameOrient
{
	/// <summary>The game's menu pages, read and drawn anew every frame.</summary>
	internal sealed partial class Menus
	{
		/// <summary>
		/// Any input source may pick a row into go, and later checks overwrite earlier ones.
		/// Escape, Backspace or the Back button leave for the main menu at once, so no row is
		/// opened in that frame.
		/// </summary>
		private void SettingsMenuKeys(Keyboard k)
		{
			if (Pressed(k.escapeKey, k.backspaceKey) || Clicked(BackButton(SettingsPanel(), false))) { OpenMain(); return; }
			int n = SettingPages.Length;
			int go = -1;
			// Adding n before the modulo keeps the dividend non-negative, because C# % keeps the
			// sign of the dividend. With n = 4 and row 0, Up gives (0 + 3) % 4 = 3, so the cursor
			// wraps to the last row.
			if (Pressed(k.upArrowKey, k.wKey)) settingsMenuRow = (settingsMenuRow + n - 1) % n;
			if (Pressed(k.downArrowKey, k.sKey)) settingsMenuRow = (settingsMenuRow + 1) % n;
			Vector2 mouse = MousePoint(out bool moved);
			for (int i = 0; i < n; i++)
			{
				// Hover moves the cursor only when the mouse has moved, so a resting pointer does
				// not pull the cursor back from the keyboard's choice.
				if (moved && SettingsRect(i).Contains(mouse)) settingsMenuRow = i;
				if (Clicked(SettingsRect(i))) { settingsMenuRow = i; go = i; }
				// Row i answers to digit i + 1, on the top row of the keyboard or on the number
				// pad.
				if (k[Key.Digit1 + i].wasPressedThisFrame || k[Key.Numpad1 + i].wasPressedThisFrame) { settingsMenuRow = i; go = i; }
			}
			// Enter is checked last, so it opens the highlighted row even if a click or digit
			// chose another row in the same frame.
			if (Pressed(k.enterKey, k.numpadEnterKey)) go = settingsMenuRow;
			if (go >= 0) Open(SettingPages[go]);
		}
		/// <summary>One row per settings page: its number and name, and to the right the
		/// value chosen on it.</summary>
		private void DrawSettingsMenu(Material shapes)
		{
			Rect panel = SettingsPanel();
			// All filled shapes go in one Begin/End batch before any label, so the text lands on
			// top of the row fills. The cursor row is solid purple, and the others are purple at
			// alpha 28.
			Gfx.Begin(shapes);
			Gfx.Panel(panel);
			for (int i = 0; i < SettingPages.Length; i++)
				Gfx.Fill(SettingsRect(i), i == settingsMenuRow ? Gfx.Purple : WithAlpha(Gfx.Purple, 28));
			Gfx.End();
			Gfx.Label(new Rect(panel.x + ListAir, panel.y + 16, panel.width - 48, 40), Num(3) + ". " + SettingsName, 26.7f, Gfx.Purple, bold: true);
			for (int i = 0; i < SettingPages.Length; i++)
			{
				Rect r = SettingsRect(i);
				Page p = SettingPages[i];
				Color ink = i == settingsMenuRow ? Color.white : Gfx.Ink;
				// Each row is numbered under the section, for example the second page is shown as
				// "<section>.2  <name>".
				string name = Num(3) + "." + (i + 1) + "  " + PageName(p);
				Gfx.Label(new Rect(r.x + 18, r.y, r.width - 36, r.height),
					name, 18, ink, bold: true, align: TextAnchor.MiddleLeft);
				string value = Chosen(p);
				// A page with an empty Chosen value shows no value column.
				if (value != "")
				{
					// The value starts at a fixed column, or past its own name if that runs longer.
					float nameW = 18 + Gfx.Measure(name, 18, true).x + 20;
					// Example: a name 250 wide gives nameW = 18 + 250 + 20 = 288, so the value
					// starts at column 330. A name 400 wide gives 438, which pushes the value past
					// the name.
					Gfx.Label(new Rect(r.x + Mathf.Max(330f, nameW), r.y, r.width - Mathf.Max(330f, nameW) - 18, r.height),
						value, 16, i == settingsMenuRow ? new Color32(235, 225, 240, 255) : Gfx.Hint, align: TextAnchor.MiddleRight);
				}
			}
			// drawnBack keeps the Back rectangle drawn this frame. CompassChoiceKeys tests its
			// clicks against it.
			drawnBack = BackButton(panel, false);
			MenuButton(shapes, drawnBack, BackLabel);
		}
		private static string CompassChoiceName => Lang.T("Kompass i terrenget", "Compass in the terrain view", "Kompass i terrängen");
		/// <summary>
		/// Index 0 is the ordinary compass and index 1 is the bar, matching MapView.LineCompass
		/// being false or true. The array is built on each read, so Lang.T gives the language
		/// chosen at that moment.
		/// </summary>
		private static (string, string)[] CompassChoices => new[]
		{
			(Lang.T("Vanlig kompass", "Ordinary compass", "Vanlig kompass"),
				Lang.T("Det er reelt for en orienteringsløper.", "It is what an orienteer really uses.", "Det är verklighetstroget för en orienterare.")),
			(Lang.T("Linjekompass", "Compass bar", "Linjekompass"),
				Lang.T("Finnes ikke i virkeligheten, men gjør samme nytten, og bruker mindre plass på skjermen.", "Does not exist in reality, but does the same job, and takes less room on the screen.", "Finns inte i verkligheten, men gör samma nytta och tar mindre plats på skärmen.")),
		};
		private Rect CompassChoicePanel()
		{
			float h = 602;
			// The panel is 640 by 602, centred across MapView.Width and a layout height of 1080.
			return new Rect((MapView.Width - 640) / 2, (1080 - h) / 2, 640, h);
		}
		/// <summary>
		/// Rows start 76 below the panel top and are 94 apart. Each row is 86 tall, which leaves an
		/// 8-unit gap between rows.
		/// </summary>
		private Rect CompassChoiceRect(int i) { Rect p = CompassChoicePanel(); return new Rect(p.x + 18, p.y + 76 + i * 94f, p.width - 36, 94f - 8); }
		private void CompassChoiceKeys(Keyboard k)
		{
			// Escape here calls Back, while the settings and demo lists go to OpenMain.
			if (Pressed(k.escapeKey, k.backspaceKey) || Clicked(drawnBack)) { Back(); return; }
			// With only two rows, any of the four up or down keys flips the cursor between 0 and
			// 1.
			if (Pressed(k.upArrowKey, k.wKey, k.downArrowKey, k.sKey)) compassChoiceRow = 1 - compassChoiceRow;
			Vector2 mouse = MousePoint(out bool moved);
			for (int i = 0; i < 2; i++)
			{
				if (moved && CompassChoiceRect(i).Contains(mouse)) compassChoiceRow = i;
				// A click or a digit moves the cursor and also applies the setting at once. Hover
				// only moves the cursor.
				if (Clicked(CompassChoiceRect(i))) { compassChoiceRow = i; MapView.LineCompass = i == 1; }
				if (k[Key.Digit1 + i].wasPressedThisFrame || k[Key.Numpad1 + i].wasPressedThisFrame) { compassChoiceRow = i; MapView.LineCompass = i == 1; }
			}
			// Enter or Space applies whichever row the cursor is on.
			if (Pressed(k.enterKey, k.numpadEnterKey, k.spaceKey)) MapView.LineCompass = compassChoiceRow == 1;
		}
		private void DrawCompassChoice(Material shapes)
		{
			Rect panel = CompassChoicePanel();
			// The choice is read back from the setting, never from the list cursor, so the
			// filled circle cannot say one thing while the game does the other.
			int chosen = MapView.LineCompass ? 1 : 0;
			Gfx.Begin(shapes);
			Gfx.Panel(panel);
			// The faint fill marks the cursor row, and the rings below mark the applied setting,
			// so the two can differ.
			Gfx.Fill(CompassChoiceRect(compassChoiceRow), WithAlpha(Gfx.Purple, 40));
			for (int i = 0; i < 2; i++)
			{
				Vector2 mark = new(CompassChoiceRect(i).x + 26, CompassChoiceRect(i).y + 24);
				Gfx.Ring(mark, 10, 2f, i == chosen ? Gfx.Purple : Gfx.Ink);
				if (i == chosen) Gfx.Disc(mark, 5.5f, Gfx.Purple);
			}
			Gfx.End();
			Gfx.Label(new Rect(panel.x + ListAir, panel.y + 16, panel.width - 48, 40), PageHead(Page.CompassChoice), 26.7f, Gfx.Purple, bold: true);
			var labels = CompassChoices;
			for (int i = 0; i < 2; i++)
			{
				Rect r = CompassChoiceRect(i);
				Gfx.Label(new Rect(r.x + 48, r.y + 12, r.width - 60, 26), labels[i].Item1, 18, i == chosen ? Gfx.Purple : Gfx.Ink, bold: true);
				Gfx.Label(new Rect(r.x + 48, r.y + 40, r.width - 60, r.height - 44), labels[i].Item2, 15, Gfx.Hint, wrap: true);
			}
			// The preview sits 24 below the second row. That row ends at panel top + 76 + 94 + 86
			// = 256, so the preview spans 280 to 510 inside the 602-high panel.
			DrawCompassPreview(shapes, new Rect(panel.x + 18, CompassChoiceRect(1).yMax + 24, panel.width - 36, 230), chosen);
			drawnBack = BackButton(panel, false);
			MenuButton(shapes, drawnBack, BackLabel);
		}
		/// <summary>
		/// Two thumbnails of the same picture, one with each compass, so the choice is seen
		/// and not only read.
		/// </summary>
		private void DrawCompassPreview(Material shapes, Rect area, int chosen)
		{
			// Gfx works in layout units, and GUI.DrawTexture is given those units times
			// MapView.Ui.
			float ui = MapView.Ui;
			// The two thumbnails share the width with a 12-unit gap. With area.width 604, each is
			// 296 wide.
			float half = (area.width - 12) / 2;
			Texture2D photo = SteinbuPhoto();
			for (int i = 0; i < 2; i++)
			{
				Rect thumb = new(area.x + i * (half + 12), area.y, half, area.height);
				// Without the photo, each thumbnail is a plain green rounded rectangle.
				if (photo != null)
					GUI.DrawTexture(new Rect(thumb.x * ui, thumb.y * ui, thumb.width * ui, thumb.height * ui),
						photo, ScaleMode.ScaleAndCrop, true, 0, Color.white, 0, 7 * ui);
				else
				{
					Gfx.Begin(shapes);
					Gfx.RoundRect(thumb, 7, new Color32(90, 110, 80, 255));
					Gfx.End();
				}
				// Each card carries its name on top; the chosen one is outlined.
				Rect cap = new(thumb.x, thumb.y, thumb.width, 30);
				Gfx.Begin(shapes);
				Gfx.RoundRect(cap, 7, new Color32(20, 30, 20, 170));
				if (i == chosen) Gfx.RoundOutline(thumb, 7, 3, Gfx.Purple);
				Gfx.End();
				Gfx.Label(cap, CompassChoices[i].Item1, 15, Color.white, bold: true, align: TextAnchor.MiddleCenter);
				// Thumbnail 0 draws the ordinary compass over the picture. Thumbnail 1 draws the
				// bar picture, whose bottom edge sits 24 above the thumbnail's bottom.
				if (i == 0)
				{
					Vector2 at = new(thumb.center.x, thumb.y + 40 + 78f * 1.05f);
					Gfx.Begin(shapes);
					MapView.CompassShape(at, new Vector2(0f, -1f), 1.05f, -0.5f, (byte)170, -0.5f, null, 1f);
					Gfx.End();
				}
				else
				{
					Rect bar = new(thumb.x + 14, thumb.yMax - 34 - 24, thumb.width - 28, 34);
					MapView.BarPicture(shapes, bar, 30, 9);
				}
			}
		}
		/// <summary>The title of each demo, in whatever language is chosen.</summary>
		private static string DemoName(Page p) => p switch
		{
			Page.Kompass => Lang.T("Lær å bruke kompass", "Learn to use the compass", "Lär dig använda kompassen"),
			Page.VandringKart => Lang.T("Vandre i terreng med kart", "Hike in the terrain with a map", "Vandra i terrängen med karta"),
			Page.Vandring => Lang.T("Vandre i terreng med kart og kompass", "Hike in the terrain with map and compass", "Vandra i terrängen med karta och kompass"),
			Page.Tips => Lang.T("Slik blir du en bedre o-løper", "How to become a better orienteer", "Så blir du en bättre orienterare"),
			Page.MapSymbols => Lang.T("Kartsymboler", "Map symbols", "Kartsymboler"),
			_ => Lang.T("Topptur", "Topptur (summit hike)", "Topptur"),
		};

		private Rect DemoPanel()
		{
			// The panel height is 96 for the title, one ItemH per demo, 16 of air, and 84 for the
			// Back button.
			float h = 96 + DemoPages.Length * ItemH + 16 + 84;
			return new Rect((MapView.Width - 600) / 2, (1080 - h) / 2, 600, h);
		}
		private Rect DemoRect(int i) { Rect p = DemoPanel(); return new Rect(p.x + ListAir, p.y + 86 + i * ItemH, p.width - 48, ItemH - 7); }
		private void DemoKeys(Keyboard k)
		{
			// Input is read in the same order as in SettingsMenuKeys: leave first, then arrows,
			// hover, click, digits, and Enter last.
			if (Pressed(k.escapeKey, k.backspaceKey) || Clicked(BackButton(DemoPanel(), false))) { OpenMain(); return; }
			int n = DemoPages.Length;
			int go = -1;
			if (Pressed(k.upArrowKey, k.wKey)) demoRow = (demoRow + n - 1) % n;
			if (Pressed(k.downArrowKey, k.sKey)) demoRow = (demoRow + 1) % n;
			Vector2 mouse = MousePoint(out bool moved);
			for (int i = 0; i < n; i++)
			{
				if (moved && DemoRect(i).Contains(mouse)) demoRow = i;
				if (Clicked(DemoRect(i))) { demoRow = i; go = i; }
				if (k[Key.Digit1 + i].wasPressedThisFrame || k[Key.Numpad1 + i].wasPressedThisFrame) { demoRow = i; go = i; }
			}
			if (Pressed(k.enterKey, k.numpadEnterKey)) go = demoRow;
			// Opening any demo resets the symbol scroll and closes an enlarged symbol, so the
			// map-symbols page opens at its top.
			if (go >= 0) { Open(DemoPages[go]); symScroll = 0; symBig = -1; }
		}
		/// <summary>The map symbols page: all of the screen bar a margin.</summary>
		private Rect SymPanel => new(40, 30, MapView.Width - 80, 1020);
		/// <summary>Where the symbols scroll: right of the bar, under the title, over the Back button.</summary>
		private static Rect SymView(Rect r) => new(r.x + ListAir + SymBarW + 20, r.y + 76, r.width - 2 * ListAir - SymBarW - 20, r.height - 76 - SymBottom);
		/// <summary>The scroll bar's track, down the left side of the list.</summary>
		private static Rect SymTrack(Rect r) { Rect view = SymView(r); return new Rect(r.x + 20, view.y, SymBarW, view.height); }
		/// <summary>The width of one of the three columns.</summary>
		private static float SymCellW(Rect r) => (SymView(r).width - 56) / 3;
		/// <summary>The height of a symbol's heading: the swatch line and the tallest
		/// description in its row.</summary>
		private static float SymHeadH(Rect r, int row)
		{
			// Every symbol in the row counts, so no picture starts on top of a longer text.
			float text = 0;
			// The loop covers one row's three symbols; row 2 covers indices 6 to 8. The Min caps
			// the last row when it holds fewer than three.
			for (int i = row * 3; i < Mathf.Min(MapSymbols.All.Length, (row + 1) * 3); i++)
				text = Mathf.Max(text, Gfx.Tall(MapSymbols.All[i].Text, SymTextPx, SymCellW(r), false, false));
			// 50 is the 44-high swatch line plus the 6 gap that DrawMapSymbols leaves before the
			// text, and 4 more goes below the text.
			return 50 + text + 4;
		}
		/// <summary>One row of the list in full: its heading, its 16:9 pictures and the gap
		/// to the next row.</summary>
		private static float SymRowH(Rect r, int row) => SymHeadH(r, row) + SymCellW(r) * 9 / 16 + SymRowGap;
		/// <summary>
		/// The offset is the sum of every row height above, because rows differ in height with
		/// their text. The cost grows with the row number.
		/// </summary>
		private static float SymRowY(Rect r, int row) { float y = 0; for (int i = 0; i < row; i++) y += SymRowH(r, i); return y; }
		/// <summary>How many rows the symbols take, three to the row.</summary>
		private static int SymRowsAll => (MapSymbols.All.Length + 3 - 1) / 3;
		/// <summary>Everything the list holds, from its top to the end of the last row.</summary>
		private static float SymContent(Rect r) => SymRowY(r, SymRowsAll) - SymRowGap;
		/// <summary>
		/// SymMax is 0 when the whole list fits in view, and that value turns off scrolling and the
		/// bar.
		/// </summary>
		private static float SymMax(Rect r) => Mathf.Max(0, SymContent(r) - SymView(r).height);
		/// <summary>The bar's thumb: as long as the share of the list in view, never shorter than 40.</summary>
		private Rect SymThumb(Rect r)
		{
			Rect track = SymTrack(r);
			float content = SymContent(r);
			// Example: a track 600 high with content 1500 gives 600 × 0.4 = 240. Content 12000
			// would give 30, which is raised to 40. The Min(1, …) stops the thumb from growing
			// past the track when the content is shorter than the track.
			float h = Mathf.Max(40, track.height * Mathf.Min(1, track.height / content));
			float max = SymMax(r);
			// The thumb travels the free length of the track in proportion to symScroll / max.
			// When max is 0, it stays at the top.
			return new Rect(track.x, track.y + (max > 0 ? symScroll / max : 0) * (track.height - h), track.width, h);
		}
		private void MapSymbolsKeys(Keyboard k)
		{
			Rect panel = SymPanel;
			Mouse mouse = Mouse.current;
			// While a symbol is enlarged, it takes all input. A close key or any left click closes
			// it, and the return keeps that click from reaching the list beneath.
			if (symBig >= 0)
			{
				if (Pressed(k.escapeKey, k.backspaceKey, k.enterKey, k.numpadEnterKey, k.spaceKey) || mouse != null && mouse.leftButton.wasPressedThisFrame) symBig = -1;
				return;
			}
			if (Pressed(k.escapeKey, k.backspaceKey) || Clicked(BackButton(panel, false)))
			{
				// Leaving calls Mastery.MapSymbols, returns to the demo list, and ends any drag in
				// progress.
				Mastery.MapSymbols();
				Open(Page.Demo);
				symDragging = false;
				return;
			}
			Vector2 at = MousePoint(out _);
			// symPics holds only the on-screen parts of the pictures, so a click cannot open a
			// picture where it is scrolled out of view.
			foreach (var (pic, index) in symPics)
			{
				if (!pic.Contains(at)) continue;
				Pointer.Over();
				if (mouse != null && mouse.leftButton.wasPressedThisFrame) { symBig = index; return; }
			}
			float view = SymView(panel).height;
			float max = SymMax(panel);
			float wheel = mouse != null ? mouse.scroll.ReadValue().y : 0;
			// Each wheel event moves a fixed 90, whatever its size. A positive (upward) wheel
			// value lowers the offset, toward the top.
			if (wheel != 0) symScroll -= Mathf.Sign(wheel) * 90;
			if (Pressed(k.upArrowKey, k.wKey)) symScroll -= 60;
			if (Pressed(k.downArrowKey, k.sKey)) symScroll += 60;
			if (Pressed(k.pageUpKey)) symScroll -= view * 0.9f;
			// Space pages down as Page Down does. A step of 90% of the view keeps a strip of the
			// previous screen in sight.
			if (Pressed(k.pageDownKey, k.spaceKey)) symScroll += view * 0.9f;
			if (Pressed(k.homeKey)) symScroll = 0;
			if (Pressed(k.endKey)) symScroll = max;
			Vector2 hand = MousePoint(out _);
			Rect track = SymTrack(panel);
			// The bar takes a click a little wider than it is drawn.
			Rect grip = new(track.x - 10, track.y, track.width + 20, track.height);
			if (mouse != null && mouse.leftButton.wasPressedThisFrame && grip.Contains(hand))
			{
				Rect thumb = SymThumb(panel);
				// A click beside the thumb first brings the thumb there, then drags it.
				if (!thumb.Contains(new Vector2(thumb.center.x, hand.y)) && track.height > thumb.height)
					symScroll = (hand.y - track.y - thumb.height / 2) / (track.height - thumb.height) * max;
				symDragging = true;
				symDragFrom = hand.y;
				// The drag starts from the clamped offset, so a jump past either end does not make
				// the drag lag.
				symScrollFrom = Mathf.Clamp(symScroll, 0, max);
			}
			if (symDragging)
			{
				if (mouse == null || !mouse.leftButton.isPressed) symDragging = false;
				else
				{
					float room = track.height - SymThumb(panel).height;
					// The thumb's free travel, room, maps onto the whole scroll range. With room
					// 600 and max 3000, moving 10 units scrolls 50.
					if (room > 0) symScroll = symScrollFrom + (hand.y - symDragFrom) / room * max;
				}
			}
			// The clamp comes after every source of movement has been applied, keeping the offset
			// in 0..max.
			symScroll = Mathf.Clamp(symScroll, 0, max);
		}
		/// <summary>The map symbols, three to the row: swatch and name, description, picture.
		/// A click on a picture opens it large.</summary>
		private void DrawMapSymbols(Material shapes)
		{
			Rect panel = SymPanel;
			MapSymbols.Sym[] all = MapSymbols.All;
			Rect view = SymView(panel);
			// Row heights follow the column width, which follows MapView.Width. Clamping here
			// keeps the offset in range even when those sizes change.
			symScroll = Mathf.Clamp(symScroll, 0, SymMax(panel));
			float cellW = SymCellW(panel);
			float picH = cellW * 9 / 16;
			float ui = MapView.Ui;
			// The click targets are rebuilt on each draw, from what this draw actually shows.
			symPics.Clear();
			Gfx.Begin(shapes);
			Gfx.Panel(panel);
			Gfx.End();
			Gfx.Label(new Rect(panel.x + ListAir, panel.y + 16, panel.width - 48, 40), DemoTitle(Page.MapSymbols), 26.7f, Gfx.Purple, bold: true);
			for (int i = 0; i < all.Length; i++)
			{
				MapSymbols.Sym sym = all[i];
				int row = i / 3, col = i % 3;
				float headH = SymHeadH(panel, row);
				float rowH = SymRowH(panel, row);
				// Columns are 28 apart. Three cells plus two gaps of 28 take up the view width,
				// which is why SymCellW subtracts 56.
				float x = view.x + col * (cellW + 28);
				float y = view.y + SymRowY(panel, row) - symScroll;
				// Rows wholly above or below the view are skipped. Rows partly in view are drawn
				// and cut by the clip.
				if (y + rowH < view.y || y > view.yMax) continue;
				// The swatch is not cut by the clip below, so it is only drawn when it fits whole.
				Rect swatch = new(x, y, 120, 44);
				if (swatch.yMin >= view.yMin && swatch.yMax <= view.yMax) MapSymbols.Swatch(shapes, swatch, sym);
				// GUI.BeginClip takes pixels and moves the origin to the clip's corner. The labels
				// and pictures inside therefore use cx and cy, which are relative to the view.
				GUI.BeginClip(new Rect(view.x * ui, view.y * ui, view.width * ui, view.height * ui));
				float cx = x - view.x, cy = y - view.y;
				Gfx.Label(new Rect(cx + 120 + 14, cy, cellW - 120 - 14, 44), sym.Name, SymNamePx, Gfx.Purple, bold: true, align: TextAnchor.MiddleLeft);
				Gfx.Label(new Rect(cx, cy + 44 + 6, cellW, headH - 44 - 6), sym.Text, SymTextPx, Gfx.Ink, wrap: true);
				Rect pic = new(cx, cy + headH, cellW, picH);
				// Where the picture shows on the screen, cut to the list, so a click can find it.
				Rect seen = Rect.MinMaxRect(Mathf.Max(view.xMin, view.x + pic.xMin), Mathf.Max(view.yMin, view.y + pic.yMin),
					Mathf.Min(view.xMax, view.x + pic.xMax), Mathf.Min(view.yMax, view.y + pic.yMax));
				if (seen.width > 0 && seen.height > 0) symPics.Add((seen, i));
				Texture2D picture = MapSymbols.Picture(sym);
				if (picture != null)
					GUI.DrawTexture(new Rect(pic.x * ui, pic.y * ui, pic.width * ui, pic.height * ui),
						picture, ScaleMode.ScaleAndCrop, true, 0, Color.white, 0, 7 * ui);
				else
					Gfx.Label(pic, Lang.T("Bilde mangler", "Picture missing", "Bild saknas"), SymTextPx, Gfx.Hint, align: TextAnchor.MiddleCenter);
				GUI.EndClip();
			}
			if (SymMax(panel) > 0)
			{
				Rect track = SymTrack(panel);
				Rect thumb = SymThumb(panel);
				// The bar lights up while dragging, or when the pointer is in the same widened
				// strip that MapSymbolsKeys accepts clicks in.
				bool hot = symDragging || new Rect(track.x - 10, track.y, track.width + 20, track.height).Contains(MouseNow());
				Gfx.Begin(shapes);
				Gfx.RoundRect(track, 7, new Color32(225, 220, 208, 255));
				Gfx.RoundRect(thumb, 7, hot ? Gfx.Purple : WithAlpha(Gfx.Purple, 150));
				Gfx.End();
			}
			drawnBack = BackButton(panel, false);
			MenuButton(shapes, drawnBack, BackLabel);
			// The enlarged symbol is drawn last, so it lies over the list, the bar and the Back
			// button.
			if (symBig >= 0) DrawSymBig(shapes);
		}
		/// <summary>One symbol over the whole screen: its big picture, its swatch, name and text.</summary>
		private void DrawSymBig(Material shapes)
		{
			MapSymbols.Sym sym = MapSymbols.All[symBig];
			float w = MapView.Width, h = 1080;
			float ui = MapView.Ui;
			float bottom = SymBottom;
			// The picture is the widest 16:9 that fits both the width less 80 and the height less
			// 60 and the bottom strip. picH follows from it.
			float picW = Mathf.Min(w - 80, (h - 60 - bottom) * 16 / 9);
			float picH = picW * 9 / 16;
			Rect pic = new((w - picW) / 2, 30, picW, picH);
			Gfx.Begin(shapes);
			Gfx.Fill(new Rect(0, 0, w, h), new Color32(15, 18, 15, 230));
			Gfx.End();
			Texture2D big = MapSymbols.BigPicture(sym);
			if (big != null)
				GUI.DrawTexture(new Rect(pic.x * ui, pic.y * ui, pic.width * ui, pic.height * ui),
					big, ScaleMode.ScaleAndCrop, true, 0, Color.white, 0, 7 * ui);
			float y = pic.yMax + 14;
			Rect swatch = new(pic.x, y, 120, 44);
			MapSymbols.Swatch(shapes, swatch, sym);
			Gfx.Label(new Rect(swatch.xMax + 14, y, 360, 44), sym.Name, 22, Color.white, bold: true, align: TextAnchor.MiddleLeft);
			// The text fills the picture width to the right of a 360-wide name column, up to 74
			// high.
			Gfx.Label(new Rect(swatch.xMax + 14 + 360, y, picW - 120 - 14 - 360, 74), sym.Text, 18, new Color32(225, 225, 215, 255), wrap: true);
			Gfx.Label(new Rect(pic.x, h - 34, picW, 26), Lang.T("Klikk eller Esc for å lukke", "Click or Esc to close", "Klicka eller Esc för att stänga"),
				15, new Color32(170, 170, 160, 255), align: TextAnchor.MiddleRight);
		}
		/// <summary>The list of demos; one already finished gets a green tick after its name.</summary>
		private void DrawDemo(Material shapes)
		{
			Rect panel = DemoPanel();
			Gfx.Begin(shapes);
			Gfx.Panel(panel);
			Gfx.Fill(DemoRect(demoRow), WithAlpha(Gfx.Purple, 40));
			Gfx.End();
			Gfx.Label(new Rect(panel.x + ListAir, panel.y + 16, panel.width - 48, 40), Num(0) + ". " + Items[0], 26.7f, Gfx.Purple, bold: true);
			for (int i = 0; i < DemoPages.Length; i++)
			{
				Rect r = DemoRect(i);
				string name = "1." + (i + 1) + "  " + DemoName(DemoPages[i]);
				Gfx.Label(new Rect(r.x + 14, r.y, r.width - 28, r.height), name, SymNamePx, i == demoRow ? Gfx.Purple : Gfx.Ink, bold: true, align: TextAnchor.MiddleLeft);
				Page p = DemoPages[i];
				// Without Settings no tick is drawn, and the map-symbols page never gets one.
				bool done = Settings != null
					&& (p == Page.VandringKart && Settings.ExploreDone
					|| p == Page.Vandring && Settings.VandringDone
					|| p == Page.Topptur && Settings.ToppturDone
					|| p == Page.Kompass && Settings.KompassDone
					|| p == Page.Tips && Settings.TipsDone);
				if (done)
				{
					float tx = r.x + 14 + Gfx.Measure(name, SymNamePx, true).x + 16;
					float ty = r.center.y;
					Color32 green = new(20, 150, 50, 255);
					Gfx.Begin(shapes);
					// The tick is two strokes: a short one down and to the right, then a longer
					// one up to the right.
					Gfx.Line(null, new Vector2(tx, ty), new Vector2(tx + 6, ty + 7), 3.5f, green);
					Gfx.Line(null, new Vector2(tx + 6, ty + 7), new Vector2(tx + 18, ty - 8), 3.5f, green);
					Gfx.End();
				}
			}
			drawnBack = BackButton(panel, false);
			MenuButton(shapes, drawnBack, BackLabel);
		}
		private static string DemoTitle(Page p) => "1." + (Array.IndexOf(DemoPages, p) + 1) + " " + DemoName(p);
		public static CourseSpec VandringSpec => CourseSpec.Custom(1.5f, 4, Difficulty.Easy);
		/// <summary>The hike at half its lengths.</summary>
		public static CourseSpec KompassSpec => VandringSpec with
		{
			MinLength = VandringSpec.MinLength / 2,
			MaxLength = VandringSpec.MaxLength / 2,
			MinLeg = VandringSpec.MinLeg / 2,
			MaxLeg = VandringSpec.MaxLeg / 2,
			LongLeg = VandringSpec.LongLeg / 2,
		};
		/// <summary>
		/// The hike always uses the fixed map at index 4, and its seed is what VandringKeys
		/// returns.
		/// </summary>
		private static MapInfo VandringMap => Maps.Fixed[4];
		private static Rect VandringPanel(int n)
		{
			float h = 300 + DemoPictureH(n);
			return new Rect((MapView.Width - 600) / 2, (1080 - h) / 2, 600, h);
		}
		/// <summary>
		/// Number 1 (the map-only hike and the compass demo) and number 2 (every other page) pick
		/// the picture height through DemoPictureH.
		/// </summary>
		private int VandringNumber => Now == Page.VandringKart || Now == Page.Kompass ? 1 : 2;
		private MenuAct VandringKeys(Keyboard k, out int seed)
		{
			// seed stays 0 unless the result is MenuAct.Start.
			seed = 0;
			Rect panel = VandringPanel(VandringNumber);
			// Back here returns to the demo list rather than the main menu.
			if (Pressed(k.escapeKey, k.backspaceKey) || Clicked(BackButton(panel, true))) { Open(Page.Demo); return MenuAct.None; }
			if (Pressed(k.enterKey, k.numpadEnterKey) || Clicked(StartButton(panel)))
			{
				// No game starts while the map workshop is still making a map.
				if (MakingMap)
				{
					Note = Lang.T("Kartverkstedet lager «" + makingName + "» nå. Vent til det er ferdig.",
						"The map workshop is making «" + makingName + "» now. Wait until it is done.",
						"Kartverkstaden skapar «" + makingName + "» nu. Vänta tills den är klar.");
					return MenuAct.None;
				}
				// The start hands back the fixed map's seed. It clears Note so that an earlier
				// wait message does not stay on screen.
				seed = VandringMap.Seed;
				Note = null;
				return MenuAct.Start;
			}
			return MenuAct.None;
		}
	}
}
