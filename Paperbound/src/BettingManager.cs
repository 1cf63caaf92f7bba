/*
 * Runs chat wagering on match winners: viewers' bet messages are parsed into a choice and an
 * amount, checked against a per-user balance, and stored on the round that is accepting bets.
 * BeginBetting queues rounds, at most two at a time, and Update ticks only the first one, moving
 * it from waiting to accepting bets to waiting for the match end. EndBetting, ResolveBets and
 * CancelBetting find a round by ID and either act at once or arm a timer that the tick honours
 * later. Resolution splits the losers' stakes among the winners and writes the new balances back
 * through the manager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameWork;
using GameWork.Localization;
using GameWork.Threading;
using Inversion2D.GameLaunching;
using Inversion2D.UI;

namespace Inversion2D
{
	/// <summary>
	/// Handles processing of twitch bets and managing account balances and betting ticks.
	/// </summary>
	public class BettingManager
	{
		// PUBLIC METHODS
		public void SetPlayableCharacters(DynamicArray<DynamicArray<AssetReference<CharacterDefinition>>> chars)
		{
			CharacterDB.PlayableCharacters = chars;
		}

		/// <summary>
		/// Returns the new round's ID, or -1 when two rounds are already queued or running. IDs
		/// start at 1 and only go up, so -1 never collides with a real round.
		/// </summary>
		public int BeginBetting(GameLaunchParameters launchParams, float delay, float bettingDuration)
		{
			Logger.Assert(ThreadHelpers.GetThreadID() == 3, "BettingManager accessed outside of UI thread");

			if (Rounds.Count >= MaxActiveRounds)
			{
				return -1;
			}

			BettingRound round = new BettingRound();
			round.RoundID = RoundCounter++;
			round.bTeamGame = GameLaunchParameters.IsTeamGameType(launchParams.GameType);
			round.Start(this, delay, bettingDuration);
			Rounds.Add(round);
			return round.RoundID;
		}

		/// <summary>
		/// A positive delay can only shorten the betting window, never lengthen it. An ID that is
		/// unknown or already removed is ignored, as it is in ResolveBets and CancelBetting.
		/// </summary>
		public void EndBetting(int roundID, float delay)
		{
			Logger.Assert(ThreadHelpers.GetThreadID() == 3, "BettingManager accessed outside of UI thread");

			int roundIndex = GetBettingRoundIndex(roundID);
			if (roundIndex < 0)
			{
				return;
			}

			Rounds[roundIndex].EndBetting(delay);
		}

		public void ResolveBets(int roundID, GameResults results, float delay)
		{
			int roundIndex = GetBettingRoundIndex(roundID);
			if (roundIndex < 0)
			{
				return;
			}

			Rounds[roundIndex].ResolveBets(results, delay);
		}

		public void CancelBetting(int roundID, float delay)
		{
			int roundIndex = GetBettingRoundIndex(roundID);
			if (roundIndex < 0)
			{
				return;
			}

			Rounds[roundIndex].CancelBets(delay);
		}
		public bool AreAnyBettingRoundsActiveOrQueued()
		{
			Logger.Assert(ThreadHelpers.GetThreadID() == 3, "BettingManager accessed outside of UI thread");
			return Rounds.Count > 0;
		}

		/// <summary>
		/// Looking up the balance creates an account at the default balance if the user has none,
		/// so a balance query also opens an account.
		/// </summary>
		public void ProcessBalanceRequest(string username)
		{
			float cash = GetBalance(username);
			TwitchChatClient.TheTwitchClient.SendChatMessage(username + " balance: " + cash);
		}

		public void Update(float deltaTime)
		{
			// The result is -1 when no round is accepting bets.
			int firstActiveIndex = GetActiveBettingRoundIndex();

			// Change all planned betting rounds to cancelled if there is an active round
			for (int i = 0; i < firstActiveIndex; ++i)
			{
				if (Rounds[i].State < BettingRound.ERoundState.WaitingForMatchEnd)
				{
					Rounds.Data[i].State = BettingRound.ERoundState.Completed; // Mark cancelled rounds as complete
				}
			}

			// Only the head of the list is ticked, and it may open betting only while no other
			// round is accepting bets.
			if (Rounds.Count > 0)
			{
				Rounds[0].Update(-1 == firstActiveIndex, deltaTime);
			}

			// Garbage collect completed rounds
			for (int i = 0; i < Rounds.Count; ++i)
			{
				if (Rounds[i].State == BettingRound.ERoundState.Completed)
				{
					Rounds.Remove(i);
					// Step back so that the element shifted into slot i is not skipped.
					--i;
				}
			}
		}

		public void ReceiveBet(string ircMsg)
		{
			Logger.Assert(ThreadHelpers.GetThreadID() == 3, "BettingManager accessed outside of UI thread");

			string username;
			TwitchChatClient.GetMessageUsername(ircMsg, out username);

			int firstActiveIndex = GetActiveBettingRoundIndex();
			if (-1 == firstActiveIndex)
			{
				BroadcastBetError(username, LocalizationDatabase.GetLocalizedString("BettingHasEndedError"));
				return;
			}

			// Split message into parts

			// Message format should be: :bet <winner> <amount>
			// winner can be a fully qualified player slot name like player1
			// or unique partial name match like ell to match Ellancia!
			// Or, in team games, just "cool/hot" or "blue/red".
			string details = ircMsg.Substring(StringHelpers.IndexOfIgnoreCase(ircMsg, ":bet ") + 1);
			string[] tokens = details.Split(TokenSplitters, StringSplitOptions.RemoveEmptyEntries);
			if (tokens.Length < 3)
			{
				BroadcastBetError(username, LocalizationDatabase.GetLocalizedString("BetFormatError") + ": " + details);
				return;
			}

			int winnerIndex = 1;
			int amountIndex = 2;
			float amount;

			// If the third token is not a positive number, the tokens are swapped, so both "bet p1
			// 50" and "bet 50 p1" are accepted. The !(amount > 0) form also rejects NaN.
			if (!float.TryParse(tokens[amountIndex], out amount) || !(amount > 0.0f))
			{
				// flip betting choice and wager
				int tmp = winnerIndex;
				winnerIndex = amountIndex;
				amountIndex = tmp;

				if (!float.TryParse(tokens[amountIndex], out amount) || !(amount > 0.0f))
				{
					BroadcastBetError(username, LocalizationDatabase.GetLocalizedString("BetFormatError") + ": " + details);
					return;
				}
			}

			float balance = GetBalance(username);
			if (balance < amount)
			{
				BroadcastBetError(username, LocalizationDatabase.GetLocalizedString("BetBalanceInsufficientError") + " " + balance + " < " + amount);
				return;
			}

			int winner = -1;
			if (Rounds[firstActiveIndex].bTeamGame)
			{
				string winnerLowercase = tokens[winnerIndex];
				int teamID = -1;
				// hot and red map to team 1, cool and blue to team 0, ignoring case.
				if (StringHelpers.AreStringsEqualIgnoreCase(winnerLowercase, "hot") || StringHelpers.AreStringsEqualIgnoreCase(winnerLowercase, "red"))
				{
					teamID = 1;
				}
				else if (StringHelpers.AreStringsEqualIgnoreCase(winnerLowercase, "cool") || StringHelpers.AreStringsEqualIgnoreCase(winnerLowercase, "blue"))
				{
					teamID = 0;
				}

				if (teamID < 0 || teamID > 1)
				{
					BroadcastBetError(username, LocalizationDatabase.GetLocalizedString("ChatInvalidChoiceError"));
					return;
				}

				winner = teamID;
			}
			else
			{
				int slot = -1;
				char firstChar = char.ToLowerInvariant(tokens[winnerIndex][0]);
				// "p" or "c" followed by a digit is read as a one-based slot: "p1" gives 0 and
				// "c3" gives 2. Only the second character is read, so "p10" also gives 0.
				if ((firstChar == 'p') || (firstChar == 'c'))
				{
					slot = tokens[winnerIndex].Length > 1 ? tokens[winnerIndex][1] - '1' : -1;
				}
				else
				{
					slot = FindUniqueMatchingCharacterName(tokens[winnerIndex]);
				}

				if (slot < 0 || slot > 9)
				{
					BroadcastBetError(username, LocalizationDatabase.GetLocalizedString("BetFormatError") + ": " + details);
					return;
				}

				// Range check against the characters actually in play. A slot that is empty or has
				// no loaded asset cannot be bet on.
				var playingChars = InversionUserInterface.GetPlayingCharacters_AiInclusive();
				if (slot < 0 || slot >= playingChars.Length || playingChars[slot] == null || playingChars[slot].Asset == null)
				{
					BroadcastBetError(username, LocalizationDatabase.GetLocalizedString("ChatInvalidChoiceError"));
					return;
				}

				winner = slot;
			}

			if (winner >= 0)
			{
				// Placing a bet does not debit the balance. It is only checked against the current
				// balance, and a later bet from the same user replaces the earlier one.
				Rounds[firstActiveIndex].PlaceBet(username, winner, amount);
				return;
			}

			// If we get this far, there must have been a jack in the player slot string
			BroadcastBetError(username, LocalizationDatabase.GetLocalizedString("ChatInvalidChoiceError"));
		}

		/// <summary>
		/// Compares the query against the localized name cut off at its first space, so "Ellancia
		/// the Bold" is matched over its first 8 characters. If there is no space, or the name
		/// starts with one, the full length is used.
		/// </summary>
		private bool IsPartialNameMatch(string queryName, string referenceName)
		{
			string referenceLocalized = LocalizationDatabase.GetLocalizedString(referenceName);
			int trimmedLength = referenceLocalized.IndexOf(' ');
			if (trimmedLength < 1)
			{
				trimmedLength = referenceLocalized.Length;
			}
			return StringHelpers.AreStringsEqualIgnoreCase(queryName, referenceLocalized, trimmedLength);
		}

		/// <summary>
		/// Returns a slot index only if exactly one playing character matches. The first pass
		/// checks displayed names. Only if none match does a second pass check the first entry of
		/// the character's canonical group in the selection database. A second hit in either pass
		/// returns -1 right away.
		/// </summary>
		private int FindUniqueMatchingCharacterName(string name)
		{
			AssetReference<CharacterDefinition>[] characters = InversionUserInterface.GetPlayingCharacters_AiInclusive();
			if (null == characters)
			{
				return -1;
			}

			// Make sure our query matches only one character name, before returning
			int matchingIndex = -1;
			for (int i = 0; i < characters.Length; ++i)
			{
				CharacterDefinition csthis = characters[i] != null ? characters[i].Asset : null;
				if (null != csthis && IsPartialNameMatch(name, csthis.Name))
				{
					if (matchingIndex >= 0)
					{
						return -1;
					}

					matchingIndex = i;
				}
			}
			
			if (matchingIndex >= 0)
			{
				return matchingIndex;
			}

			// Check alternate names - throw a Hail Mary here by assuming the player knows which alternate name is in the campaign

			for (int i = 0; i < characters.Length; ++i)
			{
				CharacterDefinition csthis = characters[i] != null ? characters[i].Asset : null;
				if (null != csthis)
				{
					int canonicalSlot = CharacterDB.FindSlot(csthis);
					if (canonicalSlot >= 0)
					{
						string alternateName = CharacterDB.PlayableCharacters[canonicalSlot][0].Asset.Name;
						if (IsPartialNameMatch(name, alternateName))
						{
							if (matchingIndex >= 0)
							{
								return -1;
							}

							matchingIndex = i;
						}
					}
				}
			}

			return matchingIndex;
		}

		int GetBettingRoundIndex(int roundID)
		{
			for (int i = 0; i < Rounds.Count; ++i)
			{
				if (Rounds[i].RoundID == roundID)
				{
					return i;
				}
			}
			return -1;
		}

		int GetActiveBettingRoundIndex()
		{
			for (int i = 0; i < Rounds.Count; ++i)
			{
				if (Rounds[i].State == BettingRound.ERoundState.ActiveBetting)
				{
					return i;
				}
			}
			return -1;
		}

		void BroadcastBetError(string username, string message)
		{
			TwitchChatClient.TheTwitchClient.SendChatMessage(username + ": " + message);
		}

		/// <summary>
		/// Reading a balance for an unknown user stores DefaultBalance for them, so every lookup
		/// also registers the account.
		/// </summary>
		float GetBalance(string username)
		{
			float balance;
			if (Accounts.TryGetValue(username, out balance))
			{
				return balance;
			}
			else
			{
				// Add a new account entry if none exists yet
				Accounts[username] = DefaultBalance;
				return DefaultBalance;
			}
		}

		void SetBalance(string username, float balance)
		{
			Accounts[username] = balance;
		}

		// PRIVATE DATA
		const float DefaultBalance = 1000.0f;
		/// <summary>
		/// Caps BeginBetting and sizes the round list.
		/// </summary>
		const int MaxActiveRounds = 2;
		int RoundCounter = 1;

		// All non-zero balances (zero implies no account exists yet)
		Dictionary<string, float> Accounts = new Dictionary<string, float>(100);
		CharacterSelectionDatabase CharacterDB = new CharacterSelectionDatabase();

		char[] TokenSplitters = new char[] { ' ', '\t' };

		DynamicArray<BettingRound> Rounds = new DynamicArray<BettingRound>(MaxActiveRounds);

		/// <summary>
		/// Lifecycle: NotStarted, then ActiveBetting, then WaitingForMatchEnd, then Completed. The
		/// code compares states with &lt; and &gt;=, so the enum order must stay as declared.
		/// </summary>
		class BettingRound
		{
			public int RoundID;
			public enum ERoundState
			{
				NotStarted,
				ActiveBetting,
				WaitingForMatchEnd,
				Completed
			}

			public ERoundState State;
			public bool bTeamGame;

			/// <summary>
			/// Delay before betting may open. Like the other timers it is counted down by Update.
			/// </summary>
			float TimeUntilBetting;

			float BettingTimeRemaining;

			/// <summary>
			/// Last whole-second value seen by Update, used to detect when the countdown crosses a
			/// second boundary.
			/// </summary>
			int LastBettingWholeSecondsCountdown;

			/// <summary>
			/// Set by a delayed ResolveBets. Update pays out once the round has stopped accepting
			/// bets and TimeUntilResolve has run out.
			/// </summary>
			bool bNeedResolve;

			float TimeUntilResolve;

			/// <summary>
			/// Update counts this down only while it is positive. While it is running, every other
			/// timer is frozen.
			/// </summary>
			float TimeUntilCancel;

			// All bets keyed by account username.
			Dictionary<string, Bet> ActiveBets;

			BettingManager BettingMgr; // Backpointer

			GameResults Results;
			
			// PUBLIC METHODS
			public void Start(BettingManager mgr, float delay, float bettingDuration)
			{
				BettingMgr = mgr;
				TimeUntilBetting = delay;
				BettingTimeRemaining = bettingDuration;
				LastBettingWholeSecondsCountdown = ConvertToWholeSecondsCountdown(bettingDuration);
				
				ActiveBets = new Dictionary<string, Bet>(100);
				State = ERoundState.NotStarted;
			}

			public void PlaceBet(string username, int betChoice, float betAmount)
			{
				ActiveBets[username] = new Bet { Winner = betChoice, Wager = betAmount };
				Console.WriteLine(username + " bet " + betAmount + " on " + betChoice);
			}

			/// <summary>
			/// A delay of zero or less closes betting now. A positive delay can only shorten the
			/// remaining window.
			/// </summary>
			public void EndBetting(float delay)
			{
				if (delay <= 0.0f)
				{
					EndBettingImmediately();
					return;
				}
				else
				{
					BettingTimeRemaining = Math.Min(BettingTimeRemaining, delay);
				}
			}

			void EndBettingImmediately()
			{
				// Rounds that are NotStarted also move straight to WaitingForMatchEnd, so they can
				// no longer open.
				if (State <= ERoundState.ActiveBetting)
				{
					if (State == ERoundState.ActiveBetting)
					{
						// Only announce if we were already accepting bets
						TwitchChatClient.TheTwitchClient.SendChatMessage(LocalizationDatabase.GetLocalizedString("WinnerBettingEnded"));
					}
					State = ERoundState.WaitingForMatchEnd;
				}
			}

			public void ResolveBets(GameResults results, float delay)
			{
				Logger.Assert(ThreadHelpers.GetThreadID() == 3, "BettingManager accessed outside of UI thread");

				// Results are stored even when payout is deferred, because the later tick uses
				// this field. A null result ends the round with no payout.
				Results = results;
				
				if (delay <= 0.0f)
				{
					ResolveBetsImmediately();
					return;
				}
				else
				{
					TimeUntilResolve = Math.Max(delay, 0.0f);
					bNeedResolve = true;
				}
			}

			public void CancelBets(float delay)
			{
				TimeUntilCancel = delay;
			}

			/// <summary>
			/// Rounds up unless the fraction is below 0.1. For example, 4.2 gives 5, 4.05 gives 4
			/// and exactly 5.0 gives 5. The cast truncates toward zero, so -0.5 gives 0.
			/// </summary>
			int ConvertToWholeSecondsCountdown(float countdown)
			{
				return (int)(countdown + 0.9f);
			}

			public void Update(bool allowBettingStart, float deltaTime)
			{
				Logger.Assert(ThreadHelpers.GetThreadID() == 3, "BettingManager accessed outside of UI thread");

				// When the cancel timer expires, the round is marked Completed without paying out,
				// any pending resolution is dropped, and the cancellation is announced only if
				// bets were open.
				if (TimeUntilCancel > 0.0f)
				{
					TimeUntilCancel -= deltaTime;
					if (TimeUntilCancel <= 0.0f)
					{
						if (State == ERoundState.ActiveBetting)
						{
							EndBettingImmediately();
							TwitchChatClient.TheTwitchClient.SendChatMessage(LocalizationDatabase.GetLocalizedString("WinnerBettingCanceled"));
						}
						State = ERoundState.Completed;
						bNeedResolve = false;
					}
					return;
				}

				TimeUntilBetting -= deltaTime;
				BettingTimeRemaining -= deltaTime;
				TimeUntilResolve -= deltaTime;

				if (ERoundState.NotStarted == State)
				{
					if (allowBettingStart && TimeUntilBetting <= 0.0f)
					{
						State = ERoundState.ActiveBetting;
						TwitchChatClient.TheTwitchClient.SendChatMessage(LocalizationDatabase.GetLocalizedString(bTeamGame ? "WinnerBettingBeganTeam" : "WinnerBettingBeganFFA"));
					}
				}
				else
				{
					// Runs even in the frame that betting opened in, so a duration that is already
					// used up closes betting at once.
					if (State <= ERoundState.ActiveBetting && BettingTimeRemaining <= 0.0f)
					{
						EndBettingImmediately();
					}

					// Announce to the chat when five seconds of betting remain
					if (State == ERoundState.ActiveBetting)
					{
						int currCountdown = ConvertToWholeSecondsCountdown(BettingTimeRemaining);
						// The five-second notice fires only in the tick where the rounded
						// countdown first drops to 5, for example from 6 when 5.05 s remain. The
						// counter then keeps falling so the notice is not repeated.
						if (LastBettingWholeSecondsCountdown > 0 && currCountdown < LastBettingWholeSecondsCountdown)
						{
							if (5 == currCountdown)
							{
								TwitchChatClient.TheTwitchClient.SendChatMessage(LocalizationDatabase.GetLocalizedString("BettingCountdown").Replace("<X>", currCountdown.ToString()));
							}
							LastBettingWholeSecondsCountdown = Math.Max(currCountdown, 0);
						}
					}
				}
				
				// Now resolve the bets, now that we've waited enough time to properly announce the winner.
				if (bNeedResolve && State >= ERoundState.WaitingForMatchEnd && TimeUntilResolve <= 0.0f)
				{
					ResolveBetsImmediately();
					ClearBets();
				}
			}

			void ClearBets()
			{
				ActiveBets.Clear();
			}

			/// <summary>
			/// Payout is pari-mutuel: winners split the losers' total in proportion to their own
			/// stakes. Example: A bets 100 and B bets 300 on the winner, and C bets 200 on a loser.
			/// A gains 100/400*200 = 50, B gains 150 and C loses 200.
			/// </summary>
			void ResolveBetsImmediately()
			{
				Logger.Assert(ThreadHelpers.GetThreadID() == 3, "BettingManager accessed outside of UI thread");

				// Don't resolve if we haven't been accepting bets yet (yikes)
				if (State == ERoundState.NotStarted)
				{
					State = ERoundState.Completed;
					return;
				}

				// Make sure we've announced the betting end before we declare the winners
				if (State == ERoundState.ActiveBetting)
				{
					EndBettingImmediately();
				}
				bNeedResolve = false;

				// If we get a null result, just discard and let them keep their money.
				if (null == Results)
				{
					State = ERoundState.Completed;
					return;
				}

				TwitchChatClient.TheTwitchClient.SendChatMessage(Results.GetWinnerStatement());

				DynamicArray<int> matchingWinners = Results.Winners;
				float wagerTotal = 0;
				float wagerWinners = 0;
				float loseTotal = 0;
				int numFound = 0;

				// Sloppy, but this is a one time evaluation.
				int[] teams = UIUtilityFunctions.GetPlayerTeams();
				// In a team game, a bet wins when its team ID equals the team of the first listed
				// winner. Otherwise a slot bet wins when that slot's entry in teams equals that
				// team.
				int winnerTeam = matchingWinners.Count > 0 ? teams[matchingWinners[0]] : -1;

				foreach (var bet in ActiveBets)
				{
					int winner = bet.Value.Winner;
					float wager = bet.Value.Wager;
					bool bWon = bTeamGame ? winner == winnerTeam : (winner >= 0 && winner < teams.Length && teams[winner] == winnerTeam);
					if (bWon)
					{
						wagerWinners += wager;
						numFound++;
					}
					wagerTotal += wager;
				}

				loseTotal = wagerTotal - wagerWinners;

				// Distribute winnings to winners
				foreach (var bet in ActiveBets)
				{
					string username = bet.Key;
					float balance = BettingMgr.GetBalance(username);

					int winner = bet.Value.Winner;
					float wager = bet.Value.Wager;

					bool bWon = bTeamGame ? winner == winnerTeam : (winner >= 0 && winner < teams.Length && teams[winner] == winnerTeam);
					if (bWon)
					{
						// The floor on the divisor keeps the division defined. On this branch
						// wagerWinners already includes this bet's positive wager.
						float percent = (float)wager / Math.Max(wagerWinners, 0.00000000001f);
						float earnings = percent * loseTotal;
						balance += earnings;
					}
					else if( wagerWinners > 0.0f ) // If no one won, give money back
					{
						balance -= wager;
					}

					// Don't allow anyone to go broke
					balance = Math.Max(balance, 1.0f);

					BettingMgr.SetBalance(username, balance);
					BettingMgr.ProcessBalanceRequest(username);
				}

				State = ERoundState.Completed;
			}
		}

		struct Bet
		{
			/// <summary>
			/// A team ID (0 or 1) in team games, otherwise a zero-based character slot.
			/// </summary>
			public int Winner;
			public float Wager; // amount betted
		}
	}
}
