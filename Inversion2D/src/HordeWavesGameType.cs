using System;
using System.Linq;
using GameWork;
using Microsoft.Xna.Framework;
using GameWork.Graphics;
using GameWork.Localization;
using GameWork.UI;
using GameWork.NetWork;
using Inversion2D.GameLaunching;

namespace Inversion2D
{
    public abstract class HordeWavesGameType : DeathmatchGameType
    {
        //needed throughout class
        protected int MaxSimultaneousHordeMembers;
        protected readonly int WaveCount;
        protected readonly int FirstWaveSize;
        protected readonly int WaveSizeIncrement;
        protected readonly float MinSpawningInterval;

        protected int NextSpawnIndex;
        protected int CurrentWaveSize;
        protected int NumSpawnedThisRound;
        protected int CurrentWaveIndex;
        protected double LastHordeSpawnTime;
        protected float WaveWarmupTimeRemaining;
        public DynamicArray<FighterController> HordeMembers = new DynamicArray<FighterController>(16);

        //ui
        ScreenTextControlProxy WaveText;
        public HordeWavesGameType(GameLaunchParameters launchParams, float minSpawningInterval) : base(launchParams)
        {
            FriendlyTeam = launchParams.GameOptions.FriendlyTeam;
            MaxSimultaneousHordeMembers = launchParams.GameOptions.MaxSimultaneousEnemies;
            WaveCount = launchParams.GameOptions.WaveCount;
            FirstWaveSize = launchParams.GameOptions.FirstWaveSize;
            WaveSizeIncrement = launchParams.GameOptions.WaveSizeIncrement;

            MinSpawningInterval = minSpawningInterval;

            // init text for displaying wave
            WaveText = new ScreenTextControlProxy(HUDScene);
            WaveText.bVisible = false;
            WaveText.bUIcoordinates = true;
            WaveText.TextBuilder = StringHelpers.BorrowStringBuilder();
            WaveText.Size = new Vector2(-1, 0.1f);
            WaveText.Location = new Vector2(0.5f, 0.5f);

            // float.MaxValue keeps Update in warmup mode until BeginRound resets the timer, so
            // nothing spawns before the round begins.
            WaveWarmupTimeRemaining = float.MaxValue;
        }
        public override void Destroy(GameWorld world)
        {
            base.Destroy(world);
            for (int i = 0; i < HordeMembers.Count; i++)
            {
                // The fighter is destroyed before its controller, and only if one was ever
                // attached.
                if(HordeMembers[i].Fighter != null)
                {
                    HordeMembers[i].Fighter.Destroy(world);
                }
                HordeMembers[i].Destroy();
            }
            // The pooled builder taken in the constructor goes back to the pool before the proxy
            // is destroyed.
            if (WaveText.TextBuilder != null)
            {
                StringHelpers.ReturnStringBuilder(WaveText.TextBuilder);
            }
            WaveText.Destroy();
        }

        /** hackish: assume that at first only enemies are in the game, so teams can't be set based on order in game */
        public virtual void SetCharacters(NetworkClient client, GameWorld world, DynamicArray<AICharacter> chars)
        {
            int teamCount = 2;
            // This assumes exactly two teams: the enemy team is whichever index the friendly team
            // is not.
            int enemyTeam = (FriendlyTeam + 1) % teamCount;
            //k, need a controller for each player
            for (int i = 0; i < chars.Count; i++)
            {
                AICharacter ch = chars[i];

                FighterControllerSettings hardSettings = ch.CharDef.ControllerSettings.Asset;

                // A controller without a network client gets the ID 0.
                HordeFighterController hfc = new HordeFighterController(client != null ? client.NetID : (short)0, world, hardSettings, ch, enemyTeam, FriendlyTeam);
                // Controllers are created disabled. They are only re-armed through EnableSpawning
                // when a round or wave begins.
                hfc.Disable();
                HordeMembers.Add(hfc);
            }
        }
        /** ASSUME that GameOptions have been loaded and will be kept constant throughout game */
        public override void BeginRound(GameWorld world, UserInterface UI)
        {
            base.BeginRound(world, UI);

            NextSpawnIndex = 0;
            CurrentWaveSize = FirstWaveSize;
            // BeginWave(world, 0) sets the wave index straight away. The -1 only covers the time
            // before that call.
            CurrentWaveIndex = -1;
            NumSpawnedThisRound = 0;
            LastHordeSpawnTime = 0;
            WaveWarmupTimeRemaining = 0;

            PickupSpawnSys.PickupSpawningInterval = 3.0f;

            //remove remaining horde members
            RemoveAllHordeFighters(world);
            //start spawning horde members
            for (int i = 0; i < HordeMembers.Count; i++)
            {
                // This assumes every member already has a Fighter, because BeginRound dereferences
                // it without a null check.
                HordeMembers[i].Fighter.BeginRound(world);
                HordeMembers[i].Brain.BeginRound(world);
                HordeMembers[i].EnableSpawning();
            }

            //display warmup/"game start" text before spawning the first wave
            BeginWave(world, 0);
        }
        protected virtual void BeginWave(GameWorld world, int waveIndex)
        {
            CurrentWaveIndex = waveIndex;
            NextSpawnIndex = 0;

            // Past the last wave, CurrentWaveIndex still moves forward and no warmup is set. This
            // leaves CurrentWaveSize from the previous wave with NextSpawnIndex at 0, so spawning
            // of that size continues.
            if (waveIndex >= WaveCount)
                return;

            // Wave size grows linearly but is limited to the number of controllers, because each
            // spawn needs a distinct HordeMembers entry. For example, with a first wave of 4, an
            // increment of 2 and 10 members, wave index 2 has min(8, 10) = 8 fighters.
            CurrentWaveSize = Math.Min(FirstWaveSize + WaveSizeIncrement * CurrentWaveIndex, HordeMembers.Count);

            //display warmup text before spawning first fighter
            WaveWarmupTimeRemaining = 5.0f;

            //set warmup text
            WaveText.TextBuilder.Clear();
            
            WaveText.TextBuilder.Append(LocalizationDatabase.GetLocalizedString("Wave"));
            WaveText.TextBuilder.Append(" ");
            WaveText.TextBuilder.Append(CurrentWaveIndex + 1);

            // HACK: make sure we kill all existing horde fighters in the event that this wasn't done at the end of the prev round
            RemoveAllHordeFighters(world);
            for (int i = 0; i < HordeMembers.Count; i++)
            {
                HordeMembers[i].EnableSpawning();
            }
        }

        public override void Update(GameWorld world, UserInterface UI, double currentTime, float deltaTime)
        {
            base.Update(world, UI, currentTime, deltaTime);
            if (bRoundEnded)
                return;

            // keep killing horde fighters while we are in warmup mode
            if (WaveWarmupTimeRemaining > 0)
            {
                // While the warmup lasts, any fighters left over are killed every frame and then
                // re-armed to spawn, so the wave starts from a clean state.
                RemoveAllHordeFighters(world);
                // keep respawning horde members while we are in warmup mode
                for (int i = 0; i < HordeMembers.Count; i++)
                {
                    this.HordeMembers[i].EnableSpawning();
                }
            }

            //enable/disable horde members as appropriate.  Do this first because some events casue them to update immediately.
            for (int i = 0; i < HordeMembers.Count; i++)
            {
                HordeMembers[i].Update(world, deltaTime);
            }

            //don't start killing/spawning fighters until game warmup text has finished
            WaveText.bVisible = false;
            // The wave countdown only runs once the round-start text is gone, so the two banners
            // never overlap and the first wave waits for both.
            if (WaveWarmupTimeRemaining > 0 && !RoundStartText.bVisible)
            {

                //fade out wave text, wave period is 2 seconds
                if (WaveWarmupTimeRemaining <= 3.0f)
                {
                    // t runs from 1 down to 0 over the last two seconds of warmup, and the banner
                    // stays hidden before that. The alpha peaks at t = 0.5, for example 5 - 10 *
                    // |0.5 - 0.5| = 5, clamped to 1, and it reaches 0 at t = 0 and t = 1, which
                    // gives a fade in, a hold, then a fade out.
                    float t = (WaveWarmupTimeRemaining - 1.0f) / 2.0f;
                    float alpha = MathHelper.Clamp(5.0f - 10.0f * Math.Abs(0.5f - t), 0.0f, 1.0f);
                    // Opacity is capped at 200 of 255, so even at its brightest the banner stays
                    // partly see-through.
                    byte alphaByte = (byte)MiscMath.Clamp(alpha * 200, 0, 200);
                    WaveText.Color = new Color((byte)255, (byte)255, (byte)255, alphaByte);
                    WaveText.bVisible = true;
                }
                WaveWarmupTimeRemaining = Math.Max(WaveWarmupTimeRemaining - deltaTime, 0);
                return;
            }

            int numCurrentlyLiving= CountLivingHordeMembers(world);
            int numToSpawn = GetRemainingWaveSpawnCount();

            // no more spawning for this round and no fighters left alive, time to go to the next wave!
            if (numCurrentlyLiving == 0 && numToSpawn == 0)
            {
                BeginWave(world, CurrentWaveIndex + 1);
                return;
            }

            // The gap between spawns shrinks as waves advance: with an interval of 6, wave index 0
            // waits 6 seconds, and wave index 2 waits 6 / 3 = 2 seconds.
            if (LastHordeSpawnTime < currentTime - MinSpawningInterval / (1 + CurrentWaveIndex) //enforce a min spawning time between spawns--this rule is ok to break when another fighter dies
                && WaveWarmupTimeRemaining <= 0
                && numToSpawn > 0 
                && numCurrentlyLiving < MaxSimultaneousHordeMembers)
                 {
                TrySpawnHordeMember(world, currentTime);
            }
        }
        #region Generic Helper Functions
        protected void RemoveAllHordeFighters(GameWorld world)
        {
            // 'script' commands are guaranteed to execute on next frame, so this call is safe
            world.TheArena.Script.KillAI(world);
        }
        protected int GetRemainingWaveSpawnCount()
        {
            return CurrentWaveSize - NextSpawnIndex;
        }
        public int GetRemainingWaveCount()
        {
            // Before the first wave this returns WaveCount + 1, because CurrentWaveIndex starts at
            // -1.
            return WaveCount - CurrentWaveIndex;
        }
        protected bool IsHordeMember(Fighter fighter)
        {
            for (int i = 0; i < HordeMembers.Count; i++)
            {
                if (HordeMembers[i].Fighter == fighter)
                    return true;
            }
            return false;
        }
        public int CountLivingHordeMembers(GameWorld world)
        {
            int teamCount = 0;

            DynamicArray<Fighter> allFighters = world.CollisionWorld.Fighters;

            for (int i = 0; i < HordeMembers.Count; i++)
            {
                FighterController ctrl = HordeMembers[i];

                if (IsHordeMember(ctrl.Fighter))
                {
                    //count a fighter as living also if it is queued but not spawned
                    if (ctrl.Fighter.IsAlive() || ctrl.IsSpawnQueued()) 
                    {
                        teamCount += 1;
                    }
                }
            }

            return teamCount;
        }
        private void TrySpawnHordeMember(GameWorld world, double currentTime)
        {
            // The modulo keeps the lookup in range even when NextSpawnIndex equals
            // HordeMembers.Count.
            FighterController fc = HordeMembers[NextSpawnIndex % HordeMembers.Count];
            Fighter fighter = fc.Fighter;

            SpawnPoint sp = FindHordeSpawnPoint(world, fighter);
            // When no spawn point is found, nothing is recorded, so the attempt is repeated on the
            // next frame.
            if (sp == null)
                return;

            fc.World = world;
            fc.EnqueueSpawn(sp, false);

            // EnqueueSpawn may not queue the spawn. In that case the index and timer stay as they
            // are, so the same member is tried again on a later frame.
            if (!fc.IsSpawnQueued())
                return;

            LastHordeSpawnTime = currentTime;
            
            // NextSpawnIndex stops at HordeMembers.Count, so the spawn index wraps through the
            // modulo and members are reused. This also caps GetRemainingWaveSpawnCount at
            // CurrentWaveSize - HordeMembers.Count, which is never above zero because
            // CurrentWaveSize is clamped to HordeMembers.Count.
            if (NextSpawnIndex < HordeMembers.Count) //keep this in bounds so that we continue to spawn the same members at each wave (not super useful atm, but prob will be useful for victory conditions later...)
                NextSpawnIndex += 1;

            NumSpawnedThisRound += 1;
        }
        /** find spawnpoint relative to a particular game type and fighter type
         *  (delegates logic to HordeGameType because we may not want to use same logic for each game type) */
        protected virtual SpawnPoint FindHordeSpawnPoint(GameWorld world, Fighter fighter)
        {
            return FindNextSpawnPoint(world, fighter, false); //for now want to make sure monsters don't spawn near the player characters
        }
        #endregion
        #region EndGame Handling
        public override GameType.WinnerDescription GetWinnerDescription(GameWorld world)
        {
            DynamicArray<Fighter> winners = GetWinners(world);

            // With no winners, a default description is returned instead of the custom message.
            if (winners.Count == 0)
                return new GameType.WinnerDescription();

            int numLivingPCs = 0;
            
            //lots of hardcoded coop game winning logic here

            for (int i = 0; i < world.Players.Count; i++)
            {
                Player plyr = world.Players[i];
                // Every friendly player is counted, whether or not that player is alive. The count
                // only chooses between the plural and singular message.
                if (plyr != null && plyr.GetTeam() == FriendlyTeam)
                    numLivingPCs += 1;
            }

            GameType.WinnerDescription desc = new WinnerDescription();

            desc.bMultipleNames = false;
            desc.bCustomMessage = true;


            if (winners[0].GetTeam() == FriendlyTeam)
            {
                if (numLivingPCs > 1)
                    desc.Text = "You_Won_Plural";
                else
                    desc.Text = "You_Won_Singular";
            }
            else
            {
                if (numLivingPCs > 1)
                    desc.Text = "You_Lost_Plural";
                else
                    desc.Text = "You_Lost_Singular";
            }
            return desc;
        }
        #endregion
        #region Hooks for Child Classes
        public abstract void OnPortalExit(GameWorld world, ExitPoint exitPoint, Fighter fighter);

        #endregion
    }
}
