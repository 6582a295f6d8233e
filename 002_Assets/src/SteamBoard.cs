/*
 * Submits one run time to a named Steam leaderboard and then shows the board in a panel. Send
 * clears the shared static state and finds or creates the board. Each following step runs in a
 * Steamworks CallResult callback: Upload with keep-best, then Fetch, whose two downloads fill Top
 * and Near through Read. Every step captures the job counter, so a callback left over from an
 * earlier Send or a Clear returns without touching state. Draw merges Top and Near into one panel
 * and shows nothing while Status is null.
 */
using System;
using System.Collections.Generic;
using Steamworks;
using UnityEngine;

namespace GameOrient
{
    /// <summary>
    /// Sender en løpstid til Steam-topplista og henter lista etterpå. Lista
    /// rangerer laveste tid først og beholder brukerens beste tid. Panelet viser
    /// de ti beste og plassene rundt brukeren.
    /// </summary>
    public static class SteamBoard
    {
        /// <summary>
        /// Rank is the global leaderboard rank, Ms the stored score in milliseconds, and Me marks
        /// the local user's entry.
        /// </summary>
        public sealed class Row
        {
            public int Rank;
            public CSteamID Id;
            public int Ms;
            public bool Me;
        }

        /// <summary>
        /// The first ten global entries.
        /// </summary>
        public static readonly List<Row> Top = new List<Row>();
        /// <summary>
        /// Up to five entries centred on the user, which can overlap Top.
        /// </summary>
        public static readonly List<Row> Near = new List<Row>();
        public static string Status;       // non-null mens noe er underveis eller gikk galt
        public static string Title;
        /// <summary>
        /// Total entry count, refreshed by each download callback.
        /// </summary>
        public static int Count;           // antall på lista, når vi fikk svar

        /// <summary>
        /// Panel width in pixels. Draw also uses it to size the highlight and label rects.
        /// </summary>
        public const float W = 380f;

        // Når brettet settes på nytt, ignoreres svar fra den forrige sendingen.
        static int job;

        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Reset() { Clear(); job = 0; }

        /// <summary>
        /// Tømmer status, tittel og listene, og gjør svar som fortsatt er
        /// underveis ugyldige.
        /// </summary>
        public static void Clear()
        {
            // Incrementing job makes every callback still pending from an earlier Send compare
            // unequal and do nothing.
            Status = null; Title = null; Top.Clear(); Near.Clear(); Count = 0; job++;
        }

        public static void Send(string name, string title, double seconds)
        {
            Clear();
            Title = title;
            // Without Steam, no Steam call is made. The non-null Status still makes Draw show the
            // panel with this message.
            if (!SteamManager.Ready) { Status = Lang.T("Steam er ikke tilkoblet – tiden er bare lagret her.",
                                                       "Steam is not connected – the time is only kept here.",
                                                       "Steam är inte anslutet – tiden sparas bara här."); return; }

            // Converts to rounded milliseconds and caps at int.MaxValue. For example, 83.4567 s
            // gives 83457.
            sentMs = (int)Math.Min(int.MaxValue, Math.Round(seconds * 1000.0));
            sentName = name;
            Status = Lang.T("Sender tiden til Steam …", "Sending the time to Steam …", "Skickar tiden till Steam …");
            // Each callback in this chain checks this snapshot against job before touching shared
            // state.
            int my = job;

            // The CallResult stays in a static field so it remains referenced until its callback
            // runs. A later Send replaces it.
            finding = CallResult<LeaderboardFindResult_t>.Create((r, fail) =>
            {
                if (my != job) return;
                if (fail || r.m_bLeaderboardFound == 0)
                {
                    Status = Lang.T("Fant ikke topplisten på Steam.", "Could not find the leaderboard on Steam.", "Hittade inte topplistan på Steam.");
                    return;
                }
                // This board handle is used by Upload, Fetch and Read's entry count.
                board = r.m_hSteamLeaderboard;
                Upload(my);
            });
            // Ascending sort ranks lower times higher. The millisecond display type lets Steam's
            // own UI show the score as a time.
            finding.Set(SteamUserStats.FindOrCreateLeaderboard(name, ELeaderboardSortMethod.k_ELeaderboardSortMethodAscending,
                                                                     ELeaderboardDisplayType.k_ELeaderboardDisplayTypeTimeMilliSeconds));
        }

        // ------------------------------------------------------------------

        static int sentMs;
        static string sentName;
        static SteamLeaderboard_t board;
        static CallResult<LeaderboardFindResult_t> finding;
        static CallResult<LeaderboardScoreUploaded_t> uploading;
        static CallResult<LeaderboardScoresDownloaded_t> fetchingTop;
        static CallResult<LeaderboardScoresDownloaded_t> fetchingNear;

        static void Upload(int my)
        {
            uploading = CallResult<LeaderboardScoreUploaded_t>.Create((r, fail) =>
            {
                if (my != job) return;
                if (fail || r.m_bSuccess == 0)
                {
                    Status = Lang.T("Steam tok ikke imot tiden.", "Steam did not take the time.", "Steam tog inte emot tiden.");
                    return;
                }
                // m_bScoreChanged is 0 when keep-best kept an older, better score. For example, an
                // upload of 90000 against a stored 85000 gives "still stands". A previous rank of
                // 0 means the user had no entry before.
                Status = r.m_bScoreChanged != 0
                    ? (r.m_nGlobalRankPrevious == 0
                        ? Lang.T(string.Format("Første tid din her: plass {0}.", r.m_nGlobalRankNew),
                                 string.Format("Your first time here: place {0}.", r.m_nGlobalRankNew),
                                 string.Format("Din första tid här: plats {0}.", r.m_nGlobalRankNew))
                        : Lang.T(string.Format("Ny personlig rekord! Plass {0}.", r.m_nGlobalRankNew),
                                 string.Format("New personal best! Place {0}.", r.m_nGlobalRankNew),
                                 string.Format("Nytt personligt rekord! Plats {0}.", r.m_nGlobalRankNew)))
                    : Lang.T("Din beste tid står fortsatt.", "Your best time still stands.", "Din bästa tid står sig.");
                // Drops SteamList's cached copy of this board so its next Get fetches afresh
                // instead of serving a list up to a minute old.
                SteamList.Forget(sentName);
                // Downloads start only after a successful upload, so the rows include the time
                // just sent.
                Fetch(my);
            });
            uploading.Set(SteamUserStats.UploadLeaderboardScore(board, ELeaderboardUploadScoreMethod.k_ELeaderboardUploadScoreMethodKeepBest, sentMs, null, 0));
        }

        // Navnet fra Steam, eller «…» så lenge det ikke er hentet ennå.
        internal static string Name(Row r)
        {
            // Read requests user information, so the name can arrive after the rows. Draw calls
            // this on every draw, so the placeholder is replaced once Steam has the name.
            string name = SteamFriends.GetFriendPersonaName(r.Id);
            return string.IsNullOrEmpty(name) || name == "[unknown]" ? "…" : name;
        }

        /// <summary>
        /// Appends the tenths digit to Race.Fmt's whole-second text. For example, 83457 ms gives
        /// Race.Fmt(83.457) + "." + 4, since 83457 / 100 = 834 and 834 % 10 = 4.
        /// </summary>
        internal static string Clock(int ms) => Race.Fmt(ms / 1000.0) + "." + (ms / 100 % 10);

        static void Fetch(int my)
        {
            fetchingTop = CallResult<LeaderboardScoresDownloaded_t>.Create((r, fail) => { if (my == job && !fail) Read(r, Top); });
            fetchingTop.Set(SteamUserStats.DownloadLeaderboardEntries(board, ELeaderboardDataRequest.k_ELeaderboardDataRequestGlobal, 1, 10));

            // Plassene rundt meg: to over og to under
            fetchingNear = CallResult<LeaderboardScoresDownloaded_t>.Create((r, fail) => { if (my == job && !fail) Read(r, Near); });
            // A range of -2 to 2 around the user gives up to five rows with the user in the
            // middle. It gives none if the user has no entry on the board.
            fetchingNear.Set(SteamUserStats.DownloadLeaderboardEntries(board, ELeaderboardDataRequest.k_ELeaderboardDataRequestGlobalAroundUser, -2, 2));
        }

        static void Read(LeaderboardScoresDownloaded_t r, List<Row> into)
        {
            // The list is cleared first. Entries that GetDownloadedLeaderboardEntry cannot read
            // are skipped, so the list can be shorter than m_cEntryCount.
            into.Clear();
            CSteamID me = SteamUser.GetSteamID();
            for (int i = 0; i < r.m_cEntryCount; i++)
            {
                LeaderboardEntry_t e;
                if (!SteamUserStats.GetDownloadedLeaderboardEntry(r.m_hSteamLeaderboardEntries, i, out e, null, 0)) continue;
                // Navn kommer asynkront
                SteamFriends.RequestUserInformation(e.m_steamIDUser, true);
                into.Add(new Row { Rank = e.m_nGlobalRank, Id = e.m_steamIDUser, Ms = e.m_nScore, Me = e.m_steamIDUser == me });
            }
            Count = SteamUserStats.GetLeaderboardEntryCount(board);
        }

        // ------------------------------------------------------------------
        // Tegning
        // ------------------------------------------------------------------

        internal static Color Tint { get { Color32 c = Gfx.Purple; c.a = 40; return c; } }

        /// <summary>
        /// Tegner panelet med tittel, status og radene: de beste først, så
        /// plassene rundt brukeren som ikke allerede står der.
        /// </summary>
        public static void Draw(Material shapes, float x, float y)
        {
            // A null Status hides the panel, including after Clear.
            if (Status == null) return;
            // Builds the display list from Top, then adds Near rows whose rank is not already
            // shown. A null gap marker goes in once, before the first added Near row, and only
            // when Top is not empty. For example, with Top ranks 1–10 and Near ranks 9–13, ranks 9
            // and 10 are skipped, then come the gap, 11, 12 and 13: 14 rows in all.
            var rows = new List<Row>(Top);
            foreach (Row n in Near)
                if (!rows.Exists(t => t != null && t.Rank == n.Rank))
                {
                    if (rows.Count > 0 && rows.Count == Top.Count) rows.Add(null);  // ⋮ mellom
                    rows.Add(n);
                }
            // A 112 px header, then 24 px per row including the gap, plus 16 px padding. With 14
            // rows that is 112 + 336 + 16 = 464.
            Rect panel = new Rect(x, y, W, 112 + rows.Count * 24 + 16);
            Gfx.Begin(shapes);
            Gfx.Panel(panel, 240);
            // Highlights are filled in the shape pass before any labels, so the text is drawn over
            // them.
            for (int i = 0; i < rows.Count; i++)
                if (rows[i] != null && rows[i].Me) Gfx.Fill(new Rect(panel.x + 12, panel.y + 112 + i * 24 - 1, W - 24, 22), Tint);
            Gfx.End();

            Gfx.Label(new Rect(panel.x + 18, panel.y + 12, W - 30, 30), Lang.T("Toppliste på Steam", "Steam leaderboard", "Topplista på Steam"), 21, Gfx.Purple, true);
            Gfx.Label(new Rect(panel.x + 18, panel.y + 44, W - 30, 22), Title ?? "", 14, Gfx.Ink, true);
            Gfx.Label(new Rect(panel.x + 18, panel.y + 66, W - 30, 40),
                      Status + (Count > 0 ? Lang.T(string.Format("  {0} på listen.", Count), string.Format("  {0} on the list.", Count), string.Format("  {0} på listan.", Count)) : ""),
                      13.5f, Gfx.Hint, wrap: true);

            for (int i = 0; i < rows.Count; i++)
            {
                float py = panel.y + 112 + i * 24;
                Row r = rows[i];
                // The null entry is the gap marker between the top rows and the rows around the
                // user.
                if (r == null) { Gfx.Label(new Rect(panel.x + 20, py, 40, 24), "⋮", 14, Gfx.Hint, false, TextAnchor.MiddleLeft); continue; }
                Color ink = r.Me ? Gfx.Purple : Gfx.Ink;
                Gfx.Label(new Rect(panel.x + 20, py, 50, 24), r.Rank + ".", 14, ink, r.Me, TextAnchor.MiddleLeft);
                Gfx.Label(new Rect(panel.x + 70, py, 190, 24), Name(r), 14, ink, r.Me, TextAnchor.MiddleLeft);
                Gfx.Label(new Rect(panel.xMax - 110, py, 92, 24), Clock(r.Ms), 14, ink, r.Me, TextAnchor.MiddleRight);
            }
        }
    }
}
