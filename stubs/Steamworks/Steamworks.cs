// Stand-in for the Steamworks.NET library (Steam client API), which is not served.
// It behaves like a machine with no Steam client running: SteamAPI.Init fails, no callbacks
// are ever delivered, stats/achievement calls fail, and every add-on (DLC) check answers "not owned".
// Only the members the project calls are here.
namespace Steamworks
{
    public struct AppId_t
    {
        public uint m_AppId;

        public AppId_t(uint value)
        {
            m_AppId = value;
        }
    }

    public struct CGameID
    {
        public ulong m_GameID;

        public CGameID(AppId_t appId)
        {
            m_GameID = appId.m_AppId;
        }

        public AppId_t AppID()
        {
            return new AppId_t((uint)(m_GameID & 0xFFFFFFul));
        }
    }

    public struct CSteamID
    {
        public ulong m_SteamID;

        public CSteamID(ulong id)
        {
            m_SteamID = id;
        }
    }

    public struct UserStatsReceived_t { }
    public struct UserStatsStored_t { }
    public struct UserAchievementStored_t { }

    /// <summary>Registered handler for a Steam event; with no client, no event ever arrives.</summary>
    public sealed class Callback<T>
    {
        public delegate void DispatchDelegate(T param);

        private DispatchDelegate Func;

        public static Callback<T> Create(DispatchDelegate func)
        {
            return new Callback<T> { Func = func };
        }
    }

    public static class SteamAPI
    {
        /// <summary>No Steam client is running, so initialization fails.</summary>
        public static bool Init()
        {
            return false;
        }

        public static void Shutdown()
        {
        }

        public static void RunCallbacks()
        {
        }
    }

    public static class SteamUtils
    {
        public static AppId_t GetAppID()
        {
            return new AppId_t(0);
        }
    }

    public static class SteamUser
    {
        public static CSteamID GetSteamID()
        {
            return new CSteamID(0);
        }
    }

    public static class SteamApps
    {
        /// <summary>Add-on ownership: never owned without a Steam client.</summary>
        public static bool BIsDlcInstalled(AppId_t appID)
        {
            return false;
        }
    }

    public static class SteamUserStats
    {
        public static bool RequestCurrentStats()
        {
            return false;
        }

        public static bool RequestUserStats(CSteamID steamIDUser)
        {
            return false;
        }

        public static bool GetAchievementAndUnlockTime(string name, out bool achieved, out uint unlockTime)
        {
            achieved = false;
            unlockTime = 0;
            return false;
        }

        public static bool SetAchievement(string name)
        {
            return false;
        }

        public static bool StoreStats()
        {
            return false;
        }
    }
}
