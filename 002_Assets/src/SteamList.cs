/*
 * Caches one SteamList per leaderboard name. Each instance is a snapshot that Get fills
 * asynchronously: FindLeaderboard first, then two downloads, the top N rows and the user's own
 * entry, both handled by Read. Callers call Get and read Status, Top, Mine and Count on the
 * returned object. Get returns the cached object while it is under 60 seconds old and otherwise
 * builds a replacement. Callbacks write only into the instance that created them, so late replies
 * for a replaced instance change only that instance.
 */
using System;
using System.Collections.Generic;
using Steamworks;
using UnityEngine;

namespace GameOrient
{
    /// <summary>
    /// Ranglista for ett løp, hentet fra Steam: de beste tidene og brukerens
    /// egen plass. Hver liste holdes i et minutt før den hentes på nytt.
    /// </summary>
    public sealed class SteamList
    {
        /// <summary>
        /// Keyed by leaderboard name only. SteamBoard.Send removes a name through Forget after an
        /// upload.
        /// </summary>
        static readonly Dictionary<string, SteamList> lists = new Dictionary<string, SteamList>();

        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Reset() => lists.Clear();

        public string Status;          // non-null mens noe er underveis eller gikk galt
        public readonly List<SteamBoard.Row> Top = new List<SteamBoard.Row>();
        public SteamBoard.Row Mine;    // brukerens egen oppføring
        public int Count;

        /// <summary>
        /// Records when the request started, not when the replies arrived, so the 60-second age
        /// counts from the request.
        /// </summary>
        float fetched;
        SteamLeaderboard_t board;
        CallResult<LeaderboardFindResult_t> finding;
        CallResult<LeaderboardScoresDownloaded_t> fetchingTop;
        CallResult<LeaderboardScoresDownloaded_t> fetchingMine;

        /// <summary>Etter at en ny tid er sendt inn må lista hentes på nytt.</summary>
        public static void Forget(string name) => lists.Remove(name);

        public static SteamList Get(string name, int top = 10)
        {
            SteamList built;
            // The top argument is not part of the cache key. A second Get within the minute
            // returns the list sized by the first call.
            if (lists.TryGetValue(name, out built) && UnityEngine.Time.unscaledTime - built.fetched < 60) return built;

            // The new instance is cached before the Steam check, so a "not connected" result is
            // also kept for a minute.
            built = new SteamList { fetched = UnityEngine.Time.unscaledTime };
            lists[name] = built;

            if (!SteamManager.Ready) { built.Status = Lang.T("Steam er ikke tilkoblet.", "Steam is not connected.", "Steam är inte anslutet."); return built; }
            built.Status = Lang.T("Henter fra Steam …", "Fetching from Steam …", "Hämtar från Steam …");

            built.finding = CallResult<LeaderboardFindResult_t>.Create((r, fail) =>
            {
                if (fail)            { built.Status = Lang.T("Fikk ikke kontakt med Steam.", "Could not reach Steam.", "Fick ingen kontakt med Steam."); return; }
                // FindLeaderboard does not create a board, so a name nobody has uploaded to
                // reports "no times" rather than an error.
                if (r.m_bLeaderboardFound == 0) { built.Status = Lang.T("Ingen tider ennå – bli den første!", "No times yet – be the first!", "Inga tider ännu – bli den första!"); return; }
                built.board = r.m_hSteamLeaderboard;

                built.fetchingTop = CallResult<LeaderboardScoresDownloaded_t>.Create((d, f) => { if (!f) built.Read(d, true); });
                built.fetchingTop.Set(SteamUserStats.DownloadLeaderboardEntries(built.board, ELeaderboardDataRequest.k_ELeaderboardDataRequestGlobal, 1, top));

                built.fetchingMine = CallResult<LeaderboardScoresDownloaded_t>.Create((d, f) => { if (!f) built.Read(d, false); });
                // A range of 0 to 0 around the user returns only the user's own row. If the user
                // has no entry, it returns nothing and Mine stays null.
                built.fetchingMine.Set(SteamUserStats.DownloadLeaderboardEntries(built.board, ELeaderboardDataRequest.k_ELeaderboardDataRequestGlobalAroundUser, 0, 0));
            });
            built.finding.Set(SteamUserStats.FindLeaderboard(name));
            return built;
        }

        /// <summary>
        /// With top true, Read replaces Top with all rows read. Otherwise it keeps only the user's
        /// row in Mine. The two downloads can finish in either order. Each one rewrites Count and
        /// Status the same way.
        /// </summary>
        void Read(LeaderboardScoresDownloaded_t d, bool top)
        {
            CSteamID me = SteamUser.GetSteamID();
            if (top) Top.Clear();
            for (int i = 0; i < d.m_cEntryCount; i++)
            {
                LeaderboardEntry_t e;
                if (!SteamUserStats.GetDownloadedLeaderboardEntry(d.m_hSteamLeaderboardEntries, i, out e, null, 0)) continue;
                SteamFriends.RequestUserInformation(e.m_steamIDUser, true);   // navn kommer senere
                var row = new SteamBoard.Row { Rank = e.m_nGlobalRank, Id = e.m_steamIDUser, Ms = e.m_nScore, Me = e.m_steamIDUser == me };
                if (top) Top.Add(row);
                else if (row.Me) Mine = row;
            }
            Count = SteamUserStats.GetLeaderboardEntryCount(board);
            Status = Count == 0 ? Lang.T("Ingen tider ennå – bli den første!", "No times yet – be the first!", "Inga tider ännu – bli den första!") : null;
        }

        /// <summary>Tegner lista i ruta, med brukerens plass til sist om den ikke er blant de beste.</summary>
        public void Draw(Material shapes, Rect r, string heading)
        {
            // Rows are 22 px under a 48 px header, with at least one line. For example, a height
            // of 290 gives (290 − 48) / 22 = 11 lines.
            int capacity = Math.Max(1, (int)((r.height - 48) / 22));
            var lines = new List<SteamBoard.Row>();
            // When the user ranks below the shown top rows, the last line is reserved for the
            // user's row. For example, with capacity 5 and rank 57, lines are ranks 1–4, then 57.
            bool appendMine = Mine != null && !Top.Exists(t => t.Me);
            for (int i = 0; i < Top.Count && lines.Count < capacity - (appendMine ? 1 : 0); i++) lines.Add(Top[i]);
            if (appendMine) lines.Add(Mine);

            Gfx.Begin(shapes);
            Gfx.Fill(new Rect(r.x, r.y, r.width, 1.5f), new Color32(150, 145, 135, 255));
            for (int i = 0; i < lines.Count; i++)
                if (lines[i].Me) Gfx.Fill(new Rect(r.x, r.y + 48 + i * 22 - 1, r.width, 20), SteamBoard.Tint);
            Gfx.End();

            Gfx.Label(new Rect(r.x + 6, r.y + 6, r.width - 12, 22), heading, 14, Gfx.Purple, true, TextAnchor.MiddleLeft);
            // Any Status text replaces the count line. Otherwise it shows the total and, once
            // known, the user's rank.
            Gfx.Label(new Rect(r.x + 6, r.y + 26, r.width - 12, 20),
                      Status ?? Lang.T(string.Format("{0} på listen", Count), string.Format("{0} on the list", Count), string.Format("{0} på listan", Count)) + (Mine != null ? Lang.T(string.Format(" · du er nr. {0}", Mine.Rank), string.Format(" · you are no. {0}", Mine.Rank), string.Format(" · du är nr {0}", Mine.Rank)) : ""),
                      12.5f, Gfx.Hint, false, TextAnchor.MiddleLeft);

            for (int i = 0; i < lines.Count; i++)
            {
                SteamBoard.Row row = lines[i];
                float y = r.y + 48 + i * 22;
                Color ink = row.Me ? Gfx.Purple : Gfx.Ink;
                // ⋮ mellom de beste og brukerens egen plass
                if (appendMine && i == lines.Count - 1 && i > 0)
                    Gfx.Label(new Rect(r.x + 6, y - 13, 20, 14), "⋮", 11, Gfx.Hint);
                Gfx.Label(new Rect(r.x + 6, y, 44, 22), row.Rank + ".", 13, ink, row.Me, TextAnchor.MiddleLeft);
                Gfx.Label(new Rect(r.x + 48, y, r.width - 140, 22), SteamBoard.Name(row), 13, ink, row.Me, TextAnchor.MiddleLeft);
                Gfx.Label(new Rect(r.xMax - 92, y, 86, 22), SteamBoard.Clock(row.Ms), 13, ink, row.Me, TextAnchor.MiddleRight);
            }
        }
    }
}
