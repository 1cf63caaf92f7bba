/*
 * Builds and runs a single-player campaign: a shuffled run of arena challenges grouped by book,
 * each with its own launch parameters, AI opponents, bot difficulty and optional mutators, and it
 * unlocks characters as books are finished. DoSetup drives the build in a fixed order. It stores
 * the difficulty and allowed game-type mask in Data, loads book definitions, merges the arena
 * lists into Data.ArenaList and groups them into Data.BookList, then DetermineChallenges fills
 * Data.Challenges. For each challenge the human characters from PlayerCharacterDB are added first,
 * teams are settled, then AI characters are picked by predicate from book and non-book character
 * slots. Data.ChallengeIndex tracks progress, and the UI callbacks registered in StaticInit
 * advance it, exit the running arena and unlock characters.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using GameWork;
using GameWork.Input;
using GameWork.UI;
using GameWork.Types;
using GameWork.Threading;
using GameWork.Threading.Messages;
using GameWork.Callbacks;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

using Inversion2D.UI;
using Inversion2D.MainLoop;
using Inversion2D.ThreadMessages;

namespace Inversion2D
{
    /// <summary>
    /// Campaign state lives in Data, which DoSetup fills and Destroy releases; PlayerCharacterDB's
    /// chosen characters must be set before DoSetup, because challenge rosters are built there.
    /// </summary>
    class CampaignMetagame : Metagame
    {
        public InversionUserInterface  UI;
        /// <summary>
        /// Holds every playable slot (each slot a list of character options) and the humans' chosen
        /// characters; AddChallengesForBook and AddManyBotChallengeEnemies read both.
        /// </summary>
        public CharacterSelectionDatabase PlayerCharacterDB;

        // copying this here so it doesn't have to be stored in a reference.
        public CampaignMetagameStateData Data;

        /// <summary>
        /// Scratch copies reused by AddAICharacterToChallenge; they are cleared and refilled on
        /// every call, so nothing carries between calls.
        /// </summary>
        DynamicArray<int> BookCharactersTemp = new DynamicArray<int>();
        DynamicArray<int> NonBookCharactersTemp = new DynamicArray<int>();

        /// <summary>
        /// Filled from the library scene in DoSetup before any challenge is built;
        /// AddChallengesForBook and UnlockAllCharacters read it.
        /// </summary>
        BookDef[] BookDefs;

        // two parallel arrays. If an entry in the first array exists in the second, the two items are incompatible
        protected DynamicArray<Mutators.MutatorInfo> AllCampaignMutators;
        /// <summary>
        /// Pairs hold mutator Description strings, and AreMutatorsCampaignCompatible checks each
        /// pair in both orders; InitCampaignMutators rebuilds both arrays each time challenges are
        /// determined.
        /// </summary>
        protected DynamicArray<KeyValuePair<string, string>> IncompatibleCampaignMutators;

        /// <summary>
        /// Set by UnlockCharacter to the character just added to the unlocked list; Update clears
        /// it once the unlocked-character screen is active.
        /// </summary>
        public AssetReference<CharacterDefinition> NewlyUnlockedCharacter = new AssetReference<CharacterDefinition>();

        /// <summary>
        /// Assigned by InitCharacterSelectionPredicates before any book's challenges are built;
        /// AddAICharacterToChallenge picks one depending on whether the challenge is a team game.
        /// </summary>
        protected InversionGameCode.CharacterSelectionPredicateGetter TeamModesPredicateGetter;
        protected InversionGameCode.CharacterSelectionPredicateGetter FFAModesPredicateGetter;

        /// <summary>
        /// The playable character list is fetched once here; everything later indexes slots by
        /// position in this list.
        /// </summary>
        public CampaignMetagame(InversionUserInterface ui)
        {
            UI = ui;
            PlayerCharacterDB = new CharacterSelectionDatabase();
            PlayerCharacterDB.PlayableCharacters = InversionUserInterface.GetPlayableCharacters();
        }

        public virtual CampaignChallenge GetCurrentChallenge()
        {
            return Data.GetCurrentChallenge();
        }

        public virtual bool IsComplete()
        {
            return Data.IsComplete();
        }

        /// <summary>
        /// Keeps the shared launch parameters marked as a campaign, asserting first so a stray
        /// change is reported before it is overwritten. While the unlocked-character screen is
        /// active, NewlyUnlockedCharacter is cleared, so the next unlock starts from null.
        /// </summary>
        public virtual void Update(GameTime time)
        {
            GameLaunching.GameLaunchParameters launchParameters =
                InversionUserInterface.GetGameLaunchParameters();

            Logger.Assert(
                launchParameters.bCampaign,
                "Something erroneously set bCampaign to false");

            // Just force it to true.
            launchParameters.bCampaign = true;

            UIUnlockedCharacterScreen unlockedCharacter = UI.ActiveScreen as UIUnlockedCharacterScreen;

            if (unlockedCharacter != null)
            {
                if (NewlyUnlockedCharacter.Asset != null)
                {
                    NewlyUnlockedCharacter.Asset = null;
                }
            }
        }

        /// <summary>
        /// Only "Activate" events reach the active screen; the result is true only when that screen
        /// consumed the event.
        /// </summary>
        public virtual bool HandleEvent(InputReceiverEvent e)
        {
            if (e.Name == "Activate" && UI.ActiveScreen != null && UI.ActiveScreen.HandleInputEvent(e))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Only affects challenges built afterwards, because rosters copy the chosen characters
        /// during DoSetup.
        /// </summary>
        public virtual void SetPlayerCharacter(int playerIndex, CharacterDefinition charDef)
        {
            PlayerCharacterDB.SetChosenCharacter(playerIndex, charDef);
        }

        /// <summary>
        /// Arenas come from the challenge list, so free arena selection is always refused.
        /// </summary>
        public virtual bool IsArenaSelectionAllowed()
        {
            return false;
        }

        public virtual void OnBeginSelectingArena()
        {
            // Should never be called
        }

        /// <summary>
        /// Rebuilds Data.ArenaList from the per-mode arena lists, then groups it into books; must
        /// run before DetermineChallenges, which reads both lists.
        /// </summary>
        private void InitArenaData()
        {
            // Any list from an earlier setup is released before a fresh one is built.
            GameWork.TypeHelpers.DestroyReference<DynamicArray<CampaignArenaInfo>>(ref Data.ArenaList);

            Data.ArenaList = new DynamicArray<CampaignArenaInfo>();

            // Each call adds only arenas whose mode bit is set in Data.AllowedGameTypeMask; an
            // arena listed under several modes is merged by filename into one entry that records
            // every mode.
            AddArenas(GameLaunching.EGameType.Deathmatch, InversionGameCode.DeathmatchArenaList);
            AddArenas(GameLaunching.EGameType.Deathmatch, InversionGameCode.DeathmatchArenaList);
            AddArenas(GameLaunching.EGameType.CaptureTheFlag, InversionGameCode.CTFArenaList);
            AddArenas(GameLaunching.EGameType.PreventEscape, InversionGameCode.EscapeArenaList);
            AddArenas(GameLaunching.EGameType.NoneShallPass, InversionGameCode.StalwartArenaList);

            // Grouping runs after all modes are merged, so each arena is filed under its book
            // exactly once with its full mode list.
            SortIntoBooks();
        }

        /// <summary>
        /// Orders books and arenas at random, fixes where horde-style challenges go, then builds
        /// every challenge. The flattened play order computed here must match the order in which
        /// AddChallengesForBook appends challenges, because horde positions are chosen by index
        /// into that order.
        /// </summary>
        private void DetermineChallenges()
        {
            GameWork.TypeHelpers.DestroyReference<DynamicArray<CampaignChallenge>>(ref Data.Challenges);

            // Only a capacity hint; the actual count is the total number of arenas across books.
            int numChallenges = Data.ArenaList.Count + Data.BookList.Count;

            Data.Challenges = new DynamicArray<CampaignChallenge>(numChallenges);

            InitCampaignMutators();

            DynamicArray<int> bookOrder = new DynamicArray<int>(Data.BookList.Count);
            // The array is created with a capacity only; setting Count to that capacity makes the
            // entries writable, so the loop can store the identity order 0..n-1.
            bookOrder.Count = bookOrder.Capacity;
            for (int i = 0; i < bookOrder.Count; i++)
            {
                bookOrder[i] = i;
            }

            // One random pair swap per book shuffles the order in which books are played.
            for (int i = 0; i < bookOrder.Count; i++)
            {
                // select two entries and swap them.
                int index1 = MiscMath.NonDeterministicRand(bookOrder.Count - 1);
                int index2 = MiscMath.NonDeterministicRand(bookOrder.Count - 1);

                bookOrder.Swap(index1, index2);
            }

            // Every arena in final play order across all books, so an index here equals that
            // challenge's position in Data.Challenges; 18 is only the starting capacity.
            DynamicArray<CampaignArenaInfo> challengeArenas = new DynamicArray<CampaignArenaInfo>(18);
            DynamicArray<DynamicArray<int>> challengeArenaOrders = new DynamicArray<DynamicArray<int>>();

            for (int i = 0; i < bookOrder.Count; i++)
            {
                CampaignBookInfo bookInfo = Data.BookList[bookOrder[i]];

                // Per-book permutation of ArenaList indices; it is kept in challengeArenaOrders so
                // AddChallengesForBook walks the arenas in the same order.
                DynamicArray<int> arenaOrder = new DynamicArray<int>(bookInfo.ArenaList.Count);
                arenaOrder.Count = bookInfo.ArenaList.Count;

                for (int j = 0; j < arenaOrder.Count; j++)
                {
                    arenaOrder[j] = j;
                }

                // Shuffles the book's arenas with one random pair swap per arena.
                for (int j = 0; j < arenaOrder.Count; j++)
                {
                    // select two arenas in the array and swap them.
                    int arenaIndex1 = MiscMath.NonDeterministicRand(arenaOrder.Count);
                    int arenaIndex2 = MiscMath.NonDeterministicRand(arenaOrder.Count);

                    arenaOrder.Swap(arenaIndex1, arenaIndex2);
                }

                // if this is the last book challenge, hard-code the secret arena to be the last one
                if (StringHelpers.AreStringsEqualIgnoreCase(
                    bookInfo.Name, "a book of five rings"))
                {
                    // Finds the position holding the book's last ArenaList index and swaps it to
                    // the end, so for the book matched by name above, its last listed arena is
                    // always played last within that book.
                    for (int j = 0; j < arenaOrder.Count; j++)
                    {
                        if (arenaOrder[j] == arenaOrder.Count - 1)
                        {
                            arenaOrder.Swap(j, arenaOrder.Count - 1);
                            break;
                        }
                    }
                }

                // Stored in book-play order, so entry i belongs to Data.BookList[bookOrder[i]].
                challengeArenaOrders.Add(arenaOrder);

                for (int j = 0; j < arenaOrder.Count; j++)
                {
                    challengeArenas.Add(bookInfo.ArenaList[arenaOrder[j]]);
                }
            }

            DynamicArray<string> gatekeeperArenas;
            DynamicArray<string> stalwartArenas;
            // Returns arena filenames rather than positions, because AddChallengesForBook matches
            // arenas by Desc.Filename.
            DetermineHordeModeArenas(challengeArenas, out gatekeeperArenas, out stalwartArenas);

            // The predicate getters must exist before AddChallengesForBook adds AI characters.
            InitCharacterSelectionPredicates();

            // bookOrder[i] and challengeArenaOrders[i] line up, so each book gets the arena order
            // shuffled for it; challenges are appended in the same order as challengeArenas.
            for (int i = 0; i < Data.BookList.Count; i++)
            {
                AddChallengesForBook(Data.Challenges, Data.BookList[bookOrder[i]], challengeArenaOrders[i],
                                     gatekeeperArenas, stalwartArenas);
            }
        }

        /// <summary>
        /// Free-for-all AI picks use a unique-colors predicate with a HueThreshold of 45; the team
        /// argument is ignored.
        /// </summary>
        public static CharacterSelectionPredicate UniqueColorsPredicateGetter(int player, int team)
        {
            UniqueColorsCharPredicate p = new UniqueColorsCharPredicate(player);
            p.HueThreshold = 45;
            return p;
        }

        /// <summary>
        /// Team modes restrict AI picks through TeamCharPredicate for the given team.
        /// </summary>
        static CharacterSelectionPredicate TraditionalTeamPredicateGetter(int player, int team)
        {
            return new TeamCharPredicate(player, (EFighterTeam)team);
        }

        /// <summary>
        /// Horde bots use the nested HordeTeamCharPredicate.
        /// </summary>
        static CharacterSelectionPredicate HordeTeamPredicateGetter(int player, int team)
        {
            return new HordeTeamCharPredicate(player, (EFighterTeam)team);
        }

        protected void InitCharacterSelectionPredicates()
        {
            TeamModesPredicateGetter = new InversionGameCode.CharacterSelectionPredicateGetter(TraditionalTeamPredicateGetter);
            FFAModesPredicateGetter = new InversionGameCode.CharacterSelectionPredicateGetter(UniqueColorsPredicateGetter);
        }

        /// <summary>
        /// Chooses which play positions become PreventEscape (gatekeeper) and NoneShallPass
        /// (stalwart) challenges. Only positions from firstHordeArena on whose arena supports the
        /// mode are candidates, and gatekeepers are trimmed first so stalwarts can be kept away
        /// from them.
        /// </summary>
        void DetermineHordeModeArenas(DynamicArray<CampaignArenaInfo> challengeArenas,
                                      out DynamicArray<string> gatekeeperArenas,
                                      out DynamicArray<string> stalwartArenas)
        {
            int firstHordeArena, numGatekeeperArenas, numStalwartArenas;

            #region Difficulty configurations
            // Difficulty 0 makes exactly one horde challenge from position 11 on: a gatekeeper if
            // DeterministicRand(100)/50 is 1 (a roll of 73 gives 1), otherwise a stalwart (37
            // gives 0).
            if (0 == this.Data.CampaignDifficulty)
            {
                firstHordeArena = 11;
                numGatekeeperArenas = MiscMath.DeterministicRand(100) / 50;
                numStalwartArenas = 1 - numGatekeeperArenas;
            }
            else if (1 == this.Data.CampaignDifficulty)
            {
                // Difficulty 1 makes 3 horde challenges from position 8: 1 or 2 gatekeepers, with
                // stalwarts filling the rest.
                firstHordeArena = 8;
                numGatekeeperArenas = 1 + MiscMath.DeterministicRand(100) / 50;
                numStalwartArenas = 3 - numGatekeeperArenas;
            }
            else if (2 == this.Data.CampaignDifficulty)
            {
                // Difficulty 2 is fixed at 2 gatekeepers and 2 stalwarts from position 7.
                firstHordeArena = 7;
                numGatekeeperArenas = 2;
                numStalwartArenas = 2;
            }
            else
            {
                // Any higher difficulty starts at position 3 with 5 horde challenges, 2 or 3 of
                // them gatekeepers.
                firstHordeArena = 3;
                numGatekeeperArenas = 2 + MiscMath.DeterministicRand(100) / 50;
                numStalwartArenas = 5 - numGatekeeperArenas;
            }
            #endregion

            // 5 is only an initial capacity; the lists grow with the number of candidates.
            DynamicArray<int> possibleGatekeeperIndices = new DynamicArray<int>(5);
            DynamicArray<int> possibleStalwartIndices = new DynamicArray<int>(5);

            // Find all possible arenas to assign horde mode challenges
            for (int iArena = firstHordeArena; iArena < challengeArenas.Count; iArena++)
            {
                // An arena supporting both modes becomes a candidate in both lists; the adjacency
                // pass below settles the overlap.
                if (ArenaSupportsChallenge(challengeArenas[iArena], ECampaignChallenge.PreventEscape))
                {
                    possibleGatekeeperIndices.Add(iArena);
                }

                if (ArenaSupportsChallenge(challengeArenas[iArena], ECampaignChallenge.NoneShallPass))
                {
                    possibleStalwartIndices.Add(iArena);
                }
            }

            // Find which of those arenas we want to support horde modes
            while (possibleGatekeeperIndices.Count > numGatekeeperArenas)
            {
                // Random candidates are dropped until the target count remains; when there are
                // fewer candidates than the target, none are removed.
                possibleGatekeeperIndices.Remove(MiscMath.DeterministicRand(possibleGatekeeperIndices.Count));
            }

            // remove stalwart arenas that are at or adjacent to a gatekeeper arena
            for (int iStalwart = possibleStalwartIndices.Count - 1; iStalwart >= 0; iStalwart--)
            {
                // Walks backwards so removing entry iStalwart leaves the lower, not-yet-visited
                // entries in place.
                int stalwartArena = possibleStalwartIndices[iStalwart];

                // A stalwart candidate is dropped when its position or either neighbour is a final
                // gatekeeper position, so the two horde types never share a position or sit next
                // to each other.
                bool bTooCloseToAnotherGatekeeperChallenge =
                    ((-1 != ArrayHelpers.FindUniqueInteger(possibleGatekeeperIndices, stalwartArena - 1)) ||
                     (-1 != ArrayHelpers.FindUniqueInteger(possibleGatekeeperIndices, stalwartArena)) ||
                     (-1 != ArrayHelpers.FindUniqueInteger(possibleGatekeeperIndices, stalwartArena + 1)));

                if (bTooCloseToAnotherGatekeeperChallenge)
                {
                    possibleStalwartIndices.Remove(iStalwart);
                }
            }

            // remove excess arenas from the list of stalwart arenas
            int totalStalwartArenasToRemove = (possibleStalwartIndices.Count + possibleGatekeeperIndices.Count) -
                    (numStalwartArenas + numGatekeeperArenas);
            // Gatekeepers already match their target, so this removes the stalwart surplus.
            // Example: 2+2 wanted, 2 gatekeepers kept and 3 stalwarts left gives (3+2)-(2+2) = 1
            // removal; a negative count removes nothing.
            for (int i = 0; i < totalStalwartArenasToRemove; i++)
            {
                possibleStalwartIndices.Remove(MiscMath.DeterministicRand(possibleStalwartIndices.Count));
            }

            // Holds only when enough candidates survived the filtering; with too few, the lists
            // stay short and the assert reports it.
            Logger.Assert(possibleStalwartIndices.Count == numStalwartArenas && possibleGatekeeperIndices.Count == numGatekeeperArenas,
                "Did not assign the correct number of horde mode challenges");

            // Positions are turned into arena filenames for lookup by AddChallengesForBook.
            gatekeeperArenas = new DynamicArray<string>(possibleGatekeeperIndices.Count);
            for (int i = 0; i < possibleGatekeeperIndices.Count; i++)
            {
                gatekeeperArenas.Add(challengeArenas[possibleGatekeeperIndices[i]].Desc.Filename);
            }

            stalwartArenas = new DynamicArray<string>(possibleStalwartIndices.Count);
            for (int i = 0; i < possibleStalwartIndices.Count; i++)
            {
                stalwartArenas.Add(challengeArenas[possibleStalwartIndices[i]].Desc.Filename);
            }
        }

        /// <summary>
        /// Appends one challenge per arena of the book, in the shuffled arenaOrder. Each challenge
        /// gets a type, launch defaults, the human characters, team assignment, AI characters and
        /// bot difficulty, and from the fifth challenge on, possible mutators. challenges.Count
        /// counts earlier books too, which drives the difficulty ramp.
        /// </summary>
        private void AddChallengesForBook(DynamicArray<CampaignChallenge> challenges,
                                          CampaignBookInfo book, DynamicArray<int> arenaOrder,
                                          DynamicArray<string> gatekeeperArenas, DynamicArray<string> stalwartArenas)
        {
            DynamicArray<int> bookCharacters = new DynamicArray<int>();
            DynamicArray<int> nonBookCharacters = new DynamicArray<int>();

            // determine the characters in the book and those that are not.
            for (int i = 0; i < PlayerCharacterDB.PlayableCharacters.Count; i++)
            {
                // A slot's book is decided by the Home of its first option.
                CharacterDefinition def = PlayerCharacterDB.PlayableCharacters[i][0].Asset;

                string home = def.Home;

                // Book matching ignores case.
                if (StringHelpers.AreStringsEqualIgnoreCase(home, book.Name))
                {
                    bookCharacters.Add(i);
                }
                else
                {
                    // A character whose home names some other book goes into neither list, so only
                    // this book's characters and bookless ones serve as AI picks for these
                    // challenges.
                    bool bCharBelongsToAnotherBook = false;
                    for (int j = 0; j < BookDefs.Length; j++)
                    {
                        if (StringHelpers.AreStringsEqualIgnoreCase(home, BookDefs[j].Name))
                        {
                            bCharBelongsToAnotherBook = true;
                            break;
                        }
                    }

                    if (!bCharBelongsToAnotherBook)
                    {
                        nonBookCharacters.Add(i);
                    }
                }
            }

            // Working copies refilled per arena from bookCharacters and nonBookCharacters;
            // AddAICharacterToChallenge removes each picked slot from them.
            DynamicArray<int> availableBookCharacters = new DynamicArray<int>();
            DynamicArray<int> availableNonBookCharacters = new DynamicArray<int>();

            for (int iArena = 0; iArena < book.ArenaList.Count; iArena++)
            {
                // arenaOrder maps play position to the book's ArenaList index.
                CampaignArenaInfo arenaInfo = book.ArenaList[arenaOrder[iArena]];

                CampaignChallenge newChallenge = default(CampaignChallenge);

                newChallenge.Arena = arenaInfo.Desc;
                newChallenge.LaunchParams = new GameLaunching.GameLaunchParameters();

                Vector2 challengeDifficultyRange;
                // The campaign difficulty picks the band that challengeFactor is mapped into; a
                // value outside 0..3 throws.
                switch (Data.CampaignDifficulty)
                {
                    case 0:
                        challengeDifficultyRange = new Vector2(0.0f, 0.3f);
                        break;
                    case 1:
                        challengeDifficultyRange = new Vector2(0.2f, 0.6f);
                        break;
                    case 2:
                        challengeDifficultyRange = new Vector2(0.5f, 0.8f);
                        break;
                    case 3:
                        challengeDifficultyRange = new Vector2(0.6f, 1.0f);
                        break;
                    default:
                        throw new Exception("Unhandled campaign difficulty: " + Data.CampaignDifficulty);
                }

                // Progress through the whole campaign. Example: difficulty 1 with 8 earlier
                // challenges gives 8/17 ≈ 0.47, then 0.2 + 0.4 × 0.47 ≈ 0.39; from the 18th
                // challenge on it stays at the top of the band.
                float challengeFactor = challenges.Count / 17.0f;
                challengeFactor = MiscMath.Clamp<float>(challengeFactor, 0, 1);
                challengeFactor = MiscMath.Lerp(challengeDifficultyRange.X,
                    challengeDifficultyRange.Y, challengeFactor);

                float botDifficultyFactor = challengeFactor;

                #region Choose a campaign challenge type
                // ClassicVersus remains the type when no other rule picks one.
                ECampaignChallenge challenge = ECampaignChallenge.ClassicVersus;

                // Horde types come only from the positions chosen in DetermineHordeModeArenas,
                // matched by arena filename.
                if (-1 != ArrayHelpers.FindUniqueItem<string>(gatekeeperArenas, arenaInfo.Desc.Filename))
                {
                    challenge = ECampaignChallenge.PreventEscape;
                }
                else if (-1 != ArrayHelpers.FindUniqueItem<string>(stalwartArenas, arenaInfo.Desc.Filename))
                {
                    challenge = ECampaignChallenge.NoneShallPass;
                }
                else
                {
                    bool bChoseCaptureTheFlag = false;

                    // A supported arena gets capture the flag when NonDeterministicRand(100) is
                    // above 50 and the previous challenge's game type was not capture the flag;
                    // otherwise the general pick below runs.
                    if (ArenaSupportsChallenge(arenaInfo, ECampaignChallenge.CaptureTheFlag) &&
                        MiscMath.NonDeterministicRand(100) > 50)
                    {
                        // don't do a ctf challenge right after another one
                        if (challenges.Count == 0 || challenges.Last().LaunchParams.GameType !=
                            GameLaunching.EGameType.CaptureTheFlag)
                        {
                            challenge = ECampaignChallenge.CaptureTheFlag;
                            bChoseCaptureTheFlag = true;
                        }
                    }

                    if (!bChoseCaptureTheFlag)
                    {
                        // A random starting enum value is stepped through cyclically, taking the
                        // first value that is not a horde type, is supported by the arena and
                        // differs from the previous challenge's type.
                        int challengeSelector = MiscMath.NonDeterministicRand(
                                Enum.GetValues(typeof(ECampaignChallenge)).Length);

                        // avoid having two of the same type of challenge in a row.
                        const int challengeChoiceRetries = 100;

                        for (int iRetry = 0; iRetry < challengeChoiceRetries; iRetry++)
                        {
                            challenge = (ECampaignChallenge)((iRetry + challengeSelector) %
                                Enum.GetValues(typeof(ECampaignChallenge)).Length);

                            // The no-repeat rule is waived only on the final retry; the horde and
                            // arena-support rules still apply there.
                            if (!IsManyBotChallenge(challenge) && ArenaSupportsChallenge(arenaInfo, challenge) &&
                                (challenges.Count == 0 || challenge != challenges.Last().ChallengeType ||
                                iRetry == (challengeChoiceRetries - 1)))
                            {
                                break;
                            }
                        }
                    }
                }
                #endregion

                newChallenge.ChallengeType = challenge;

                // Each challenge gets its own selection database over the playable characters;
                // predicates check AI picks against it.
                newChallenge.CharacterDB = new CharacterSelectionDatabase();
                newChallenge.CharacterDB.PlayableCharacters = PlayerCharacterDB.PlayableCharacters;

                int playerCharCount = 0;

                newChallenge.Characters = new DynamicArray<ChallengeCharacterInfo>();

                // Humans are added in player-index order with their player index passed as the
                // team value, so free-for-all humans start on separate teams.
                for (int ip = 0; ip < PlayerCharacterDB.ChosenCharacters.Count; ip++)
                {
                    if (null != PlayerCharacterDB.ChosenCharacters[ip] && null != PlayerCharacterDB.ChosenCharacters[ip].Asset)
                    {
                        CharacterDefinition playerChar = PlayerCharacterDB.ChosenCharacters[ip].Asset;

                        // should be impossible for a player to choose two characters from the same slot
                        newChallenge.AddCharacter(ip, playerChar, PlayerCharacterDB.FindSlot(playerChar), true, ip);
                        playerCharCount++;
                    }
                }

                // More than one human always forces a team game; with one human it is a coin flip,
                // except that the first challenge of the campaign never is.
                bool bTeamGame = playerCharCount > 1 ||
                    (challenges.Count > 0 && MiscMath.NonDeterministicRandDouble() > 0.5);

                // The team flag only matters for ClassicVersus, Survival and LongLiveTheKing; the
                // other types set team-style defaults themselves.
                SetDefaultGameLaunchParametersForChallengeType(ref newChallenge, bTeamGame);

                // Survival score limit by quarter of the roll: 0.6 falls in the third quarter and
                // gives 5.
                if (ECampaignChallenge.Survival == challenge)
                {
                    double random = MiscMath.DeterministicRandDouble();

                    if (random < 0.25)
                    {
                        newChallenge.LaunchParams.GameOptions.ScoreLimit = 1;
                    }
                    else if (random < 0.5)
                    {
                        newChallenge.LaunchParams.GameOptions.ScoreLimit = 3;
                    }
                    else if (random < 0.75)
                    {
                        newChallenge.LaunchParams.GameOptions.ScoreLimit = 5;
                    }
                    else
                    {
                        newChallenge.LaunchParams.GameOptions.ScoreLimit = 10;
                    }
                }

                // The campaign flag is set here too, and Update forces it on the shared
                // parameters.
                newChallenge.LaunchParams.LevelName = arenaInfo.Desc.Filename;
                newChallenge.LaunchParams.bCampaign = true;

                // Relies on at least one human having been added above; a character with no team
                // defaults the friendly side to Red.
                EFighterTeam friendlyTeam = newChallenge.Characters[0].CharDef.Asset.Team;
                if (EFighterTeam.None == friendlyTeam)
                {
                    friendlyTeam = EFighterTeam.Red;
                }

                bool bDefaultTeamGameType = GameLaunching.GameLaunchParameters.IsTeamGameType(newChallenge.LaunchParams.GameType);
                bool bManyBotChallenge = IsManyBotChallenge(newChallenge.ChallengeType);

                // Team modes and horde modes put all humans on one team, and
                // EnforceHumanPlayerTeams may switch that team to Blue.
                if (bDefaultTeamGameType || bManyBotChallenge)
                {
                    // ensure the player characters are on the same team
                    friendlyTeam = EnforceHumanPlayerTeams(ref newChallenge, friendlyTeam);
                }
                else
                {
                    // ffa, so the player characters can't possibly be on the same team
                    friendlyTeam = (EFighterTeam)newChallenge.Characters[0].Team;
                }

                // In free-for-all this is the first human's own team value from the AddCharacter
                // call above.
                newChallenge.FriendlyTeam = (int)friendlyTeam;

                // Any friendly team other than Red makes Red the hostile team.
                EFighterTeam hostileTeam = friendlyTeam == EFighterTeam.Red ?
                    EFighterTeam.Blue : EFighterTeam.Red;

                // Horde challenges get their enemies from the wave settings rather than the AI
                // counts below.
                if (bManyBotChallenge)
                {
                    AddManyBotChallengeEnemies(ref newChallenge,
                        playerCharCount, (int)hostileTeam, botDifficultyFactor);
                    // Maps the factor onto 0..3 around 0.5. Example: 0.8 gives (0.3 × 7.5) = 2.25,
                    // so 2; anything below 0.5 clamps to 0.
                    newChallenge.AIBotDifficulty = (EBotDifficulty)MiscMath.Clamp(
                        (int)((botDifficultyFactor - 0.5f) * 2.5f * 3.0f), 0, 3);
                }
                else
                {
                    int numFriendlyAI, numHostileAI;

                    // Team games fill up to four fighters. With one human: above 0.75 it is 1
                    // against 3; above 0.5 it is 1 against 2; otherwise the human gets 1 ally
                    // against 2.
                    if (bDefaultTeamGameType)
                    {
                        if (botDifficultyFactor > 0.75f)
                        {
                            numHostileAI = 4 - playerCharCount;
                            numFriendlyAI = 0;
                        }
                        else if (botDifficultyFactor > 0.5f)
                        {
                            numHostileAI = 2;
                            numFriendlyAI = 0;
                        }
                        else
                        {
                            numHostileAI = 2;
                            numFriendlyAI = 2 - playerCharCount;
                        }
                    }
                    else
                    {
                        numFriendlyAI = 0;

                        // Free-for-all opponents each take their own team, and the count rises
                        // from 1 to 3 as the factor passes 0.1 and 0.67.
                        if (botDifficultyFactor > 0.67f)
                        {
                            numHostileAI = 3;
                        }
                        else if (botDifficultyFactor > 0.1f)
                        {
                            numHostileAI = 2;
                        }
                        else
                        {
                            numHostileAI = 1;
                        }
                    }

                    // Refilled per arena so every challenge starts from the full candidate lists.
                    availableBookCharacters.Count = 0;
                    availableBookCharacters.Add(bookCharacters);
                    availableNonBookCharacters.Count = 0;
                    availableNonBookCharacters.Add(nonBookCharacters);

                    // add allies and enemies
                    for (int i = 0; i < numFriendlyAI; i++)
                    {
                        // Allies are picked before enemies, so enemy picks cannot reuse an ally's
                        // slot.
                        AddAICharacterToChallenge(ref newChallenge, true, true, friendlyTeam,
                            availableBookCharacters, availableNonBookCharacters);
                    }

                    for (int i = 0; i < numHostileAI; i++)
                    {
                        AddAICharacterToChallenge(ref newChallenge, false, bDefaultTeamGameType, hostileTeam,
                            availableBookCharacters, availableNonBookCharacters);
                    }

                    // Bot difficulty runs 10% above the challenge factor before the crowding
                    // adjustment below.
                    float botDifficulty = botDifficultyFactor * 1.1f;

                    if (((int)newChallenge.ChallengeType == (int)ECampaignChallenge.ClassicVersus &&
                        GameWork.EYesNo.Yes == newChallenge.LaunchParams.GameOptions.MustExitThroughTearToWin) ||
                        newChallenge.ChallengeType == ECampaignChallenge.LongLiveTheKing)
                    {
                        // take into account the size of the array and the # of AI opponents. Smaller arenas with more
                        // AI should be easier as they are more forgiving for "boss" characters
                        float playTerritory = Math.Max(arenaInfo.Desc.PlaySize, 1.0f);

                        // Crowding reduces difficulty only once bots outnumber the play size.
                        // Example: 3 bots on a play size of 2 gives 1.5² - 1 = 1.25, so
                        // botDifficulty drops by 0.125.
                        float botFactor = (float)numHostileAI / playTerritory;

                        botFactor *= botFactor;
                        botFactor = Math.Max(botFactor - 1.0f, 0.0f);

                        botDifficulty -= 0.1f * botFactor;
                    }

                    // Example: a factor of 0.39 gives 0.43 × 3 ≈ 1.29, so tier 1.
                    newChallenge.AIBotDifficulty = (EBotDifficulty)MiscMath.Clamp(
                        (int)(botDifficulty * 3.0f), 0, 3);
                }

                // For the book matched by name here, the tier is taken directly from the campaign
                // difficulty, overriding everything above.
                if (StringHelpers.AreStringsEqualIgnoreCase("inferno", book.Name))
                {
                    newChallenge.AIBotDifficulty = (EBotDifficulty)MiscMath.Clamp((int)Data.CampaignDifficulty, 0, 3);
                }
                else if (Data.CampaignDifficulty >= 3 &&
                    challenges.Count > 3 &&
                    (int)newChallenge.AIBotDifficulty < (int)EBotDifficulty.Hard)
                {
                    // At the top campaign difficulty every challenge after the fourth is raised to
                    // at least Hard.
                    newChallenge.AIBotDifficulty = EBotDifficulty.Hard;
                }
                else if (Data.CampaignDifficulty == 0 &&
                    (int)newChallenge.AIBotDifficulty > (int)EBotDifficulty.Easy)
                {
                    // At the lowest campaign difficulty bots are capped at Easy.
                    newChallenge.AIBotDifficulty = EBotDifficulty.Easy;
                }

                // Snapshot taken before mutators are applied, so the unmutated settings stay
                // available next to the mutated LaunchParams.
                newChallenge.UnmutatedLaunchParams =
                    (GameLaunching.GameLaunchParameters)GameWork.Types.Duplicator.Duplicate(newChallenge.LaunchParams, true);

                // Mutators are considered only once four challenges exist, i.e. from the fifth
                // challenge of the campaign on.
                if (challenges.Count >= 4)
                {
                    ChooseAndApplyMutators(ref newChallenge);
                }

                challenges.Add(newChallenge);
            }
        }

        /// <summary>
        /// Sets launch defaults by challenge type; the team flag picks between team and solo
        /// variants for the three classic types. An unhandled type throws.
        /// </summary>
        protected static void SetDefaultGameLaunchParametersForChallengeType(ref CampaignChallenge challenge, bool bTeamGame)
        {
            switch (challenge.ChallengeType)
            {
                case ECampaignChallenge.ClassicVersus:
                    if (bTeamGame)
                    {
                        challenge.LaunchParams.SetDefaultTeamDeathmatchValues();
                    }
                    else
                    {
                        challenge.LaunchParams.SetDefaultDeathmatchValues();
                    }
                    break;

                case ECampaignChallenge.Survival:
                    if (bTeamGame)
                    {
                        challenge.LaunchParams.SetDefaultTeamLastManStandingValues();
                    }
                    else
                    {
                        challenge.LaunchParams.SetDefaultLastManStandingValues();
                    }
                    break;

                case ECampaignChallenge.LongLiveTheKing:
                    if (bTeamGame)
                    {
                        challenge.LaunchParams.SetDefaultTeamKillTheKingValues();
                    }
                    else
                    {
                        challenge.LaunchParams.SetDefaultKillTheKingValues();
                    }
                    break;

                case ECampaignChallenge.CaptureTheFlag:
                    challenge.LaunchParams.SetDefaultCaptureTheFlagValues();
                    break;

                // Horde types start from team deathmatch defaults, then replace the game type,
                // turn friendly fire off and turn on scissor and ink bomb pickups.
                case ECampaignChallenge.PreventEscape:
                    challenge.LaunchParams.SetDefaultTeamDeathmatchValues();
                    challenge.LaunchParams.GameType = GameLaunching.EGameType.PreventEscape;
                    challenge.LaunchParams.GameOptions.FriendlyFire = EYesNo.No;
                    challenge.LaunchParams.GameOptions.ScissorPickups = EYesNo.Yes;
                    challenge.LaunchParams.GameOptions.InkBombPickups = EYesNo.Yes;
                    break;

                case ECampaignChallenge.NoneShallPass:
                    challenge.LaunchParams.SetDefaultTeamDeathmatchValues();
                    challenge.LaunchParams.GameType = GameLaunching.EGameType.NoneShallPass;
                    challenge.LaunchParams.GameOptions.FriendlyFire = EYesNo.No;
                    challenge.LaunchParams.GameOptions.ScissorPickups = EYesNo.Yes;
                    challenge.LaunchParams.GameOptions.InkBombPickups = EYesNo.Yes;
                    break;

                default:
                    throw new NotImplementedException("Unhandled challenge type: " + challenge.ChallengeType);
            }
        }

        /// <summary>
        /// Moves every character in the challenge onto one team and returns that team. A character
        /// on another team is first swapped for an option in its own slot whose team matches; if
        /// none exists, its team or colour may choose a new team. The new team is then applied by
        /// restarting the pass once. Example: humanTeam Red, a second character with no Red option
        /// in its slot and team Blue switches humanTeam to Blue and re-runs from the first
        /// character.
        /// </summary>
        private static EFighterTeam EnforceHumanPlayerTeams(ref CampaignChallenge challenge, EFighterTeam humanTeam)
        {
            // Counts restarts; only one restart is allowed, which bounds the loop.
            int potentialInfiniteLoop = 0;
            for (int i = 0; i < challenge.Characters.Count; i++)
            {
                AssetReference<CharacterDefinition> charRef = challenge.Characters[i].CharDef;

                if (charRef != null && charRef.Asset != null)
                {
                    CharacterDefinition player = charRef.Asset;

                    EFighterTeam newTeam = humanTeam;

                    // Characters already on the target team are kept as they are.
                    if (player.Team != humanTeam)
                    {
                        int playerSlot = challenge.Characters[i].Slot;

                        DynamicArray<AssetReference<CharacterDefinition>> playableCharacters =
                            challenge.CharacterDB.PlayableCharacters[playerSlot];

                        // Replacements are searched only within the same slot, so the character
                        // stays recognisably the same pick.
                        for (int iOption = 0; iOption < playableCharacters.Count; iOption++)
                        {
                            CharacterDefinition option = playableCharacters[iOption].Asset;

                            if (humanTeam == option.Team)
                            {
                                // update the choices list
                                for (int j = 0; j < challenge.CharacterDB.ChosenCharacters.Count; j++)
                                {
                                    // The chosen list is kept in step with the swapped character,
                                    // matching by definition reference.
                                    AssetReference<CharacterDefinition> dbChar = challenge.CharacterDB.ChosenCharacters[j];

                                    if (dbChar != null && dbChar.Asset != null && dbChar.Asset == player)
                                    {
                                        challenge.CharacterDB.ChosenCharacters[j].Asset = option;
                                        break;
                                    }
                                }

                                challenge.Characters.Data[i].CharDef.Asset = option;

                                // use the new character's base color as their team color
                                player = option;
                                break;
                            }
                        }

                        // A Blue-team character, or one whose colour has red above 100 and above
                        // blue while not on Red, picks Blue; a Red-team one, or a blue-dominant
                        // one not on Blue, picks Red; otherwise the team is left unchanged.
                        Color primaryColor = player.Visuals.Asset.Color;

                        if (EFighterTeam.Blue == player.Team ||
                            (primaryColor.R > 100 && primaryColor.R > primaryColor.B && player.Team != EFighterTeam.Red))
                        {
                            newTeam = EFighterTeam.Blue;
                        }
                        else if (player.Team == EFighterTeam.Red ||
                            (primaryColor.B > 100 && primaryColor.B > primaryColor.R && EFighterTeam.Blue != player.Team))
                        {
                            newTeam = EFighterTeam.Red;
                        }
                    }

                    // Assigned the current team even when a different team was just picked; the
                    // restart below reassigns everyone.
                    challenge.Characters.Data[i].Team = (int)humanTeam;

                    if (newTeam != humanTeam)
                    {
                        humanTeam = newTeam;

                        // if this fails, there will be an infinite loop. Don't let that happen, just bypass and go to the next.
                        if (potentialInfiniteLoop++ < 1)
                        {
                            // Setting i to -1 restarts the loop at 0 after its increment; after
                            // one restart, later mismatches keep the current team.
                            i = -1;
                        }
                    }
                }
            }

            return humanTeam;
        }

        /// <summary>
        /// Half the time nothing is added; otherwise 1 or 2 mutators are chosen at random and
        /// compatible ones kept, with a chance of a special swap or extra, and all of them are
        /// applied to LaunchParams.
        /// </summary>
        protected virtual void ChooseAndApplyMutators(ref CampaignChallenge challenge)
        {
            // only a 50% chance of mutation
            if (MiscMath.DeterministicRand(100) < 50)
            {
                return;
            }

            // choose 1-2 mutators
            int mutatorCount  = 1 + MiscMath.DeterministicRand(2);

            for (int iMutator = 0; iMutator < mutatorCount; iMutator++)
            {
                const int MaxTriesToSelectMutator = 10;
                for (int iTry = 0; iTry < MaxTriesToSelectMutator; iTry++)
                {
                    // Each slot gets up to 10 random picks; a pick that duplicates or conflicts
                    // with an existing mutator fails, so a challenge can end with fewer than
                    // mutatorCount.
                    int mutatorSelector = MiscMath.DeterministicRand(AllCampaignMutators.Count);

                    if (AddMutator(ref challenge, mutatorSelector))
                    {
                        break;
                    }
                }
            }

            // Mutators is non-null here, because the first AddMutator on an empty challenge has
            // nothing to conflict with and always succeeds. A lone mutator then gets a 25% chance
            // of the change below.
            if (1 == challenge.Mutators.Count && MiscMath.DeterministicRand(100) < 25)
            {
                if (DoesChallengeHaveMutator(ref challenge, ref Mutators.InfiniteScissorsMutator))
                {
                    // Infinite scissors alone is replaced by the running-with-scissors mutator.
                    challenge.Mutators[0] = Mutators.RunningWithScissorsMutator;
                }
                else if (DoesChallengeHaveMutator(ref challenge, ref Mutators.InfiniteInkBombsMutator))
                {
                    // Added through the unchecked overload, so no compatibility test runs for this
                    // pair.
                    AddMutator(ref challenge, ref Mutators.NoMeleeWeaponsMutator);
                }
            }

            if (challenge.Mutators != null)
            {
                for (int iUsedMutator = 0; iUsedMutator < challenge.Mutators.Count; iUsedMutator++)
                {
                    // Mutators change only LaunchParams; UnmutatedLaunchParams keeps the earlier
                    // snapshot.
                    Mutators.ApplyMutator(challenge.Mutators[iUsedMutator], true, challenge.LaunchParams, null);
                }
            }
        }

        /// <summary>
        /// Creates the list on first use and appends with no compatibility or duplicate check.
        /// </summary>
        protected static void AddMutator(ref CampaignChallenge challenge, ref Mutators.MutatorInfo mutator)
        {
            if (null == challenge.Mutators)
            {
                challenge.Mutators = new DynamicArray<Mutators.MutatorInfo>();
            }

            challenge.Mutators.Add(mutator);
        }

        /// <summary>
        /// mutatorSelector indexes AllCampaignMutators; the pick is refused if it conflicts with
        /// any mutator already on the challenge.
        /// </summary>
        protected bool AddMutator(ref CampaignChallenge challenge, int mutatorSelector)
        {
            if (challenge.Mutators != null)
            {
                for (int j = 0; j < challenge.Mutators.Count; j++)
                {
                    // A same-description pick counts as incompatible, so a mutator is never added
                    // twice by this path.
                    if (!AreMutatorsCampaignCompatible(ref challenge.Mutators.Data[j],
                        ref AllCampaignMutators.Data[mutatorSelector]))
                    {
                        return false;
                    }
                }
            }

            AddMutator(ref challenge, ref AllCampaignMutators.Data[mutatorSelector]);

            return true;
        }

        /// <summary>
        /// The order of AllCampaignMutators defines the selector indices used by
        /// ChooseAndApplyMutators.
        /// </summary>
        protected virtual void InitCampaignMutators()
        {
            AllCampaignMutators = new DynamicArray<Mutators.MutatorInfo>();
            AllCampaignMutators.Add(Mutators.VampireMutator);
            AllCampaignMutators.Add(Mutators.ScavengersMutator);
            AllCampaignMutators.Add(Mutators.HeavyWeaponsMutator);
            AllCampaignMutators.Add(Mutators.InfiniteScissorsMutator);
            AllCampaignMutators.Add(Mutators.InfiniteInkBombsMutator);
            AllCampaignMutators.Add(Mutators.ScissorPickupsMutator);
            AllCampaignMutators.Add(Mutators.InkBombPickupsMutator);

            // Each entry is one unordered incompatible pair, compared by Description.
            IncompatibleCampaignMutators = new DynamicArray<KeyValuePair<string, string>>();

            IncompatibleCampaignMutators.Add(new KeyValuePair<string, string>(
                Mutators.VampireMutator.Description, Mutators.InfiniteScissorsMutator.Description));
            IncompatibleCampaignMutators.Add(new KeyValuePair<string, string>(
                Mutators.VampireMutator.Description, Mutators.InfiniteInkBombsMutator.Description));
            IncompatibleCampaignMutators.Add(new KeyValuePair<string, string>(
                Mutators.VampireMutator.Description, Mutators.HeavyWeaponsMutator.Description));

            IncompatibleCampaignMutators.Add(new KeyValuePair<string, string>(
                Mutators.ScavengersMutator.Description, Mutators.InfiniteScissorsMutator.Description));
            IncompatibleCampaignMutators.Add(new KeyValuePair<string, string>(
                Mutators.ScavengersMutator.Description, Mutators.InfiniteInkBombsMutator.Description));
            IncompatibleCampaignMutators.Add(new KeyValuePair<string, string>(
                Mutators.ScavengersMutator.Description, Mutators.HeavyWeaponsMutator.Description));
            IncompatibleCampaignMutators.Add(new KeyValuePair<string, string>(
                Mutators.ScavengersMutator.Description, Mutators.ScissorPickupsMutator.Description));
            IncompatibleCampaignMutators.Add(new KeyValuePair<string, string>(
                Mutators.ScavengersMutator.Description, Mutators.InkBombPickupsMutator.Description));

            IncompatibleCampaignMutators.Add(new KeyValuePair<string, string>(
                Mutators.HeavyWeaponsMutator.Description, Mutators.InfiniteScissorsMutator.Description));
            IncompatibleCampaignMutators.Add(new KeyValuePair<string, string>(
                Mutators.HeavyWeaponsMutator.Description, Mutators.InfiniteInkBombsMutator.Description));

            IncompatibleCampaignMutators.Add(new KeyValuePair<string, string>(
                Mutators.ScissorPickupsMutator.Description, Mutators.InfiniteScissorsMutator.Description));
            IncompatibleCampaignMutators.Add(new KeyValuePair<string, string>(
                Mutators.InkBombPickupsMutator.Description, Mutators.InfiniteInkBombsMutator.Description));
        }

        /// <summary>
        /// Mutators are compared only by Description; equal descriptions or a listed pair in either
        /// order are incompatible.
        /// </summary>
        protected bool AreMutatorsCampaignCompatible(ref Mutators.MutatorInfo a, ref Mutators.MutatorInfo b)
        {
            if (a.Description == b.Description)
            {
                return false;
            }

            for (int i = 0; i < IncompatibleCampaignMutators.Count; i++)
            {
                if ((a.Description == IncompatibleCampaignMutators[i].Key && b.Description == IncompatibleCampaignMutators[i].Value) ||
                    (b.Description == IncompatibleCampaignMutators[i].Key && a.Description == IncompatibleCampaignMutators[i].Value))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Expects challenge.Mutators to be non-null; it is only called once a mutator has been
        /// added.
        /// </summary>
        private bool DoesChallengeHaveMutator(ref CampaignChallenge challenge, ref Mutators.MutatorInfo mutator)
        {
            for (int i = 0; i < challenge.Mutators.Count; i++)
            {
                string desc = challenge.Mutators[i].Description;

                if (desc == mutator.Description)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Fills a horde challenge with enemies. It sets the wave options for the challenge type,
        /// works out the total bot count, and gives each bot a different slot taken from a shuffled
        /// list that excludes the humans' slots.
        /// </summary>
        private void AddManyBotChallengeEnemies(ref CampaignChallenge challenge, int humanPlayerCount,
            int hordeTeam, float difficulty)
        {
            int playerIndex = FindUnusedPlayerIndex(challenge.Characters);

            DynamicArray<int> availableCharacters = new DynamicArray<int>(challenge.CharacterDB.PlayableCharacters.Count);

            // One entry per playable slot.
            for (int i = 0; i < availableCharacters.Capacity; i++)
            {
                availableCharacters.Add(i);
            }

            // Slots chosen by humans are removed, so no bot copies a human's slot.
            for (int i = 0; i < PlayerCharacterDB.ChosenCharacters.Count; i++)
            {
                CharacterDefinition chosenCharacter = PlayerCharacterDB.ChosenCharacters[i].Asset;

                if (chosenCharacter != null)
                {
                    int slot = challenge.CharacterDB.FindSlot(chosenCharacter);
                    ArrayHelpers.RemoveUniqueInteger(availableCharacters, slot);
                }
            }

            // shuffle characters
            for (int i = 0; i < availableCharacters.Count; i++)
            {
                // Each position is swapped with a random one, and the first totalAICharacters
                // slots are then used.
                availableCharacters.Swap(i, MiscMath.NonDeterministicRand(availableCharacters.Count));
            }
            
            if (ECampaignChallenge.PreventEscape == challenge.ChallengeType)
            {
                challenge.LaunchParams.GameOptions.WaveCount = 2;
                challenge.LaunchParams.GameOptions.FirstWaveSize = 5;
                challenge.LaunchParams.GameOptions.WaveSizeIncrement = 4;
                // MaxSimultaneousEnemies is the human count below a difficulty of 0.3, otherwise
                // double: 2 with one human.
                challenge.LaunchParams.GameOptions.MaxSimultaneousEnemies = difficulty < 0.3f ? humanPlayerCount : humanPlayerCount * 2;
                challenge.LaunchParams.GameOptions.MaxEnemyVictories = 2;
            }
            else if (ECampaignChallenge.NoneShallPass == challenge.ChallengeType)
            {
                challenge.LaunchParams.GameOptions.WaveCount = 3;
                challenge.LaunchParams.GameOptions.FirstWaveSize = 3;
                challenge.LaunchParams.GameOptions.WaveSizeIncrement = 2;
                challenge.LaunchParams.GameOptions.MaxSimultaneousEnemies = 0;
                challenge.LaunchParams.GameOptions.MaxEnemyVictories = 0;
            }
            else
            {
                throw new Exception("Unhandled many-bot challenge type: " + challenge.ChallengeType);
            }

            // First wave plus growth over the later waves: PreventEscape 5 + 1 × 4 = 9 bots,
            // NoneShallPass 3 + 2 × 2 = 7.
            int totalAICharacters = challenge.LaunchParams.GameOptions.FirstWaveSize +
                (challenge.LaunchParams.GameOptions.WaveCount - 1) * challenge.LaunchParams.GameOptions.WaveSizeIncrement;

            // Needs at least that many non-human slots; the loop below indexes availableCharacters
            // directly.
            Logger.Assert(totalAICharacters <= availableCharacters.Count, "Mismatch in character array sizes");

            for (int i = 0; i < totalAICharacters; i++)
            {
                int slot = availableCharacters[i];

                DynamicArray<AssetReference<CharacterDefinition>> playableCharacters =
                    challenge.CharacterDB.PlayableCharacters[slot];

                // attempt to support different colors for the AI.
                CharacterSelectionPredicate pred;
                
                // The player argument is the current count of chosen characters in the challenge
                // database.
                if (ECampaignChallenge.NoneShallPass == challenge.ChallengeType)
                {
                    pred = UniqueColorsPredicateGetter(
                        challenge.CharacterDB.ChosenCharacters.Count, hordeTeam);
                }
                else
                {
                    pred = HordeTeamPredicateGetter(
                        challenge.CharacterDB.ChosenCharacters.Count, hordeTeam);
                }

                // Options are scanned from a random offset, wrapping around the slot's list.
                int candidateIndexOffset = MiscMath.DeterministicRand(playableCharacters.Count);

                for (int iChar = 0; iChar < playableCharacters.Count; iChar++)
                {
                    int charIndex = (iChar + candidateIndexOffset) % playableCharacters.Count;
                    CharacterDefinition character = playableCharacters[charIndex].Asset;

                    // The last option visited is taken even if the predicate rejects it, so every
                    // slot always yields exactly one bot.
                    if (pred.IsAllowed(challenge.CharacterDB, new CharacterSelection(playableCharacters, slot, charIndex)) ||
                        iChar == playableCharacters.Count - 1)
                    {
                        // NoneShallPass bots each get their own team starting at 2; PreventEscape
                        // bots all join the horde team.
                        int team = (ECampaignChallenge.NoneShallPass == challenge.ChallengeType) ? 2 + i : hordeTeam;

                        challenge.AddCharacter(playerIndex, character, slot, false, team);

                        break;
                    }
                }
            }
        }


        /// <summary>
        /// Adds one AI character. It tries, in order: slots 0 and 1 for allies, then the preferred
        /// list (non-book slots for allies, book slots for enemies), then non-book slots for
        /// enemies, and finally any character the predicate allows. The chosen slot is then removed
        /// from both caller lists.
        /// </summary>
        protected void AddAICharacterToChallenge(ref CampaignChallenge challenge,
            bool bFriendly, bool bTeamGame,
            EFighterTeam team, DynamicArray<int> bookCharacterSlots, DynamicArray<int> nonBookCharacterSlots)
        {
            int playerIndex = FindUnusedPlayerIndex(challenge.Characters);
            // In free-for-all each bot takes the lowest team number not yet in use.
            int characterTeam = bTeamGame ? (int)team : FindUnusedTeam(challenge.Characters);

            int characterIndex = 0;
            InversionGameCode.CharacterSelectionPredicateGetter selectionPred =
                bTeamGame ? TeamModesPredicateGetter : FFAModesPredicateGetter;
            CharacterSelectionPredicate characterPred = selectionPred(playerIndex, characterTeam);
            CharacterSelection selection = default(CharacterSelection);

            // The search removes entries as it tries them, so it works on scratch copies; the
            // caller's lists lose only the slot finally chosen.
            BookCharactersTemp.Count = 0;
            BookCharactersTemp.Add(bookCharacterSlots);
            NonBookCharactersTemp.Count = 0;
            NonBookCharactersTemp.Add(nonBookCharacterSlots);

            // Allies prefer characters from outside this book and enemies prefer the book's own
            // characters.
            DynamicArray<int> primaryTempArray = bFriendly ? NonBookCharactersTemp : BookCharactersTemp;

            // try to find a character from some other book on the enemy or AI team. They may help a bit
            // but they shouldn't take anything away from the ability of the player to beat the boss(es).
            if (bFriendly)
            {
                // A random offset decides whether slot 0 or slot 1 is tried first; slots already
                // in the challenge are rejected by TryGetCharacterSelection.
                int playerCharOffset = MiscMath.NonDeterministicRand(2);

                for (int i = 0; i < 2; i++)
                {
                    int iActual = (i + playerCharOffset) % 2;

                    selection = TryGetCharacterSelection(ref challenge, characterPred, iActual);
                    if (null != selection.CharDef)
                    {
                        break;
                    }
                }
            }
            
            // Starts at a random entry; every failed slot is removed, and the modulo keeps the
            // index in range. Example: 4 entries starting at index 3, one removal leaves 3, so the
            // next try is index 0.
            if (null == selection.CharDef && primaryTempArray.Count > 0)
            {
                characterIndex = MiscMath.NonDeterministicRand(primaryTempArray.Count);

                while (null == selection.CharDef && primaryTempArray.Count > 0)
                {
                    characterIndex %= primaryTempArray.Count;

                    int slot = primaryTempArray[characterIndex];

                    primaryTempArray.Remove(characterIndex);

                    selection = TryGetCharacterSelection(ref challenge, characterPred, slot);
                }
            }

            // Enemies fall back to non-book characters when no book character fits.
            if (null == selection.CharDef && !bFriendly)
            {
                primaryTempArray = NonBookCharactersTemp;
                characterIndex = MiscMath.NonDeterministicRand(primaryTempArray.Count);

                // if the primary array is empty, then use the backup array if we're adding an enemy.
                while (null == selection.CharDef && primaryTempArray.Count > 0)
                {
                    characterIndex %= primaryTempArray.Count;

                    int slot = primaryTempArray[characterIndex];

                    primaryTempArray.Remove(characterIndex);

                    selection = TryGetCharacterSelection(ref challenge, characterPred, slot);
                }
            }

            // Last resort across the whole database using the same predicate.
            if (null == selection.CharDef)
            {
                selection = challenge.CharacterDB.ChooseRandomCharacter(characterPred);
            }

            challenge.AddCharacter(playerIndex, selection.CharDef, selection.Slot, false, characterTeam);

            // The slot is removed from both caller lists, so later AI in this challenge don't pick
            // it again.
            ArrayHelpers.RemoveUniqueInteger(bookCharacterSlots, selection.Slot);
            ArrayHelpers.RemoveUniqueInteger(nonBookCharacterSlots, selection.Slot);
        }

        /// <summary>
        /// Returns the first option in the slot that the predicate allows, scanning from a random
        /// offset and wrapping; a slot already used in the challenge, or one with no allowed
        /// option, gives a default selection whose CharDef is null.
        /// </summary>
        private static CharacterSelection TryGetCharacterSelection(ref CampaignChallenge challenge,
                                                                   CharacterSelectionPredicate predicate, int slot)
        {
            for (int i = 0; i < challenge.Characters.Count; i++)
            {
                if (slot == challenge.Characters[i].Slot)
                {
                    return default(CharacterSelection);
                }
            }

            DynamicArray<AssetReference<CharacterDefinition>> possibilities =
                challenge.CharacterDB.PlayableCharacters[slot];

            // The random start spreads picks over a slot's options instead of always favouring the
            // first.
            int optionOffset = MiscMath.NonDeterministicRand(possibilities.Count);

            int iterCount = possibilities.Count;

            CharacterSelection selection = new CharacterSelection(possibilities, slot, optionOffset);

            for (int iOption = 0; iOption < iterCount; iOption++)
            {
                if (predicate.IsAllowed(challenge.CharacterDB, selection))
                {
                    return selection;
                }

                optionOffset = (optionOffset + 1) % possibilities.Count;

                selection = new CharacterSelection(possibilities, slot, optionOffset);
            }

            return default(CharacterSelection);
        }

        /// <summary>
        /// Only capture the flag and the two horde types need the arena to list the mode; every
        /// other type is accepted on any arena.
        /// </summary>
        private static bool ArenaSupportsChallenge(CampaignArenaInfo arenaInfo, ECampaignChallenge challengeType)
        {
            if (ECampaignChallenge.CaptureTheFlag == challengeType)
            {
                return -1 != ArrayHelpers.FindUniqueItem(arenaInfo.SupportedGameModes,
                    GameLaunching.EGameType.CaptureTheFlag);
            }

            if (ECampaignChallenge.PreventEscape == challengeType)
            {
                return -1 != ArrayHelpers.FindUniqueItem(arenaInfo.SupportedGameModes,
                    GameLaunching.EGameType.PreventEscape);
            }

            if (ECampaignChallenge.NoneShallPass == challengeType)
            {
                return -1 != ArrayHelpers.FindUniqueItem(arenaInfo.SupportedGameModes,
                    GameLaunching.EGameType.NoneShallPass);
            }

            return true;
        }

        /// <summary>
        /// Returns the smallest non-negative index no character uses, rescanning after each bump.
        /// Example: indices {0, 2, 1} step 0 → 1 → 2 → 3.
        /// </summary>
        public static int FindUnusedPlayerIndex(DynamicArray<ChallengeCharacterInfo> characters)
        {
            int playerIndex = 0;

            bool bFoundIndex = false;

            do
            {
                bFoundIndex = false;

                for (int i = 0; i < characters.Count; i++)
                {
                    if (characters[i].PlayerIndex == playerIndex)
                    {
                        playerIndex++;
                        bFoundIndex = true;
                        break;
                    }
                }
            } while (bFoundIndex);

            return playerIndex;
        }

        /// <summary>
        /// Same scan as FindUnusedPlayerIndex, over team numbers.
        /// </summary>
        private static int FindUnusedTeam(DynamicArray<ChallengeCharacterInfo> characters)
        {
            int team = 0;

            bool bFoundIndex = false;

            do
            {
                bFoundIndex = false;

                for (int i = 0; i < characters.Count; i++)
                {
                    if (characters[i].Team == team)
                    {
                        team++;
                        bFoundIndex = true;
                        break;
                    }
                }
            } while (bFoundIndex);

            return team;
        }

        /// <summary>
        /// PreventEscape and NoneShallPass spawn waves of bots and take their own setup path.
        /// </summary>
        public static bool IsManyBotChallenge(ECampaignChallenge challengeType)
        {
            return (challengeType == ECampaignChallenge.PreventEscape || challengeType == ECampaignChallenge.NoneShallPass);
        }

        public static bool IsManyBotChallenge(ref CampaignChallenge challenge)
        {
            return IsManyBotChallenge(challenge.ChallengeType);
        }

        /// <summary>
        /// Bit n of the mask stands for the game type whose enum value is n.
        /// </summary>
        private bool IsSupportedGameType(GameLaunching.EGameType gameType)
        {
            return 0 != ((ulong)Data.AllowedGameTypeMask & (1ul << (int)gameType));
        }

        /// <summary>
        /// Adds each arena of a mode list, reusing the entry with the same filename
        /// (case-insensitive) so it accumulates every mode it appears under.
        /// </summary>
        private void AddArenas(GameLaunching.EGameType gameType, DynamicArray<ArenaDesc> sourceList)
        {
            if (IsSupportedGameType(gameType))
            {
                for (int i = 0; i < sourceList.Count; i++)
                {
                    int index = GetArenaIndex(sourceList[i].Filename);

                    if (-1 == index)
                    {
                        index = Data.ArenaList.Count;
                        Data.ArenaList.Add(new CampaignArenaInfo()
                        {
                            Desc = sourceList[i],
                            SupportedGameModes = new DynamicArray<GameLaunching.EGameType>()
                        });
                    }

                    // The entry is updated through the array's backing Data so the change lands on
                    // the stored element.
                    Data.ArenaList.Data[index].SupportedGameModes.Add(gameType);
                }
            }
        }

        /// <summary>
        /// Returns -1 when the list doesn't exist or no filename matches, ignoring case.
        /// </summary>
        private int GetArenaIndex(string arenaFilename)
        {
            if (null == Data.ArenaList)
            {
                return -1;
            }

            for (int i = 0; i < Data.ArenaList.Count; i++)
            {
                if (StringHelpers.AreStringsEqualIgnoreCase(Data.ArenaList[i].Desc.Filename, arenaFilename))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Groups arenas by Desc.BookName in order of first appearance; a null arena list leaves
        /// BookList null.
        /// </summary>
        private void SortIntoBooks()
        {
            if (null == Data.ArenaList)
            {
                Data.BookList = null;
                return;
            }

            Data.BookList = new DynamicArray<CampaignBookInfo>();

            for (int i = 0; i < Data.ArenaList.Count; i++)
            {
                string bookName = Data.ArenaList[i].Desc.BookName;

                int bookIndex = GetBookIndex(bookName);

                if (bookIndex < 0)
                {
                    bookIndex = Data.BookList.Count;

                    CampaignBookInfo bookInfo = default(CampaignBookInfo);
                    // A new book entry is initialised and named before it is stored, and arenas
                    // are appended to it in merged-list order.
                    bookInfo.Init();
                    bookInfo.Name = bookName;

                    Data.BookList.Add(bookInfo);
                }

                Data.BookList[bookIndex].ArenaList.Add(Data.ArenaList[i]);
            }
        }

        /// <summary>
        /// Case-insensitive lookup; -1 when there is no book list or no match.
        /// </summary>
        public int GetBookIndex(string bookName)
        {
            if (null == Data.BookList)
            {
                return -1;
            }

            for (int i = 0; i < Data.BookList.Count; i++)
            {
                if (StringHelpers.AreStringsEqualIgnoreCase(Data.BookList[i].Name, bookName))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Runs the whole campaign build. setupData must be a boxed int difficulty (0 to 3;
        /// anything else makes AddChallengesForBook throw), and the steps depend on each other in
        /// this order: mask, book definitions, arenas and books, challenges, first arena.
        /// </summary>
        public virtual void DoSetup(object setupData)
        {
            Data.CampaignDifficulty = (int)setupData;

            // denote which game types we're going to support
            Data.AllowedGameTypeMask = (uint)(
                (1u << (int)GameLaunching.EGameType.Deathmatch) |
                (1u << (int)GameLaunching.EGameType.Deathmatch) |
                (1u << (int)GameLaunching.EGameType.CaptureTheFlag) |
                (1u << (int)GameLaunching.EGameType.PreventEscape) |
                (1u << (int)GameLaunching.EGameType.NoneShallPass));

            // BookDefs must be loaded before DetermineChallenges, because AddChallengesForBook
            // uses them to sort characters.
            BookDefs = UI.LibraryScene.GetBookDefs();

            InitArenaData();

            DetermineChallenges();

            // A cheat jumps straight to the final challenge.
            if (CheatManager.GetManager().ShouldSkipToLastCampaignChallenge())
            {
                Data.ChallengeIndex = Data.Challenges.Count - 1;
            }

            // The UI is sent to the arena of the current challenge.
            UI.SelectArena(Data.Challenges[Data.ChallengeIndex].Arena);
        }

        /// <summary>
        /// Unlocks book characters until each book has none left, then does the same for cameo
        /// characters.
        /// </summary>
        private void UnlockAllCharacters()
        {
            // unlock them all
            for (int i = 0; i < BookDefs.Length; i++)
            {
                while (UnlockCharacterFromBook(UI, BookDefs[i].Name)) ;
            }

            while (UnlockCharacterFromBook(UI, "")) ;
        }


        public virtual void Destroy()
        {
            Data.Destroy();
        }

        /// <summary>
        /// Unlocks one random locked character from the book, or a cameo character when bookName is
        /// empty; returns false when every eligible character is already unlocked.
        /// </summary>
        private bool UnlockCharacterFromBook(InversionUserInterface ui, string bookName)
        {
            string[] unlockedCharacters = InversionUserInterface.GetUnlockedCharacters();

            DynamicArray<CharacterDefinition> eligibleCharacters = GetCharactersFromBook(bookName);

            // RemoveNoOrder moves another entry into position i, so i is stepped back to check it.
            for (int i = 0; i < eligibleCharacters.Count; i++)
            {
                if (InversionUserInterface.IsCharacterUnlocked(eligibleCharacters[i], unlockedCharacters))
                {
                    // this shouldn't really happen, but maybe we changed books for a character, so we may own them but...
                    eligibleCharacters.RemoveNoOrder(i);
                    i--;
                }
            }

            if (eligibleCharacters.Count == 0)
            {
                return false;
            }

            int unlockIndex = MiscMath.NonDeterministicRand(eligibleCharacters.Count);
            CharacterDefinition unlockedCharacter = eligibleCharacters[unlockIndex];

            UnlockCharacter(ui, unlockedCharacter);
            return true;
        }

        /// <summary>
        /// Records the character as newly unlocked, appends its asset path to the stored unlock
        /// list, and sends the new list to the simulation thread.
        /// </summary>
        private void UnlockCharacter(InversionUserInterface ui, CharacterDefinition charDef)
        {
            NewlyUnlockedCharacter.Asset = charDef;

            string[] unlockedCharacters = InversionUserInterface.GetUnlockedCharacters();
            // A null stored list is treated as empty.
            string[] newUnlocked = new string[unlockedCharacters != null ? unlockedCharacters.Length + 1 : 1];

            if (unlockedCharacters != null)
            {
                Array.Copy(unlockedCharacters, newUnlocked, unlockedCharacters.Length);
            }

            // the asset path as it was not authored is the one that we want to unlock since that's what
            // characters will be unlocked against.
            string filename = charDef.AssetPath;

            // Anything after the last ".xml" is cut off, keeping ".xml"; for example "a/b.xml.x"
            // becomes "a/b.xml". A match at index 0 is left unchanged.
            int xmlSuffixIndex = charDef.AssetPath.LastIndexOf(".xml");

            if (xmlSuffixIndex > 0)
            {
                filename = charDef.AssetPath.Substring(0, xmlSuffixIndex) + ".xml";
            }

            newUnlocked[newUnlocked.Length - 1] = filename;

            InversionUserInterface.SetUnlockedCharacters(newUnlocked);

            // The simulation thread receives the same array that was just stored.
            GenericMessage messageResp = new GenericMessage("UnlockedCharactersList", newUnlocked,
                                                EThreadID.UI, EThreadID.Simulation);
            ThreadMessageManager.GetManager().SendMessage(messageResp);
        }

        /// <summary>
        /// Collects the first option of each slot whose Home matches the book name ignoring case,
        /// or every cameo character when the name is null or empty.
        /// </summary>
        private DynamicArray<CharacterDefinition> GetCharactersFromBook(string bookName)
        {
            DynamicArray<CharacterDefinition> bookCharacters = new DynamicArray<CharacterDefinition>();

            for (int i = 0; i < PlayerCharacterDB.PlayableCharacters.Count; i++)
            {
                CharacterDefinition charDef = PlayerCharacterDB.PlayableCharacters[i][0].Asset;

                if (string.IsNullOrEmpty(bookName))
                {
                    if (charDef.Cameo)
                    {
                        bookCharacters.Add(charDef);
                    }
                }
                else if (StringHelpers.AreStringsEqualIgnoreCase(charDef.Home, bookName))
                {
                    bookCharacters.Add(charDef);
                }
            }

            return bookCharacters;
        }

        /// <summary>
        /// UI callback for moving on after a challenge: it advances ChallengeIndex, tells the
        /// update thread to exit the arena, and unlocks a character from a book that has just been
        /// completed, unless the campaign is over.
        /// </summary>
        public static void ContinueCampaignGame(UIScreen screen, PlayerIndex player)
        {
            InversionUserInterface ui = (InversionUserInterface)screen.Owner;
            CampaignMetagame campaign = ui.GetMetagame() as CampaignMetagame;

            if (null != campaign)
            {
                campaign.Data.ChallengeIndex++;
            }

            // before we go back to the campaign browser UI, tell the update thread to exit the arena which is
            // an important cleanup task.
            ThreadMessageManager.GetManager().SendMessage(
                new UIExitGameMessage());

            // Completion is handled by UnlockCharacterForCampaignCompletion instead, so no unlock
            // happens here.
            if (campaign.Data.IsComplete())
            {
                // we'll handle this in the campaign completion callback.
                return;
            }

            if (campaign.Data.DidJustFinishBook())
            {
                // ChallengeIndex was already advanced, so index - 1 is the challenge just
                // finished.
                campaign.UnlockCharacterFromBook(ui,
                    campaign.Data.Challenges[campaign.Data.ChallengeIndex - 1].Arena.BookName);
            }
        }

        /// <summary>
        /// Unlocks a character based upon the just-completed campaign challenge.
        /// </summary>
        public static void UnlockCharacterForCampaignCompletion(UIScreen screen, PlayerIndex player)
        {
            InversionUserInterface ui = (InversionUserInterface)screen.Owner;
            CampaignMetagame campaign = ui.GetMetagame() as CampaignMetagame;

            // Tries the last challenge's book first, then a cameo character, and shows the credits
            // only when neither has anything left to unlock.
            bool bUnlockedCharacter = campaign.UnlockCharacterFromBook(ui, campaign.Data.Challenges.Last().Arena.BookName);

            if (bUnlockedCharacter)
            {
                ui.ShowUnlockedCharacter();
            }
            else
            {
                bool bUnlockedAnotherCharacter = campaign.UnlockCharacterFromBook(ui, "");

                if (bUnlockedAnotherCharacter)
                {
                    // show the new character unlocked screen.
                    ui.ShowUnlockedCharacter();
                }
                else
                {
                    // show credits if we didn't unlock any more characters.
                    ui.PushScreen("CreditsScreen", true);
                }
            }
        }

        /// <summary>
        /// Registers both static handlers with the UI callback manager.
        /// </summary>
        public static void StaticInit()
        {
            CallbackManager.GetManager().RegisterUICallback("UI", ContinueCampaignGame);
            CallbackManager.GetManager().RegisterUICallback("UI", UnlockCharacterForCampaignCompletion);
        }

        /// <summary>
        /// Horde selection rule: the base check rejects characters already in use, team members are
        /// allowed, and an off-team character is allowed only when its slot has a single option and
        /// it stands out from the team's colour.
        /// </summary>
        class HordeTeamCharPredicate : NoDupsCharPredicate
        {
            private EFighterTeam Team;

            public HordeTeamCharPredicate(int player, EFighterTeam team) : base(player, false)
            {
                Team = team;
            }

            public override bool IsAllowed(CharacterSelectionDatabase db, CharacterSelection charSel)
            {
                // check that the char hasn't been used, so it won't happen to be the player, etc.
                if (!base.IsAllowed(db, charSel))
                {
                    return false;
                }

                // Off-team characters get the exceptions below only if their slot offers a single
                // option.
                if (Team != charSel.CharDef.Team)
                {
                    // if we're choosing just a single character for the AI in this match, allow any
                    // character with a "colored" background, so that the player can see the character better.
                    if (1 == charSel.CharList.Count)
                    {
                        if (charSel.CharDef.Name.Equals("Juan"))
                        {
                            // juan's visuals are designed to work on a black background. Allow him as
                            // a standin if no colored characters are available.
                            return true;
                        }

                        // A Blue team accepts a strongly red character (red above 200, blue below
                        // 100), and a Red team a strongly blue one.
                        Color primaryColor = charSel.CharDef.Visuals.Asset.Color;

                        if (EFighterTeam.Blue == Team && primaryColor.R > 200 && primaryColor.B < 100)
                        {
                            return true;
                        }
                        else if (Team == EFighterTeam.Red && primaryColor.B > 200 & primaryColor.R < 100)
                        {
                            return true;
                        }
                    }

                    return false;
                }

                return true;
            }
        }
    }
}
