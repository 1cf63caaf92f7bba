/*
 * Drives free play with random settings. When the UI starts arena selection, SetupChallenge builds
 * a CampaignChallenge from the player's random-mode options: game type, an unlocked arena, score
 * limit, mutators, team swaps, the humans' characters and filler bots. Update discards that
 * challenge once the UI is no longer selecting, launching or playing, so the next arena selection
 * builds a fresh one. HasChosenChallenge treats a non-null LaunchParams as the sign that a
 * challenge exists. The metagame never reports completion.
 */
using System;
using System.Collections.Generic;
using GameWork;
using GameWork.Sort;
using GameWork.Types;
using Inversion2D.GameLaunching;
using Inversion2D.MainLoop;
using Inversion2D.UI;
using Microsoft.Xna.Framework;

namespace Inversion2D {
	internal class RandomOptionsMetagame : CampaignMetagame {

		private CampaignChallenge Challenge;
		/// <summary>
		/// Kept across challenges, so each SetupChallenge continues from where the previous one
		/// advanced it.
		/// </summary>
		private RandomOrderer ArenaChooser;

		public RandomOptionsMetagame( InversionUserInterface ui )
			: base( ui ) {
			this.ArenaChooser = new RandomOrderer( 0 );
			// Runs setup at once, so selection predicates, current characters and mutator lists
			// exist before any challenge is built.
			DoSetup( null );
		}

		public override void DoSetup( object setupData ) {
			this.InitCharacterSelectionPredicates();
			this.UpdateSelectedCharacters();
			this.InitCampaignMutators();
		}

		public override CampaignChallenge GetCurrentChallenge() {
			return this.Challenge;
		}

		public override bool IsComplete() {
			return false;
		}

		public bool HasChosenChallenge() {
			return ( null != this.Challenge.LaunchParams );
		}

		public override void OnBeginSelectingArena() {
			if ( !this.HasChosenChallenge() ) {
				this.SetupChallenge();
			}
			// An already-built challenge is reused, so returning to arena selection shows the same
			// arena instead of rolling again.
			this.UI.SelectArena( this.Challenge.Arena );
		}

		public override void Update( GameTime time ) {
			if ( !this.UI.bSelectingArena && !this.UI.bGameLaunching && !this.UI.bGameActive && this.HasChosenChallenge() ) {
				// A fresh challenge without launch parameters makes HasChosenChallenge false,
				// which forces a new roll on the next arena selection.
				this.Challenge = new CampaignChallenge();
			}
		}

		public void UpdateSelectedCharacters() {
			bool[] activePlayers = InversionUserInterface.GetActivePlayers();
			string[] curSelected = InversionUserInterface.GetCharacterSelections();
			// Inactive players and empty selections get a default CharacterSelection, so their
			// slot is set from its CharDef rather than left unchanged.
			for ( int iter = 0; iter < curSelected.Length; ++iter ) {
				CharacterSelection selected = new CharacterSelection();
				if ( activePlayers[iter] && null != curSelected[iter] ) {
					selected = PlayerCharacterDB.FindCharacterDefinition( curSelected[iter] );
				}
				this.SetPlayerCharacter( iter, selected.CharDef );
			}
		}

		public void SetupChallenge() {
			this.UpdateSelectedCharacters();
			InversionUserInterface.RandomGameModesOptions randOptions = this.UI.GetRandomFreePlayOptions();
			// Team mode decides whether Capture the Quill is offered and how teams are assigned
			// below.
			bool bTwoTeams = GameLaunchParameters.IsTeamGameType( InversionUserInterface.GetGameLaunchParameters().GameType );
			EYesNo friendlyFire = InversionUserInterface.GetGameLaunchParameters().GameOptions.FriendlyFire;
			// Determine valid challenges based on team mode and selected game modes
			DynamicArray<ECampaignChallenge> validChallenges = new DynamicArray<ECampaignChallenge>( 4 );
			if ( EYesNo.Yes == randOptions.ClassicVersus ) validChallenges.Add( ECampaignChallenge.ClassicVersus );
			if ( EYesNo.Yes == randOptions.LastManStanding ) validChallenges.Add( ECampaignChallenge.Survival );
			if ( EYesNo.Yes == randOptions.LongLiveTheKing ) validChallenges.Add( ECampaignChallenge.LongLiveTheKing );
			if ( bTwoTeams && ( EYesNo.Yes == randOptions.CaptureTheQuill ) ) validChallenges.Add( ECampaignChallenge.CaptureTheFlag );
			// With no mode enabled, or only Capture the Quill outside a team game, the list would
			// be empty, so ClassicVersus is the fallback.
			if ( validChallenges.Count == 0 ) validChallenges.Add( ECampaignChallenge.ClassicVersus );

			this.Challenge = new CampaignChallenge();
			this.Challenge.ChallengeType = validChallenges[MiscMath.DeterministicRand( validChallenges.Count )];
			this.Challenge.LaunchParams = new GameLaunchParameters();
			CampaignMetagame.SetDefaultGameLaunchParametersForChallengeType( ref Challenge, bTwoTeams );
			DynamicArray<ArenaDesc> arenaList = this.Challenge.ChallengeType == ECampaignChallenge.CaptureTheFlag ? InversionGameCode.CTFArenaList : InversionGameCode.DeathmatchArenaList;
			int arenaIter;
			// Each pass advances the orderer and tries the next arena. Inferno books are skipped
			// when they are disallowed, and so is any arena the UI reports as locked.
			while ( true ) {
				arenaIter = ArenaChooser.GetNextIndex( arenaList.Count );
				this.Challenge.Arena = arenaList[arenaIter];
				ArenaChooser.Advance();
				if ( EYesNo.No == randOptions.AllowInfernoMaps ) {
					if ( StringHelpers.AreStringsEqualIgnoreCase( Challenge.Arena.BookName, "inferno" ) ) {
						continue;
					}
				}
				if ( !this.UI.IsArenaLocked( this.Challenge.Arena ) ) {
					break;
				}
			}
			this.Challenge.LaunchParams.LevelName = this.Challenge.Arena.Filename;
			// 1 is added so that a roll of 0 still gives a limit of 1.
			if ( EYesNo.Yes == randOptions.RandomScoreLimit ) { this.Challenge.LaunchParams.GameOptions.ScoreLimit = 1 + MiscMath.DeterministicRand( 20 ); }
			this.Challenge.LaunchParams.GameOptions.FriendlyFire = friendlyFire;
			// This snapshot is taken before mutators are chosen, so the launch parameters without
			// mutator changes stay available.
			Challenge.UnmutatedLaunchParams = ( GameLaunchParameters )Duplicator.Duplicate( Challenge.LaunchParams, true, false );
			if ( EYesNo.Yes == randOptions.RandomMutators ) {
				this.ChooseAndApplyMutators( ref this.Challenge );
			}
			// The swap edits PlayerCharacterDB, so it has to happen before the loop below copies
			// the humans' characters into the challenge.
			if ( EYesNo.Yes == randOptions.RandomTeams && bTwoTeams ) {
				this.SwapTwoRandomPlayerTeams();
			}
			this.Challenge.CharacterDB = new CharacterSelectionDatabase();
			this.Challenge.CharacterDB.PlayableCharacters = PlayerCharacterDB.PlayableCharacters;
			for ( int playerIter = 0; playerIter < PlayerCharacterDB.ChosenCharacters.Count; ++playerIter ) {
				var selection = PlayerCharacterDB.ChosenCharacters[playerIter];
				if ( null != selection && null != selection.Asset ) {
					// In team games a human's team comes from the chosen character's own Team;
					// otherwise each player's index is its team, so every player is a side of
					// their own.
					Challenge.AddCharacter( playerIter, selection.Asset, PlayerCharacterDB.FindSlot( selection.Asset ), true, bTwoTeams ? ( int )selection.Asset.Team : playerIter );
				}
			}
			int human0Count = 0, human1Count = 1;
			for ( int iter = 0; iter < this.Challenge.Characters.Count; ++iter ) {
				int team = this.Challenge.Characters[iter].Team;
				if ( team == 0 ) { ++human0Count; }
				else if ( 1 == team ) { ++human1Count; }
			}
			int botCount = InversionUserInterface.GetAIBotCount();
			for ( int botIter = 0; botIter < botCount; ++botIter ) {
				int newPlayerIndex = CampaignMetagame.FindUnusedPlayerIndex( this.Challenge.Characters );
				// In free-for-all a bot takes its player index as its team. In team games it goes
				// to the side with the smaller counter: counters 1 and 2 send it to team 0, after
				// which both are 2 and the next bot goes to team 1.
				int newTeam = !bTwoTeams ? ( int )( newPlayerIndex ) : ( human1Count > human0Count ) ? 0 : 1;
				// The getter differs by mode and is given the bot's index and team, so the
				// predicate limits which characters ChooseRandomCharacter may pick.
				InversionGameCode.CharacterSelectionPredicateGetter killerPredicate = bTwoTeams ? TeamModesPredicateGetter : FFAModesPredicateGetter;
				var charPred = killerPredicate( newPlayerIndex, newTeam );
				var charSelect = this.Challenge.CharacterDB.ChooseRandomCharacter( charPred );
				Challenge.AddCharacter( newPlayerIndex, charSelect.CharDef, charSelect.Slot, false, newTeam );
				if ( newTeam == 0 ) { ++human0Count; }
				else if ( 1 == newTeam ) { ++human1Count; }
			}
		}

		private void SwapTwoRandomPlayerTeams() {
			int playerIter0 = -1;
			// Up to 30 random draws look for a chosen character whose slot has more than one
			// playable variant, since only those have another version to switch to.
			for ( int swapIter = 0; swapIter < 30; ++swapIter ) {
				int look = MiscMath.DeterministicRand( PlayerCharacterDB.ChosenCharacters.Count );
				// Make sure team 0 or 1 has someone else they can swap to
				var char_ = PlayerCharacterDB.ChosenCharacters[look];
				if ( null != char_ && null != char_.Asset ) {
					int charSlot = PlayerCharacterDB.FindSlot( PlayerCharacterDB.ChosenCharacters[look].Asset );
					if ( PlayerCharacterDB.PlayableCharacters[charSlot].Count > 1 ) {
						playerIter0 = look;
						break;
					}
				}
			}
			// Couldn't find a playerIter who could swap teams
			if ( playerIter0 < 0 ) { return; }
			int playerIter1 = -1;
			for ( int swapIter = 0; swapIter < 30; ++swapIter ) {
				int look = MiscMath.DeterministicRand( PlayerCharacterDB.ChosenCharacters.Count );
				// Make sure the companion's on the opposite team as the first one
				var char_ = PlayerCharacterDB.ChosenCharacters[look];
				// The partner must be on the other team from the first pick, so a completed swap
				// leaves team sizes unchanged.
				if ( null != char_ && null != char_.Asset && char_.Asset.Team != PlayerCharacterDB.ChosenCharacters[playerIter0].Asset.Team ) {
					// Make sure the second one can switch teams, too
					int charSlot = PlayerCharacterDB.FindSlot( PlayerCharacterDB.ChosenCharacters[look].Asset );
					if ( PlayerCharacterDB.PlayableCharacters[charSlot].Count > 1 ) {
						playerIter1 = look;
						break;
					}
				}
			}
			if ( playerIter1 < 0 ) { return; }
			CharacterDefinition char0 = PlayerCharacterDB.ChosenCharacters[playerIter0].Asset;
			CharacterDefinition char1 = PlayerCharacterDB.ChosenCharacters[playerIter1].Asset;
			int charSlot0 = PlayerCharacterDB.FindSlot( char0 );
			int charSlot1 = PlayerCharacterDB.FindSlot( char1 );
			// Adding 1 and taking modulo 2 flips the team: 0 becomes 1 and 1 becomes 0.
			EFighterTeam newTeam0 = ( EFighterTeam )( ( ( int )char0.Team + 1 ) % 2 );
			EFighterTeam newTeam1 = ( EFighterTeam )( ( ( int )char1.Team + 1 ) % 2 );
			int altIter0 = this.FindCharacterAlternateForTeam( charSlot0, newTeam0 );
			int altIter1 = this.FindCharacterAlternateForTeam( charSlot1, newTeam1 );
			// altIter = -1 if didn't find an alternate of char.Team
			if ( altIter0 >= 0 && altIter1 >= 0 ) {
				PlayerCharacterDB.ChosenCharacters[playerIter0].Asset = PlayerCharacterDB.PlayableCharacters[charSlot0][altIter0].Asset;
				PlayerCharacterDB.ChosenCharacters[playerIter1].Asset = PlayerCharacterDB.PlayableCharacters[charSlot1][altIter1].Asset;
			}
		}

		private int FindCharacterAlternateForTeam( int slot, EFighterTeam team ) {
			for ( int iter = 0; iter < PlayerCharacterDB.PlayableCharacters[slot].Count; ++iter ) {
				// Returns the first variant in the slot whose Team matches.
				if ( PlayerCharacterDB.PlayableCharacters[slot][iter].Asset.Team == team ) { return iter; }
			}
			return -1;
		}

		protected override void InitCampaignMutators() {
			base.InitCampaignMutators();
			// Adds the no-melee mutator to the pool that base setup built, plus pairs keyed by
			// Description that mark mutators it must not be combined with.
			this.AllCampaignMutators.Add( Mutators.NoMeleeWeaponsMutator );
			// No-Melee is incompatible with vampire and scavenger
			this.IncompatibleCampaignMutators.Add( new KeyValuePair<string, string>( Mutators.NoMeleeWeaponsMutator.Description, Mutators.VampireMutator.Description ) );
			this.IncompatibleCampaignMutators.Add( new KeyValuePair<string, string>( Mutators.NoMeleeWeaponsMutator.Description, Mutators.ScavengersMutator.Description ) );
		}

		protected override void ChooseAndApplyMutators( ref CampaignChallenge challenge ) {
			// The list is replaced with an empty one so that mutators from an earlier call are not
			// carried over before base picks new ones.
			challenge.Mutators = new DynamicArray<Mutators.MutatorInfo>();
			base.ChooseAndApplyMutators( ref challenge );
			// Friendly fire is applied as a mutator in team games
			if ( EYesNo.Yes == challenge.LaunchParams.GameOptions.FriendlyFire && GameLaunchParameters.IsTeamGameType( challenge.LaunchParams.GameType ) ) {
				CampaignMetagame.AddMutator( ref challenge, ref Mutators.FriendlyFireMutator );
			}
		}
	}
}
