/*
 * Wraps Steamworks start-up, callback pumping, shutdown and achievement unlocking behind one
 * static mutex, so game threads can call it concurrently. Init (called directly, or lazily by
 * UnlockAchievement) starts the Steam API, caches the app and user IDs, registers stat callbacks
 * and requests the current stats. The bInitialized flag gates the Steam calls in Shutdown and
 * RunCallbacks. RunCallbacks is what delivers the replies to the requests made here. Failures are
 * returned as ESteamStatsResult values or logged, not thrown.
 */
using System;
using System.Threading;

using Steamworks;

namespace GameWork
{
    public static class SteamWork
    {
        /// <summary>
        /// Guards bInitialized, the cached IDs and the Steam calls; every WaitOne in this class is
        /// matched by a ReleaseMutex later on the same path.
        /// </summary>
        private static Mutex TheMutex = new Mutex();

        /// <summary>
        /// Outcome of UnlockAchievement: NoUser when the resolved user ID is 0, CouldNotGetStatus
        /// when the status query fails or throws, CouldNotSet when setting or storing throws.
        /// </summary>
        public enum ESteamStatsResult
        {
            Success,
            CouldNotInitialize,
            CouldNotGetStatus,
            CouldNotSet,
            NoUser,
        }

        /// <summary>
        /// Becomes true only after SteamAPI.Init and RequestCurrentStats both succeed, so a partial
        /// start leaves it false and the next Init tries again.
        /// </summary>
        private static bool bInitialized = false;

        private static CGameID GameID;
        private static CSteamID UserID;

        /// <summary>
        /// Held in static fields so the registered callback objects stay referenced for the life of
        /// the process.
        /// </summary>
        private static Callback<UserStatsReceived_t> UserStatsReceivedCallback;
        private static Callback<UserStatsStored_t> UserStatsStoredCallback;
        private static Callback<UserAchievementStored_t> UserAchievementStoredCallback;

        public static void Init()
        {
            // The whole check-and-start runs under the lock, so two threads cannot both reach
            // SteamAPI.Init.
            TheMutex.WaitOne();

            bool bSteamSucceeded = false;
            string strError = null;

            //-------------------------------
            // Already initialized?
            //-------------------------------
            if (bInitialized)
            {
                // A repeat call is a no-op that reports success.
                bSteamSucceeded = true;
            }
            //-------------------------------
            // Initialize it now.
            //-------------------------------
            else
            {
                try
                {
                    // exception occurs if steam is not installed.
                    bSteamSucceeded = SteamAPI.Init();
                    if (bSteamSucceeded)
                    {
                        // Cached here; GetAppID and GetUserID read these fields instead of asking
                        // Steam again.
                        GameID = new CGameID(SteamUtils.GetAppID());
                        UserID = SteamUser.GetSteamID();

                        // Handlers are registered before the stats request is sent; Steam invokes
                        // them only from RunCallbacks.
                        UserStatsReceivedCallback = Callback<UserStatsReceived_t>.Create(OnUserStatsReceived);
                        UserStatsStoredCallback = Callback<UserStatsStored_t>.Create(OnUserStatsStored);
                        UserAchievementStoredCallback = Callback<UserAchievementStored_t>.Create(OnUserAchievementsStored);

                        // A failed stats request counts as a failed start.
                        bSteamSucceeded = SteamUserStats.RequestCurrentStats();
                    }

					if (bSteamSucceeded)
					{
						// Sign-in slots 0 through 3 all receive the same Steam ID.
						for (int i = 0; i < 4; i++)
						{
                            GamerSignInService.SetUserID_ThreadSafe(i, UserID.m_SteamID);
						}
					}
                }
                catch (Exception e)
                {
                    // The exception text is kept and logged only after the lock is released.
                    strError = "Exception encountered initializing Steamworks\n";
                    strError += e.ToString();
                    bSteamSucceeded = false;
                }
            }

            if (bSteamSucceeded)
            {
                bInitialized = true;
            }

            // Released before logging, so the lock is not held during Logger calls.
            TheMutex.ReleaseMutex();

            if (!bSteamSucceeded)
            {
                Logger.Log("Failed to initialize SteamWorks");
            }
            if (strError != null)
            {
                Logger.Log(strError);
            }
        }

        public static bool IsInitialized()
        {
            TheMutex.WaitOne();
            bool bInit = bInitialized;
            TheMutex.ReleaseMutex();

            return bInit;
        }

        public static void Shutdown()
        {
            TheMutex.WaitOne();
            if (bInitialized)
            {
                SteamAPI.Shutdown();
            }
            // Cleared unconditionally, so a later Init calls SteamAPI.Init again.
            bInitialized = false;
            TheMutex.ReleaseMutex();
        }

        /// <summary>
        /// Steam callbacks, including the three registered in Init, are dispatched only from here;
        /// this does nothing until Init has succeeded.
        /// </summary>
        public static void RunCallbacks()
        {
            TheMutex.WaitOne();
            if(bInitialized)
            {
                SteamAPI.RunCallbacks();
            }
            TheMutex.ReleaseMutex();
        }

        private static void OnUserStatsReceived(UserStatsReceived_t args)
        {
        }

        private static void OnUserStatsStored(UserStatsStored_t args)
        {
        }

        private static void OnUserAchievementsStored(UserAchievementStored_t args)
        {
        }

        /// <summary>
        /// Returns the numeric app ID from the GameID that Init cached.
        /// </summary>
        public static uint GetAppID()
        {
            TheMutex.WaitOne();
            AppId_t ret = GameID.AppID();
            TheMutex.ReleaseMutex();

            return ret.m_AppId;
        }

        /// <summary>
        /// Returns 0 if reading the ID throws; UnlockAchievement treats 0 as having no user.
        /// </summary>
        public static ulong GetUserID()
        {
            TheMutex.WaitOne();
            ulong ret = 0L;
            string str = null;
            try
            {
                ret = UserID.m_SteamID;
            }
            catch (Exception e)
            {
                str = "Exception encountered getting Steam app id\n";
                str += e.ToString();
            }
            TheMutex.ReleaseMutex();

            if (str != null)
            {
                Logger.Log(str);
            }
            return ret;
        }

        /// <summary>
        /// Only sends the request; the reply arrives later through RunCallbacks, so true means only
        /// that the call did not throw.
        /// </summary>
        public static bool GetUserStats(ulong userID)
        {
            string err = null;
            bool bSuccess = false;
            TheMutex.WaitOne();
            try
            {
                CSteamID cSteamID = new CSteamID(userID);
                SteamUserStats.RequestUserStats(cSteamID);
                bSuccess = true;
            }
            catch (Exception e)
            {
                err = "Exception encountered requesting user stats\n";
                err += e.ToString();
            }
            TheMutex.ReleaseMutex();

            return bSuccess;
        }

        public static ESteamStatsResult UnlockAchievement(ulong userID, string name)
        {
            ESteamStatsResult result = ESteamStatsResult.Success;
            string err = null;

            // Initializes on demand; if that still fails, the result is CouldNotInitialize.
            bool bInit = IsInitialized();
            if(!bInit)
            {
                Init();
                bInit = IsInitialized();
            }

            if(bInit)
            {
                // UInt64.MaxValue means "use the cached local user ID" instead of an explicit one.
                if(UInt64.MaxValue == userID)
                {
                    userID = GetUserID();
                    if (0L == userID)
                    {
                        result = ESteamStatsResult.NoUser;
                    }
                }

                if (ESteamStatsResult.Success == result)
                {
                    TheMutex.WaitOne();
                    // Up to five attempts with a one-second sleep after each failure, all under
                    // the lock, so a full failure blocks other SteamWork calls for about five
                    // seconds; err keeps only the last attempt's exception text.
                    for (int i = 0; i < 5; ++i)
                    {
                        result = SetAchievement_Internal(name, userID, out err);
                        if (ESteamStatsResult.Success == result)
                        {
                            // finished
                            break;
                        }

                        Thread.Sleep(1000);
                    }
                    TheMutex.ReleaseMutex();
                }

            }
            else
            {
                result = ESteamStatsResult.CouldNotInitialize;
            }


            if (ESteamStatsResult.Success == result)
            {
                Logger.Log("Achievement " + name + " unlocked");
            }
            else
            {
                Logger.Log("Error unlocking achievement " + name + ": " + result);
            }
            if(err != null)
            {
                Logger.Log(err);
            }

            return result;
        }

        /// <summary>
        /// An achievement that is already unlocked returns Success without writing anything;
        /// otherwise it is set and stats are stored, and Success follows once both calls return
        /// without throwing.
        /// </summary>
        private static ESteamStatsResult SetAchievement_Internal(string name, ulong userID, out string err)
        {
            err = null;
            bool bSuccess = false;

            bool bAchieved = false;
            uint lastUnlockTime = 0U;

            try
            {
                bSuccess = SteamUserStats.GetAchievementAndUnlockTime(name, out bAchieved, out lastUnlockTime);
            }
            catch (Exception e)
            {
                err = "Exception encountered getting achievement status\n";
                err += e.ToString();
                return ESteamStatsResult.CouldNotGetStatus;
            }

            // A false from the status query is reported the same way as an exception, but without
            // error text.
            if (!bSuccess)
            {
                return ESteamStatsResult.CouldNotGetStatus;
            }

            if (!bAchieved)
            {
                try
                {
                    bSuccess = SteamUserStats.SetAchievement(name);
                    bSuccess = SteamUserStats.StoreStats();
                }
                catch (Exception e)
                {
                    err = "Exception encountered setting achievement\n";
                    err += e.ToString();
                    return ESteamStatsResult.CouldNotSet;
                }
            }

            return ESteamStatsResult.Success;
        }
    };
}
