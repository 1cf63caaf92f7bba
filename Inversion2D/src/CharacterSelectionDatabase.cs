/*
 * Builds and queries the per-slot lists of playable characters and the per-player chosen
 * characters, with every public entry point locking DBMutex around the shared arrays. Load fills
 * the slot lists from asset files and must run before any search, because the search methods index
 * PlayableCharacters directly. The selection searches all funnel into
 * FindAvailableCharacterInSlot_Internal, which walks one slot's alternates and asks a
 * CharacterSelectionPredicate whether each one is allowed. ChooseNextAvailableCharacter moves
 * across slots on top of that, and ChooseRandomCharacter and FixCharacterSelection drive it.
 */
using Microsoft.Xna.Framework;
using System;
using System.Linq;
using System.Threading;
using GameWork;
using GameWork.Serialization;
using GameWork.Types;
using Steamworks;

namespace Inversion2D
{
	public class CharacterSelectionDatabase
	{

	#region CharSelMultiDim
		/// <summary>
		/// Outer index is the slot and inner index is an alternate within that slot; it stays null
		/// until Load or the array constructor sets it, which is what IsLoaded tests.
		/// </summary>
		public DynamicArray<DynamicArray<AssetReference<CharacterDefinition>>> PlayableCharacters;
		/// <summary>
		/// One reference per player index, created with room for four entries but empty until Load
		/// fills it or SetChosenCharacter grows it.
		/// </summary>
		public DynamicArray<AssetReference<CharacterDefinition>> ChosenCharacters = new DynamicArray<AssetReference<CharacterDefinition>>(4);
		/// <summary>
		/// Guards both arrays. A .NET Mutex can be re-entered by the thread that owns it, so locked
		/// methods can call each other, but every WaitOne needs its own ReleaseMutex, including
		/// before each early return and throw.
		/// </summary>
		Mutex DBMutex = new Mutex();

		public CharacterSelectionDatabase() { }
		public CharacterSelectionDatabase(DynamicArray<DynamicArray<AssetReference<CharacterDefinition>>> chars)
		{
			PlayableCharacters = ArrayHelpers.Copy(chars);
		}
		
		
		public bool IsLoaded()
		{
			return (null != PlayableCharacters);
		}


		/// <summary>
		/// Replaces both arrays: chosen characters reset to four empty references, and each
		/// filename becomes one slot.
		/// </summary>
		public void Load(string[] charDefFilenames)
		{
			DBMutex.WaitOne();
			
			PlayableCharacters = new DynamicArray<DynamicArray<AssetReference<CharacterDefinition>>>(charDefFilenames.Length);
			ChosenCharacters = new DynamicArray<AssetReference<CharacterDefinition>>(4);
			for (int i = 0; i < 4; ++i)
			{
				ChosenCharacters.Add(new AssetReference<CharacterDefinition>());
			}
			
			// Count is set up front so every slot index exists before the loop assigns
			// PlayableCharacters[i].
			PlayableCharacters.Count = charDefFilenames.Length;
			for (int i = 0; i < PlayableCharacters.Count; ++i)
			{
				SerializableAssetInfo keyAssetInfo = new SerializableAssetInfo();
				
				keyAssetInfo.AssetPath = charDefFilenames[i];
				keyAssetInfo.AssetType = typeof(CharacterDefinition).Name;
				// The loader fills keyAssetInfo.Asset; a file holding an asset array yields
				// several alternates for the slot, otherwise the single definition becomes its
				// only alternate.
				GameWork.Serialization.AssetLoader.LoadAssetReference_Recursive<CharacterDefinition>(ref keyAssetInfo, null);
				
				PlayableCharacters[i] = new DynamicArray<AssetReference<CharacterDefinition>>(4);
				GameAssetArray<CharacterDefinition> charDefArray = keyAssetInfo.Asset as GameAssetArray<CharacterDefinition>;
				if (null != charDefArray)
				{
					for (int charIndex = 0; charIndex < charDefArray.Assets.Length; ++charIndex)
					{
						PlayableCharacters[i].Add(new AssetReference<CharacterDefinition>(charDefArray.Assets[charIndex].Asset));
					}
				}
				else
				{
					PlayableCharacters[i].Add(new AssetReference<CharacterDefinition>(keyAssetInfo.Asset as CharacterDefinition));
				}
			}
			
			DBMutex.ReleaseMutex();
		}
		/// <summary>
		/// Each entry gets a new reference wrapping the same asset, so a later SetChosenCharacter,
		/// which changes Asset on the existing reference, does not alter the returned copy.
		/// </summary>
		public DynamicArray<AssetReference<CharacterDefinition>> CopyChosenCharacters()
		{
			DBMutex.WaitOne();
			DynamicArray<AssetReference<CharacterDefinition>> ret = new DynamicArray<AssetReference<CharacterDefinition>>(ChosenCharacters.Count);
			for (int i = 0; i < ChosenCharacters.Count; ++i)
			{
				ret.Add(new AssetReference<CharacterDefinition>(ChosenCharacters[i].Asset));
			}
			DBMutex.ReleaseMutex();
			return ret;
		}
		/// <summary>
		/// Returns null when playerIndex is at or beyond the current count instead of growing the
		/// array.
		/// </summary>
		public CharacterDefinition GetChosenCharacter(int playerIndex)
		{
			DBMutex.WaitOne();
			CharacterDefinition charDef = null;
			if (null != ChosenCharacters && playerIndex < ChosenCharacters.Count)
			{
				charDef = (CharacterDefinition)ChosenCharacters[playerIndex];
			}
			DBMutex.ReleaseMutex();
			return charDef;
		}
		/// <summary>
		/// Grows the array with empty references up to playerIndex, e.g. count 4 and index 5 adds
		/// entries 4 and 5, then fills a null entry with a new reference or changes Asset on the
		/// existing one.
		/// </summary>
		public void SetChosenCharacter(int playerIndex, CharacterDefinition charDef)
		{
			DBMutex.WaitOne();
			while (ChosenCharacters.Count <= playerIndex)
			{
				ChosenCharacters.Add(new AssetReference<CharacterDefinition>());
			}
			
			if (null == ChosenCharacters[playerIndex])
			{
				ChosenCharacters[playerIndex] = new AssetReference<CharacterDefinition>(charDef);
			}
			else
			{
				ChosenCharacters[playerIndex].Asset = charDef;
			}
			DBMutex.ReleaseMutex();
		}

		//A character may require a purchased add-on. For now, such a character is identified by its name
		const string SamuraiCharName = "Sammy";
		const int SamuraiDLCAppID = 0;
		/// <summary>
		/// Only a definition whose name equals SamuraiCharName, ignoring case, needs a check; it
		/// counts as purchased only when Steam is initialized and the add-on is installed, and
		/// every other character returns true.
		/// </summary>
		public static bool IsPurchased(CharacterDefinition charDef)
		{
			if (StringHelpers.AreStringsEqualIgnoreCase(charDef.Name, SamuraiCharName, Int32.MaxValue))
			{
				if (!SteamWork.IsInitialized() || !SteamApps.BIsDlcInstalled(new Steamworks.AppId_t(SamuraiDLCAppID)))
				{
					return false;
				}
			}
			return true;
		}

		//Called to make sure what a character that is possibly illegal is, indeed, legal
		public void FixCharacterSelection(ref CharacterSelection charSel, CharacterSelectionPredicate predicate, int slotDir, int altDir)
		{
			// Leaves charSel unchanged when the predicate allows it; otherwise it replaces charSel
			// with the next allowed character, moving by slotDir and altDir from the current slot
			// and alternate.
			DBMutex.WaitOne();
			//Get the character list head
			DynamicArray<AssetReference<CharacterDefinition>> charList = charSel.CharList;

			if (charSel.AlternateIndex > charList.Count)
			{
				charSel.AlternateIndex = charList.Count - 1;
			}
			
			while (!predicate.IsAllowed(this, charSel))
			{
				// The lock is released around FindSlot and ChooseNextAvailableCharacter, which
				// take it themselves, and it is taken again before the predicate is asked about
				// the new selection.
				DBMutex.ReleaseMutex();
				int slot = FindSlot(charSel.CharList);
				charSel = ChooseNextAvailableCharacter(predicate, slot, charSel.AlternateIndex, slotDir, altDir);
				DBMutex.WaitOne();
			}
			DBMutex.ReleaseMutex();

		}		
		/// <summary>
		/// Matches with == against each slot's list, so charList must be one taken from
		/// PlayableCharacters, as a CharacterSelection's CharList is; if nothing matches, the lock
		/// is released and an exception is thrown.
		/// </summary>
		public int FindSlot(DynamicArray<AssetReference<CharacterDefinition>> charList)
		{
			DBMutex.WaitOne();
			//Compare the head of the passed-in list versus the head of all the character lists
			for (int i = 0; i < PlayableCharacters.Count; ++i)
			{
				if (charList == PlayableCharacters[i])
				{
					DBMutex.ReleaseMutex();
					return i;
				}
			}
			DBMutex.ReleaseMutex();
			throw new Exception("Character list containing " + charList[0].GetAssetPath() + " is not in the list of selectable characters");
		}
		/// <summary>
		/// Searches every alternate in every slot by AssetPath and returns the outer slot index of
		/// the first match.
		/// </summary>
		public int FindSlot(CharacterDefinition charDef)
		{
			DBMutex.WaitOne();
			for (int i = 0; i < PlayableCharacters.Count; ++i)
			{
				DynamicArray<AssetReference<CharacterDefinition>> charList = PlayableCharacters[i];
				for (int j = 0; j < charList.Count; ++j)
				{
					if (charDef.AssetPath == charList[j].Asset.AssetPath)
					{
						DBMutex.ReleaseMutex();
						return i;
					}
				}
			}
			DBMutex.ReleaseMutex();
			throw new Exception(charDef.AssetPath + " is not in the list of selectable characters");
		}
		
		/// <summary>
		/// Matches name against either the asset path or the definition's Name and returns the
		/// first hit in slot order; with no match it returns an empty selection, whose CharDef
		/// callers can test.
		/// </summary>
		public CharacterSelection FindCharacterDefinition(string name)
		{
			DBMutex.WaitOne();
			for (int slotIndex = 0; slotIndex < PlayableCharacters.Count; ++slotIndex)
			{
				DynamicArray<AssetReference<CharacterDefinition>> charList = PlayableCharacters[slotIndex];
				for (int altIndex = 0; altIndex < charList.Count; ++altIndex)
				{
					AssetReference<CharacterDefinition> charDef = charList[altIndex];
					if (charDef.GetAssetPath().Equals(name) || charDef.Asset.Name.Equals(name))
					{
						DBMutex.ReleaseMutex();
						return new CharacterSelection(charList, (CharacterDefinition)charList[altIndex], slotIndex, altIndex);
					}
				}
			}
			DBMutex.ReleaseMutex();
			return new CharacterSelection();
		}

		/// <summary>
		/// Makes up to 15 random attempts and accepts the first one whose available character stays
		/// in the randomly picked slot; otherwise it returns the result of the last attempt.
		/// </summary>
		public CharacterSelection ChooseRandomCharacter(CharacterSelectionPredicate predicate)
		{
			DBMutex.WaitOne();
			int n = PlayableCharacters.Count;
			DBMutex.ReleaseMutex();
			CharacterSelection bestCharSel = new CharacterSelection();
			const int MaxIters = 15;
			for (int i = 0; i < MaxIters; ++i)
			{
				// Picks the slot by remainder, e.g. three slots and a random value of 7 give slot
				// 1; the raw alternate value is reduced modulo the slot's size later, inside
				// FindAvailableCharacterInSlot_Internal.
				int randomChar = MiscMath.NonDeterministicRand() % n;
				int randomAlternateIndex = MiscMath.NonDeterministicRand();
				bestCharSel = ChooseNextAvailableCharacter(predicate, randomChar, randomAlternateIndex, 1, 1);
				if (bestCharSel.Slot == randomChar)
				{
					//If there was no collision, the next available character is the same as the random one, so exit. Otherwise, search again. Note that just because we have a collision the first time, doesn't mean we can't find a match on the next iteration (there are multiple ways to end up with a best match)
					return bestCharSel;
				}
			}
			return bestCharSel;
		}

		/// <summary>
		/// Searches the starting slot from alternateIndex, then the other slots from alternate 0,
		/// stepping by slotDir; e.g. with four slots, slot 1 and slotDir -1, it tries 1, 0, 3, 2.
		/// </summary>
		public CharacterSelection ChooseNextAvailableCharacter(CharacterSelectionPredicate predicate, int slot, int alternateIndex, int slotDir, int altDir)
		{		
			DBMutex.WaitOne();

			if (slot > PlayableCharacters.Count)
			{
				if (1 == slotDir)
				{
					slot = 0;
				}
				else if (-1 == slotDir)
				{
					slot = PlayableCharacters.Count - 1;
				}
			}
			
			CharacterSelection rval = new CharacterSelection();
			
			// With slotDir of 1 or -1, each slot is tried at most once before giving up.
			int slotsTried = 0;
			for (; ; )
			{
				rval = FindAvailableCharacterInSlot_Internal(predicate, slot, alternateIndex, altDir);
				if (null != rval.CharDef)
				{
					break;
				}

				//If we're changing slots, the alternate index becomes irrelevant
				alternateIndex = 0;

				// Each slot is tried at most once, so with no allowed character anywhere the empty
				// selection from the last slot is returned.
				if (++slotsTried >= PlayableCharacters.Count)
				{
					break;
				}

				if (1 == slotDir)
				{
					slot = (slot + 1) % PlayableCharacters.Count;
				}
				else if (-1 == slotDir)
				{
					slot = (slot - 1 + PlayableCharacters.Count) % PlayableCharacters.Count;
				}
				else
				{
					// Any slotDir other than 1 or -1 limits the search to the starting slot.
					break;
				}
			}
			
			DBMutex.ReleaseMutex();
			return rval;
		}
		/// <summary>
		/// Locked wrapper for callers outside the class; the _Internal version reads
		/// PlayableCharacters without taking DBMutex.
		/// </summary>
		public CharacterSelection FindAvailableCharacterInSlot(CharacterSelectionPredicate predicate, int slotIndex, int alternateSearchStart, int dir)
		{
			DBMutex.WaitOne();
			CharacterSelection rval = FindAvailableCharacterInSlot_Internal(predicate, slotIndex, alternateSearchStart, dir);
			DBMutex.ReleaseMutex();
			return rval;
		}
		//this tests the bias character definition first, followed by all the other character definitions in the slot starting at this one
		public CharacterSelection FindAvailableCharacterInSlot_Internal(CharacterSelectionPredicate predicate, int slotIndex, int alternateSearchStart, int dir)
		{
			// A slot past the end gives an empty selection rather than an index error.
			if (slotIndex >= PlayableCharacters.Count)
			{
				return new CharacterSelection();
			}

			//Gather up the definition array
			DynamicArray<AssetReference<CharacterDefinition>> slotHead = PlayableCharacters[slotIndex];
			for (int i = 0; i < slotHead.Count; ++i)
			{
				// Adding Count keeps a dir of -1 from going negative; e.g. Count 3, start 1 and
				// dir -1 give indices 1, 0, 2.
				int thisAltIndex = (alternateSearchStart + i*dir + slotHead.Count) % slotHead.Count;

				CharacterSelection charSel = new CharacterSelection(slotHead, (CharacterDefinition)slotHead[thisAltIndex], slotIndex, thisAltIndex);
				if (predicate.IsAllowed(this, charSel))
				{
					return charSel;
				}
			}
			//No character is available. Returning an empty selection
			return new CharacterSelection();
		}


		#endregion CharSelMultiDim
	}
}
