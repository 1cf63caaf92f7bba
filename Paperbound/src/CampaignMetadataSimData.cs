/*
 * Carries the current campaign challenge and applies it to a game. SetupGameCode fills the
 * character-selection database with the challenge's human characters. SetupSimulation copies bot
 * difficulty and friendly team into the world and, for horde-wave games, builds the enemy AI
 * roster. Both read CurrentChallenge, so it must be set before either runs. The roster builder and
 * the per-player lookup share the private GetAICharacter, which matches a definition to a template
 * by the start of its asset path and returns a duplicate that carries the requested definition.
 */
using System;
using GameWork;
using GameWork.NetWork;
using GameWork.Types;
using Inversion2D.MainLoop;

namespace Inversion2D {
	public class CampaignMetadataSimData : MetagameSimData {

		public CampaignChallenge CurrentChallenge;

		/// <summary>
		/// Client-only.
		/// </summary>
		public void SetupGameCode( InversionGameCode gameCode ) {
			CharacterSelectionDatabase charDB = gameCode.CharacterDB;
			for ( int charIter = 0; charIter < charDB.ChosenCharacters.Count; ++charIter ) {
				// Every existing choice is cleared first, so any slot not claimed by a human in
				// this challenge ends up with no character.
				charDB.ChosenCharacters[charIter].Asset = null;
			}
			for ( int challengeCharIter = 0; challengeCharIter < CurrentChallenge.Characters.Count; ++challengeCharIter ) {
				ChallengeCharacterInfo config = CurrentChallenge.Characters[challengeCharIter];
				if ( !config.bHumanPlayer ) { continue; }
				// Ensure there's room in the CharacterSelectionDB for them.
				for ( ; charDB.ChosenCharacters.Count <= config.PlayerIndex; ) {
					charDB.ChosenCharacters.Add( new AssetReference<CharacterDefinition>() );
				}
				// PlayerIndex is used directly as the list index, so a human at index 3 with only
				// two slots first grows the list to four entries.
				charDB.ChosenCharacters[( int )config.PlayerIndex].Asset = config.CharDef.Asset;
			}
		}

		/// <summary>
		/// Client and server.
		/// </summary>
		public void SetupSimulation( InversionGameCode gameCode ) {
			Inversion2DGameSimulation simulation = gameCode.Simulation;
			simulation.TheWorld.AIBotDifficulty = CurrentChallenge.AIBotDifficulty;

			var type = simulation.TheWorld.TheGameType;
			if ( type is HordeWavesGameType ) {
				var hordeWaveGameType = ( HordeWavesGameType )type;

				// Find the first empty slot for its PlayerIndex; One Horde Player per game.
				int enemyPlayerIndex = 0;
				// Only human entries move the candidate, and only when they hold it exactly; e.g.
				// humans at 0 then 1 move it from 0 to 1 to 2.
				for ( int iter = 0; iter < CurrentChallenge.Characters.Count; ++iter ) {
					ChallengeCharacterInfo look = CurrentChallenge.Characters[iter];
					if ( look.bHumanPlayer && enemyPlayerIndex == look.PlayerIndex ) {
						++enemyPlayerIndex;
					}
				}
				NetworkClient client = InversionGameCode.TheGameLoop.GetLocalClient();
				// A local gamer must exist at the enemy's index; the returned object is not kept
				// here.
				LocalNetworkGamer.FindOrCreateGamer( ( Microsoft.Xna.Framework.PlayerIndex )enemyPlayerIndex );

				DynamicArray<AICharacter> aiChars = new DynamicArray<AICharacter>( CurrentChallenge.Characters.Count - 1 );
				for ( int iQteamMate = 0; iQteamMate < CurrentChallenge.Characters.Count; ++iQteamMate ) {
					var entry = CurrentChallenge.Characters[iQteamMate];
					// Each character not on the friendly team joins the horde roster; a definition
					// with no matching template is logged and skipped rather than stopping setup.
					if ( entry.Team != CurrentChallenge.FriendlyTeam ) {
						AICharacter char_ = GetAICharacter( gameCode.AICharacters, ( CharacterDefinition )entry.CharDef );
						if ( char_ != null ) {
							aiChars.Add( char_ );
						}
						else {
							Logger.LogFailure( "Could not find AICharacter for CharacterDefinition " + entry.CharDef.GetAssetPath() );
						}
					}
				}
				hordeWaveGameType.SetCharacters( client, simulation.TheWorld, aiChars );
			}
			// Applied to every game type, horde or not.
			type.FriendlyTeam = CurrentChallenge.FriendlyTeam;
		}

		/// <summary>
		/// Client-only.
		/// </summary>
		public bool GetAICharacter( int playerIndex, DynamicArray<AICharacter> aiCharacters, out AICharacter aiChar ) {
			// Every path returns true, so callers learn the outcome from aiChar. It stays null for
			// many-bot challenges, for humans, and when no entry at this index yields a match.
			aiChar = null;
			if ( CampaignMetagame.IsManyBotChallenge( ref CurrentChallenge ) ) {
				return true;
			}
			for ( int iter = 0; iter < CurrentChallenge.Characters.Count; ++iter ) {
				// Entries without a loaded definition cannot be matched and are passed over.
				if ( CurrentChallenge.Characters[iter].CharDef == null || CurrentChallenge.Characters[iter].CharDef.Asset == null ) {
					continue;
				}
				if ( CurrentChallenge.Characters[iter].PlayerIndex == playerIndex ) {
					// Return early if this is a human
					if ( CurrentChallenge.Characters[iter].bHumanPlayer ) {
						return true;
					}
					CharacterDefinition charDef = CurrentChallenge.Characters[iter].CharDef.Asset;
					aiChar = GetAICharacter( aiCharacters, charDef );
					if ( aiChar != null ) {
						return true;
					}
				}
			}
			return true;
		}
		private AICharacter GetAICharacter( DynamicArray<AICharacter> aiCharacters, CharacterDefinition charDef ) {
			// Sometimes paths look like "data/characters/Sayu.xml" but sometimes they look like "data/characters/SayuCharDef"...
			string targetPath = charDef.AssetPath;
			// The position of ".xml" marks the end of the comparable part of each path.
			int targetStartIter = targetPath.IndexOf( ".xml" );
			for ( int iter = 0; iter < aiCharacters.Count; ++iter ) {
				AICharacter ai = aiCharacters[iter];
				int curStartIter = ai.CharDef.AssetPath.IndexOf( ".xml" );
				int commonChars = Math.Min( targetStartIter, curStartIter ); // If one is longer than the other, it's enough to just compare the common parts. E.g.: Compare "data/characters/sayuCharDef" to "data/characters/sa"
				if ( StringHelpers.AreStringsEqualIgnoreCase( ai.CharDef.AssetPath, targetPath, commonChars ) ) {
					// The object returned by Duplicator.Duplicate gets the requested definition,
					// so the entry in aiCharacters is not reassigned here.
					AICharacter ret = ( AICharacter )Duplicator.Duplicate( ai, false, false );
					ret.CharDef = charDef;
					return ret;
				}
			}
			return null;
		}
	}
}
