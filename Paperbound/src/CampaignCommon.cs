/*
 * Holds the data that describes campaign books and their challenges. A book is a name plus a list
 * of arena entries. A challenge bundles two sets of launch parameters, a character database, the
 * characters taking part, the bot difficulty, the arena and the mutators. AddCharacter records
 * each participant in two places: the database, keyed by player index, and the challenge's own
 * Characters list. Because both types are structs, a method such as Init or AddCharacter that
 * assigns a field only changes the copy it is called on.
 */
using System;

using Inversion2D.MainLoop;
using GameWork;
using GameWork.UI;
using Microsoft.Xna.Framework;
using GameWork.Input;
using Inversion2D.GameLaunching;
using Inversion2D.UI;

namespace Inversion2D
{
    public struct CampaignBookInfo
    {
        public DynamicArray<CampaignArenaInfo> ArenaList;
        public string Name;

        /// <summary>
        /// A default CampaignBookInfo has a null ArenaList, so Init must run before arenas are
        /// added to the book.
        /// </summary>
        public void Init()
        {
            ArenaList = new DynamicArray<CampaignArenaInfo>();
        }
    }

    public struct ChallengeCharacterInfo
    {
        public AssetReference<CharacterDefinition> CharDef;
        public int Slot;
        public int PlayerIndex;
        public bool bHumanPlayer;
        public int Team;

        /// <summary>
        /// Wraps the definition in a new AssetReference, so the struct stores a reference wrapper
        /// and not the definition itself.
        /// </summary>
        public ChallengeCharacterInfo(CharacterDefinition charDef, int slot, int playerIndex, bool bHuman, int team)
        {
            this.CharDef = new AssetReference<CharacterDefinition>(charDef);
            this.Slot = slot;
            this.PlayerIndex = playerIndex;
            this.bHumanPlayer = bHuman;
            this.Team = team;
        }
    }

    public struct CampaignChallenge
    {
        public ECampaignChallenge ChallengeType;
        public Inversion2D.GameLaunching.GameLaunchParameters LaunchParams;
        public Inversion2D.GameLaunching.GameLaunchParameters UnmutatedLaunchParams;
        public Inversion2D.CharacterSelectionDatabase CharacterDB;
        public DynamicArray<ChallengeCharacterInfo> Characters;
        public Inversion2D.EBotDifficulty AIBotDifficulty;
        public Inversion2D.MainLoop.ArenaDesc Arena;
        public DynamicArray<Mutators.MutatorInfo> Mutators;

        /// <summary>
        /// Has no storage of its own; reads and writes go straight to the FriendlyTeam option
        /// inside LaunchParams.
        /// </summary>
        public int FriendlyTeam
        {
            get
            {
                return LaunchParams.GameOptions.FriendlyTeam;
            }
            set
            {
                LaunchParams.GameOptions.FriendlyTeam = value;
            }
        }

        /// <summary>
        /// CharacterDB must already be set, since the character is registered there under
        /// playerIndex before it is appended to the list.
        /// </summary>
        public void AddCharacter(int playerIndex, CharacterDefinition charDef, int slot, bool bHuman, int team)
        {
            CharacterDB.SetChosenCharacter(playerIndex, charDef);

            // The cast to object makes this a plain reference test that ignores any overloaded
            // equality operator. The list is created on first use, so a default challenge can
            // still take characters.
            if (null == (object)Characters)
            {
                Characters = new DynamicArray<ChallengeCharacterInfo>();
            }
            Characters.Add(new ChallengeCharacterInfo(charDef, slot, playerIndex, bHuman, team));
        }
    }
}
