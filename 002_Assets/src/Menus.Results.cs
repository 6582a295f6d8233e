/*
 * Builds the results screen. Three filter boxes (area, course type, mode) narrow the kept runs,
 * and what remains is grouped into course cards. The cards are flattened into gap, title, header
 * and run rows that scroll in a list of height listH. The filters live in resultsMap, resultsType
 * and resultsReal, and each box's choices depend on the filters before it. ResultsKeys runs on
 * each input pass: it handles the runners panel and delete confirmation first, then focus,
 * filters, selection and scroll, and returns a MenuAct for the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace GameOrient
{
internal sealed partial class Menus
{
    /// <summary>
    /// Lists every map among the kept runs, unfiltered, with its run count, sorted by map name.
    /// </summary>
    private List<(int Seed, string Name, int Count)> ResultAreas()
    {
        return KeptRuns().GroupBy(r => r.Seed)
            .Select(g => (g.Key, Maps.Name(g.Key), g.Count())).OrderBy(a => a.Item2).ToList();
    }

    /// <summary>
    /// Only the area filter applies here, so the type box shows just the types run on the chosen
    /// map, in enum order.
    /// </summary>
    private List<(CourseType Type, int Count)> ResultTypes()
    {
        return KeptRuns().Where(r => !resultsMap.HasValue || r.Seed == resultsMap).GroupBy(r => r.Type)
            .Select(g => (Type: g.Key, g.Count())).OrderBy(t => (int)t.Type).ToList();
    }

    /// <summary>
    /// Filtered by area and type; grouping by bool puts false (Gaming) before true.
    /// </summary>
    private List<(bool Real, int Count)> ResultModes()
    {
        return KeptRuns().Where(r => (!resultsMap.HasValue || r.Seed == resultsMap)
                && (!resultsType.HasValue || r.Type == resultsType)).GroupBy(r => r.Realistic.Value)
            .Select(g => (Real: g.Key, g.Count())).OrderBy(m => m.Real).ToList();
    }

    // One card per course: the main results view's grouping
    private List<List<RunResult>> ResultCourses()
    {
        // Within a card, finished runs come before DNFs, runs without cheats before those with,
        // then faster before slower, so index 0 is the best run. Cards are then ordered by map
        // name, type, course number and mode.
        return KeptRuns().Where(r =>
                (!resultsMap.HasValue || r.Seed == resultsMap)
                && (!resultsType.HasValue || r.Type == resultsType)
                && (!resultsReal.HasValue || r.Realistic == resultsReal))
            .GroupBy(r => (r.Seed, r.Type, r.Course, r.Level, r.Target, r.Controls, r.MapVersion, (r.Rules, r.Realistic)))
            .Select(g => g.OrderBy(r => r.Dnf).ThenBy(r => r.Cheats).ThenBy(r => r.Time).ToList())
            .OrderBy(runs => Maps.Name(runs[0].Seed))
            .ThenBy(runs => (int)runs[0].Type)
            .ThenBy(runs => runs[0].Course)
            .ThenBy(runs => runs[0].Realistic).ToList();
    }

    // per kind, the row's height
    private static float RowHeight(int kind)
    {
        // Gap rows are 18 high, header rows 26, and title and run rows 36.
        if (kind == 0) return 18;
        return kind == 2 ? 26 : 36;
    }

    // the list's rows per course: a gap (0) between courses, a title (1), a header (2) and one row (3) per run
    private List<(List<RunResult> Runs, RunResult Run, int Place, int Kind)> RunRows()
    {
        List<(List<RunResult>, RunResult, int, int)> rows = new List<(List<RunResult>, RunResult, int, int)>();
        foreach (List<RunResult> runs in ResultCourses())
        {
            // The gap goes only between cards, so row 0 is always the first card's title.
            if (rows.Count > 0) rows.Add((runs, null, 0, 0));
            rows.Add((runs, null, 0, 1));
            rows.Add((runs, null, 0, 2));
            // Place is 1-based; the run's index in the card is Place - 1.
            for (int i = 0; i < runs.Count; i++) rows.Add((runs, runs[i], i + 1, 3));
        }
        return rows;
    }

    // how many rows from a row fit
    private int RowsFit(List<(List<RunResult> Runs, RunResult Run, int Place, int Kind)> rows, int from)
    {
        float height = 0f;
        int fit = 0;
        // Adds rows while the running height stays within listH. With listH = 100, title 36 +
        // header 26 + run 36 = 98 fits three rows, and a fourth run would reach 134 and stop. At
        // least 1 is returned, so scrolling always moves.
        for (int i = from; i < rows.Count && (height += RowHeight(rows[i].Kind)) <= listH; i++) fit++;
        return Math.Max(1, fit);
    }

    private int MaxResultsScroll(List<(List<RunResult> Runs, RunResult Run, int Place, int Kind)> rows)
    {
        float height = 0f;
        // Walks back from the end, adding rows while they fit, so last becomes the first row of
        // the bottom page and the greatest useful scroll.
        int last = rows.Count;
        while (last > 0 && height + RowHeight(rows[last - 1].Kind) <= listH) height += RowHeight(rows[--last].Kind);
        return Math.Min(last, Math.Max(0, rows.Count - 1));
    }

    // the head row a row belongs to
    private static int HeadOf(List<(List<RunResult> Runs, RunResult Run, int Place, int Kind)> rows, int i)
    {
        while (i > 0 && rows[i].Kind != 1) i--;
        // Stops at a title row or at row 0, which is a title whenever the list is not empty.
        return i;
    }

    // keep the remembered choices among the finished maps
    private void FitChoices()
    {
        // The order matters: type counts depend on the area filter, and mode counts depend on
        // both, so a cleared area can then clear the others.
        if (resultsMap.HasValue && !ResultAreas().Any(a => a.Seed == resultsMap)) resultsMap = null;
        if (resultsType.HasValue && !ResultTypes().Any(t => t.Type == resultsType)) resultsType = null;
        if (resultsReal.HasValue && !ResultModes().Any(m => m.Real == resultsReal)) resultsReal = null;
    }

    // the three choice boxes: title, texts and the chosen index, -1 for none
    private (string Title, List<string> Texts, int Chosen) ResultBox(int b)
    {
        // Box 0 is area, 1 is course type, and any other value is mode. Chosen is -1 when the
        // filter is null, because no entry equals null.
        if (b == 0)
        {
            List<(int Seed, string Name, int Count)> areas = ResultAreas();
            return (Lang.T("Område", "Area", "Område"),
                areas.ConvertAll(x => string.Format("{0} ({1})", x.Name, x.Count)),
                areas.FindIndex(x => x.Seed == resultsMap));
        }
        if (b == 1)
        {
            List<(CourseType Type, int Count)> typesOf = ResultTypes();
            return (Lang.T("Løypetype", "Course type", "Bantyp"),
                typesOf.ConvertAll(x => string.Format("{0} ({1})", CourseSpec.Name(x.Type), x.Count)),
                typesOf.FindIndex(x => x.Type == resultsType));
        }
        else
        {
            var modes = ResultModes();
            return (Lang.T("Spilltype", "Mode", "Speltyp"),
                modes.ConvertAll(x => (x.Real ? Lang.T("Jeg er O-Løper", "I'm an orienteer", "Jag är orienterare") : "Gaming") + string.Format(" ({0})", x.Count)),
                modes.FindIndex(x => x.Real == resultsReal));
        }
    }

    // a box's choice either way
    private void ChooseResult(int b, int i)
    {
        // Picking the already chosen entry, or a negative index, clears that filter, so selection
        // toggles.
        bool none = i < 0 || i == ResultBox(b).Chosen;
        if (b == 0) resultsMap = none ? (int?)null : ResultAreas()[i].Seed;
        else if (b == 1) resultsType = none ? (CourseType?)null : ResultTypes()[i].Type;
        else resultsReal = none ? (bool?)null : ResultModes()[i].Real;
        // Reset to row 1, the first card's header, which the loop in ResultsKeys then moves to the
        // first run row.
        FitChoices();
        resultsRow = 1;
        resultsScroll = 0;
    }

    // a card's head· name, course type, course number, length, level and mode
    private static string CourseHead(List<RunResult> runs)
    {
        RunResult first = runs[0];
        // Own courses show their stored name in guillemets, or the type name if none is found,
        // plus the control count. Other courses show their number and level instead.
        if (first.Type == CourseType.Own)
        {
            string own = OwnCourses.NameOf(first.Seed, first.Course);
            return Maps.Name(first.Seed) + " · " + (own != null ? "«" + own + "»" : CourseSpec.Name(first.Type))
                + string.Format(" · {0} ", first.Controls) + Lang.T("poster", "controls", "kontroller")
                + string.Format(" – {0:0.0} km · ", first.Length / 1000f)
                + (first.Realistic.GetValueOrDefault() ? Lang.T("Jeg er O-Løper", "I'm an orienteer", "Jag är orienterare") : "Gaming")
                + string.Format(" ({0})", runs.Count);
        }
        return Maps.Name(first.Seed) + " · " + CourseSpec.Name(first.Type) + " · " + Lang.T("Nr. ", "No. ", "Nr ")
            + string.Format("{0} – {1:0.0} km – {2} · ", first.Course, first.Length / 1000f, CourseSpec.Name(first.Level).ToLowerInvariant())
            + (first.Realistic.GetValueOrDefault() ? Lang.T("Jeg er O-Løper", "I'm an orienteer", "Jag är orienterare") : "Gaming")
            + string.Format(" ({0})", runs.Count);
    }

    private MenuAct ResultsKeys(Keyboard k)
    {
        if (runnersOpen)
        {
            // While the runners panel is open it takes all keys; Again is returned only when it
            // reports true and a run to repeat is set.
            if (RunnersKeys(k)) return RunAgain != null ? MenuAct.Again : MenuAct.None;
            if (!runnersOpen) RunAgain = null;
            return MenuAct.None;
        }
        if (deleteRun != null)
        {
            // Enter or the yes button deletes the run and its map record. The filters are refitted
            // because the chosen area may now be empty.
            if (Pressed(k.enterKey, k.numpadEnterKey) || Clicked(DeleteYes()))
            {
                if (Results != null)
                {
                    Results.Remove(deleteRun);
                    RunMaps.Delete(Results.MapFolder, deleteRun);   // its map record alongside
                }
                deleteRun = null;
                FitChoices();
            }
            else if (Pressed(k.escapeKey, k.backspaceKey) || Clicked(DeleteNo())) deleteRun = null;
            return MenuAct.None;
        }
        if (Pressed(k.escapeKey, k.backspaceKey) || Clicked(drawnBack))
        {
            // Records on the main menu which row led here before returning to it.
            resultsMenuRow = resultsSteam ? 1 : 0;
            OpenMain();
            return MenuAct.None;
        }
        FitChoices();
        // Shift+Tab adds 3, which steps back one modulo 4: from focus 0 it goes to 3, the run
        // list.
        if (Pressed(k.tabKey)) resultsFocus = (resultsFocus + (k.shiftKey.isPressed ? 3 : 1)) % 4;
        if (Pressed(k.leftArrowKey, k.aKey)) resultsFocus = Math.Max(0, resultsFocus - 1);
        if (Pressed(k.rightArrowKey, k.dKey)) resultsFocus = Math.Min(3, resultsFocus + 1);
        int step = Pressed(k.upArrowKey, k.wKey) ? -1 : Pressed(k.downArrowKey, k.sKey) ? 1 : 0;
        bool go = Pressed(k.enterKey, k.numpadEnterKey);
        Vector2 point = MousePoint(out bool hovering);
        Mouse mouse = Mouse.current;
        float wheel = mouse != null ? mouse.scroll.ReadValue().y : 0f;
        // Scrolling down (negative y) gives +1, one step per poll regardless of size.
        int wheelStep = wheel < 0f ? 1 : wheel > 0f ? -1 : 0;   // stepped per click

        if (resultsFocus < 3)
        {
            var box = ResultBox(resultsFocus);
            int last = box.Texts.Count;
            if (step != 0 && last > 0)
            {
                // With nothing chosen, down picks the first entry and up the last; otherwise the
                // index is clamped. The box shows 4 entries at a time: chosen 6 with shown 2 moves
                // shown to 3.
                int chosen = box.Chosen < 0 ? (step > 0 ? 0 : last - 1) : Math.Max(0, Math.Min(last - 1, box.Chosen + step));
                if (chosen != box.Chosen) ChooseResult(resultsFocus, chosen);
                ref int shown = ref boxScroll[resultsFocus];
                if (chosen < shown) shown = chosen;
                if (chosen >= shown + 4) shown = chosen - 4 + 1;
            }
            if (Pressed(k.deleteKey) && box.Chosen >= 0) ChooseResult(resultsFocus, -1);
            // Consuming go keeps the same Enter from also opening a run once focus reaches the
            // list.
            if (go) { resultsFocus++; go = false; }   // through the filters, eye on the rows
        }
        for (int b = 0; b < 3; b++)
        {
            // Box rects are window slots, so a click on slot i means entry boxScroll + i.
            if (wheelStep != 0 && boxFrames[b].Contains(point)) boxScroll[b] += wheelStep;
            for (int i = 0; i < boxRects[b].Count; i++) if (Clicked(boxRects[b][i]))
                { if (boxScroll[b] + i < ResultBox(b).Texts.Count) { ChooseResult(b, boxScroll[b] + i); resultsFocus = b; } }
        }

        var rows = RunRows();
        if (rows.Count == 0) return MenuAct.None;
        // Clamps the selection, then moves it forward to the nearest run row, stopping at the last
        // row.
        resultsRow = Math.Max(0, Math.Min(resultsRow, rows.Count - 1));
        while (resultsRow < rows.Count - 1 && rows[resultsRow].Run == null) resultsRow++;
        int open = -1;

        if (resultsFocus == 3 && step != 0)
        {
            // the next run, skipping heading rows; a course's first run brings its heading into view
            int next = resultsRow;
            // Steps at least once past non-run rows; if that runs off either end, the selection
            // stays.
            do next += step; while (next >= 0 && next < rows.Count && rows[next].Run == null);
            if (next >= 0 && next < rows.Count) resultsRow = next;
            // For a card's first run, the title row becomes the scroll target so the heading
            // shows. The scroll then advances until the selected row fits below it.
            int head = rows[resultsRow].Place == 1 ? HeadOf(rows, resultsRow) : resultsRow;
            if (head < resultsScroll) resultsScroll = head;
            while (resultsScroll < resultsRow && resultsRow >= resultsScroll + RowsFit(rows, resultsScroll)) resultsScroll++;
        }
        if (wheelStep != 0 && listFrame.Contains(point)) resultsScroll += wheelStep;

        // Rect i shows row resultsScroll + i. The again, bin and tick buttons are checked before
        // the row itself and each returns at once.
        for (int i = 0; i < resultsRects.Count; i++)
        {
            int r = resultsScroll + i;
            if (r >= rows.Count || rows[r].Run == null) continue;
            if (i < againRects.Count && Clicked(againRects[i])) { resultsRow = r; RunAgain = rows[r].Run; OpenRunners(); return MenuAct.None; }
            if (i < binRects.Count && Clicked(binRects[i])) { resultsRow = r; deleteRun = rows[r].Run; return MenuAct.None; }
            if (i < tickRects.Count && Clicked(tickRects[i]))
            {
                resultsRow = r; resultsFocus = 3;
                DateTime when = rows[r].Run.When;
                // Ticks are keyed by the run's timestamp; Remove returns false when absent, so
                // this toggles.
                if (!RunsTicked.Remove(when)) RunsTicked.Add(when);
                return MenuAct.None;
            }
            if (hovering && resultsRects[i].Contains(point)) { resultsRow = r; resultsFocus = 3; }
            if (Clicked(resultsRects[i])) { open = r; resultsFocus = 3; }
        }
        // Clamped after the wheel and key moves so the list never scrolls past its bottom page.
        resultsScroll = Math.Max(0, Math.Min(resultsScroll, MaxResultsScroll(rows)));

        // without a click, Enter opens the selected run
        if (open < 0 && go && resultsFocus == 3) open = resultsRow;
        if (open < 0) return MenuAct.None;
        // The whole card is passed on, with the run's index in its sorted order.
        RunsToShow = rows[open].Runs;
        RunToShow = rows[open].Place - 1;
        return MenuAct.ShowRun;
    }

    // the runner of a run· name (n) when the same name has run the same course before, counted among the runs kept now
    private string RunnerOf(RunResult x)
    {
        // Counts kept runs by the same runner on the same course setup up to this run's time, this
        // run included, so a third attempt shows "name (3)".
        if (x.Runner == null) return "–";
        int n = KeptRuns().Count(o => o.Runner == x.Runner && o.When <= x.When
            && o.Seed == x.Seed && o.Course == x.Course && o.Type == x.Type && o.Level == x.Level
            && o.Target == x.Target && o.Controls == x.Controls && o.MapVersion == x.MapVersion && o.Rules == x.Rules);
        return n > 1 ? string.Format("{0} ({1})", x.Runner, n) : x.Runner;
    }
}
}
