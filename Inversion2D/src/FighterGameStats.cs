/*
 * Per-fighter statistics: kill, death, suicide and win counters, two timers, and lists of kill and
 * death records. FighterStatsCollection keeps one set for the current round and one for the whole
 * match. PropagateRoundToMatch adds a round's counters and records into the match set and zeroes
 * the match timers instead of summing them.
 */
using Microsoft.Xna.Framework;
using GameWork;
using GameWork.Collision;
using Inversion2D.Physics;

namespace Inversion2D
{
    public class FighterGameStats
    {
        public FighterGameStats()
        {
        }

        /// <summary>
        /// Both record lists start with room for 64 entries; Clear empties them by setting Count to
        /// 0.
        /// </summary>
        public DynamicArray<KillInfo> KillRecords = new DynamicArray<KillInfo>(64);
        public DynamicArray<KillInfo> DeathRecords = new DynamicArray<KillInfo>(64);

        public int KillCount;
        public int DeathCount;
        public int SuicideCount;
        public int WinCount;

        /// <summary>
        /// The time since the fighter took any damage, in seconds
        /// </summary>
        public float SecondsSinceDamage;

        /// <summary>
        /// The time that the fighter has been alive, in seconds
        /// </summary>
        public float SecondsAlive;

        /// <summary>
        /// Clear the FighterGameStats.
        /// </summary>
        public void Clear()
        {
            KillCount = 0;
            DeathCount = 0;
            SuicideCount = 0;
            WinCount = 0;

            SecondsSinceDamage = 0f;
            SecondsAlive = 0f;

            KillRecords.Count = 0;
            DeathRecords.Count = 0;
        }

        public struct KillInfo
        {
            /// <summary>
            /// Bundles the time of a kill, the network ids of killer and victim, and the damage
            /// event that caused it.
            /// </summary>
            public KillInfo(double timeOfDeath, ref DamageEvent dmgEvent, short killerNetID, short victimNetID)
            {
                TimeOfDeath = timeOfDeath;

                KillerNetID = killerNetID;
                VictimNetID = victimNetID;

                DamageEvent = dmgEvent;
            }

            public double TimeOfDeath;

            public short KillerNetID;
            public short VictimNetID;
            public DamageEvent DamageEvent;
        }
    }

    public class FighterStatsCollection
    {
        /// <summary>
        /// Adds the round into the match, so calling it twice for the same round counts that round
        /// twice; the round itself is left unchanged.
        /// </summary>
        public void PropagateRoundToMatch()
        {
            CurrentMatch.KillCount += CurrentRound.KillCount;
            CurrentMatch.DeathCount += CurrentRound.DeathCount;
            CurrentMatch.SuicideCount += CurrentRound.SuicideCount;
            CurrentMatch.WinCount += CurrentRound.WinCount;

            // The timers describe the current life and damage state, so the match copies are reset
            // rather than accumulated.
            CurrentMatch.SecondsSinceDamage = 0f;
            CurrentMatch.SecondsAlive = 0f;

            // Appends the round's records to the end of the match lists.
            CurrentMatch.KillRecords.Add(CurrentRound.KillRecords);
            CurrentMatch.DeathRecords.Add(CurrentRound.DeathRecords);
        }
        
        public FighterGameStats CurrentRound = new FighterGameStats();
        public FighterGameStats CurrentMatch = new FighterGameStats();
    }
}
