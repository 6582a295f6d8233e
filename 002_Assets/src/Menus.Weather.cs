/*
 * Draws the weather page and the scenery page of the menus, an animated weather preview shown
 * while a forest is being made, and the label, value and help texts for several settings rows. The
 * draw methods store the rectangles they lay out in shared fields (drawnRows, drawnBack,
 * drawnSave, weatherClearHead). The key handlers then test clicks against those rectangles, so a
 * click is matched against the layout from the last draw. Choices are written to Settings and
 * saved as soon as they change. A saved choice also resets its topptur override field, so the
 * saved value applies from then on.
 */
namespace GameOrient;

using System;
using UnityEngine;
using UnityEngine.InputSystem;

internal sealed partial class Menus
{
    /// <summary>
    /// Tints the whole 1080-high virtual screen for the chosen weather and animates particles over
    /// it: streaks for rain kinds, discs for snow and hail, and stars for night and dusk. It then
    /// writes a waiting label whose trailing dots cycle.
    /// </summary>
    private void DrawWeatherWaiting(Material shapes)
    {
        // Time.unscaledTime ignores Time.timeScale, so the animation keeps moving even if game
        // time is paused.
        var t = Time.unscaledTime;
        // Maps a particle index and a salt to a value from 0 to 1. The same pair always gives the
        // same value, so each particle keeps its own speed, size and offset from frame to frame
        // without any stored state. Each salt gives an independent value for a different property.
        float Hash(int i, int salt)
        {
            unchecked
            {
                // The multiplications overflow by design; unchecked keeps them wrapping instead of
                // throwing in a checked build.
                uint a = (uint)((i * 374761393) + (salt * 668265263));
                uint b = (a ^ (a >> 13)) * 1274126177u;
                // Dividing by the largest uint scales the hash into the range 0 to 1, both ends
                // included.
                return (b ^ (b >> 16)) / 4294967295f;
            }
        }
        float w = MapView.Width, h = 1080f;
        // A null entry in WeatherChoices means Random. In that case the preview steps through
        // seven fixed kinds, one every 3 seconds: at t = 10, (int)(10/3) % 7 = 3 picks Rain.
        var kind = (WeatherChoices[WeatherIndex(Settings)]
                    ?? (new[] { Weather.Kind.Clear, Weather.Kind.Overcast, Weather.Kind.Drizzle,
                                Weather.Kind.Rain, Weather.Kind.Mist, Weather.Kind.Fog, Weather.Kind.Snow })[
                        (int)(t / 3f) % 7]);
        var full = new Rect(0, 0, w, h);
        Gfx.Begin(shapes);
        // Only the background tint is chosen here. Particles are added further down by separate
        // checks, so a kind can get both a tint and particles.
        switch (kind)
        {
            case Weather.Kind.Clear: Gfx.Fill(full, new Color32(255, 236, 170, 22)); break;
            case Weather.Kind.Overcast: Gfx.Fill(full, new Color32(140, 146, 152, 110)); break;
            case Weather.Kind.Mist: Gfx.Fill(full, new Color32(200, 205, 210, 130)); break;
            case Weather.Kind.Fog: Gfx.Fill(full, new Color32(216, 219, 223, 190)); break;
            case Weather.Kind.Drizzle: Gfx.Fill(full, new Color32(130, 138, 146, 120)); break;
            case Weather.Kind.Rain: Gfx.Fill(full, new Color32(95, 104, 114, 150)); break;
            case Weather.Kind.Snow: Gfx.Fill(full, new Color32(170, 176, 184, 120)); break;
            case Weather.Kind.HeavyRain: Gfx.Fill(full, new Color32(72, 80, 90, 180)); break;
            case Weather.Kind.LightDrizzle: Gfx.Fill(full, new Color32(150, 156, 162, 100)); break;
            case Weather.Kind.Hail: Gfx.Fill(full, new Color32(120, 128, 138, 150)); break;
            case Weather.Kind.ThickFog: Gfx.Fill(full, new Color32(224, 226, 229, 230)); break;
            case Weather.Kind.SeaFog: Gfx.Fill(full, new Color32(206, 214, 220, 205)); break;
            case Weather.Kind.Dusk:
                // Paints 12 horizontal bands from the first colour at the top to the second at the
                // bottom. Each band is one pixel taller than its step so neighbouring bands
                // overlap. Squaring f holds the top colour longer: band 6 has f = 6/11 ≈ 0.55 and
                // blends only about 0.30 of the way.
                for (int i = 0; i < 12; i++)
                {
                    float f = i / 11f;
                    Gfx.Fill(new Rect(0, h * i / 12f, w,
                                          h / 12f + 1),
                             Color.Lerp(new Color32(18, 26, 64, 190), new Color32(150, 80, 40, 150),
                                        f * f));
                }

                break;
            case Weather.Kind.Night:
                Gfx.Fill(full, new Color32(4, 6, 14, 225));
                break;
            case Weather.Kind.Sunrise:
                // Same banded gradient as Dusk, with paler morning colours, plus a sun drawn over
                // it.
                for (int i = 0; i < 12; i++)
                {
                    float f = i / 11f;
                    Gfx.Fill(new Rect(0, h * i / 12f, w,
                                          h / 12f + 1),
                             Color.Lerp(new Color32(110, 150, 210, 110), new Color32(250, 190, 110, 120),
                                        f * f));
                }

                // The larger faint disc is drawn first so the smaller solid disc sits on top of it
                // as the sun's core.
                Gfx.Disc(new Vector2(w * 0.75f, h * 0.82f), 40f, new Color32(255, 214, 120, 70)); // Morning sun
                Gfx.Disc(new Vector2(w * 0.75f, h * 0.82f), 18f, new Color32(255, 200, 90, 255));
                break;
        }

        // Hail is listed here and also in the snow block below, so hail shows both rain streaks
        // and stones.
        if (kind is Weather.Kind.Drizzle or Weather.Kind.Rain or Weather.Kind.HeavyRain or Weather.Kind.LightDrizzle or Weather.Kind.Hail)
        {
            // Streak counts: 680 for HeavyRain, 420 for Rain, 60 for LightDrizzle, and 140 for
            // Drizzle and Hail.
            int n = kind == Weather.Kind.HeavyRain ? 680 : kind == Weather.Kind.Rain ? 420 : kind == Weather.Kind.LightDrizzle ? 60 : 140;
            float row = w + 100;
            for (int i = 0; i < n; i++)
            {
                // Noens seigere, noen fortere, som den ekte stregen.
                float speed = 900 + 500 * Hash(i, 1);
                float len = 18 + 16 * Hash(i, 2);
                // In this block x is the vertical position and y the horizontal one, as Vector2(y,
                // x) shows. x wraps over h + 60 and is shifted by -40, so each streak leaves the
                // bottom and comes back in above the top. For example, with a hash of 0.5, a speed
                // of 1150 and t = 1: (570 + 1150) % 1140 - 40 = 540.
                float x = (Hash(i, 3) * (h + 60) + t * speed) % (h + 60) - 40;
                // Adding x * 0.12 shifts each streak sideways as it falls, matching the 0.12 slant
                // of the line drawn below. The wrap over w + 100, minus 50, lets streaks run past
                // both side edges.
                float y = (Hash(i, 4) * row + x * 0.12f) % row - 50;
                Gfx.Line(null, new Vector2(y, x), new Vector2(y + len * 0.12f, x + len),
                         1.4f, new Color32(220, 228, 236, 120));
            }
        }

        if (kind is Weather.Kind.Snow or Weather.Kind.Hail)
        {
            // 240 stones for Hail and 360 flakes for Snow, with x vertical and y horizontal as in
            // the rain block.
            for (int i = 0; i < (kind == Weather.Kind.Hail ? 240 : 360); i++)
            {
                float speed = (40 + 50 * Hash(i, 1)) * (kind == Weather.Kind.Hail ? 14 : 1);   // hail falls as stones do
                // Hail stones have a radius of 1.2 to 2.2 and snowflakes 1.5 to 4.5.
                float r = kind == Weather.Kind.Hail ? 1.2f + Hash(i, 2) : 1.5f + 3 * Hash(i, 2);
                float x = (Hash(i, 3) * (h + 20) + t * speed) % (h + 20) - 10;
                // Each flake sways up to 18 pixels sideways, at its own rate of 0.6 to 1.6 and
                // with a phase of i, so flakes do not move in step.
                float y = Hash(i, 4) * w + 18 * Mathf.Sin(t * (0.6f + Hash(i, 5)) + i);
                Gfx.Disc(new Vector2(y, x), r, new Color32(255, 255, 255, 220));
            }
        }
        if (kind == Weather.Kind.Night || kind == Weather.Kind.Dusk)
        {
            // Night gets 260 stars over the full height. Dusk gets 90, kept to the top 60 percent
            // of the screen.
            int n = kind == Weather.Kind.Night ? 260 : 90;
            for (int i = 0; i < n; i++)
            {
                float x = Hash(i, 6) * w;
                float y = Hash(i, 7) * h * (kind == Weather.Kind.Night ? 1f : 0.6f);
                // Alpha lies between 0.4 and 1.0. The sine term makes each star twinkle at its own
                // phase.
                float tw = 0.4f + 0.6f * Hash(i, 8) * (0.8f + 0.2f * Mathf.Sin(t * 3 + i));
                Gfx.Disc(new Vector2(x, y), 0.8f + 1.4f * Hash(i, 9),
                         new Color(1f, 1f, 0.95f, tw));
            }
        }

        // The shape batch is closed before any labels are drawn.
        Gfx.End();
        // The label is centred on the midpoint between x = 680 and the right edge of the view.
        float by = (680 + w) / 2;
        // Cycles from 0 to 3 trailing dots, three steps per second.
        int dots = (int)(t * 3) % 4;
        // Dark text goes on the light tints and the sunrise gradient; light text goes on every
        // other kind.
        var ink = kind is Weather.Kind.Fog or Weather.Kind.Mist or Weather.Kind.Clear or Weather.Kind.Sunrise or Weather.Kind.ThickFog or Weather.Kind.SeaFog
                      ? new Color32(40, 44, 48, 255)
                      : new Color32(240, 240, 235, 255);
        Gfx.Label(new Rect(by - 300, h / 2 - 20, 600, 40),
                  Lang.T("Lager skogen der du ser været", "Making the forest to show the weather in", "Skapar skogen där du ser vädret") + new string('.', dots),
                  20f, ink, true, TextAnchor.MiddleCenter);
    }

    /// <summary>What the current weather choice means.</summary>
    private static string WeatherHelp(Weather.Kind? k) => k switch
    {
        Weather.Kind.Clear => Lang.T("Klart vær hele løpet: sol, skarpe skygger i skogen og god sikt mellom trærne.", "Clear weather all through the race: sunshine, sharp shadows in the forest and good views between the trees.", "Klart väder hela loppet: sol, skarpa skuggor i skogen och god sikt mellan träden."),
        Weather.Kind.Overcast => Lang.T("Overskyet hele løpet: grått, jevnt lys uten skarpe skygger.", "Overcast all through the race: grey, even light without sharp shadows.", "Mulet hela loppet: grått, jämnt ljus utan skarpa skuggor."),
        Weather.Kind.Mist => Lang.T("Dis hele løpet: lett grå luft, så skogen langt borte blekner.", "Mist all through the race: a light grey haze, so the forest far away fades.", "Dis hela loppet: lätt grå luft, så att skogen långt bort bleknar."),
        Weather.Kind.Fog => Lang.T("Tåke hele løpet: du ser bare et stykke inn i skogen, og må stole mer på kartet og kompasset.", "Fog all through the race: you only see a little way into the forest, and must trust the map and compass more.", "Dimma hela loppet: du ser bara en bit in i skogen och måste lita mer på kartan och kompassen."),
        Weather.Kind.Drizzle => Lang.T("Yr hele løpet: lett regn fra en grå himmel.", "Drizzle all through the race: light rain from a grey sky.", "Duggregn hela loppet: lätt regn från en grå himmel."),
        Weather.Kind.Rain => Lang.T("Regn hele løpet: tungt regn, mørkere skog og dårligere sikt.", "Rain all through the race: heavy rain, a darker forest and poorer views.", "Regn hela loppet: kraftigt regn, mörkare skog och sämre sikt."),
        Weather.Kind.Snow => Lang.T("Snø hele løpet, med vindkast som får den til å fyke. Snøen legger seg gradvis på bakken og greinene, og du ser sporene dine bak deg.", "Snow all through the race, with gusts that make it drift. It settles little by little on the ground and the branches, and you see your footprints behind you.", "Snö hela loppet, med vindbyar som får den att yra. Snön lägger sig gradvis på marken och grenarna, och du ser dina spår bakom dig."),
        Weather.Kind.HeavyRain => Lang.T("Styrtregn hele løpet: regnet høljer ned, skogen blir mørk og du ser kort.", "Heavy rain all through the race: it pours down, the forest turns dark and you see only a short way.", "Skyfall hela loppet: regnet öser ner, skogen blir mörk och du ser kort."),
        Weather.Kind.LightDrizzle => Lang.T("Lett yr hele løpet: noen få dråper fra en lys grå himmel, og nesten like god sikt som i klart vær.", "Light drizzle all through the race: a few drops from a light grey sky, and views almost as good as in clear weather.", "Lätt duggregn hela loppet: några få droppar från en ljusgrå himmel, och nästan lika god sikt som i klart väder."),
        Weather.Kind.Hail => Lang.T("Hagl hele løpet: små iskorn og regn fra en tung himmel, og bakken blir hvitflekket.", "Hail all through the race: small ice stones and rain from a heavy sky, and the ground turns speckled white.", "Hagel hela loppet: små iskorn och regn från en tung himmel, och marken blir vitfläckig."),
        Weather.Kind.ThickFog => Lang.T("Tett tåke hele løpet: du ser bare noen titalls meter, så kartet og kompasset må gjøre jobben.", "Thick fog all through the race: you see only a few tens of metres, so the map and compass must do the work.", "Tät dimma hela loppet: du ser bara några tiotal meter, så kartan och kompassen får göra jobbet."),
        Weather.Kind.SeaFog => Lang.T("Havtåke hele løpet: lav, lys tåke som ligger tett i skogen under en lysere himmel.", "Sea fog all through the race: low, pale fog lying thick in the forest under a brighter sky.", "Havsdimma hela loppet: låg, ljus dimma som ligger tät i skogen under en ljusare himmel."),
        Weather.Kind.Dusk =>
            Lang.T("Himmelen over Innsbruck i kveld, med stjernene, planetene og månen der de står da. Klikk på himmelen, så ser du hva du klikket på.", "The sky over Innsbruck this evening, with the stars, the planets and the Moon where they stand then. Click on the sky to see what you clicked on.", "Himlen över Innsbruck i kväll, med stjärnorna, planeterna och månen där de står då. Klicka på himlen så ser du vad du klickade på."),
        Weather.Kind.Sunrise =>
            Lang.T("Soloppgang over Innsbruck i dag tidlig: solen har akkurat stått opp i øst, gulorange like over fjellene, og kaster et varmt lys over skogen. Fjellene vises alltid i dette været.", "Sunrise over Innsbruck early this morning: the sun has just come up in the east, yellow-orange just over the mountains, and casts a warm light over the forest. The mountains always show in this weather.", "Soluppgång över Innsbruck i morse: solen har precis gått upp i öster, gulorange strax ovanför bergen, och kastar ett varmt ljus över skogen. Bergen visas alltid i det här vädret."),
        Weather.Kind.Night =>
            Lang.T("Nattløp: mørk skog under stjernene der bare lykta lyser opp foran deg, og postene lyser når lykta treffer dem. Du kan til og med klikke på stjernene.", "Night orienteering: a dark forest under the stars, lit only by the lamp ahead of you, and the controls shine when the lamp hits them. You can even click on the stars.", "Nattorientering: mörk skog under stjärnorna där bara lampan lyser upp framför dig, och kontrollerna lyser när lampan träffar dem. Du kan till och med klicka på stjärnorna."),
        _ => Lang.T("Tilfeldig vær som skifter underveis mellom klart, overskyet, dis, tåke, yr, regn og snø. Du får beskjed når det skifter. Soloppgang, skumring og natt kommer bare når du velger dem, aldri i vær som skifter.", "Random weather, changing on the way between clear, overcast, mist, fog, drizzle, rain and snow. You are told when it changes. Sunrise, dusk and night only come when you choose them, never in changing weather.", "Slumpmässigt väder som växlar under loppet mellan klart, mulet, dis, dimma, duggregn, regn och snö. Du får besked när det växlar. Soluppgång, skymning och natt kommer bara när du väljer dem, aldrig i växlande väder."),
    };

    /// <summary>
    /// The settings row shows the current weather as its value and the help text for that same
    /// choice.
    /// </summary>
    private static (string label, string value, string help) WeatherItem(Settings s) =>
        (Lang.T("Vær og tidspunkt", "Weather and time of day", "Väder och tidpunkt"),
            WeatherLabel(WeatherChoices[WeatherIndex(s)]),
            WeatherHelp(WeatherChoices[WeatherIndex(s)]));

    private void WeatherKeys(Keyboard k)
    {
        // The back keys are checked first and return at once, so Enter leaves this page rather
        // than selecting a row.
        if (Pressed(k.escapeKey, k.backspaceKey, k.enterKey, k.numpadEnterKey) || Clicked(drawnBack))
        {
            Back();
            return;
        }

        // Without Settings there is no choice to move or store.
        if (Settings == null) return;
        int choice = WeatherIndex(Settings);
        int n = WeatherChoices.Length;
        // Arrow steps are clamped at both ends and do not wrap. The scenery list, by contrast,
        // does wrap.
        if (Pressed(k.upArrowKey, k.wKey, k.leftArrowKey, k.aKey)) choice = Math.Max(0, choice - 1);
        if (Pressed(k.downArrowKey, k.sKey, k.rightArrowKey, k.dKey)) choice = Math.Min(n - 1, choice + 1);
        // drawnRows is shared with DrawBackdrops, so the loop is bounded by both lengths to keep i
        // inside both arrays.
        for (int i = 0; i < drawnRows.Length && i < n; i++)
            if (Clicked(drawnRows[i])) choice = i;
        // The Clear header row above the list selects index 0, the first of the four rows drawn
        // under it.
        if (Clicked(weatherClearHead)) choice = 0;
        // On a locked setting the navigation above is worked out but thrown away, and nothing is
        // stored.
        if (Locked(Setting.Weather)) return;
        if (choice != WeatherIndex(Settings))
        {
            // A null choice is stored as the text "Random", and any other choice as its enum name.
            // The setting is saved at once and toppturWeather is cleared.
            Settings.WeatherChoice = WeatherChoices[choice]?.ToString() ?? "Random";
            Settings.Save();
            toppturWeather = null;
        }
    }

    private void DrawWeatherList(Material shapes)
    {
        int n = WeatherChoices.Length;
        int chosen = Settings == null ? 0 : WeatherIndex(Settings);
        string help = WeatherHelp(WeatherChoices[chosen]);
        float helpW = 384f;
        float helpH = Gfx.Tall(help, 13.3f, helpW, false, false);
        // The panel height adds up: 76 for the header, n + 1 rows of 30 (the Clear header plus
        // every choice), 12 of space, the wrapped help text, 40 more, and 84 for the back button
        // area.
        float H = 76 + (n + 1) * 30f + 12 + helpH + 40 + 84;
        // The panel is centred vertically on the 1080-high screen but never starts above y = 12.
        // The rectangle is also kept in weatherPanel.
        var panel = weatherPanel = new Rect(60, Mathf.Max(12, (1080f - H) / 2), 440, H);
        weatherClearHead = new Rect(panel.x + 28, panel.y + 76, 384, SmallOptH);
        drawnRows = new Rect[n];
        for (int i = 0; i < n; i++)
        {
            // The first four rows are indented 24 pixels, which groups them under the Clear
            // header.
            float x = panel.x + 28 + (i < 4 ? 24f : 0f);
            drawnRows[i] = new Rect(x, panel.y + 76 + (i + 1) * 30f, panel.x + 440 - 28 - x, SmallOptH);
        }

        var mouse = MouseNow();
        Gfx.Begin(shapes);
        Gfx.Panel(panel, 245);
        // The header gets a hover highlight only when the choice is outside the first four rows.
        // When the choice is one of those four, the header is already shown in bold purple below.
        if (chosen >= 4 && weatherClearHead.Contains(mouse))
            Gfx.Fill(weatherClearHead, WithAlpha(Gfx.Purple, 16));
        for (int i = 0; i < n; i++)
        {
            var r = drawnRows[i];
            bool on = i == chosen;
            if (on) Gfx.Fill(r, WithAlpha(Gfx.Purple, 34));
            else if (r.Contains(mouse)) Gfx.Fill(r, WithAlpha(Gfx.Purple, 16));
            // An 18-pixel check box, placed 8 pixels in from the row's right end and centred
            // vertically.
            var box = new Rect(r.xMax - 18 - 8, r.y + (r.height - 18) / 2, 18, 18);
            Gfx.Fill(box, Color.white);
            Gfx.Outline(box, 1.5f, on ? Gfx.Purple : (Color)new Color32(150, 145, 135, 255));
            if (on)
            {
                // These two strokes draw the tick inside the box of the chosen row.
                Gfx.Line(null, new Vector2(box.x + 3.5f, box.y + 9.5f), new Vector2(box.x + 7.5f, box.y + 13.5f), 2.6f, Gfx.Purple);
                Gfx.Line(null, new Vector2(box.x + 7.5f, box.y + 13.5f), new Vector2(box.x + 14.5f, box.y + 4.5f), 2.6f, Gfx.Purple);
            }
        }

        Gfx.End();
        // Labels are drawn after Gfx.End, once the shape batch is closed.
        Gfx.Label(new Rect(panel.x + ListAir, panel.y + 16, 392, 40), PageHead(Now), 26.7f, Gfx.Purple, true);
        Gfx.Label(new Rect(weatherClearHead.x + 10, weatherClearHead.y, weatherClearHead.width - 44, weatherClearHead.height),
            Lang.T("Klart", "Clear", "Klart"), 15f, chosen < 4 ? Gfx.Purple : Gfx.Ink, chosen < 4, TextAnchor.MiddleLeft);
        for (int i = 0; i < n; i++)
        {
            var r = drawnRows[i];
            // The pattern match skips null entries. The first four rows take their text from
            // ClearTimeLabel, and the rest from WeatherLabel.
            string label = i < 4 && WeatherChoices[i] is Weather.Kind kind
                ? ClearTimeLabel(kind)
                : WeatherLabel(WeatherChoices[i]);
            Gfx.Label(new Rect(r.x + 10, r.y, r.width - 44, r.height), label, 15f,
                i == chosen ? Gfx.Purple : Gfx.Ink, i == chosen, TextAnchor.MiddleLeft);
        }

        // The help text is placed just below the last row, with the same offset used when the
        // height was worked out. The last argument lets it wrap inside helpW.
        Gfx.Label(new Rect(panel.x + 28, panel.y + 76 + (n + 1) * 30f + 12, helpW, helpH + 4), help, 13.3f,
            Gfx.Hint, false, TextAnchor.UpperLeft, true);
        // The back rectangle is stored so WeatherKeys can test clicks against it.
        drawnBack = BackButton(panel, false);
        MenuButton(shapes, drawnBack, BackLabel, SymNamePx);
        DrawLockNote(panel);
    }

    private static (string label, string value, string help) RealPaceItem()
    {
        // Race.RealPace is the player's time per km, shown between arrows that hint the value is
        // stepped left and right.
        float pace = Race.RealPace;
        return (Lang.T("Din løpshastighet", "Your running speed", "Din löphastighet"),
            "◀  " + Race.Fmt(pace) + " /km " + Lang.T("på flat traktorvei", "on a flat vehicle track", "på flack traktorväg") + "  ▶",
            Lang.T("Hvor lang tid ville du brukt på 1 km på flat traktorvei?\nDersom du oppgir korrekt hastighet vil simuleringen bli svært troverdig.\nDet blir nesten som om du skulle løpt et orienteringsløp på ekte.\nElite = 3:30\nGodt trent mosjonist = 5:00\nRask gange = 10:00",
                "How long would you take for 1 km on a flat vehicle track?\nIf you give your true speed, the simulation will be very believable.\nIt will be almost as if you ran an orienteering race for real.\nElite = 3:30\nWell-trained recreational runner = 5:00\nBrisk walk = 10:00",
                "Hur lång tid skulle du behöva för 1 km på flack traktorväg?\nOm du anger korrekt hastighet blir simuleringen mycket trovärdig.\nDet blir nästan som om du sprang ett orienteringslopp på riktigt.\nElit = 3:30\nVältränad motionär = 5:00\nRask promenad = 10:00"));
    }

    private static string OnOff(bool on) => on ? Lang.T("På", "On", "På") : Lang.T("Av", "Off", "Av");

    /// <summary>
    /// The help text follows the current setting, describing whether the clock stops at the map or
    /// keeps running.
    /// </summary>
    private static (string label, string value, string help) HoldClockItem() =>
        (Lang.T("Stopp klokka", "Stop the clock", "Stoppa klockan"),
            "◀  " + OnOff(Race.HoldClock) + "  ▶",
            Race.HoldClock
                ? Lang.T("Klokka står stille mens du ser på kartet på start og etter hver post, og starter når du løper videre. Da teller bare tiden du er i bevegelse.",
                    "The clock stands still while you study the map at the start and after each control, and starts when you run on. Then only the time you are moving counts.",
                    "Klockan står still medan du tittar på kartan vid start och efter varje kontroll, och startar när du springer vidare. Då räknas bara tiden du är i rörelse.")
                : Lang.T("Klokka går hele tiden, fra du trykker Enter på start til du er i mål, også mens du ser på kartet ved postene.",
                    "The clock runs all the time, from when you press Enter at the start until you finish, also while you study the map at the controls.",
                    "Klockan går hela tiden, från att du trycker Enter vid start tills du är i mål, även medan du tittar på kartan vid kontrollerna."));

    /// <summary>
    /// The help text warns about a built-in graphics card only when Quality.WeakGpu is set.
    /// </summary>
    private static (string label, string value, string help) GraphicsItem() =>
        (Lang.T("Grafikkvalitet", "Graphics quality", "Grafikkvalitet"),
            "◀  " + Quality.Names[(int)Quality.Now] + "  ▶",
            Quality.Help(Quality.Now)
            + Lang.T(" Endringen gjelder med en gang.", " The change takes effect at once.", " Ändringen gäller direkt.")
            + (Quality.WeakGpu
                ? Lang.T(" Denne PC-en har et innebygd grafikkort, så Lav er anbefalt.", " This PC has a built-in graphics card, so Low is recommended.", " Den här datorn har ett inbyggt grafikkort, så Låg rekommenderas.")
                : ""));

    private static void StepGraphics(int step)
    {
        // Steps through the three quality levels with wrap-around. Adding 3 keeps the sum from
        // going negative: Now = 0 with step -1 gives (0 - 1 + 3) % 3 = 2. Steps smaller than -3
        // would still go negative.
        Quality.Now = (Quality.Level)(((int)Quality.Now + step + 3) % 3);
        // The new level is applied right away, matching the row's help text.
        Quality.Apply(null);
    }

    private static (string label, string value, string help) ForestSoundItem() =>
        (Lang.T("Lydstyrke", "Volume", "Ljudvolym"),
            string.Format("◀  {0}  ▶", ForestSound.Volume),
            Lang.T(string.Format("All lyden mens du er ute i skogen: vinden i trekronene, fuglene, regnet, bekkene nær deg, pipet når du stempler og musikken. 0 er av, {0} er vanlig, {1} er dobbelt så høyt. Endringen gjelder med en gang.", 5, 10),
                string.Format("All the sound out in the forest: the wind in the treetops, the birds, the rain, the streams near you, the beep when you punch, and the music. 0 is off, {0} is normal, {1} is twice as loud. The change takes effect at once.", 5, 10),
                string.Format("Allt ljud medan du är ute i skogen: vinden i trädkronorna, fåglarna, regnet, bäckarna nära dig, pipet när du stämplar och musiken. 0 är av, {0} är normalt, {1} är dubbelt så högt. Ändringen gäller direkt.", 5, 10)));

    private static (string label, string value, string help) MusicItem() =>
        (Lang.T("Musikk", "Music", "Musik"),
            "◀  " + OnOff(ForestSound.MusicOn) + "  ▶",
            Lang.T("Musikk mens du løper: rolig når du går, med bass, trommer og mer jo fortere du løper.",
                "Music while you run: calm when you walk, with bass, drums and more the faster you run.",
                "Musik medan du springer: lugn när du går, med bas, trummor och mer ju fortare du springer."));

    private static (string label, string value, string help) MountainsItem(Settings s) =>
        (Lang.T("Kulisser", "Scenery", "Kulisser"),
            BackdropNames[BackdropOf(s)],
            Lang.T("Det som står i horisonten, langt utenfor løpsområdet. Enter eller klikk åpner lista å velge fra.",
                "What stands on the horizon, far beyond the race area. Enter or a click opens the list to choose from.",
                "Det som står vid horisonten, långt utanför tävlingsområdet. Enter eller klick öppnar listan att välja från."));

    /// <summary>
    /// The array is rebuilt on every read, so the names follow the current language. The index into
    /// it is the value stored in Settings.Backdrop.
    /// </summary>
    private static string[] BackdropNames => new[]
    {
        Lang.T("Ingen kulisser", "No scenery", "Inga kulisser"),
        Lang.T("Alper", "Alps", "Alperna"),
        "Mont Blanc",
        "Innsbruck",
        Lang.T("Dolomittene", "The Dolomites", "Dolomiterna"),
        Lang.T("Blåner", "Blue hills", "Blånande berg"),
    };

    /// <summary>
    /// This must stay in the same order and length as BackdropNames, because DrawBackdrops indexes
    /// both with one row number.
    /// </summary>
    private static string[] BackdropHelp => new[]
    {
        Lang.T("Bare himmel i horisonten.", "Only sky on the horizon.", "Bara himmel vid horisonten."),
        Lang.T("Alpene i nordøst, med Matterhorn i øst.", "The Alps in the north-east, with the Matterhorn in the east.", "Alperna i nordost, med Matterhorn i öster."),
        Lang.T("Mont Blanc-massivet i nordøst, sett fra fjellsiden over Chamonix.", "The Mont Blanc massif in the north-east, seen from the mountainside above Chamonix.", "Mont Blanc-massivet i nordost, sett från fjällsidan ovanför Chamonix."),
        Lang.T("Nordkette over Innsbruck i vårsnø, med Hohe Munde og Tauern bak.", "The Nordkette over Innsbruck in spring snow, with the Hohe Munde and the Tauern behind.", "Nordkette ovanför Innsbruck i vårsnö, med Hohe Munde och Tauern bakom."),
        Lang.T("Sella og Langkofel en sommerdag, med mørke tinder bak.", "The Sella and the Langkofel on a summer day, with dark towers behind.", "Sella och Langkofel en sommardag, med mörka toppar bakom."),
        Lang.T("Skogkledde åser i lag på lag, blåere jo lenger unna. Tegnet av spillet selv.", "Forested hills in layers, bluer the farther off. Drawn by the game itself.", "Skogklädda åsar i lager på lager, blåare ju längre bort. Ritade av spelet självt."),
    };

    private static int BackdropOf(Settings s)
    {
        // A toppturBackdrop of 0 or more overrides the saved setting.
        if (toppturBackdrop >= 0) return toppturBackdrop;
        // A missing Settings or an out-of-range stored value falls back to 0, the "no scenery"
        // entry.
        return s != null && s.Backdrop >= 0 && s.Backdrop < BackdropNames.Length ? s.Backdrop : 0;
    }

    private void OpenBackdrops()
    {
        Open(Page.Backdrops);
        // The cursor starts on the backdrop currently in effect.
        backdropRow = BackdropOf(Settings);
    }

    private void CloseBackdrops()
    {
        Open(Page.Scenery);
        // Puts the settings cursor back on the Mountains row. If that row is absent, IndexOf gives
        // -1.
        settingRow = Array.IndexOf(SettingsOn(Page.Scenery), Setting.Mountains);
    }

    private void SaveBackdrop()
    {
        if (Settings != null)
        {
            // Saved at once, so it is the choice for the next course too.
            Settings.Backdrop = backdropRow;
            Settings.Save();
            // Clearing the override lets the saved choice take effect.
            toppturBackdrop = -1;
        }

        // The list closes even when Settings is null, and in that case the cursor's row is not
        // stored.
        CloseBackdrops();
    }

    /// <summary>Keys and clicks on the scenery list: Up/Down, a digit or a click picks a row;
    /// Enter or Save stores it and returns; Escape, Backspace or Back returns without storing.</summary>
    private void BackdropKeys(Keyboard k)
    {
        int n = BackdropNames.Length;
        // Back is checked before Enter, so Escape always leaves without storing, and neither exit
        // also moves the cursor in the same frame.
        if (Pressed(k.escapeKey, k.backspaceKey) || Clicked(drawnBack)) CloseBackdrops();
        else if (Pressed(k.enterKey, k.numpadEnterKey) || Clicked(drawnSave)) SaveBackdrop();
        else
        {
            // Adding n - 1 instead of subtracting 1 keeps the modulo from going negative, so Up on
            // row 0 wraps to the last row.
            if (Pressed(k.upArrowKey, k.wKey)) backdropRow = (backdropRow + n - 1) % n;
            if (Pressed(k.downArrowKey, k.sKey)) backdropRow = (backdropRow + 1) % n;
            // A digit key is found by offset from Key.Digit1 or Key.Numpad1, so row i answers to
            // the digit i + 1. For example, i = 2 answers to 3 and Numpad3. This relies on those
            // keys sitting next to each other in the Key enum.
            for (int i = 0; i < drawnRows.Length && i < n; i++)
                if (Clicked(drawnRows[i]) || k[(Key)((int)Key.Digit1 + i)].wasPressedThisFrame
                    || k[(Key)((int)Key.Numpad1 + i)].wasPressedThisFrame)
                    backdropRow = i;
        }
    }

    private void DrawBackdrops(Material shapes)
    {
        var names = BackdropNames;
        var helps = BackdropHelp;
        int chosen = BackdropOf(Settings);
        // With six backdrops, H = 76 + 6 × 82 + 30 + 84 = 682, and the panel top is (1080 - 682) /
        // 2 = 199.
        float H = 76 + names.Length * 82f + 30 + 84;
        var panel = backdropPanel = new Rect(60, Mathf.Max(12, (1080f - H) / 2), 620, H);
        drawnRows = new Rect[names.Length];
        for (int i = 0; i < names.Length; i++)
            drawnRows[i] = new Rect(panel.x + ListAir, panel.y + 76 + i * 82, panel.width - 2 * ListAir, 74f);
        Gfx.Begin(shapes);
        Gfx.Panel(panel, 245);
        // Solid purple marks the cursor row. The saved choice can be a different row; it is marked
        // with "(chosen)" in its label instead.
        for (int i = 0; i < names.Length; i++)
            Gfx.Fill(drawnRows[i], i == backdropRow ? Gfx.Purple : WithAlpha(Gfx.Purple, 28));
        Gfx.End();
        Gfx.Label(new Rect(panel.x + ListAir, panel.y + 16, panel.width - 2 * ListAir, 40), Lang.T("Kulisser", "Scenery", "Kulisser"), 26.7f,
            Gfx.Purple, true);
        for (int i = 0; i < names.Length; i++)
        {
            var r = drawnRows[i];
            var ink = i == backdropRow ? Color.white : Gfx.Ink;
            Gfx.Label(new Rect(r.x + 18, r.y + 4, 40, 26), (i + 1) + ".", 18, ink, true);
            Gfx.Label(new Rect(r.x + 58, r.y + 4, r.width - 70, 26),
                names[i] + (i == chosen ? Lang.T("   (valgt)", "   (chosen)", "   (vald)") : ""), 18, ink, true);
            Gfx.Label(new Rect(r.x + 58, r.y + 30, r.width - 70, 42), helps[i], 13.3f,
                i == backdropRow ? (Color)new Color32(235, 225, 240, 255) : Gfx.Hint, false, TextAnchor.UpperLeft, true);
        }

        drawnBack = BackButton(panel, true);
        // The save button sits at the panel's lower right, level with the back button row. Its
        // rectangle is stored for BackdropKeys.
        drawnSave = new Rect(panel.xMax - 28 - 240, panel.yMax - 72, 240, 50);
        MenuButton(shapes, drawnBack, BackLabel, 20);
        MenuButton(shapes, drawnSave, Lang.T("Lagre (Enter)", "Save (Enter)", "Spara (Enter)"), 20);
        if (SceneryWaiting)
        {
            // The waiting note is centred horizontally in the space between the panel's right edge
            // and the view width.
            var wait = new Rect((panel.xMax) + (MapView.Width - panel.xMax - 460) / 2, 505, 460, 70);
            Gfx.Begin(shapes);
            Gfx.Panel(wait, 235);
            Gfx.End();
            Gfx.Label(wait, Lang.T("Kulissen lages … et øyeblikk", "Making the scenery … one moment", "Kulissen skapas … ett ögonblick"), 20, Gfx.Purple, true, TextAnchor.MiddleCenter);
        }
    }
}
