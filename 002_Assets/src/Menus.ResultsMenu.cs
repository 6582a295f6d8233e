/*
 * Draws and drives the bottom preview panel for a map, and the two-entry results menu. The panel
 * shows a stored map or aerial picture, cropped by a zoom and centre that the mouse wheel,
 * dragging and arrow keys change, or a drone view rendered from terrain loaded on a worker task.
 * The fields zoomSeed, previewZoom, previewMid and the drone position are shared. PreviewMouse
 * resets them when a new map seed appears, and DroneKeys, MapArrows and DrawPreview treat them as
 * belonging to that seed. Loading and fetching screens and the delete dialog layout sit alongside.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.InputSystem;

namespace GameOrient
{
internal sealed partial class Menus
{
    /// <summary>Dronebildet av kartet: terrenget lastes i bakgrunnen første gang, og bildet tegnes på nytt
    /// når dronen har flyttet seg.</summary>
    private Texture2D DroneTexture(int seed, Rect r)
    {
        // The terrain is loaded again whenever the asked seed differs from the one held, and
        // droneScene is only replaced once a new load has succeeded.
        if (droneScene == null || droneSceneSeed != seed)
        {
            if (droneLoading == null)
            {
                // After a failed or stale load, the same seed waits a second before trying again.
                // A different seed starts at once, because the wait also needs the seed to match.
                if (Time.unscaledTime < droneRetry && droneLoadingSeed == seed) return null;
                droneLoadingSeed = seed;
                // TerrainDir is read into a local before Task.Run, so the worker uses the value
                // from this moment.
                var dir = TerrainDir;
                droneLoading = Task.Run(() => MenuBackground.LoadDrone(dir, seed));
            }
            // Returns null every frame until the task ends. While droneLoading is set, DrawPreview
            // shows the take-off note.
            if (!droneLoading.IsCompleted) return null;
            // A faulted or cancelled task counts as a failed load, so Result is never read from it
            // and its exception is not rethrown here.
            var loaded = droneLoading.Status == TaskStatus.RanToCompletion ? droneLoading.Result : null;
            var asked = droneLoadingSeed;
            droneLoading = null;
            // A result for a seed no longer asked for is discarded. Since droneLoadingSeed still
            // holds the old seed, the next call starts loading the new one without waiting.
            if (loaded == null || asked != seed)
            {
                droneRetry = Time.unscaledTime + 1f;
                return null;
            }
            droneScene = loaded;
            droneSceneSeed = seed;
        }
        if (!dronePlaced) PlaceDrone();
        // The square side is the panel width in scaled units, clamped to at least 200 and at most
        // Quality.DroneSide; a 600-wide panel at Ui 1.5 gives 900 before clamping.
        var side = Mathf.Clamp((int)(r.width * MapView.Ui), 200, Quality.DroneSide);
        var k = Keyboard.current;
        // While the drone is flying and an arrow is held, the side drops to four fifths, so 900
        // becomes 720. Releasing the keys restores the full size, and either change recreates the
        // texture.
        if (droneFlying && k != null && (Arrows.Up(k) || Arrows.Down(k) || Arrows.Left(k) || Arrows.Right(k)))
            side = side * 4 / 5;
        // The seed, pose and side make up this key, so an unchanged drone and size reuse the last
        // picture without rendering.
        var key = string.Format("{0} {1} {2} {3} {4} {5}", seed, droneX, droneY, droneZ, droneHeading, side);
        if (key != droneKey || droneTex == null)
        {
            var px = DroneView.Render(droneScene, droneX, droneY, droneZ, droneHeading, DronePitch, side, side);
            // The texture is recreated only when its size changes; otherwise the new pixels are
            // written into the existing one.
            if (droneTex == null || droneTex.width != side)
            {
                if (droneTex != null) UnityEngine.Object.Destroy(droneTex);
                droneTex = new Texture2D(side, side, TextureFormat.RGBA32, false)
                    { name = "Dronebilde", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, hideFlags = HideFlags.DontUnloadUnusedAsset };
            }
            droneTex.SetPixelData(px, 0);
            // Apply(false) uploads the pixels without building mipmaps, matching the texture
            // created with none.
            droneTex.Apply(false);
            droneKey = key;
        }
        return droneTex;
    }

    /// <summary>Én ramme med piltastene over dronebildet eller kartet. Gir true når tastene ble brukt her.
    /// Shift gir mer fart, og Escape eller et klikk utenfor bildet lander dronen.</summary>
    private bool DroneKeys(Keyboard k, Rect r)
    {
        // Outside the drone tab the drone always lands, and the arrows pan the map only when
        // previewMapArrows allows it.
        if (previewKind != 2)
        {
            droneFlying = false;
            return previewMapArrows && MapArrows(k);
        }
        // press uses the letter-aware helpers, so with previewLetters the same keys that fly also
        // count as presses here.
        var press = KeyUp(k) || KeyDown(k) || KeyLeft(k) || KeyRight(k);
        // Until the scene for the shown map is loaded, the drone stays landed. Arrow presses are
        // still reported as used whenever a map is shown.
        if (droneScene == null || droneSceneSeed != zoomSeed)
        {
            droneFlying = false;
            return press && zoomSeed != 0;
        }
        // Any arrow press takes off. Flying then continues with no key held until Escape, a click
        // outside the panel or a tab change lands the drone.
        if (!droneFlying && press) droneFlying = true;
        if (!droneFlying) return false;
        // Landing returns false, reporting the keys as not used this frame.
        if (Pressed(k.escapeKey))
        {
            droneFlying = false;
            return false;
        }
        var m = Mouse.current;
        if (m != null && m.leftButton.wasPressedThisFrame && !r.Contains(MouseNow()))
        {
            droneFlying = false;
            return false;
        }
        // The frame time is capped at 0.1 s, so after a 0.5 s stall the drone moves and turns only
        // as far as 0.1 s allows.
        var dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
        var boost = k.shiftKey.isPressed ? 3f : 1f;
        if (KeyLeft(k)) droneHeading -= DroneTurn * dt;
        if (KeyRight(k)) droneHeading += DroneTurn * dt;
        // go is +1 for forward, −1 for back, and 0 when both or neither key is held.
        var go = (KeyUp(k) ? 1f : 0f) - (KeyDown(k) ? 1f : 0f);
        var oldX = droneX;
        var oldY = droneY;
        // Moves along the heading in the map's x–y plane. The start heading −π/2 set in
        // PreviewMouse points toward decreasing y, which is up on the drawn map.
        droneX += Mathf.Cos(droneHeading) * go * DroneSpeed * boost * dt;
        droneY += Mathf.Sin(droneHeading) * go * DroneSpeed * boost * dt;
        float ax, ay;
        (ax, ay) = DroneAhead();
        var floor = DroneView.GroundBelow(droneScene, ax, ay) + droneHeight;
        // Height eases toward that target instead of jumping: with dt 0.1 s the factor is 0.15, so
        // a 20 m gap shrinks by 3 m that frame.
        droneZ += (floor - droneZ) * Mathf.Min(1f, 1.5f * dt);
        // Only forward or backward movement is checked here; turning alone is never undone.
        if (go != 0f)
        {
            var hit = DroneView.Hit(droneScene, droneX, droneY, droneZ, droneHeading, DronePitch);
            if (hit.HasValue)
            {
                // Hit coordinates are in the 0–3600 map range, so dividing gives the same 0–1
                // range as previewMid.
                var u = hit.Value.Item1 / 3600f;
                var v = hit.Value.Item2 / 3600f;
                // half is 0.5 divided by the zoom for this drone height. At zoom 2 it is 0.25, so
                // the looked-at point must stay between 0.25 and 0.75 on both axes, or the step is
                // undone.
                var half = 0.5f / ZoomForDrone(droneHeight);
                if (u < half || u > 1f - half || v < half || v > 1f - half)
                {
                    // Only x and y are restored; the heading and height keep their new values.
                    droneX = oldX;
                    droneY = oldY;
                }
            }
        }
        // Runs on every flying frame, including frames with no key held.
        MapFollowsDrone();
        return press;
    }

    /// <summary>Piltastene, eller det <see cref="Arrows"/> regner som piltaster når previewLetters er satt.</summary>
    private bool KeyUp(Keyboard k) { return previewLetters ? Arrows.Up(k) : k.upArrowKey.isPressed; }
    private bool KeyDown(Keyboard k) { return previewLetters ? Arrows.Down(k) : k.downArrowKey.isPressed; }
    private bool KeyLeft(Keyboard k) { return previewLetters ? Arrows.Left(k) : k.leftArrowKey.isPressed; }
    private bool KeyRight(Keyboard k) { return previewLetters ? Arrows.Right(k) : k.rightArrowKey.isPressed; }

    /// <summary>Én ramme med piltastene over kartet: flytter utsnittet, raskere med Shift. Gir true når
    /// utsnittet ble flyttet.</summary>
    private bool MapArrows(Keyboard k)
    {
        // With zoomSeed 0 the keys are not used here.
        if (zoomSeed == 0) return false;
        var x = (KeyRight(k) ? 1f : 0f) - (KeyLeft(k) ? 1f : 0f);
        // Down increases y, the same direction in which dragging changes previewMid.y.
        var y = (KeyDown(k) ? 1f : 0f) - (KeyUp(k) ? 1f : 0f);
        if (x == 0f && y == 0f) return false;
        var dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
        var boost = k.shiftKey.isPressed ? 3f : 1f;
        // The step is half the visible width per second, times boost. At zoom 2 and dt 0.1 s
        // without Shift that is 0.5 / 2 × 0.1 = 0.025 of the map.
        var step = 0.5f / previewZoom * boost * dt;
        // Clamping keeps the shown square, 1/zoom wide, inside the map; at zoom 2 the centre stays
        // between 0.25 and 0.75.
        var half = 0.5f / previewZoom;
        previewMid = new Vector2(
            Mathf.Clamp(previewMid.x + x * step, half, 1f - half),
            Mathf.Clamp(previewMid.y + y * step, half, 1f - half));
        // When the scene for this map is ready the drone is placed again for the new view.
        // Otherwise it is marked unplaced, and DroneTexture places it once the scene arrives.
        if (droneScene != null && droneSceneSeed == zoomSeed) PlaceDrone(); else dronePlaced = false;
        return true;
    }

    /// <summary>
    /// Handles the mouse over the preview panel for one frame: tab clicks, a click that starts the
    /// drone, and wheel zoom and drag panning of the map. A new seed first resets zoom, centre,
    /// drag and drone heading, and zoomSeed records which map these values belong to.
    /// </summary>
    private void PreviewMouse(Rect r, int seed)
    {
        if (seed != zoomSeed)
        {
            zoomSeed = seed;
            previewZoom = PreviewZoomStart;
            previewMid = new Vector2(0.5f, 0.5f);
            previewDrag = null;
            dronePlaced = false;
            // Heading −π/2 points toward decreasing y, the top of the map as drawn.
            droneHeading = -Mathf.PI / 2f;
        }
        var m = Mouse.current;
        // Without a mouse, or with seed 0, the reset above still happens but nothing else does.
        if (m == null || seed == 0) return;
        var at = MouseNow();
        for (var i = 0; i < 3; i++)
            if (Clicked(PreviewTab(r, i)) && i != previewKind) { previewKind = i; droneFlying = false; }
        var wheel = m.scroll.ReadValue().y;
        if (previewKind == 2)
        {
            // On the drone tab, a click in the panel starts flying once the scene exists, and map
            // zoom and drag are skipped.
            if (Clicked(r) && droneScene != null) droneFlying = true;
            return;
        }
        var mid = previewMid;
        var zoom = previewZoom;
        if (wheel != 0f && r.Contains(at))
        {
            // before is the cursor offset from the panel centre, in panel widths, and under is the
            // map point beneath it; the new centre keeps that point under the cursor. With the
            // cursor at the right edge (0.5) and centre 0.5 at zoom 1, under is 1.0, and zooming
            // to 1.25 gives centre 1.0 − 0.4 = 0.6.
            var before = (at - r.center) / r.width;
            var under = previewMid + before / previewZoom;
            // Each wheel event multiplies the zoom by 1.25 or 0.8, kept between 1 and 6.
            previewZoom = Mathf.Clamp(previewZoom * (wheel > 0f ? 1.25f : 0.8f), 1f, 6f);
            previewMid = under - before / previewZoom;
        }
        // A drag starts only with a press inside the panel, but it continues if the cursor leaves
        // the panel while the button is held.
        if (m.leftButton.wasPressedThisFrame && r.Contains(at)) previewDrag = at;
        if (previewDrag is Vector2 from)
        {
            if (m.leftButton.isPressed)
            {
                // Moving the cursor right shifts the centre left by the same distance in map
                // units, so the map follows the cursor.
                previewMid -= (at - from) / r.width / previewZoom;
                previewDrag = at;
            }
        }
        if (!m.leftButton.isPressed) previewDrag = null;
        var half = 0.5f / previewZoom;
        // Clamped after both zoom and drag, so zooming out near an edge also pulls the centre back
        // inside.
        previewMid = new Vector2(Mathf.Clamp(previewMid.x, half, 1f - half), Mathf.Clamp(previewMid.y, half, 1f - half));
        // Compares with the values from the start of the frame, so the drone is placed again only
        // on a real change.
        if (previewMid != mid || previewZoom != zoom)
        {
            if (droneScene != null && droneSceneSeed == seed) PlaceDrone(); else dronePlaced = false;
        }
    }

    /// <summary>Et ferdig bilde, kartet eller flyfotoet, og tallene om kartet. Filene letes etter høyst
    /// én gang i sekundet, og bare de tre siste bildene holdes.</summary>
    private Texture2D Preview(int seed, bool aerial, out MapFigures fig, out bool painting)
    {
        // fig stays null until the figures for this seed are loaded.
        figures.TryGetValue(seed, out fig);
        painting = false;
        var key = PictureKey(seed, aerial);
        // A cached picture is returned at once only when the figures are loaded too; otherwise the
        // lookup below can still fill them in.
        if (previews.TryGetValue(key, out var tex) && fig != null) return tex;
        if (TerrainDir == null) return null;
        // Each key is looked up at most once a second, timed in lookedFor, so a missing file is
        // not searched for every frame.
        if (!lookedFor.TryGetValue(key, out var tried) || Time.unscaledTime - tried > 1f)
        {
            lookedFor[key] = Time.unscaledTime;
            // A file is loaded only when no picture was cached; otherwise tex keeps the cached
            // one.
            if (tex == null && (tex = MenuBackground.LoadPreview(TerrainDir, seed, aerial)) != null)
            {
                previews[key] = tex;
                // Removing then adding puts the key at the end of previewOrder. The front holds
                // the oldest loaded picture, and that picture is destroyed when a fourth one
                // arrives.
                previewOrder.Remove(key);
                previewOrder.Add(key);
                while (previewOrder.Count > 3)
                {
                    UnityEngine.Object.Destroy(previews[previewOrder[0]]);
                    previews.Remove(previewOrder[0]);
                    previewOrder.RemoveAt(0);
                }
            }
            if (fig == null && (fig = MenuBackground.LoadFigures(TerrainDir, seed)) != null) figures[seed] = fig;
            // PrepareLater is asked only when something is missing and neither a race nor map
            // making is running. paintingNow is kept between lookups, so during the one-second
            // wait the last answer stands.
            paintingNow = (tex == null || fig == null) && !InRace && !MakingMap && MenuBackground.PrepareLater(seed, TerrainDir);
        }
        // painting is reported only while the picture or the figures are still missing.
        painting = paintingNow && (tex == null || fig == null);
        return tex;
    }

    /// <summary>Panelet nederst: bildet, fanene for kart, flyfoto og drone, og under dem en linje om kartet.
    /// <paramref name="help"/> står i stedet for den linjen.</summary>
    private void DrawPreview(Material shapes, Rect r, MapInfo map, string note, string help = null)
    {
        // P rounds a value and appends a percent sign, so 37.6 gives "38 %".
        string P(float w) { return $"{Math.Round((double)w)} %"; }
        Texture2D tex = null; MapFigures fig = null; var painting = false;
        if (map != null && note == null)
        {
            // Preview is called on the drone tab too, for the figures and the painting flag,
            // before the drone view replaces the picture.
            tex = Preview(map.Seed, previewKind == 1, out fig, out painting);
            if (previewKind == 2)
            {
                tex = DroneTexture(map.Seed, r);
                if (tex == null && !painting && droneLoading != null)
                    note = Lang.T("Dronen letter …", "The drone is taking off …", "Drönaren lyfter …");
            }
            // The note is chosen in this order: the map is being made now; a painting job is
            // running (map or aerial wording by tab); the map is ready but drawn later; or the map
            // has not been made yet.
            if (tex == null && note == null)
                note = MakingMap && makerSeed == map.Seed
                    ? Lang.T("Kartet lages nå …", "The map is being made …", "Kartan skapas nu …")
                    : (painting
                        ? (previewKind == 0
                            ? Lang.T("Kartet tegnes …", "The map is being drawn …", "Kartan ritas …")
                            : Lang.T("Bildene fra lufta tegnes …", "The pictures from the air are being drawn …", "Bilderna från luften ritas …"))
                        : (MapReady(map.Seed)
                            ? Lang.T("Kartet tegnes når du er tilbake i startmenyen.", "The map is drawn when you are back in the start menu.", "Kartan ritas när du är tillbaka i startmenyn.")
                            : Lang.T("Kartet lages første gang du starter en løype på det (et minutt eller mer). Da kommer det her.",
                                     "The map is made the first time you start a course on it (a minute or more). Then it shows here.",
                                     "Kartan skapas första gången du startar en bana på den (en minut eller mer). Då kommer den här.")));
        }
        Gfx.Begin(shapes);
        Gfx.Fill(r, new Color32(232, 228, 216, 255));
        Gfx.Outline(r, 1.5f, new Color32(150, 145, 130, 255));
        Gfx.End();
        var ui = MapView.Ui;
        // While the map maker is building this very seed and no picture exists, the partly built
        // map is drawn instead.
        var painted = map != null && tex == null && MakingMap && makerSeed == map.Seed ? GrowingMap() : null;
        if (painted != null)
        {
            // Panel rects are in UI units and are multiplied by MapView.Ui for the GUI calls.
            GUI.DrawTexture(new Rect(r.x * ui, r.y * ui, r.width * ui, r.height * ui), painted);
            var note2 = Lang.T("Kartet tegnes mens det lages", "The map is drawn as it is made", "Kartan ritas medan den skapas");
            var w = Gfx.Measure(note2, 12.5f).x + 16f;
            var tip = new Rect(r.xMax - w - 4f, r.yMax - 26f, w, 22f);
            Gfx.Begin(shapes);
            Gfx.Fill(tip, new Color32(248, 246, 238, 200));
            Gfx.End();
            Gfx.Label(tip, note2, 12.5f, Gfx.Hint, false, TextAnchor.MiddleCenter);
        }
        else if (tex != null)
        {
            if (previewKind == 2)
            {
                GUI.DrawTexture(new Rect(r.x * ui, r.y * ui, r.width * ui, r.height * ui), tex);
                note = Lang.T(
                    string.Format("{0:0} m over bakken · Piltaster: ↑↓ fly, ←→ snu · Shift: fortere", droneHeight),
                    string.Format("{0:0} m above the ground · Arrow keys: ↑↓ fly, ←→ turn · Shift: faster", droneHeight),
                    string.Format("{0:0} m över marken · Piltangenter: ↑↓ flyg, ←→ vänd · Shift: fortare", droneHeight));
                if (droneFlying)
                {
                    Gfx.Begin(shapes);
                    Gfx.Outline(r, 3f, Gfx.Purple);
                    Gfx.End();
                }
            }
            else
            {
                // For a seed other than zoomSeed, the whole picture is shown at zoom 1.
                var side = 1f / (map.Seed == zoomSeed ? previewZoom : 1f);
                var mid = map.Seed == zoomSeed ? previewMid : new Vector2(0.5f, 0.5f);
                // Texture coordinates run upward, so the centre's y is flipped. Centre (0.5, 0.3)
                // at zoom 2 gives a 0.5-wide square from y 0.45 to 0.95.
                var src = new Rect(mid.x - side / 2f, 1f - (mid.y + side / 2f), side, side);
                GUI.DrawTextureWithTexCoords(new Rect(r.x * ui, r.y * ui, r.width * ui, r.height * ui), tex, src);
                // The own course is drawn only on the map tab, and only for its own map. Points in
                // 0–3600 map units are mapped into the shown square. The mark size is 35 map units
                // in panel terms but at least 6: a 600-wide panel at zoom 6 gives 35, and at zoom
                // 1 it gives 6.
                if (previewKind == 0 && OwnRunOn && PickedOwnCourse is { } course && course.Seed == map.Seed)
                    DrawOwnCourse(shapes, r, course.Points,
                        p => new Vector2(r.x + (p.X / 3600f - (mid.x - side / 2f)) / side * r.width,
                            r.y + (p.Y / 3600f - (mid.y - side / 2f)) / side * r.height),
                        Mathf.Max(6f, 35f / 3600f / side * r.width));
                // The zoom is shown as 1/side, e.g. ×2.0. On the map maker page the hint leaves
                // out the arrow keys.
                note = side < 1f && Now == Page.MapMaker
                    ? Lang.T(string.Format("×{0:0.0} · Hjul: zoom · Dra: flytt", 1f / side), string.Format("×{0:0.0} · Wheel: zoom · Drag: move", 1f / side), string.Format("×{0:0.0} · Hjul: zoom · Dra: flytta", 1f / side))
                    : side < 1f
                    ? Lang.T(string.Format("×{0:0.0} · Hjul: zoom · Dra eller piltaster: flytt · Shift: fortere", 1f / side), string.Format("×{0:0.0} · Wheel: zoom · Drag or arrow keys: move · Shift: faster", 1f / side), string.Format("×{0:0.0} · Hjul: zoom · Dra eller piltangenter: flytta · Shift: fortare", 1f / side))
                    : Lang.T("Hjul: zoom", "Wheel: zoom", "Hjul: zoom");
            }
            // The hint box fits the measured text plus 8 on each side and sits 4 in from the
            // panel's bottom-right corner.
            var w = Gfx.Measure(note, 12.5f).x + 16f;
            var tip = new Rect(r.xMax - w - 4f, r.yMax - 26f, w, 22f);
            Gfx.Begin(shapes);
            Gfx.Fill(tip, new Color32(248, 246, 238, 200));
            Gfx.End();
            Gfx.Label(tip, note, 12.5f, Gfx.Hint, false, TextAnchor.MiddleCenter);
        }
        else Gfx.Label(new Rect(r.x + 30f, r.y + 30f, r.width - 60f, r.height - 60f), note, SymTextPx, Gfx.Hint, false, TextAnchor.MiddleCenter, true);
        // Without a map, only the help text is drawn, at the place where the info line would
        // start.
        if (map == null)
        {
            if (help != null) Gfx.Label(new Rect(r.x, r.yMax + 44f + 8f, r.width, 92f), help, 13.3f, Gfx.Ink, false, TextAnchor.UpperLeft, true);
            return;
        }
        var mouse = MouseNow();
        for (var i = 0; i < 3; i++)
        {
            var tab = PreviewTab(r, i);
            var pickedTab = i == previewKind;
            // hotTab lights up an unpicked tab under the cursor; the picked tab stays purple.
            var hotTab = !pickedTab && tab.Contains(mouse);
            Gfx.Begin(shapes);
            Gfx.Fill(tab, pickedTab ? Gfx.Purple
                : hotTab ? new Color32(225, 215, 228, 255)
                : new Color32(228, 224, 212, 255));
            Gfx.End();
            var label = i == 1 ? Lang.T("2D flyfoto", "2D aerial photo", "2D-flygfoto")
                : i == 0 ? Lang.T("Kart", "Map", "Karta")
                : Lang.T("3D dronefoto", "3D drone view", "3D-drönarvy");
            Gfx.Label(tab, label, 15f, pickedTab ? Color.white : Gfx.Ink, true, TextAnchor.MiddleCenter);
        }
        // The info line starts 52 below the panel, and help replaces it when given.
        var y = r.yMax + 44f + 8f;
        if (help != null)
        {
            Gfx.Label(new Rect(r.x, y, r.width, 92f), help, 13.3f, Gfx.Ink, false, TextAnchor.UpperLeft, true);
            return;
        }
        Gfx.Label(new Rect(r.x, y, r.width, 24f), map.Name + ": " + map.About, 14.7f, Gfx.Purple, true, TextAnchor.UpperLeft);
        // The figures line waits until Preview has loaded the figures.
        if (fig == null) return;
        Gfx.Label(new Rect(r.x, y + 24f, r.width, 60f),
            Lang.T("Lettløpt skog " + P(fig.Forest) + " · åpen mark " + P(fig.Open) + " · tett skog " + P(fig.Dense) + " · myr " + P(fig.Marsh) + " · bart fjell " + P(fig.Rock)
                + "\n" + $"{fig.Ponds} tjern · høydeforskjell {Math.Round((double)fig.Height)} m · helning i snitt {P(fig.Slope)}",
                "Easy forest " + P(fig.Forest) + " · open land " + P(fig.Open) + " · dense forest " + P(fig.Dense) + " · marsh " + P(fig.Marsh) + " · bare rock " + P(fig.Rock)
                + "\n" + $"{fig.Ponds} ponds · height difference {Math.Round((double)fig.Height)} m · mean slope {P(fig.Slope)}",
                "Lättlöpt skog " + P(fig.Forest) + " · öppen mark " + P(fig.Open) + " · tät skog " + P(fig.Dense) + " · myr " + P(fig.Marsh) + " · kalt berg " + P(fig.Rock)
                + "\n" + $"{fig.Ponds} tjärnar · höjdskillnad {Math.Round((double)fig.Height)} m · lutning i snitt {P(fig.Slope)}"),
            13.3f, Gfx.Ink, false, TextAnchor.UpperLeft, true);
    }

    /// <summary>Fargen med en annen alfa.</summary>
    private static Color WithAlpha(Color c, byte a)
    {
        // Goes through Color32 so the alpha is set as a byte; 40 comes out as about 0.16.
        var c32 = (Color32)c;
        c32.a = a;
        return c32;
    }

    /// <summary>Et mørkt bilde med statusteksten mens en løype lastes.</summary>
    public static void DrawLoading(Material shapes, string status)
    {
        Gfx.Begin(shapes);
        // Covers a full screen 1080 high and MapView.Width wide, the same reference size the other
        // panels use.
        Gfx.Fill(new Rect(0f, 0f, MapView.Width, 1080f), new Color32(28, 34, 28, 255));
        Gfx.End();
        Gfx.Label(new Rect(0f, 0f, MapView.Width, 1080f), status, 21.3f, Color.white, false, TextAnchor.MiddleCenter, true);
    }

    /// <summary>Mens det gamle kartet hentes frem og løypa lages på nytt. <paramref name="scene"/>: terrenget
    /// er alt tegnet bak, så bakgrunnen fylles ikke.</summary>
    public static void DrawFetching(Material shapes, string status, bool scene)
    {
        // The box is 760 wide, centred horizontally, near the bottom of the 1080-high screen.
        var b = new Rect((MapView.Width - 760f) / 2f, 902f, 760f, 118f);
        Gfx.Begin(shapes);
        if (!scene) Gfx.Fill(new Rect(0f, 0f, MapView.Width, 1080f), new Color32(28, 34, 28, 255));
        Gfx.Fill(b, new Color32(20, 24, 20, 170));
        Gfx.End();
        // dots runs 0, 1, 2, 3 and back, stepping three times a second, for an animated ellipsis.
        var dots = (int)(Time.unscaledTime * 3f) % 4;
        Gfx.Label(new Rect(b.x + 24f, b.y + 16f, 712f, 34f),
            Lang.T("Henter frem det gamle kartet", "Fetching the old map", "Hämtar den gamla kartan") + new string('.', dots),
            23f, Color.white, true, TextAnchor.MiddleCenter);
        Gfx.Label(new Rect(b.x + 24f, b.y + 56f, 712f, 50f),
            Lang.T("Det tar litt tid å lage kartet og løypa på nytt. Nyt utsikten så lenge.",
                   "It takes a little while to make the map and the course again. Enjoy the view meanwhile.",
                   "Det tar en stund att skapa kartan och banan igen. Njut av utsikten så länge.")
            + "\n" + status,
            14.7f, new Color(1f, 1f, 1f, 0.85f), false, TextAnchor.MiddleCenter, true);
    }

    /// <summary>Ruten som spør om sletting, midt i bildet, med ja-knappen til venstre og nei-knappen til høyre.</summary>
    private static Rect DeletePanel() => new Rect((MapView.Width - 560f) / 2f, 425f, 560f, 230f);
    /// <summary>
    /// Each button takes half the width left after 28 at each side and 20 between: (560 − 56 − 20)
    /// / 2 = 242.
    /// </summary>
    private static Rect DeleteYes() { var p = DeletePanel(); return new Rect(p.x + 28f, p.yMax - 72f, (p.width - 56f - 20f) / 2f, 50f); }
    private static Rect DeleteNo() { var y = DeleteYes(); return new Rect(y.xMax + 20f, y.y, y.width, y.height); }

    /// <summary>Åpner resultatlisten med de samme filtrene som sist, og markerer løpet som nettopp ble løpt
    /// når det står i listen.</summary>
    public void OpenResults(RunResult run)
    {
        // The filters are saved before Open and written back after it, so the page keeps the
        // earlier map, type and realistic choices.
        var (mapFilter, typeFilter, realFilter) = (resultsMap, resultsType, resultsReal);
        // Set before Open, so the page opens on whichever list holds this run, Steam or ordinary.
        resultsSteam = IsSteamRun(run);
        var type = typeFilter;
        Open(Page.Results);
        (resultsMap, resultsType, resultsReal) = (mapFilter, type, realFilter);
        FitChoices();
        var rows = RunRows();
        // A row matches by reference, or else by an equal When, so an equal run that is not the
        // same instance still matches.
        var row = rows.FindIndex(x => x.Item2 != null && (ReferenceEquals(x.Item2, run) || x.Item2.When == run.When));
        if (row >= 0)
        {
            resultsRow = row;
            resultsFocus = 3;
            resultsScroll = HeadOf(rows, row);
        }
    }

    /// <summary>Løp på Steam-løyper har løypenummer fra en million og oppover; egne løyper har sine egne numre.</summary>
    private static bool IsSteamRun(RunResult r) { const long earthCourses = 1_000_000; return r.Course >= earthCourses && r.Type != CourseType.Own; }

    /// <summary>
    /// Entry 0 is the ordinary races list and entry 1 the Steam races list; ResultsMenuKeys sets
    /// resultsSteam from the same index.
    /// </summary>
    private static string ResultsMenuName(int i) =>
        i == 0 ? Lang.T("Konkurranser", "Races", "Tävlingar") : Lang.T("Steam-konkurranser", "Steam races", "Steam-tävlingar");

    private static Rect ResultsMenuPanel() => new Rect((MapView.Width - 600f) / 2f, 388f, 600f, 304f);
    private static Rect ResultsMenuRect(int i)
    {
        var panel = ResultsMenuPanel();
        // Rows start 86 below the panel top and step down by ItemH, indented by ListAir.
        return new Rect(panel.x + ListAir, panel.y + 86f + i * ItemH, panel.width - 48f, 47f);
    }

    private void ResultsMenuKeys(Keyboard k)
    {
        // Escape, Backspace or the back button returns to the main menu before any choice is read.
        if (Pressed(k.escapeKey, k.backspaceKey) || Clicked(BackButton(ResultsMenuPanel(), false))) { OpenMain(); return; }
        // With two rows, any up or down key simply flips between them.
        if (Pressed(k.upArrowKey, k.wKey, k.downArrowKey, k.sKey)) resultsMenuRow = 1 - resultsMenuRow;
        var mouse = MousePoint(out var usable);
        var chose = -1;
        for (var i = 0; i < 2; i++)
        {
            // Hovering moves the highlight only when MousePoint reports the mouse as usable;
            // clicks are checked separately.
            if (usable) { if (ResultsMenuRect(i).Contains(mouse)) resultsMenuRow = i; }
            if (Clicked(ResultsMenuRect(i))) { resultsMenuRow = i; chose = i; }
            // Digits 1 and 2, on the main row or the numpad, choose an entry directly.
            if (k[Key.Digit1 + i].wasPressedThisFrame || k[Key.Numpad1 + i].wasPressedThisFrame)
            {
                resultsMenuRow = i;
                chose = i;
            }
        }
        // Enter chooses the highlighted row and overrides a digit or click from the same frame.
        if (Pressed(k.enterKey, k.numpadEnterKey)) chose = resultsMenuRow;
        if (chose < 0) return;
        resultsSteam = chose == 1;
        Open(Page.Results);
    }

    private void DrawResultsMenu(Material shapes)
    {
        var d = ResultsMenuPanel();
        Gfx.Begin(shapes);
        Gfx.Panel(d, 245);
        // The highlighted row gets a faint purple band with alpha 40 of 255.
        Gfx.Fill(ResultsMenuRect(resultsMenuRow), WithAlpha(Gfx.Purple, 40));
        Gfx.End();
        Gfx.Label(new Rect(d.x + ListAir, d.y + 16f, d.width - 48f, 40f), "10. " + Lang.T("Resultater", "Results", "Resultat"), 26.7f, Gfx.Purple, true, TextAnchor.UpperLeft);
        for (var i = 0; i < 2; i++)
        {
            var r = ResultsMenuRect(i);
            Gfx.Label(new Rect(r.x + 14f, r.y, r.width - 28f, r.height),
                $"10.{i + 1}  {ResultsMenuName(i)}", SymNamePx, i == resultsMenuRow ? Gfx.Purple : Gfx.Ink, true, TextAnchor.MiddleLeft);
        }
        // The back button rect is kept in drawnBack after drawing.
        drawnBack = BackButton(d, false);
        MenuButton(shapes, drawnBack, BackLabel, SymNamePx);
    }

    /// <summary>
    /// Only runs with realistic data that belong to the chosen list, Steam or not, are kept; with
    /// no Results the list is empty.
    /// </summary>
    private IEnumerable<RunResult> KeptRuns() =>
        Results == null ? Enumerable.Empty<RunResult>()
        : Results.Current.Where(r => r.Realistic != null && IsSteamRun(r) == resultsSteam);
}
}
