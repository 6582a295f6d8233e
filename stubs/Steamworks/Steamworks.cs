// Stand-in for Steamworks.NET (namespace Steamworks): the members the game calls, written from its call sites
// (SteamManager, SteamBoard, SteamList, Menus.SteamName). Steam is not running here: SteamAPI.InitEx says so,
// and every call that would need Steam does nothing or answers with an empty value.
namespace Steamworks
{
    public enum ESteamAPIInitResult { k_ESteamAPIInitResult_OK = 0, k_ESteamAPIInitResult_NoSteamClient = 2 }

    public enum ELeaderboardDataRequest { k_ELeaderboardDataRequestGlobal = 0, k_ELeaderboardDataRequestGlobalAroundUser = 1 }

    public enum ELeaderboardSortMethod { k_ELeaderboardSortMethodAscending = 1 }

    public enum ELeaderboardDisplayType { k_ELeaderboardDisplayTypeTimeMilliSeconds = 3 }

    public enum ELeaderboardUploadScoreMethod { k_ELeaderboardUploadScoreMethodKeepBest = 1 }

    public struct CSteamID : System.IEquatable<CSteamID>
    {
        public ulong m_SteamID;

        public static bool operator ==(CSteamID a, CSteamID b) => a.m_SteamID == b.m_SteamID;
        public static bool operator !=(CSteamID a, CSteamID b) => a.m_SteamID != b.m_SteamID;
        public bool Equals(CSteamID o) => m_SteamID == o.m_SteamID;
        public override bool Equals(object o) => o is CSteamID c && Equals(c);
        public override int GetHashCode() => m_SteamID.GetHashCode();
        public override string ToString() => m_SteamID.ToString();
    }

    public struct AppId_t
    {
        public uint m_AppId;
        public override string ToString() => m_AppId.ToString();
    }

    public struct SteamAPICall_t { public ulong m_SteamAPICall; }

    public struct SteamLeaderboard_t { public ulong m_SteamLeaderboard; }

    public struct SteamLeaderboardEntries_t { public ulong m_SteamLeaderboardEntries; }

    public struct LeaderboardEntry_t
    {
        public CSteamID m_steamIDUser;
        public int m_nGlobalRank;
        public int m_nScore;
    }

    public struct LeaderboardFindResult_t
    {
        public SteamLeaderboard_t m_hSteamLeaderboard;
        public byte m_bLeaderboardFound;
    }

    public struct LeaderboardScoreUploaded_t
    {
        public byte m_bSuccess;
        public byte m_bScoreChanged;
        public int m_nGlobalRankNew;
        public int m_nGlobalRankPrevious;
    }

    public struct LeaderboardScoresDownloaded_t
    {
        public SteamLeaderboardEntries_t m_hSteamLeaderboardEntries;
        public int m_cEntryCount;
    }

    /// <summary>Waits for the answer to one call. Without Steam no answer ever comes, so the delegate is kept and never run.</summary>
    public sealed class CallResult<T> where T : struct
    {
        public delegate void APIDispatchDelegate(T result, bool ioFailure);

        APIDispatchDelegate func;
        SteamAPICall_t call;

        public static CallResult<T> Create(APIDispatchDelegate f = null) => new CallResult<T> { func = f };

        public void Set(SteamAPICall_t h, APIDispatchDelegate f = null)
        {
            if (f != null) func = f;
            call = h;
        }
    }

    public static class SteamAPI
    {
        public static ESteamAPIInitResult InitEx(out string err)
        {
            err = "Steam is not running (no Steam client here).";
            return ESteamAPIInitResult.k_ESteamAPIInitResult_NoSteamClient;
        }

        public static void RunCallbacks() { }

        public static void Shutdown() { }
    }

    public static class SteamFriends
    {
        public static string GetPersonaName() => "";

        public static string GetFriendPersonaName(CSteamID id) => "";

        public static bool RequestUserInformation(CSteamID id, bool nameOnly) => false;
    }

    public static class SteamUser
    {
        public static CSteamID GetSteamID() => default;
    }

    public static class SteamUtils
    {
        public static AppId_t GetAppID() => default;
    }

    public static class SteamUserStats
    {
        public static SteamAPICall_t FindLeaderboard(string n) => default;

        public static SteamAPICall_t FindOrCreateLeaderboard(string n, ELeaderboardSortMethod s, ELeaderboardDisplayType d) => default;

        public static SteamAPICall_t UploadLeaderboardScore(SteamLeaderboard_t b, ELeaderboardUploadScoreMethod m, int s, int[] d, int c) => default;

        public static SteamAPICall_t DownloadLeaderboardEntries(SteamLeaderboard_t b, ELeaderboardDataRequest r, int a, int e) => default;

        public static bool GetDownloadedLeaderboardEntry(SteamLeaderboardEntries_t h, int i, out LeaderboardEntry_t e, int[] d, int dm)
        {
            e = default;
            return false;
        }

        public static int GetLeaderboardEntryCount(SteamLeaderboard_t b) => 0;
    }
}
