using GameWork;

namespace Inversion2D
{
	/// <summary>
	/// Awards achievements by index into the names given to StaticInit. Each player gets an
	/// achievement at most once per session; the award is passed on to Steam for that player.
	/// </summary>
	public static class AchievementManager
	{
		public const int MaxPlayers = 4;

		private static string[] Names = new string[0];
		private static bool[,] AwardedThisSession = new bool[MaxPlayers, 0];
		private static readonly object Lock = new object();

		public static void StaticInit(string[] achievementNames)
		{
			lock (Lock)
			{
				Names = achievementNames;
				AwardedThisSession = new bool[MaxPlayers, achievementNames.Length];
			}
		}

		public static bool WasAchievementAwardedThisSession(int playerIndex, int achievement)
		{
			lock (Lock)
			{
				return IsValid(playerIndex, achievement) && AwardedThisSession[playerIndex, achievement];
			}
		}

		public static SteamWork.ESteamStatsResult AwardAchievement(int playerIndex, int achievement)
		{
			string name;
			lock (Lock)
			{
				if (!IsValid(playerIndex, achievement) || AwardedThisSession[playerIndex, achievement])
				{
					return SteamWork.ESteamStatsResult.Success;
				}
				AwardedThisSession[playerIndex, achievement] = true;
				name = Names[achievement];
			}
			return SteamWork.UnlockAchievement(GamerSignInService.GetUserID(playerIndex), name);
		}

		private static bool IsValid(int playerIndex, int achievement)
		{
			return playerIndex >= 0 && playerIndex < MaxPlayers && achievement >= 0 && achievement < Names.Length;
		}
	}
}
