/*
 * Runs a lives-based win condition: each fighter starts with a life count and loses one per kill.
 * Team totals decide when the round ends. BeginRound must run first, since it stores the world
 * that InitLivesLeft, UpdateMaxActiveTeams and GetTeamScore read. Lives live in
 * IndividualLivesLeft, a list filled lazily by GetLivesLeft. Fighters that reach zero lives join
 * OvertimeFighters, which keeps the round open while opposing teams both have one and otherwise
 * decides GetWinners. UpdateGameLogic also kills bots one at a time once no human has lives left
 * for over three seconds, so a bots-only match still ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameWork;
using GameWork.Types;

namespace Inversion2D
{
    public class LifeCountCondition : GameLogicCondition
    {
        /// <summary>
        /// Pairs a fighter with a life count; the same struct holds both starting overrides and
        /// current remaining lives.
        /// </summary>
        public struct FighterSurvivalInfo
        {
            public Fighter Fighter;
            public int LivesRemaining;
        }
        /// <summary>
        /// Seconds that a round may run with no surviving human before bots start being
        /// force-killed.
        /// </summary>
        private const float MaxAllowedTimeForBotOnlyPlayers = 3.0f;

        /// <summary>
        /// Starting lives for any fighter without an entry in IndividualStartingLifeCounts; it is
        /// also the denominator in GetCompletionPercentage.
        /// </summary>
        private readonly int DefaultStartingLifeCount;
        /// <summary>
        /// Highest number of distinct teams seen among enabled players this round; it only grows
        /// until BeginRound resets it.
        /// </summary>
        private int MaxActiveTeams;
        private GameWorld World;
        private double LastTime;
        /// <summary>
        /// Accumulated seconds with no surviving human, reset to zero on any update where a human
        /// has lives or the round is already met.
        /// </summary>
        private float NoHumanPlayersTime;

        /// <summary>
        /// Per-fighter overrides of the starting lives, matched by reference in
        /// InitLivesLeft(Fighter). Fighters not listed get DefaultStartingLifeCount.
        /// </summary>
        public DynamicArray<FighterSurvivalInfo> IndividualStartingLifeCounts = new DynamicArray<FighterSurvivalInfo>(20);
        /// <summary>
        /// Current lives per fighter, searched linearly by reference; entries are appended on first
        /// lookup and are never removed during a round.
        /// </summary>
        private DynamicArray<FighterSurvivalInfo> IndividualLivesLeft = new DynamicArray<FighterSurvivalInfo>(20);

        /// <summary>
        /// Lives summed per team, indexed by team number and rebuilt from scratch by
        /// UpdateTeamLivesLeft on every call.
        /// </summary>
        private DynamicArray<int> TeamLivesLeft = new DynamicArray<int>(4);

        /// <summary>
        /// Fighters whose lives reached zero or below while still tied with the lead; RequestSpawn
        /// still lets them respawn.
        /// </summary>
        private DynamicArray<Fighter> OvertimeFighters = new DynamicArray<Fighter>(4);

        /// <summary>
        /// Tie breaker logic: player to auto-damage next.  At the end of the round, this can resolve the tie 
        /// by making the game end.
        /// </summary>
        private int AutoDamagePlayerIndex = -1;

        #region GameLogicCondition implementation

        public LifeCountCondition(int startingLifeCount, ELogicOperator combiner)
            : base(combiner)
        {
            // Starting lives for fighters without an individual override.
            DefaultStartingLifeCount = startingLifeCount;
        }

        /// <summary>
        /// XML Serialization constructor
        /// </summary>
        private LifeCountCondition()
            : base(ELogicOperator.Or)
        {
            // Serialization default: every fighter starts with one life.
            DefaultStartingLifeCount = 1;
        }

        public override void BeginRound(GameWorld world)
        {
            World = world;
            base.BeginRound(world);

            // All round state is cleared before InitLivesLeft repopulates lives, so nothing
            // carries over between rounds.
            OvertimeFighters.Count = 0;

            MaxActiveTeams = 0;

            NoHumanPlayersTime = 0;
            LastTime = 0;

            // Set to -1 so that the first increment in CheckForEndingBotsOnlyGame lands on player
            // slot 0.
            AutoDamagePlayerIndex = -1;

            // Lives must exist before UpdateMaxActiveTeams, and World must be set first because
            // both read it.
            InitLivesLeft();
            UpdateMaxActiveTeams();
        }

        /// <summary>
        /// Creates a lives entry for every enabled player fighter and every arena AI fighter;
        /// GetLivesLeft adds the entry when one is missing.
        /// </summary>
        private void InitLivesLeft()
        {
            IndividualLivesLeft.Count = 0;
            TeamLivesLeft.Count = 0;

            DynamicArray<Player> players = World.Players;
            for (int i = 0; i < players.Count; i++)
            {
                Player player = players[i];
                if (player != null && player.bEnabled && player.Fighter != null)
                {
                    GetLivesLeft(player.Fighter);
                }
            }

 
            DynamicArray<Fighter> botFighters = World.TheArena.AIFighters;
            for (int i = 0; i < botFighters.Count; i++)
            {
                GetLivesLeft(botFighters[i]);
            }
            
            
        }

        public override bool RequestSpawn(Fighter fighter, SpawnPoint sp, GameWorld world)
        {
            // A fighter may respawn while it has lives left, or when it is in overtime even with
            // zero lives.
            return GetIndividualScore(fighter) > 0 || -1 != ArrayHelpers.FindUniqueReference(OvertimeFighters, fighter);
        }

        public override bool IsMet(GameWorld world, double currentTime)
        {
            // Refreshes team totals and prunes the overtime list before deciding, because both
            // feed the result below.
            UpdateTeamLivesLeft(world);
            UpdateOvertimerFighters(world);
            // While fighters from different teams are in overtime, the tie is unresolved and the
            // round continues.
            if(true == AreThereOpposingOvertimeFighters())
                return false;

            int teamsWithLives = 0;
            for (int i = 0; i < TeamLivesLeft.Count; i++)
            {
                if (TeamLivesLeft[i] > 0)
                {
                    teamsWithLives++;
                }
            }

            // A round that only ever had one team does not end just because that team alone has
            // lives.
            if (teamsWithLives == 1 && 1 == MaxActiveTeams)
                return false;

            // Ends when fewer than two teams have lives. For example, totals [0,2] give one team
            // with lives and end the round if two teams were active; [0,0] also ends it.
            return teamsWithLives < 2;
        }

        public override void UpdateGameLogic(GameWorld world, double currentTime)
        {
            // Keeps the active-team high-water mark current in case players join mid-round.
            base.UpdateGameLogic(world, currentTime);

            UpdateMaxActiveTeams();

            // Kill off AI players if they are the only people in the game, that way we always have a single winner
            CheckForEndingBotsOnlyGame(world, currentTime);

            // Stored after the bot check, which computes its delta against the previous update's
            // time.
            LastTime = currentTime;
        }

        /// <summary>
        /// Force-kills bots when the round is still running but no human has lives or is alive.
        /// Nothing happens during replay playback.
        /// </summary>
        private void CheckForEndingBotsOnlyGame(GameWorld world, double currentTime)
        {
            bool bNoHumanPlayersFound = false;
            if (world.TheReplaySystem == null || !world.TheReplaySystem.IsPlayingBack())
            {
                // IsMet also refreshes team lives and overtime fighters as a side effect.
                if (!IsMet(world, currentTime) && CountSurvivingHumanPlayers(world) < 1)
                {
                    bNoHumanPlayersFound = true;

                    bool bCampaign = world.TheGameType.LaunchParams.bCampaign;

                    // Both the accumulated human-free time and the world clock must exceed three
                    // seconds, and at least one fighter must exist in the collision world.
                    if (Math.Min(NoHumanPlayersTime, currentTime) > MaxAllowedTimeForBotOnlyPlayers
                        && world.CollisionWorld.Fighters.Count > 0)
                    {
                        DynamicArray<Player> players = world.Players;
                        // True when any enabled AI player on the friendly team has a fighter. In
                        // campaign, that switches the kill logic below to spare non-friendly bots.
                        bool foundFriendlyBotWithLife = false;
                        for (int i = 0; i < players.Count; i++)
                        {
                            Player possibleAIFriendly = players[i];
                            if (possibleAIFriendly != null && possibleAIFriendly.bEnabled
                                && possibleAIFriendly.IsAI()
                                && possibleAIFriendly.Fighter != null
                                && possibleAIFriendly.GetTeam() == world.TheGameType.FriendlyTeam)
                            {
                                foundFriendlyBotWithLife = true;
                                break;
                            }
                        }

                        // Find the next valid bot living player to kill
                        AutoDamagePlayerIndex = (AutoDamagePlayerIndex + 1) % players.Count;
                        // Visits only the single slot just chosen; a slot that is not a living AI
                        // bot is passed over until a later update reaches it.
                        for (int i = AutoDamagePlayerIndex; i == AutoDamagePlayerIndex; i++)
                        {
                            Player player = players[i];
                            if (player != null
                                && player.bEnabled
                                && player.IsAI()
                                && player.Fighter != null
                                && player.Fighter.IsAlive())
                            {
                                // In campaign with a friendly bot present, only friendly-team bots
                                // are killed.
                                if (bCampaign && foundFriendlyBotWithLife && player.Fighter.GetTeam() != world.TheGameType.FriendlyTeam)
                                    continue;

                                // Self-inflicted damage of 100 at scale 100, aimed at the
                                // fighter's own bounding-sphere centre, with a filter that lets it
                                // hit any recipient.
                                DamageEvent de = new DamageEvent();
                                de.Source = player.Fighter;
                                de.Origin = player.Fighter.CollisionMesh.WorldSpaceBoundingSphere.Center;
                                de.DamageScale = 100.0f;
                                de.AttackID = world.GetNextAttackID();
                                de.DamageDesc.DamageAmount = 100.0f;
                                de.DamageDesc.Filter = EDamageRecipient.All;
                                de.DamageDesc.Type = EDamageType.Default;
                                de.DamageDesc.Name = "LifeCountCondition.KillAI";
                                player.Fighter.TryTakeDamage(ref de, world);
                            }
                        }
                    }

                    // Time is accumulated only on updates where no human survives; the final reset
                    // below zeroes it otherwise.
                    float deltaTime = (float)(currentTime - LastTime);
                    NoHumanPlayersTime += deltaTime;
                }
            }

            if (!bNoHumanPlayersFound)
            {
                NoHumanPlayersTime = 0;
            }
        }

        private int CountSurvivingHumanPlayers(GameWorld world)
        {
            int humanPlayersFoundWithLivesLeft = 0;

            DynamicArray<Player> players = world.Players;
            for (int i = 0; i < players.Count; i++)
            {
                Player player = players[i];
                if (player != null && player.IsEnabledHuman() && player.Fighter != null)
                {
                    // A human counts while it has lives left or while its fighter is still alive,
                    // even if its life count has already dropped to zero.
                    if (GetIndividualScore(player.Fighter) > 0 || player.Fighter.IsAlive())
                    {
                        humanPlayersFoundWithLivesLeft++;
                    }
                }
            }
            return humanPlayersFoundWithLivesLeft;
        }

        private void UpdateMaxActiveTeams()
        {
            int teamFlags = 0;
            int maxTeams = 0;
            DynamicArray<Player> players = World.Players;
            for (int i = 0; i < players.Count; i++)
            {
                Player player = players[i];
                if (player != null && player.bEnabled && player.Fighter != null)
                {
                    int team = player.Fighter.GetTeam();
                    // Each team gets one bit. For example, fighters on teams 0, 2 and 0 set flags
                    // 0b101 and count two teams.
                    int teamMask = (1 << team);
                    if ((teamFlags & teamMask) == 0)
                    {
                        maxTeams++;
                        teamFlags |= teamMask;
                    }
                }
            }
            // Keeps the largest count seen, so players leaving does not lower it.
            MaxActiveTeams = Math.Max(MaxActiveTeams, maxTeams);
        }

        public override void GetLeadingPlayers(GameWorld world, DynamicArray<Player> outTopPlayers)
        {
            base.GetLeadingPlayers(world, outTopPlayers);
        }

        /// <summary>
        /// Try to keep track of the fighters playing in overtime (if there's a tie) 
        /// </summary>
        private void UpdateOvertimerFighters(GameWorld world)
        {
            // Lead score is the highest lives among enabled players that still have lives or are
            // in overtime. If none qualify, it stays at int.MinValue and the score test removes
            // nobody.
            int leadScore = int.MinValue;
            for (int i = 0; i < world.Players.Count; i++)
            {
                Player player = world.Players[i];
                if (player != null && player.bEnabled && player.Fighter != null)
                {
                    int individualScore = GetIndividualScore(player.Fighter);
                    if (individualScore > 0 || -1 != ArrayHelpers.FindUniqueReference(OvertimeFighters, player.Fighter))
                    {
                        leadScore = Math.Max(leadScore, GetIndividualScore(player.Fighter));
                    }
                }
            }

            // Walks backward so that Remove(i) does not skip the next element.
            for (int i = OvertimeFighters.Count - 1; i >= 0; i--)
            {
                // An overtime fighter drops out once anyone still has more lives. For example,
                // overtime fighters at 0 are removed if some player has 2 lives.
                if (GetIndividualScore(OvertimeFighters[i]) < leadScore)
                {
                    OvertimeFighters.Remove(i);
                    continue;
                }

                PlayerFighterController owningPlayerController = OvertimeFighters[i].Controller as PlayerFighterController;
                // Fighters whose controlling player has been disabled also leave overtime.
                if (owningPlayerController != null && !owningPlayerController.Owner.bEnabled)
                {
                    OvertimeFighters.Remove(i);
                    continue;
                }
            }
        }

        /// <summary>
        /// Used to detect draws - if one team has multiple lives left, get to a 50 energy tie and 
        /// the whole point of having overtime fighters is gone.
        /// </summary>
        private bool AreThereOpposingOvertimeFighters()
        {
            // Returns true on the first overtime fighter whose team differs from the first one's;
            // an empty or single-team list returns false.
            int team = -1;
            for (int i = 0; i < OvertimeFighters.Count; i++)
            {
                int ofTeam = OvertimeFighters[i].GetTeam();
                if (-1 == team)
                {
                    team = ofTeam;
                }
                else
                {
                    if (ofTeam != team)
                        return true;
                }
            }
            return false;
        }

        public override void OnKill(GameWorld world, Fighter victim, ref DamageEvent dmgEvent)
        {
            base.OnKill(world, victim, ref dmgEvent);

            bool foundFighter = false;
            for (int i = 0; i < IndividualLivesLeft.Count; i++)
            {
                if (victim == IndividualLivesLeft[i].Fighter)
                {
                    // FighterSurvivalInfo is a struct, so the entry is copied, decremented and
                    // stored back.
                    FighterSurvivalInfo info = IndividualLivesLeft[i];
                    info.LivesRemaining--;
                    IndividualLivesLeft[i] = info;
                    foundFighter = true;
                    break;
                }
            }

            // if we ended up with a fighter we didn't know the starting lives for (like an AI, initialize it)
            if (false == foundFighter)
            {
                // The new entry gets full starting lives without the decrement for this kill.
                InitLivesLeft(victim);
            }

            // GetIndividualScore also creates an entry if none exists. A fighter at zero or below
            // enters overtime, and AddUniqueReference keeps it from being listed twice.
            if (GetIndividualScore(victim) <= 0)
            {
                ArrayHelpers.AddUniqueReference(OvertimeFighters, victim);
            }
        }

        public override DynamicArray<Fighter> GetWinners(GameWorld world)
        {
            // Winners is reused and cleared on each call.
            Winners.Count = 0;
            if (OvertimeFighters.Count > 0)
            {
                for (int i = 0; i < OvertimeFighters.Count; i++)
                {
                    PlayerFighterController otPlayerController = OvertimeFighters[i].Controller as PlayerFighterController;
                    // Only overtime fighters driven by an enabled player's controller count as
                    // winners; bot-controlled ones are skipped.
                    if (null != otPlayerController && otPlayerController.Owner.bEnabled)
                    {
                        Winners.Add(OvertimeFighters[i]);
                    }
                }
            }

            // When overtime produced winners, player-controlled teammates of any overtime fighter
            // who are not themselves in overtime are added too.
            if (Winners.Count > 0)
            { 
                for (int i = 0; i < world.Players.Count; i++)
                {
                    Player player = world.Players[i];
                    if (player != null && player.bEnabled && player.Fighter != null)
                    {
                        if (-1 == ArrayHelpers.FindUniqueReference(OvertimeFighters, player.Fighter))
                        {
                            int fighterTeam = player.Fighter.GetTeam();
                            for (int j = 0; j < OvertimeFighters.Count; j++)
                            {
                                if (OvertimeFighters[j].GetTeam() == fighterTeam)
                                {
                                    PlayerFighterController pfc = player.Fighter.Controller as PlayerFighterController;
                                    if (pfc != null)
                                        Winners.Add(player.Fighter);
                                }
                            }
                        }
                    }
                }
                return Winners;
            }

            // Without overtime winners, the base class decides the result.
            return base.GetWinners(world);
        }

        public override int GetTeamScore(Fighter fighter)
        {
            // Sums the lives of enabled players on the fighter's team. Bot fighters without a
            // player are not counted, and World must already be set by BeginRound.
            int gamePositiveScore = 0;
            int team = fighter.GetTeam();
            for (int i = 0; i < World.Players.Count; i++)
            {
                Player player = World.Players[i];
                if (player != null && player.bEnabled && player.Fighter != null)
                {
                    Fighter playerFighter = player.Fighter;
                    int playerTeam = playerFighter.GetTeam();
                    if (playerTeam == team)
                    {
                        gamePositiveScore += GetIndividualScore(playerFighter);
                    }
                }
            }

            return gamePositiveScore;
        }

        public override float GetCompletionPercentage(GameWorld world, double currentTime)
        {
            int pointsToCompletion = GetPointsToCompletion(world, currentTime);
            // For example, a default of 3 lives with 2 points to completion gives (3-2)/3, about
            // 0.33.
            return (float)(DefaultStartingLifeCount - pointsToCompletion) / (float)DefaultStartingLifeCount;
        }

        /// <summary>
        /// Returns the second-highest team total, the lives the runner-up team still needs to lose.
        /// For example, totals [3,1,2] yield 3, then 1, then 2 as max and runner-up, and 2 is
        /// returned.
        /// </summary>
        public override int GetPointsToCompletion(GameWorld world, double currentTime)
        {
            int maxLivesFound = 0;
            int nextMaxLivesFound = 0;
            // Rebuilt here because this can be called without a preceding IsMet.
            UpdateTeamLivesLeft(world);
            for (int i = 0; i < TeamLivesLeft.Count; i++)
            {
                int livesLeft = TeamLivesLeft[i];
                if (livesLeft > maxLivesFound)
                {
                    nextMaxLivesFound = maxLivesFound;
                    maxLivesFound = livesLeft;
                }
                else if (livesLeft <= maxLivesFound && livesLeft > nextMaxLivesFound)
                {
                    nextMaxLivesFound = livesLeft;
                }
            }
            return Math.Max(0, nextMaxLivesFound);
        }

        public override int GetIndividualScore(Fighter fighter)
        {
            // Score is simply lives remaining, so asking for an unknown fighter's score registers
            // it with its starting lives.
            return GetLivesLeft(fighter);
        }

        #endregion GameLogicCondition implementation

        /// <summary>
        /// Linear search by reference. A miss falls through to InitLivesLeft, so the list grows by
        /// one entry per new fighter.
        /// </summary>
        private int GetLivesLeft(Fighter fighter)
        {
            for (int i = 0; i < IndividualLivesLeft.Count; i++)
            {
                if (IndividualLivesLeft[i].Fighter == fighter)
                {
                    return IndividualLivesLeft[i].LivesRemaining;
                }
            }

            // we had to initialize life counts for the fighter
            return InitLivesLeft(fighter);
        }

        private int InitLivesLeft(Fighter fighter)
        {
            // The default is overridden by the first matching entry in
            // IndividualStartingLifeCounts.
            int lifeCount = DefaultStartingLifeCount;

            for (int i = 0; i < IndividualStartingLifeCounts.Count; i++)
            {
                if (IndividualStartingLifeCounts[i].Fighter == fighter)
                {
                    lifeCount = IndividualStartingLifeCounts[i].LivesRemaining;
                    break;
                }
            }

            IndividualLivesLeft.Add(new FighterSurvivalInfo()
            {
                Fighter = fighter,
                LivesRemaining = lifeCount
            });

            return lifeCount;
        }

        private void UpdateTeamLivesLeft(GameWorld world)
        {
            TeamLivesLeft.Count = 0;

            DynamicArray<Player> players = world.Players;
            for (int i = 0; i < players.Count; i++)
            {
                Player player = players[i];
                if (player == null || !player.bEnabled)
                    continue;
                Fighter playerFighter = player.Fighter;
                if (playerFighter == null)
                    continue;
                int playerTeam = playerFighter.GetTeam();
                // Grows the list so that the team index is valid. For example, the first fighter
                // on team 2 turns an empty list into [0,0,0] before adding its lives.
                while (TeamLivesLeft.Count <= playerTeam)
                {
                    TeamLivesLeft.Add(0);
                }

                // Negative life counts are clamped to zero so they cannot reduce the team total.
                TeamLivesLeft[playerTeam] += Math.Max(0, GetLivesLeft(playerFighter));
            }
        }
    }
}
