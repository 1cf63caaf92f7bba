/*
 * Per-player sign-in record plus event argument types; the static DoSignIn and DoSignOut find or
 * create the player's LocalNetworkGamer and raise SignedIn or SignedOut with its SignedInGamer and
 * a null sender.
 */
using System;

using Microsoft.Xna.Framework;

namespace GameWork
{
	public class SignedInEventArgs : EventArgs
	{
		public readonly SignedInGamer Gamer;

		public SignedInEventArgs(SignedInGamer gamer)
		{
			Gamer = gamer;
		}
	}

	public class SignedOutEventArgs : EventArgs
	{
		public readonly SignedInGamer Gamer;

		public SignedOutEventArgs(SignedInGamer gamer)
		{
			Gamer = gamer;
		}
	}

	public sealed class SignedInGamer
	{
		public static event System.EventHandler<SignedInEventArgs> SignedIn;
		public static event System.EventHandler<SignedOutEventArgs> SignedOut;

		public readonly string Gamertag = "???";

		public readonly PlayerIndex PlayerIndex;

		public SignedInGamer(PlayerIndex playerIndex)
		{
			PlayerIndex = playerIndex;
		}

		/// <summary>
		/// True only when both events have subscribers; DoSignIn and DoSignOut raise them without
		/// checking, so this must hold first.
		/// </summary>
		public static bool AreEventsInitialized()
		{
			return SignedIn != null && null != SignedOut;
		}

		public static void DoSignIn(int playerIndex)
		{
			LocalNetworkGamer gamer = LocalNetworkGamer.FindOrCreateGamer((PlayerIndex)playerIndex);
			SignedInEventArgs args = new SignedInEventArgs(gamer.SignedInGamer);
			SignedIn(null, args);
		}

		public static void DoSignOut(int playerIndex)
		{
			LocalNetworkGamer gamer = LocalNetworkGamer.FindOrCreateGamer((PlayerIndex)playerIndex);
			SignedOutEventArgs args = new SignedOutEventArgs(gamer.SignedInGamer);
			SignedOut(null, args);
		}
	}
}
