using System;
using System.Threading;

using Microsoft.Xna.Framework;

namespace GameWork
{
	/// <summary>
	/// Tracks a user ID for each local player and signs players out or back in as their controllers
	/// disconnect and reconnect.
	/// </summary>
	public static class GamerSignInService
	{
		static DynamicArray<ulong> UserIDs = new DynamicArray<ulong>(8);

		static Mutex SignInOutMutex = new Mutex();
		
		private static bool[] ControllerConnected = new bool[4] { false, false, false, false };
		private static bool[] SignedOutByDisconnection = new bool[4];

		public static ulong GetUserID(int playerIndex)
		{
			SignInOutMutex.WaitOne();

			// ulong.MaxValue means that no ID is known for this player.
			ulong userId = ulong.MaxValue;
			if (playerIndex < UserIDs.Count)
			{
				userId = UserIDs[playerIndex];
			}

			SignInOutMutex.ReleaseMutex();
			return userId;
		}

		public static void SetUserID_ThreadSafe(int playerIndex, ulong userID)
		{
			SignInOutMutex.WaitOne();

			SetUserID_NotThreadSafe(playerIndex, userID);

			SignInOutMutex.ReleaseMutex();
		}

		private static void SetUserID_NotThreadSafe(int playerIndex, ulong userID)
		{
			// Missing slots are filled with ulong.MaxValue, so setting player 3 first leaves
			// players 0 to 2 with no known ID.
			while (UserIDs.Count <= playerIndex)
			{
				UserIDs.Add(ulong.MaxValue);
			}

			Console.WriteLine("Player {0} is userID {1}", playerIndex, userID);

			UserIDs[playerIndex] = userID;
		}

		private static void HandleControllerDisconnection()
		{
			// Thread ID 1 is expected to be the simulation thread; the sign-in events fire on this
			// thread.
			Logger.Assert(GameWork.Threading.ThreadHelpers.GetThreadID() == 1, "GamerSignInService.Update() must be called from simulation thread", false);

			SignInOutMutex.WaitOne();

			for (int i = 0; i < ControllerConnected.Length; ++i)
			{
				LocalUser user = LocalUser.GetUser((PlayerIndex)i);
				bool wasOn = ControllerConnected[i];
				
				// label user inactive when unplugged
				bool bOnline = (user != null) && user.InputState.IsConnected;
				ControllerConnected[i] = bOnline;

				{
					// When the user is null, ControllerConnected is false, so both branches call
					// IsActive on a null user.
					if (ControllerConnected[i] && !user.IsActive() && SignedOutByDisconnection[i])
					{
						SignedOutByDisconnection[i] = false;
						// user has been unplugged then plugged back in. Only restore the user if the original signout was
						// from the disconnection to avoid possible conflicts with other threads
						SignedInGamer.DoSignIn(i);
					}
					else if (!ControllerConnected[i] && user.IsActive())
					{
						// user has been unplugged. Take him back off sign-in state to consider him as new if
						// he's being plugged back in
						SignedInGamer.DoSignOut(i);
						SignedOutByDisconnection[i] = true;
					}
				}
			}
			SignInOutMutex.ReleaseMutex();
		}

		/// <summary>
		/// Starts every slot as signed out by disconnection, so a controller already connected at
		/// start is signed in on the first Update.
		/// </summary>
		public static void StaticInit()
		{
			for (int i = 0; i < SignedOutByDisconnection.Length; ++i)
			{
				SignedOutByDisconnection[i] = true;
			}
		}

		public static void Update()
		{
			HandleControllerDisconnection();
		}
	}
}
