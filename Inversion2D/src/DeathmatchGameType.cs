/*
 * Runs the deathmatch-style round mode: per-frame simulation, HUD drawing, kill bookkeeping,
 * end-of-round summary and spawn-point choice. Update shows a projectile control reminder, drives
 * pickup spawning and grows the per-team kill lists. UpdateHUD gives the current leaders a glow,
 * refreshes each player's score text and corner portrait, and after the round ends steps the
 * ESummaryPhase machine. That machine moves winner portraits to the centre and reveals kill icons
 * one at a time. Glow state lives in the Flares and Glows lists, keyed by fighter and shared
 * between HighlightTopPlayers and HighlightFighters. Spawn queries advance one shared search
 * counter.
 */
using System;
using System.Collections.Generic;
using System.Text;
using GameWork;
using GameWork.Graphics;
using GameWork.Localization;
using GameWork.Threading;
using GameWork.Threading.Messages;
using GameWork.Types;
using GameWork.UI;
using Inversion2D.GameLaunching;
using Inversion2D.Physics;
using Microsoft.Xna.Framework;
using Steamworks;

namespace Inversion2D
{

    /// <summary>
    /// Holds per-round, HUD and glow state and overrides the GameType hooks for rules, round start
    /// and end, kills, spawns, updates and teardown; most HUD arrays are indexed by player index 0
    /// to 3.
    /// </summary>
    public class DeathmatchGameType : GameType
    {
        /// <summary>
        /// DrawScorePortrait uses this layer plus 0, 1 and 2 for background, character and frame,
        /// and kill icons use plus 3. Winner portraits therefore start at plus 4, above every layer
        /// of an ordinary portrait.
        /// </summary>
        public const uint ScorePortraitBaseLayer = 6;
        public const uint WinnerScorePortraitBaseLayer = ScorePortraitBaseLayer + 4;
        /// <summary>
        /// Static, so it is shared by every instance and survives across game types; EndRound
        /// increments MatchesPlayed once per finished round.
        /// </summary>
        public static MultiplayerProgressData GameProgress = new MultiplayerProgressData();

        /// <summary>
        /// A value type. Copies taken with var HUD = IndividualScoreHUDs[pi] are separate, so
        /// changes such as NumScoringIconsDrawn must be written back to the array or made through a
        /// ref on Data.
        /// </summary>
        public struct ScoreHUDGraphics
        {
            public const string ScorePortraitSpriteSheet = "Characters/CharacterPucks";
            /// <summary>
            /// Shared by every HUD and by the kill icons; the first constructor call creates it and
            /// later calls reuse it.
            /// </summary>
            static public Material ScorePortraitFrameMaterial;

            /// <summary>
            /// Each HUD needs its own instance because DrawScorePortrait rewrites this material's
            /// replacement colours just before every draw.
            /// </summary>
            public Material ScorePortraitCharacterMaterial;

            /// <summary>
            /// The number of kill icons revealed on the last draw. DisplayScoringIcons compares the
            /// new count with it to decide whether to request the progress sound.
            /// </summary>
            public int NumScoringIconsDrawn;
            public ScreenTextControlProxy Score;

            /// <summary>
            /// Builds the score text proxy in UI coordinates with the "Lindsey" font, creates the
            /// shared frame material if it is missing, and gives this HUD its own character
            /// material.
            /// </summary>
            public ScoreHUDGraphics(Scene scene)
            {
                NumScoringIconsDrawn = 0;
                Score = new ScreenTextControlProxy(scene);
                Score.Name = "ScoreHUDGraphics";
                Score.bUIcoordinates = true;
                Score.Font = Fonts.GetFont("Lindsey");

                // Note that this loading isn't really async safe
                if (ScorePortraitFrameMaterial == null)
                {
                    // Opaque white ObjectColor lets the frame sprite draw in its own texture
                    // colours.
                    ScorePortraitFrameMaterial = new Material();
                    ScorePortraitFrameMaterial.Effect = "SpriteBatcher.fx";
                    ScorePortraitFrameMaterial.Technique = "TransparentNoInterpFlipbookTechnique";
                    ScorePortraitFrameMaterial.SetVectorParameter("ObjectColor", new Vector4(1, 1, 1, 1));
                }
                ScorePortraitCharacterMaterial = CreateScorePortraitMaterial();
            }

            /// <summary>
            /// All five colour pairs start as zero vectors, so nothing is recoloured until
            /// FighterVisualProperties.ApplyColorReplacements fills them for a character.
            /// </summary>
            static public Material CreateScorePortraitMaterial()
            {
                Material material = new Material("SpriteBatcher.fx", "TransparentColorReplacementNoInterpFlipbookTechnique");
                material.SetVectorParameter("ColorToReplace1", new Vector4(0, 0, 0, 0));
                material.SetVectorParameter("ReplacementColor1", new Vector4(0, 0, 0, 0));
                material.SetVectorParameter("ColorToReplace2", new Vector4(0, 0, 0, 0));
                material.SetVectorParameter("ReplacementColor2", new Vector4(0, 0, 0, 0));
                material.SetVectorParameter("ColorToReplace3", new Vector4(0, 0, 0, 0));
                material.SetVectorParameter("ReplacementColor3", new Vector4(0, 0, 0, 0));
                material.SetVectorParameter("ColorToReplace4", new Vector4(0, 0, 0, 0));
                material.SetVectorParameter("ReplacementColor4", new Vector4(0, 0, 0, 0));
                material.SetVectorParameter("ColorToReplace5", new Vector4(0, 0, 0, 0));
                material.SetVectorParameter("ReplacementColor5", new Vector4(0, 0, 0, 0));
                material.SetVectorParameter("ObjectColor", new Vector4(1, 1, 1, 1));
                return material;
            }

            /// <summary>
            /// Square edge of 0.13 used for corner portraits; winners are drawn at twice this and
            /// kill icons at half of it (2 * 0.13 * 0.25 = 0.065).
            /// </summary>
            static public Vector2 GetDefaultScorePortraitSize()
            {
                return new Vector2(0.13f);
            }

            /// <summary>
            /// Nulling Score after Destroy turns later Destroy, Hide and Show calls on this same
            /// copy into no-ops.
            /// </summary>
            public void Destroy()
            {
                if (Score != null)
                {
                    Score.Destroy();
                    Score = null;
                }
            }

            public void Hide()
            {
                if (Score != null)
                {
                    Score.bVisible = false;
                }
            }

            public void Show()
            {
                if (Score != null)
                {
                    Score.bVisible = true;
                }
            }
        };

        /// <summary>
        /// UpdateRoundSummary walks these in order: CenteringWinnnerScorePortraits,
        /// DisplayingScoringIcons, DisplayingMenu, MovingWinnerScorePortraitsBackHome, then None.
        /// BeginRound resets the phase to CenteringWinnnerScorePortraits.
        /// </summary>
        public enum ESummaryPhase
        {
            None,
            CenteringWinnnerScorePortraits,
            DisplayingScoringIcons,
            DisplayingMenu,
            MovingWinnerScorePortraitsBackHome,
        };

        /// <summary>
        /// A short-lived glow boost. GetFlareMagnitude turns it into 1 + Magnitude * sin(pi *
        /// progress), and UpdateGlowFlares drops it once StartTime + Duration has passed.
        /// </summary>
        protected struct GlowAnim
        {
            public Fighter Fighter;
            public double StartTime;
            public double Duration;
            public double Magnitude;
        };

        /// <summary>
        /// The steady glow of one fighter. HighlightTopPlayers removes every fighter's baseline and
        /// sets it again for the current leaders each time it reaches the glow step.
        /// </summary>
        protected struct GlowBaseline
        {
            public Fighter Fighter;
            public double Size;
            public double Alpha;
        };

        public const string DefaultVictoryStingSoundName = "Victory";
        /// <summary>
        /// Looped as music by PlayEndRoundSound when a campaign round is lost.
        /// </summary>
        public const string CampaignLossMusicFilename = "Origami Soul.wav";

        // Current state
        private GameLaunchParameters ComparisonParameters = new GameLaunchParameters();
        /// <summary>
        /// Indexed by player index. UpdateIndividualScoreText grows the array on demand and builds
        /// a HUD for any slot whose Score is still null.
        /// </summary>
        protected DynamicArray<ScoreHUDGraphics> IndividualScoreHUDs = new DynamicArray<ScoreHUDGraphics>();
        /// <summary>
        /// Filled by the first round-completion condition that reports leaders; compared with
        /// LastLeadingPlayers so that only newly leading players get an entry flare.
        /// </summary>
        protected DynamicArray<Player> LeadingPlayers = new DynamicArray<Player>(4);
        protected DynamicArray<Player> LastLeadingPlayers = new DynamicArray<Player>(4);
        /// <summary>
        /// BeginRound sets this to int.MaxValue, so the first comparison with a real
        /// points-to-completion value always counts as a change.
        /// </summary>
        protected int LastPointsToCompletion;
        /// <summary>
        /// Never reset. Each spawn query moves it forward, so the order in which spawn points are
        /// tried shifts between calls.
        /// </summary>
        protected int SpawnPointSearchStart;
        /// <summary>
        /// One kill list per team index. AllocateKillRecords grows it each Update so that
        /// RecordKill can index by the killer's team; BeginRound empties the lists but keeps them
        /// allocated.
        /// </summary>
        protected DynamicArray<DynamicArray<FighterGameStats.KillInfo>> TeamKillRecords = new DynamicArray<DynamicArray<FighterGameStats.KillInfo>>(4);
        /// <summary>
        /// Real time of the last HighlightFighters pass, used to limit passes to at most one per
        /// millisecond.
        /// </summary>
        protected double LastHighlightTime;
        protected DynamicArray<GlowAnim> Flares = new DynamicArray<GlowAnim>(4);
        protected DynamicArray<GlowBaseline> Glows = new DynamicArray<GlowBaseline>(4);
        public PickupSpawnDirector PickupSpawnSys;

        /// <summary>
        /// Size and alpha given to a fighter that has a flare but no baseline. The alpha becomes
        /// byte 19 (0.075 * 255 = 19.125).
        /// </summary>
        protected float DefaultGlowSize = 2.0f;
        protected float DefaultGlowAlpha = 0.075f;

        protected bool bDrawScoringIconsAfterRound = true;
        /// <summary>
        /// Accumulates seconds while the round is not active; BeginRound sets it back to zero.
        /// </summary>
        protected float IntermissionTime;
        /// <summary>
        /// Seconds spent in the current SummaryPhase; set to zero at each phase change.
        /// </summary>
        protected float SummaryPhaseTime;

        public ESummaryPhase SummaryPhase = ESummaryPhase.CenteringWinnnerScorePortraits;

        /// <summary>
        /// Set by DisplayScoringIcons when a new icon appears and cleared by UpdateRoundSummary
        /// once the sound has played, so each frame plays at most one sound.
        /// </summary>
        protected bool bPlayProgressSound;

        // Graphics wise-ness
        protected Material SpawnGlowMaterial;
        /// <summary>
        /// Additive, with ObjectColor alpha rewritten by HighlightTopPlayers each frame it reaches
        /// the glow step, so all leader glow sprites pulse together.
        /// </summary>
        protected Material LeaderGlowMaterial;

        /// <summary>
        /// Four borrowed builders, one per HUD slot, reused for score digits to avoid new strings;
        /// Destroy returns them to StringHelpers.
        /// </summary>
        protected DynamicArray<StringBuilder> IndividualScoreText = new DynamicArray<StringBuilder>();
        protected ScreenTextControlProxy ProjectileReminderText;
        /// <summary>
        /// Seconds without any shuriken use, and also seconds since the last reminder started,
        /// before a reminder may show again.
        /// </summary>
        protected double ProjectileReminderDelay = 60;
        /// <summary>
        /// Seconds the reminder stays up; it is also the fade period in UpdateProjectileReminder.
        /// </summary>
        protected double ProjectileReminderDuration = 7;
        protected ELanguageID CachedLanguage;
        protected double LastProjectileReminderTime;
        /// <summary>
        /// Starts at -1 so that the first animation period always picks a new random target.
        /// </summary>
        protected int LastProjectileReminderAnimationPeriodIndex = -1;
        protected Vector2 ProjectileReminderAnimationTarget;

        protected string VictoryStingSoundName = DefaultVictoryStingSoundName;





        /// <summary>
        /// Initialize runs after the base constructor, so HUDScene and LaunchParams set up there
        /// are available to it.
        /// </summary>
        public DeathmatchGameType(GameLaunchParameters launchParams)
            : base(launchParams)
        {
            Initialize();
        }

        private void Initialize()
        {
            // Intermission is set so that a finished arena leads to the summary screen handled by
            // UpdateRoundSummary.
            ArenaCompletedAction = EArenaCompletedAction.Intermission;
            CreateMaterials();
            AllocateScoreText();
            AllocateReminderText();
            PickupSpawnSys = new PickupSpawnDirector();
        }

        protected override GameRules CreateRules()
        {
            return new DeathmatchGameRules();
        }

        /// <summary>
        /// Both glows are additive sprite-batcher materials. Only the leader material gets an
        /// ObjectColor here, because HighlightTopPlayers later rewrites its alpha.
        /// </summary>
        private void CreateMaterials()
        {
            SpawnGlowMaterial = new Material();
            SpawnGlowMaterial.Effect = "SpriteBatcher.fx";
            SpawnGlowMaterial.Technique = "AdditiveTechnique";

            LeaderGlowMaterial = new Material();
            LeaderGlowMaterial.Effect = "SpriteBatcher.fx";
            LeaderGlowMaterial.Technique = "AdditiveTechnique";
            LeaderGlowMaterial.SetVectorParameter("ObjectColor", new Vector4(1));
        }

        /// <summary>
        /// Allocates exactly four builders, matching the four corners in
        /// GetDefaultScorePortraitLocation. UpdateScoreText indexes them by player index, so it
        /// relies on player indices below four.
        /// </summary>
        protected virtual void AllocateScoreText()
        {
            for (int i = 0; i < 4; ++i)
            {
                IndividualScoreText.Add(StringHelpers.BorrowStringBuilder());
            }
        }

        /// <summary>
        /// Equips a fighter with shurikens dealing 40 damage, melee weapons and one grenade
        /// launcher. The grenade fires every 0.5 seconds at speed 38 and explodes with radius 4 and
        /// no bounces.
        /// </summary>
        static public void InitFighterForMultiplayer(Fighter fighter)
        {
            fighter.InitShurikens();
            {
                ShootingWeapon ptr = fighter.Inventory.GetShootingWeapon("Shuriken");
                ((ProjectileWeaponTemplate)(ptr.Template)).Projectile.DefaultDamage = 40;
            }

            fighter.InitMeleeWeapons();
            var grenadeTemplate = new ProjectileWeaponTemplate("Grenade");
            fighter.InitGrenadeTemplate(grenadeTemplate, 0.75f, 0.9f);
            grenadeTemplate.TimeBetweenShots = 0.5f;
            grenadeTemplate.ProjectileSpeed = 38f;
            grenadeTemplate.Projectile.ExplosionRadius = 4.0f;
            // The explosion sprite edge is four times the radius (4 * 4 = 16), so the sprite spans
            // twice the blast diameter.
            grenadeTemplate.Projectile.ExplosionSprite.Size = new Vector2(grenadeTemplate.Projectile.ExplosionRadius * 4.0f);
            grenadeTemplate.Projectile.BounceCount = 0;

            var grenadeWeapon = new ProjectileWeapon(grenadeTemplate);
            fighter.Inventory.Grenades.Add(grenadeWeapon);
        }

        public override void OnPlayerAdded(GameWorld world, PlayerIndex playerIndex)
        {
            base.OnPlayerAdded(world, playerIndex);
        }

        /// <summary>
        /// Deactivates leftover projectiles and arena pickups once the next round is queued so they
        /// do not carry over; the arena check guards worlds that have no arena.
        /// </summary>
        public override void OnNextRoundQueued(GameWorld world)
        {
            base.OnNextRoundQueued(world);
            Arena.DeactivateObjects(world, world.Projectiles);
            if (world.TheArena != null)
            {
                Arena.DeactivateObjects(world, world.TheArena.Pickups);
            }
        }

        /// <summary>
        /// Resets all per-round HUD, glow and summary state after the base class starts the round.
        /// The kill lists are emptied but stay allocated, and LastPointsToCompletion goes back to
        /// int.MaxValue.
        /// </summary>
        public override void BeginRound(GameWorld world, UserInterface UI)
        {
            base.BeginRound(world, UI);

            LastLeadingPlayers.Count = 0;
            LeadingPlayers.Count = 0;
            LastPointsToCompletion = int.MaxValue;
            LastHighlightTime = 0;
            Flares.Count = 0;

            for (int i = 0; i < TeamKillRecords.Count; i++)
            {
                TeamKillRecords[i].Count = 0;
            }

            // Runs again at round end, so enabled fighters with no melee weapons are re-equipped
            // at both boundaries.
            EnsureFightersHaveMeleeWeapons(world);

            for (int i = 0; i < IndividualScoreHUDs.Count; ++i)
            {
                if (i < IndividualScoreHUDs.Count)
                {
                    // Writes through Data so that the struct stored in the array changes, not a
                    // copy.
                    IndividualScoreHUDs.Data[i].NumScoringIconsDrawn = 0;
                }
            }

            if (PickupSpawnSys != null)
            {
                PickupSpawnSys.BeginRound(world);
            }
            IntermissionTime = 0;
            SummaryPhase = ESummaryPhase.CenteringWinnnerScorePortraits;
            SummaryPhaseTime = 0;
            bPlayProgressSound = false;
        }

        /// <summary>
        /// Gives default melee weapons to enabled fighters whose melee list is empty; disabled
        /// players and null fighters are skipped.
        /// </summary>
        private static void EnsureFightersHaveMeleeWeapons(GameWorld world)
        {
            var players = world.Players;
            for (int i = 0; i < world.Players.Count; ++i)
            {
                var player = world.Players[i];
                if (player != null && player.bEnabled && player.Fighter != null)
                {
                    if (player.Fighter.Inventory.MeleeWeapons.Count == 0)
                    {
                        player.Fighter.InitMeleeWeapons();
                    }
                }
            }
        }

        /// <summary>
        /// After the base end-of-round work, plays the result sound, notifies commentary, awards
        /// achievements to human winners, re-equips melee weapons and updates the shared
        /// multiplayer progress.
        /// </summary>
        protected override void EndRound(WinnerDescription winnerDescription, DynamicArray<Fighter> winners, GameWorld world, UserInterface UI, double currentTime)
        {
            base.EndRound(winnerDescription, winners, world, UI, currentTime);
            PlayEndRoundSound();
            if (world.TheCommentaryMgr != null)
            {
                world.TheCommentaryMgr.OnEndRound(world, winners);
            }

            // Achievements
            bool bUsingDefaultParameters = AreLaunchParametersDefaultForGameTypeOrMoreChallenging(LaunchParams);
            {
                // Achievements are considered only when four players were present and actively
                // playing for the whole round.
                if (world.AreFourPlayersPresentAndActivelyPlayingTheEntireRound())
                {
                    for (int i = 0; i < winners.Count; ++i)
                    {
                        var fighter = winners[i];
                        // The as-cast yields null for winners that are not driven by a
                        // PlayerFighterController, so those winners are skipped together with AI
                        // players.
                        var controller = fighter.Controller as PlayerFighterController;
                        if (controller != null && !controller.IsAI())
                        {
                            // These two awards also need the launch parameters to be default or
                            // harder and the scoring mode to be LastManStanding.
                            if (bUsingDefaultParameters && EScoringMode.LastManStanding == LaunchParams.GameOptions.ScoringMode)
                            {
                                // Compares the currentTime argument with 45.
                                if (currentTime <= 45)
                                {
                                    AchievementManager.AwardAchievement((int)controller.Owner.PlayerID, 5);
                                }
                                if (fighter.Stats.CurrentRound.DeathCount == 0)
                                {
                                    AchievementManager.AwardAchievement((int)controller.Owner.PlayerID, 6);
                                }
                            }

                            // The award is given to a winner whose individual score under the
                            // LifeCountCondition, when one exists, is at least 9.
                            var lifeRule = Rules.FindCondition<LifeCountCondition>();
                            if (lifeRule != null)
                            {
                                int score = lifeRule.GetIndividualScore(fighter);
                                if (score >= 9)
                                {
                                    AchievementManager.AwardAchievement((int)controller.Owner.PlayerID, 9);
                                }
                            }
                        }
                    }
                }
            }
            EnsureFightersHaveMeleeWeapons(world);

            // Counts every round that ends. InfernoUnlocked becomes true on the fifth and stays
            // set by this code.
            ++GameProgress.MatchesPlayed;
            if (GameProgress.MatchesPlayed >= 5)
            {
                GameProgress.InfernoUnlocked = true;
            }

            // The save message is sent only up to and including the fifth match, the one that
            // unlocks Inferno; later rounds do not send it.
            if (GameProgress.MatchesPlayed <= 5)
            {
                ThreadMessage saveMpProgressMessage = new GenericMessage(
                    "SaveMpProgress",
                    null,
                    EThreadID.Simulation,
                    EThreadID.Simulation);
                // The message goes from the Simulation thread to the Simulation thread through the
                // message manager rather than saving inline.
                ThreadMessageManager.GetManager().SendMessage(saveMpProgressMessage);
            }
        }

        /// <summary>
        /// Outside a campaign every ending counts as a victory. In a campaign it counts only when
        /// the first winner is on FriendlyTeam; because &amp;&amp; binds tighter than ||, an empty
        /// Winners list in a campaign is a loss.
        /// </summary>
        protected void PlayEndRoundSound()
        {
            bool isVictory = !LaunchParams.bCampaign || Winners.Count > 0 && Winners[0].GetTeam() == FriendlyTeam;

            if (isVictory)
            {
                // A blank sting name means a victory plays nothing and leaves music unducked.
                if (!String.IsNullOrWhiteSpace(VictoryStingSoundName))
                {
                    GameWork.Audio.AudioSystem.PlaySound(VictoryStingSoundName, 1.0f, false);
                    GameWork.Audio.AudioSystem.StartMusicDucking(0, 4.0f);
                }
            }
            else
            {
                GameWork.Audio.AudioSystem.PlayMusic(CampaignLossMusicFilename, 1.0f, 0.1f, true);
            }
        }

        /// <summary>
        /// Runs base logic first, shows reminders only while the round is active and otherwise
        /// counts intermission time. Kill lists are grown every frame so that RecordKill always
        /// finds its team's slot.
        /// </summary>
        public override void Update(GameWorld world, UserInterface UI, double currentTime, float deltaTime)
        {
            base.Update(world, UI, currentTime, deltaTime);
            bool bRoundActive = IsRoundActive();
            if (bRoundActive)
            {
                CheckReminders(world);
            }
            else
            {
                IntermissionTime += deltaTime;
            }
            if (PickupSpawnSys != null)
            {
                // The pickup director receives bRoundActive and decides what to do between rounds.
                PickupSpawnSys.Update(world, currentTime, deltaTime, bRoundActive);
            }
            AllocateKillRecords(world);
        }

        /// <summary>
        /// Grows TeamKillRecords until every human and AI fighter's team index is valid. For
        /// example, a fighter on team 3 with a count of 1 adds three lists, each with capacity 64;
        /// existing lists are never shrunk.
        /// </summary>
        private void AllocateKillRecords(GameWorld world)
        {
            for (int i = 0; i < world.Players.Count; ++i)
            {
                var player = world.Players[i];
                if (player != null && player.Fighter != null)
                {
                    int team = player.Fighter.GetTeam();
                    while (team >= TeamKillRecords.Count)
                    {
                        TeamKillRecords.Add(new DynamicArray<FighterGameStats.KillInfo>(64));
                    }
                }
            }

            DynamicArray<Fighter> aiFighters = world.TheArena.AIFighters;
            for (int i = 0; i < aiFighters.Count; ++i)
            {
                int team = aiFighters[i].GetTeam();
                while (team >= TeamKillRecords.Count)
                {
                    TeamKillRecords.Add(new DynamicArray<FighterGameStats.KillInfo>(64));
                }
            }
        }

        /// <summary>
        /// Creates the hidden, fully transparent reminder text near the bottom of the HUD. With
        /// safe-zone border b, Y is 1 - b - 0.05 * 0.6 = 0.97 - b, and X is 0.5 - 0.05.
        /// </summary>
        private void AllocateReminderText()
        {
            ProjectileReminderText = new ScreenTextControlProxy(HUDScene);
            ProjectileReminderText.bVisible = false;
            ProjectileReminderText.bUIcoordinates = true;
            ProjectileReminderText.Color = new Color(255, 255, 255, 0);
            ProjectileReminderText.Size = new Vector2(-1, 0.05f);
            float border = ProjectileReminderText.Size.Y;
            float safeZoneBorder = EngineGlobalSettings.GraphicsSettings.GetSafeZoneBorder();
            ProjectileReminderText.Location = new Vector2(0.5f - border,
                1.0f - safeZoneBorder - ProjectileReminderText.Size.Y * 0.6f);
            ProjectileReminderText.Justification = EImageAlignment.TopLeft;

            SetProjectileReminderText();
        }

        /// <summary>
        /// Stores the language the text was built in, so that CheckProjectileReminder can rebuild
        /// it when the language changes.
        /// </summary>
        private void SetProjectileReminderText()
        {
            ProjectileReminderText.Text = LocalizationDatabase.GetLocalizedString("Throw/Aim Projectile") + ": " + LocalizationDatabase.GetLocalizedString("Right Stick");
            CachedLanguage = LocalizationDatabase.CurrentLanguage;
        }

        private void CheckReminders(GameWorld world)
        {
            CheckProjectileReminder(world);
        }

        /// <summary>
        /// Shows the shuriken control reminder after a long stretch without throws, keeps a visible
        /// reminder up for ProjectileReminderDuration, and animates it while it is shown.
        /// </summary>
        private void CheckProjectileReminder(GameWorld world)
        {
            if (ProjectileReminderText.bVisible)
            {
                // LastProjectileReminderTime is the time the reminder appeared, so this is how
                // long it has been on screen.
                double deltaTime = world.CurrentTime - LastProjectileReminderTime;
                if (deltaTime >= ProjectileReminderDuration)
                {
                    ProjectileReminderText.bVisible = false;
                }
                else
                {
                    UpdateProjectileReminder(world);
                }
            }
            else
            {
                double lastProjectileUseTime = 0;
                bool bHumanPlayerIsActive = false;
                // After the round ends, or when players start with no scissors, both times are
                // pinned to now. That keeps the delay checks below from ever passing in those
                // cases.
                if (bRoundEnded || world.TheGameType.LaunchParams.GameOptions.StartingScissorsCount == 0)
                {
                    lastProjectileUseTime = world.CurrentTime;
                    LastProjectileReminderTime = lastProjectileUseTime;
                }
                else
                {
                    var players = world.Players;
                    for (int i = 0; i < players.Count; ++i)
                    {
                        var player = players[i];
                        if (player != null && player.bEnabled)
                        {
                            var fighter = player.Fighter;
                            if (fighter != null)
                            {
                                var shurikens = fighter.Inventory.GetShootingWeapon("Shuriken");
                                if (shurikens != null)
                                {
                                    // Takes the latest shuriken use across all enabled players, so
                                    // a throw by anyone, AI included, postpones the reminder.
                                    lastProjectileUseTime = Math.Max(lastProjectileUseTime,
                                        shurikens.LastUseTime);
                                    // Only a living human with shurikens lets the reminder show;
                                    // the time itself is still gathered from AI players.
                                    if (fighter.IsAlive() && !player.IsAI())
                                    {
                                        bHumanPlayerIsActive = true;
                                    }
                                }
                            }
                        }
                    }
                }

                // Example: the last throw at 100 s and now at 161 s gives 61 s, which exceeds the
                // 60 s delay.
                double deltaTime = world.CurrentTime - lastProjectileUseTime;
                if (bHumanPlayerIsActive && deltaTime > ProjectileReminderDelay)
                {
                    // Measured from when the previous reminder started, so reminders are at least
                    // 60 s apart even while nobody throws.
                    double timeSinceLastReminderEnd = world.CurrentTime - LastProjectileReminderTime;
                    if (timeSinceLastReminderEnd > ProjectileReminderDelay)
                    {
                        LastProjectileReminderTime = world.CurrentTime;
                        ProjectileReminderText.bVisible = true;
                        // Alpha restarts at 0 because UpdateProjectileReminder fades it in along a
                        // sine curve.
                        ProjectileReminderText.Color.A = 0;
                        if (world.TheCommentaryMgr != null)
                        {
                            world.TheCommentaryMgr.OnProjectileReminder(world);
                        }
                    }
                }

                // Rebuilds the text when the player switched language after it was last set; this
                // is checked only once the reminder is visible.
                if (ProjectileReminderText.bVisible && CachedLanguage != LocalizationDatabase.CurrentLanguage)
                {
                    SetProjectileReminderText();
                }
            }
        }

        /// <summary>
        /// Fades the reminder text and draws an animated right-stick glyph beside it that darts to
        /// a random nearby spot and back twice a second.
        /// </summary>
        private void UpdateProjectileReminder(GameWorld world)
        {
            var camera = HUDScene.GetCameraControlProxy(0);
            var resolution = camera.GetResolution();
            double oneOverDuration = 1 / ProjectileReminderDuration;
            // Time since the reminder appeared, as a fraction of its duration: 0 at the start and
            // 1 at the end.
            double deltaTimeNormalized = (world.CurrentTime - LastProjectileReminderTime) * oneOverDuration;
            // sin(pi * t) rises from 0 to 1 at mid-duration and back to 0. For example, 3.5 s into
            // 7 s gives 1, so alpha is 255.
            double fade = Math.Sin(deltaTimeNormalized * Math.PI);
            int alpha = MiscMath.Clamp((int)(fade * 255), 0, 255);
            Color defaultColor = ProjectileReminderText.Color;
            // The text uses three quarters of the fade alpha (255 becomes 191) and the glyph uses
            // the full value.
            ProjectileReminderText.Color.A = (byte)(alpha * 3/4);
            defaultColor.A = (byte)(alpha);

            var boxSize = new Vector2(0.1f);
            var boxCenter = boxSize * 0.5f;
            // The glyph box edge is 0.1, so this is 0.09 + 0.05 = 0.14, the farthest extent the
            // animation is allowed.
            Vector2 animationMaxSize = boxSize * 0.9f + boxCenter;
            float safeZoneBorder = EngineGlobalSettings.GraphicsSettings.GetSafeZoneBorder();
            // Raises the text so that the moving glyph stays above the safe-zone border: Y = 1 - b
            // - 0.084.
            ProjectileReminderText.Location.Y = 1.0f - safeZoneBorder - 0.6f * animationMaxSize.Y;
            var amountToAnimate = ProjectileReminderText.GetSizeOnScreen(resolution);

            Vector2 defaultProjectileReminderText;
            // Places the glyph's rest position to the right of the text: the text X plus half of
            // the text width plus 0.14.
            defaultProjectileReminderText.X = ProjectileReminderText.Location.X + 0.5f * (amountToAnimate.X + animationMaxSize.X);
            defaultProjectileReminderText.Y = ProjectileReminderText.Location.Y;
            // DrawSprite takes absolute HUD coordinates, while the position so far is normalized.
            defaultProjectileReminderText = GraphicsHelpers.HUDNormalizedCoordsToAbsoluteCoords(defaultProjectileReminderText, camera);
            var defaultRightStickPos = defaultProjectileReminderText;
            var period = world.CurrentTime - LastProjectileReminderTime;
            var maxMovesPerSecond = 2;
            var periodSeconds = 1.0 / maxMovesPerSecond;
            // Each half-second period gets an index. At 1.3 s the index is 2 and the remainder 0.3
            // s becomes 0.6 of the period.
            int periodIndex = (int)(period / periodSeconds);
            var periodMoveAllotment = period - periodIndex * periodSeconds;
            periodMoveAllotment /= periodSeconds;

            Vector2 from, to;
            // Multiplying by 4 ends the move in the first quarter of the period (0.125 s); the
            // glyph then holds still. For example, 0.6 * 4 = 2.4 is clamped to 1.
            var moveRatio = MiscMath.Clamp(periodMoveAllotment * 4, 0.0, 1.0);
            // Even periods move from rest out to a target, and odd periods move from that target
            // back to rest.
            if (periodIndex % 2 == 0)
            {
                from = defaultRightStickPos;

                // A new target is picked only on the first frame of an even period, so it stays
                // fixed for that whole outward move.
                if (periodIndex != LastProjectileReminderAnimationPeriodIndex)
                {
                    Vector2 randomDir = new Vector2((float)MiscMath.NonDeterministicRandDouble(-1, 1),
                        (float)MiscMath.NonDeterministicRandDouble(-1, 1));
                    // The random offset is up to 0.05 along each axis, half of the glyph box.
                    ProjectileReminderAnimationTarget = from + boxCenter * randomDir;
                }
                to = ProjectileReminderAnimationTarget;
            }
            else
            {
                from = ProjectileReminderAnimationTarget;
                to = defaultRightStickPos;
            }
            // Recorded every frame, so the next even period is seen as new exactly once.
            LastProjectileReminderAnimationPeriodIndex = periodIndex;
            defaultProjectileReminderText = Vector2.Lerp(from, to, (float) moveRatio);

            string projectileReminderText = LocalizationDatabase.GetLocalizedString("^RightThumbstick");

            HUDScene.SpriteBatcher.DrawSprite(null, projectileReminderText, 16, RenderCamera.ERenderPass.Regular,
                defaultProjectileReminderText, boxSize, new Vector2(1, 0), defaultColor, new Vector4());
        }

        protected override void OnSpawn_Impl(GameWorld world, Fighter fighter)
        {
            base.OnSpawn_Impl(world, fighter);
        }

        /// <summary>
        /// The base class awards points first. The kill is then logged under the fighter that owns
        /// the damage source, for example the thrower of a projectile.
        /// </summary>
        protected override void OnKill_Impl(GameWorld world, Fighter victim, ref DamageEvent dmgEvent)
        {
            // Let Base class award points
            base.OnKill_Impl(world, victim, ref dmgEvent);
            var respinsibleFighter = Fighter.GetOwningFighter(dmgEvent.Source);
            RecordKill(world.CurrentTime, respinsibleFighter, victim, ref dmgEvent);
        }

        /// <summary>
        /// Kills with no source, or whose source has no owning fighter, are not logged. Otherwise
        /// the entry is appended to the killer team's list, which AllocateKillRecords must already
        /// have created.
        /// </summary>
        private void RecordKill(double time, ScriptableObject killer, Fighter victim, ref DamageEvent dmgEvent)
        {
            if (killer == null)
            {
                return;
            }
            var killerFighter = Fighter.GetOwningFighter(killer);
            if (killerFighter == null)
            {
                return;
            }

            var killProperties = new FighterGameStats.KillInfo(time, ref dmgEvent, killerFighter.NetID, victim.NetID);
            TeamKillRecords[killerFighter.GetTeam()].Add(killProperties);
        }

        /// <summary>
        /// Finds the current leaders, starts entry flares for new ones, sets a pulsing,
        /// speed-scaled glow baseline on each leader, draws the glows and expires finished flares.
        /// Called from UpdateHUD every frame.
        /// </summary>
        public virtual void HighlightTopPlayers(GameWorld world, double currentSimTime, double currentRealTime)
        {
            LeadingPlayers.Count = 0;

            // Conditions are asked in order, and the first one that reports any leader decides the
            // list.
            for (int i = 0; i < Rules.RoundCompletionConditions.Count; ++i)
            {
                var cond = Rules.RoundCompletionConditions[i];
                cond.GetLeadingPlayers(world, LeadingPlayers);
                if (LeadingPlayers.Count > 0)
                {
                    break;
                }
            }

            for (int i = 0; i < LeadingPlayers.Count; i++)
            {
                var leader = LeadingPlayers[i];
                // A leader missing from last frame's list gets a 0.5 s flare of magnitude 1,
                // peaking at twice the glow size.
                if (ArrayHelpers.FindUniqueReference(LastLeadingPlayers, leader) < 0)
                {
                    SetGlowFlare(leader.Fighter, currentRealTime, 500 / 1000f, 1);
                }
            }

            int pointsToCompletion = Rules.GetPointsToCompletion(world, currentSimTime);
            float completionPercentage = Rules.GetCompletionPercentage(world, currentSimTime);

            // When a KingTimeCondition exists, the method returns here, so the glow, flare expiry
            // and leader bookkeeping below do not run in that mode.
            bool bIsKingliness = Rules.FindCondition<KingTimeCondition>() != null;
            if (bIsKingliness)
            {
                return;
            }


            float pingMinAmount, pingMaxAmount;
            float rate = 2.0f;
            if (bIsKingliness)
            {
                pingMinAmount = 0.05f;
                pingMaxAmount = 0.1f;
                rate = 3;
            }
            else if (pointsToCompletion < 2)
            {
                // Have one exception for last points
                pingMinAmount = 0.03f;
                pingMaxAmount = pingMinAmount;
            }
            else
            {
                // Glow strength grows with match progress: 0.01 at 0 %, 0.02 at 50 % and 0.03 at
                // 100 %.
                pingMinAmount = MiscMath.Lerp(0.01f, 0.03f, completionPercentage);
                pingMaxAmount = pingMinAmount;
            }

            float pingSpeed;
            // Close to the end the pulse runs at 2 * 5 = 10 rad/s. Otherwise it is still until 50
            // % completion, then speeds up, for example (0.75 - 0.5) * 2 * 5 = 2.5 rad/s at 75 %.
            if (pointsToCompletion < 2)
            {
                pingSpeed = 2.0f;
            }
            else
            {
                if (bIsKingliness)
                {
                    pingSpeed = 0;
                }
                else
                {
                    pingSpeed = MiscMath.Clamp((completionPercentage - 0.5f) * rate, 0, 1);
                }
            }
            pingSpeed *= 5;

            // Maps the sine from -1..1 to 0..1 so that it can blend between the two ping bounds.
            float ping = 0.5f * (1 + (float)Math.Sin(currentRealTime * pingSpeed));
            float pingAmount = MiscMath.Lerp(pingMinAmount, pingMaxAmount, ping);

            float pingAmtCommons;
            float pingAmtLargestGlow;
            // With fewer than 2 points left, the pulse drives the shared material alpha and the
            // baseline stays at full strength; before that the roles are swapped.
            if (pointsToCompletion < 2)
            {
                pingAmtCommons = pingAmount;
                pingAmtLargestGlow = 1;
            }
            else
            {
                pingAmtCommons = 1;
                pingAmtLargestGlow = pingAmount;
            }

            {
                LeaderGlowMaterial.SetVectorParameter("ObjectColor",
                    new Vector4(1,
                    1,
                    1,
                    1 * pingAmtCommons));
            }

            // With fewer than 3 points left, every change in points-to-completion flares all
            // leaders for 0.75 s. The magnitude is 1, or 2 with fewer than 2 points left, so glows
            // peak at 2x or 3x size.
            if (pointsToCompletion < 3)
            {
                const double timeTillGlowFade = 750.0 / 1000;
                // First kill
                double maxDuration = 1000.0 / 1000;
                if (pointsToCompletion < 2)
                {
                    maxDuration = 2000.0 / 1000;
                }

                if (LastPointsToCompletion != pointsToCompletion)
                {
                    for (int i = 0; i < LeadingPlayers.Count; ++i)
                    {
                        var leader = LeadingPlayers[i];
                        SetGlowFlare(leader.Fighter, currentRealTime, timeTillGlowFade, maxDuration);
                    }
                }
            }

            // Clears every fighter's baseline first, so only the current leaders hold one after
            // the loop.
            for (int i = 0; i < world.CollisionWorld.Fighters.Count; ++i)
            {
                RemoveGlowBaseline(world.CollisionWorld.Fighters[i]);
            }
            for (int i = 0; i < LeadingPlayers.Count; ++i)
            {
                var leader = LeadingPlayers[i];
                float amt = pingAmtLargestGlow;
                if (leader.Fighter != null)
                {
                    Vector2 horzVelocity = leader.Fighter.Velocity2D;
                    if (leader.Fighter.GroundState == Fighter.EGroundInteractionState.Running)
                    {
                        // While running, the velocity component along gravity is removed, so only
                        // motion across the ground counts as thrust.
                        horzVelocity -= leader.Fighter.GravityDirection * Vector2.Dot(horzVelocity, leader.Fighter.GravityDirection);
                    }
                    // Speed as a fraction of run speed: 0 when standing and 1 at full run.
                    float thrustAmount = horzVelocity.Length() / leader.Fighter.Controller.Settings.RunSpeed;

                    float maxAmt = amt;
                    float minAmt = amt * 0.5f;
                    // A standing leader glows at half strength and a full-speed runner at full
                    // strength.
                    amt = MiscMath.Lerp(minAmt, maxAmt, thrustAmount);
                    // The baseline size is the rate (2.0) and its alpha is the thrust-scaled
                    // amount.
                    SetGlowBaseline(leader.Fighter, rate, amt);
                }
            }

            HighlightFighters(world, currentSimTime);

            // Saves this frame's leaders for the next frame's new-leader check, then empties
            // LeadingPlayers.
            LastLeadingPlayers.Count = 0;
            LastLeadingPlayers.Add(LeadingPlayers);
            LeadingPlayers.Count = 0;

            LastPointsToCompletion = pointsToCompletion;

            // Runs after drawing, so a flare is still drawn on the frame in which it expires.
            UpdateGlowFlares(currentRealTime);
        }

        /// <summary>
        /// Spawns glow sprites for every fighter with a baseline or a flare. Nothing is drawn when
        /// glows are off in the graphics settings and not forced, or when less than a millisecond
        /// has passed since the last pass.
        /// </summary>
        protected void HighlightFighters(GameWorld world, double currentRealTime)
        {
            if (!((GameGraphicsSettings)EngineGlobalSettings.GraphicsSettings).ShowGlows && !bForceGlows)
            {
                return;
            }

            if (currentRealTime < LastHighlightTime + 1.0f/1000)
            {
                return;
            }

            var fighters = world.CollisionWorld.Fighters;
            for (int fighterIndex = 0; fighterIndex < fighters.Count; ++fighterIndex)
            {
                Fighter fighter = fighters[fighterIndex];
                double size, alpha;
                if (GetGlowBaseline(fighter, out size, out alpha))
                {
                    // The baseline size is multiplied by the flare factor, which is 1 when the
                    // fighter has no active flare.
                    double flareMagnitude = size * GetFlareMagnitude(fighter, currentRealTime);
                    var highlightColor = fighter.CharacterDef.Asset.Visuals.Asset.Color;
                    // Baseline alpha is 0..1 and is converted to a byte, for example 0.02 becomes
                    // 5.
                    highlightColor.A = (byte)MiscMath.Clamp(alpha * 255, 0, 255);
                    HighlightFighter(fighter, world.CurrentTime, (float)flareMagnitude, highlightColor);
                }
                else if (HasFlare(fighter))
                {
                    double flareMagnitude = DefaultGlowSize * GetFlareMagnitude(fighter, currentRealTime);
                    var highlightColor = fighter.CharacterDef.Asset.Visuals.Asset.Color;
                    highlightColor.A = (byte)MiscMath.Clamp(DefaultGlowAlpha * 255, 0, 255);
                    HighlightFighter(fighter, world.CurrentTime, (float)flareMagnitude, highlightColor);
                }
            }
            LastHighlightTime = currentRealTime;
        }

        /// <summary>
        /// Spawns one short-lived glow sprite behind a living fighter, throttled so that faint or
        /// slow fighters emit sprites less often. It returns the sprite, or null when nothing was
        /// spawned.
        /// </summary>
        protected Sprite2DAnimating HighlightFighter(Fighter fighter, double currentTime, float highlightSize, Color highlightColor)
        {
            if (!fighter.IsAlive())
            {
                return null;
            }

            float fighterSpeed = fighter.Velocity.Length();
            // Uses integer division. Alpha 19 gives 255 / 20 = 12, and at speed 6 or less that is
            // 12 * 0.002 = 0.024 s; alpha 0 gives 255 * 0.002 = 0.51 s. Speeds above 6 shorten the
            // spacing.
            double maxDuration = 1.0f * (255 / (highlightColor.A + 1)) / Math.Max(fighterSpeed - 5, 1) * 0.002f;

            double MS_60hz = 0.0166666666;
            double minDuration = 0.01666f;
            // Spacing in 60 Hz ticks, at least 1. For example, 0.024 / 0.01666 gives 1 (every
            // tick) and 0.51 / 0.01666 gives 30.
            int spawnInterval = Math.Max((int)(maxDuration / minDuration), 1);
            // The sprite spawns only on ticks that divide evenly by the interval, so the throttle
            // needs no stored state.
            int i = (int)(currentTime / MS_60hz);
            if ((i % spawnInterval) != 0)
            {
                return null;
            }


            // The sprite is shifted half the fighter's height against gravity and drawn two layers
            // below the fighter layer, so it sits behind the fighter.
            var vfx_location = fighter.Location - fighter.GravityDirection * (fighter.PhysicalSize.Y * 0.5f);
            float vfx_size = fighter.PhysicalSize.Y * 1.00f;
            var vfx_origin = vfx_location;
            float duration = 0.3f;

            Sprite2DAnimating vfx = fighter.Scene.SpawnAnimatingSprite(vfx_origin, new Vector2(vfx_size * highlightSize), fighter.Right,
                RenderCamera.ERenderPass.Regular, fighter.World.TheArena.Properties.FighterLayer - 2,
                LeaderGlowMaterial,
                "FX/SpawnGlow01", highlightColor, duration, false, 1, 1);
            return vfx;
        }

        /// <summary>
        /// Keeps at most one flare per fighter. Calling it again replaces the fighter's entry and
        /// restarts its timing.
        /// </summary>
        public void SetGlowFlare(Fighter fighter, double currentTime, double duration, double magnitude)
        {
            GlowAnim flare;
            flare = new GlowAnim();
            flare.Fighter = fighter;
            flare.StartTime = currentTime;
            flare.Duration = duration;
            flare.Magnitude = magnitude;

            for (int i = 0; i < Flares.Count; ++i)
            {
                if (fighter == Flares[i].Fighter)
                {
                    Flares[i] = flare;
                    return;
                }
            }

            Flares.Add(flare);
        }

        /// <summary>
        /// Removes each flare whose end time has passed. The --i re-examines the same slot after
        /// the removal so that no entry is skipped.
        /// </summary>
        protected void UpdateGlowFlares(double currentTime)
        {
            for (int i = 0; i < Flares.Count; ++i)
            {
                if (currentTime > Flares[i].StartTime + Flares[i].Duration)
                {
                    Flares.Remove(i);
                    --i;
                }
            }
        }

        protected bool HasFlare(Fighter fighter)
        {
            for (int i = 0; i < Flares.Count; ++i)
            {
                if (fighter == Flares[i].Fighter)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Scales glow size by 1 + Magnitude * sin(pi * progress). At half the duration with
        /// magnitude 1 this gives 2; a fighter without a flare gets 1.
        /// </summary>
        protected double GetFlareMagnitude(Fighter fighter, double currentTime)
        {
            for (int i = 0; i < Flares.Count; ++i)
            {
                if (fighter == Flares[i].Fighter)
                {
                    double progress = (currentTime - Flares[i].StartTime) / Flares[i].Duration;
                    double contribution = Math.Sin(progress * Math.PI);
                    double result = 1.0 + Flares[i].Magnitude * contribution;
                    return result;
                }
            }

            return 1.0;
        }

        /// <summary>
        /// Replaces the fighter's existing baseline or adds one, keeping a single entry per
        /// fighter.
        /// </summary>
        public void SetGlowBaseline(Fighter fighter, double size, double alpha)
        {
            GlowBaseline baseline;
            baseline = new GlowBaseline();
            baseline.Fighter = fighter;
            baseline.Size = size;
            baseline.Alpha = alpha;

            for (int i = 0; i < Glows.Count; ++i)
            {
                if (fighter == Glows[i].Fighter)
                {
                    Glows[i] = baseline;
                    return;
                }
            }

            Glows.Add(baseline);
        }

        /// <summary>
        /// Returns false with zeroed outputs when the fighter has no baseline; HighlightFighters
        /// then falls back to the flare defaults.
        /// </summary>
        public bool GetGlowBaseline(Fighter fighter, out double size, out double alpha)
        {
            for (int i = 0; i < Glows.Count; ++i)
            {
                if (fighter == Glows[i].Fighter)
                {
                    size = Glows[i].Size;
                    alpha = Glows[i].Alpha;
                    return true;
                }
            }

            size = 0;
            alpha = 0;
            return false;
        }

        public void RemoveGlowBaseline(Fighter fighter)
        {
            for (int i = 0; i < Glows.Count; ++i)
            {
                if (fighter == Glows[i].Fighter)
                {
                    Glows.Remove(i);
                    return;
                }
            }
        }





        /// <summary>
        /// Team of the first entry in GetWinners, so at least one winner must exist when this is
        /// called.
        /// </summary>
        protected virtual int GetWinningTeam(GameWorld world)
        {
            var winners = GetWinners(world);
            return winners[0].GetTeam();
        }

        /// <summary>
        /// Per-frame HUD entry: leader glows, score texts, then either the end-of-round summary or
        /// the in-game corner portraits when the HUD is visible.
        /// </summary>
        public override void UpdateHUD(GameWorld world, bool bVisible, double currentSimTime, double currentRealTime, float deltaTime)
        {
            base.UpdateHUD(world, bVisible, currentSimTime, currentRealTime, deltaTime);

            HighlightTopPlayers(world, currentSimTime, currentRealTime);

            var players = world.Players;
            UpdateIndividualScoreText(players, bVisible);

            if (bRoundEnded)
            {
                UpdateRoundSummary(HUDScene, world, deltaTime, bVisible);
            }
            else
            {
                if (bVisible)
                {
                    DrawScorePortraitsForInProgressGame(players);
                }
            }
        }

        /// <summary>
        /// For each player slot, hides the HUD when there is no enabled player with a fighter;
        /// otherwise creates the HUD if needed, shows it, and sets the score digits and colour from
        /// the character's puck.
        /// </summary>
        protected void UpdateIndividualScoreText(DynamicArray<Player> players, bool bVisible)
        {
            for (int pi = 0; pi < players.Count; ++pi)
            {
                var player = players[pi];
                if (player == null || player.Fighter == null || !player.bEnabled)
                {
                    // No player for this hud index, hide existing player HUD
                    if (IndividualScoreHUDs.Count > pi)
                    {
                        var HUD = IndividualScoreHUDs[pi];
                        HUD.Hide();
                    }
                }
                else
                {
                    // There is a player for this HUD index, display it
                    if (IndividualScoreHUDs.Count <= pi)
                    {
                        // Growing Count creates default structs whose Score is null, and the next
                        // check builds those HUDs.
                        IndividualScoreHUDs.Count = pi + 1;
                    }
                    if (IndividualScoreHUDs[pi].Score == null)
                    {
                        IndividualScoreHUDs[pi] = new ScoreHUDGraphics(HUDScene);
                    }
                    IndividualScoreHUDs[pi].Show();

                    var HUD = IndividualScoreHUDs[pi];
                    var text = HUD.Score;
                    var score = Rules.GetIndividualScore(player.Fighter);
                    UpdateScoreText(pi, score, bVisible);

                    var visuals = player.Fighter.CharacterDef.Asset.Visuals.Asset;
                    var scorePuckDef = visuals.Puck;
                    text.Color = scorePuckDef.TextColor;
                    // Alpha is forced to 255 whatever the puck colour's own alpha is.
                    text.Color.A = 255;
                }
            }
        }

        protected void UpdateScoreText(int p, int score, bool bVisible)
        {
            // Passes the array slot through Data by ref, so the update lands in the stored struct.
            UpdateScoreText(ref IndividualScoreHUDs.Data[p], IndividualScoreText[p], score, bVisible);
        }

        /// <summary>
        /// Refills the borrowed builder with the score digits and points the text proxy at it.
        /// Layer 255 with sort order 10 keeps the number above the portrait layers.
        /// </summary>
        protected void UpdateScoreText(ref ScoreHUDGraphics HUD, StringBuilder text, int score, bool bVisible)
        {
            text.Clear();
            StringHelpers.AppendInt(text, score);
            HUD.Score.TextBuilder = text;
            HUD.Score.bUIcoordinates = true;
            HUD.Score.bVisible = bVisible;
            HUD.Score.RenderFlags.Layer = 255;
            HUD.Score.RenderFlags.SortOrder = 10;
        }

        /// <summary>
        /// Draws each active player's portrait and score in its corner during play. An icons time
        /// of 0 makes DisplayScoringIcons return before drawing, so no kill icons appear.
        /// </summary>
        protected virtual void DrawScorePortraitsForInProgressGame(DynamicArray<Player> players)
        {
            for (int pi = 0; pi < players.Count; ++pi)
            {
                var player = players[pi];
                if (player != null && player.bEnabled && player.Fighter != null)
                {
                    var fighter = player.Fighter;
                    var HUD = IndividualScoreHUDs[pi];
                    var charDef = fighter.CharacterDef.Asset;

                    // Draw portrait
                    Vector2 portraitSize, portraitLocation;
                    GetDefaultScorePortraitLocationAndSize(pi, out portraitLocation, out portraitSize);

                    // Default text boundaries in GetScorePortraitTextJustification
                    var textBoundaries = GetInProgressScoreTextBoundaries();

                    DrawScoreHUD(ref HUD, charDef, fighter.Stats.CurrentRound.KillRecords, portraitLocation, portraitSize, textBoundaries,
                         default(Vector2), ScorePortraitBaseLayer, true, 0);
                }
            }
        }

        /// <summary>
        /// Horizontal limits for score text in normalized coordinates: from the safe-zone border b
        /// to 1 - b.
        /// </summary>
        protected Vector2 GetInProgressScoreTextBoundaries()
        {
            float safeZoneBorder = EngineGlobalSettings.GraphicsSettings.GetSafeZoneBorder();
            var textBoundaries = new Vector2(safeZoneBorder, 1.0f - safeZoneBorder);
            return textBoundaries;
        }

        /// <summary>
        /// Advances the end-of-round summary by one frame. Each phase redraws the portraits through
        /// MoveScorePortraitsToCenter and moves on when its progress reaches 1.
        /// </summary>
        protected virtual void UpdateRoundSummary(Scene scene, GameWorld world, float deltaTime, bool bVisible)
        {
            SummaryPhaseTime += deltaTime;
            if (ESummaryPhase.CenteringWinnnerScorePortraits == SummaryPhase)
            {
                // Holds for one second, then moves over the next second; at 1.5 s in the phase the
                // progress is 0.5.
                float movementProgress = MiscMath.Clamp(SummaryPhaseTime - 1, 0, 1);
                MoveScorePortraitsToCenter(world, movementProgress, 0, bVisible);
                if (movementProgress >= 1)
                {
                    SummaryPhase = ESummaryPhase.DisplayingScoringIcons;
                    SummaryPhaseTime = 0;
                }
            }
            else if (ESummaryPhase.DisplayingScoringIcons == SummaryPhase)
            {
                // Portraits stay centred while SummaryPhaseTime drives the icon reveal; the return
                // value is the slowest portrait's progress.
                float iconsThinking = MoveScorePortraitsToCenter(world, 1, SummaryPhaseTime, bVisible);

                // Explicitly hold portraits until Icons have finished moving
                if (iconsThinking >= 1)
                {
                    DisplayRoundCompleteScreen(world);
                    SummaryPhase = ESummaryPhase.DisplayingMenu;
                    SummaryPhaseTime = 0;
                }
            }
            else if (ESummaryPhase.DisplayingMenu == SummaryPhase)
            {
                // Time set to Single.MaxValue reveals every icon while the menu is shown, until
                // the next round is queued.
                MoveScorePortraitsToCenter(world, 1, Single.MaxValue, bVisible);
                if (bNextRoundQueued)
                {
                    SummaryPhase = ESummaryPhase.MovingWinnerScorePortraitsBackHome;
                    SummaryPhaseTime = 0;
                }
            }
            else if (ESummaryPhase.MovingWinnerScorePortraitsBackHome == SummaryPhase)
            {
                // Portraits slide back to their corners over one second.
                float movementProgress = MiscMath.Clamp(SummaryPhaseTime, 0, 1);
                MoveScorePortraitsToCenter(world, 1 - movementProgress, Single.MaxValue, bVisible);
                if (movementProgress >= 1)
                {
                    SummaryPhase = ESummaryPhase.None;
                    SummaryPhaseTime = 0;
                }
            }
            else if (ESummaryPhase.None == SummaryPhase)
            {
                // Back at home with icons time 0, so only portraits and scores are drawn until the
                // next round starts.
                MoveScorePortraitsToCenter(world, 0, 0, bVisible);
            }
            else
            {
                throw new NotImplementedException("Unhandled round summary phase: " + SummaryPhase);
            }
            // Checked after drawing, because DisplayScoringIcons sets the flag during this frame's
            // draw.
            if (bPlayProgressSound)
            {
                PlaySummaryProgressSound(world);
                bPlayProgressSound = false;
            }
        }

        protected virtual void GetDefaultScorePortraitLocationAndSize(int playerIndex, out Vector2 scorePortraitLocation, out Vector2 scorePortraitSize)
        {
            scorePortraitSize = ScoreHUDGraphics.GetDefaultScorePortraitSize();
            Vector2 borderRegion = GetBorderRegion();

            scorePortraitLocation = GetDefaultScorePortraitLocation(playerIndex, borderRegion, scorePortraitSize);
        }

        /// <summary>
        /// Draws every active player's portrait, moving winners from their corners toward a centred
        /// row at double size by centeringProgress. Icons are revealed by scoringIconsTime, and the
        /// return value is the least finished animation. When the HUD is hidden it returns 1 at
        /// once so that phases still advance.
        /// </summary>
        protected virtual float MoveScorePortraitsToCenter(GameWorld world, float centeringProgress, float scoringIconsTime, bool bVisible)
        {
            if (!bVisible)
            {
                return 1;
            }

            var players = world.Players;
            int numFightersToCenter = GetNumberOfFightersToCenterInRoundCompleteScreen(world);
            int numberOfFightersCentered = 0;
            float animProgress = 1;
            for (int pi = 0; pi < players.Count; ++pi)
            {
                var player = players[pi];
                if (player != null && player.bEnabled && player.Fighter != null)
                {
                    var HUD = IndividualScoreHUDs[pi];

                    var fighter = player.Fighter;
                    var charDef = fighter.CharacterDef.Asset;

                    // Draw portrait
                    Vector2 portraitSize, portraitLocation;
                    GetDefaultScorePortraitLocationAndSize(pi, out portraitLocation, out portraitSize);

                    var winnerPortraitSize = portraitSize * 2;
                    float winnerSpacing = winnerPortraitSize.X * 1.1f;
                    // Winner X offsets are symmetric about 0. For two winners with size 0.26 the
                    // spacing is 0.286, giving -0.143 and +0.143.
                    float winnerOffsetStart = -0.5f * Math.Max(0, numFightersToCenter - 1);
                    winnerOffsetStart *= winnerSpacing;

                    // Default text boundaries in GetScorePortraitTextJustification
                    var textBoundaries = GetInProgressScoreTextBoundaries();

                    var layer = ScorePortraitBaseLayer;

                    // Pin point for the kill icons: X is 0 for even indices and 1 for odd ones,
                    // and Y is 1 for indices 0 and 1 and 0 for the rest.
                    float winnerPortraitX = (pi % 2 == 0 ? 0 : 1);
                    float winnerPortraitY = (pi / 2 == 0 ? 1 : 0);
                    Vector2 roundCompleteLocation = new Vector2(winnerPortraitX, winnerPortraitY);

                    bool isWinner = ShouldFighterBeCenteredInRoundCompleteScreen(world, fighter);
                    if (isWinner)
                    {
                        layer = WinnerScorePortraitBaseLayer;
                        // Eased progress, so centred portraits start slowly and settle smoothly.
                        float interpolation = ComputeIconCenteringInterpolation(centeringProgress);

                        animProgress = Math.Min(animProgress, interpolation);

                        var roundCompleteCenter = new Vector2(winnerOffsetStart + numberOfFightersCentered * winnerSpacing,
                            0.25f);
                        var roundCompleteSize = winnerPortraitSize;

                        portraitLocation = Vector2.Lerp(portraitLocation, roundCompleteCenter, interpolation);
                        portraitSize = Vector2.Lerp(portraitSize, roundCompleteSize, interpolation);

                        var roundCompleteTextCenter = new Vector2(0.5f, 1);
                        roundCompleteLocation = Vector2.Lerp(roundCompleteLocation, roundCompleteTextCenter, interpolation);

                        // Move text boundaries to center for winner and losers.
                        if (roundCompleteCenter.X > 0)
                        {
                            // A winner right of centre has its score text confined to the right
                            // half of the screen.
                            textBoundaries = Vector2.Lerp(textBoundaries, new Vector2(0.5f, 1), interpolation);
                        }
                        else if (roundCompleteCenter.X < 0)
                        {
                            // A winner left of centre is confined to the left half; a winner
                            // exactly at X 0 keeps the default boundaries.
                            textBoundaries = Vector2.Lerp(textBoundaries, new Vector2(0, 0.5f), interpolation);
                        }

                        ++numberOfFightersCentered;
                    }

                    float drawProgress = DrawScoreHUD(ref HUD, charDef, fighter.Stats.CurrentRound.KillRecords, portraitLocation, portraitSize, textBoundaries,
                         roundCompleteLocation, layer, bDrawScoringIconsAfterRound, scoringIconsTime);
                    // Moving the portrait and revealing its icons both count, so the lowest of the
                    // two across all players is returned.
                    animProgress = Math.Min(animProgress, drawProgress);
                    // Writes the copy back so that NumScoringIconsDrawn persists for the next
                    // frame's progress-sound check.
                    IndividualScoreHUDs[pi] = HUD;
                }
            }
            return animProgress;
        }

        protected virtual int GetNumberOfFightersToCenterInRoundCompleteScreen(GameWorld world)
        {
            var winners = GetWinners(world);
            return winners.Count;
        }

        /// <summary>
        /// A fighter is centred when it is in the winners list or on the first winner's team, so
        /// all teammates of the winner are included.
        /// </summary>
        protected virtual bool ShouldFighterBeCenteredInRoundCompleteScreen(GameWorld world, Fighter fighter)
        {
            int winningTeam = GetWinningTeam(world);
            DynamicArray<Fighter> winners = GetWinners(world);
            bool isWinner = (-1 != ArrayHelpers.FindUniqueReference(winners, fighter) ||
                             fighter.GetTeam() == winningTeam);
            return isWinner;
        }

        protected float DrawScoreHUD(ref ScoreHUDGraphics HUD, CharacterDefinition charDef,
            DynamicArray<FighterGameStats.KillInfo> killRecord,
            Vector2 center, Vector2 size, Vector2 horizontalTextBoundaries,
            Vector2 iconsPinCoordinate,
            uint baseLayer, bool bDisplayScoringIcons, float iconsTime)
        {
            // Without character visuals the default puck has sprite index 0, which selects the
            // top-left text layout and the zero offset.
            CharacterScorePuckDef scorePortraitDef = default(CharacterScorePuckDef);
            
            if (charDef != null && charDef.Visuals.Asset != null)
            {
                scorePortraitDef = charDef.Visuals.Asset.Puck;
            }

            DrawScorePortrait(ref HUD, scorePortraitDef, center, size, baseLayer);
            DrawScore(ref HUD, center, size, horizontalTextBoundaries, scorePortraitDef);
            if (bDisplayScoringIcons)
            {
                // Icons are laid out in at most 10 columns and 3 rows. Reveal spacing shrinks from
                // 0.35 s to 0.1 s between icon indices 0 and 6.
                float progress = DisplayScoringIcons(ref HUD, charDef, killRecord, center, size,
                    iconsTime,
                    10, 3, iconsPinCoordinate, 0.35f, 0.1f, 0, 6);
                return progress;
            }
            // Without icons the HUD counts as fully drawn.
            return 1;
        }

        /// <summary>
        /// Places the score text relative to its portrait, then slides it horizontally so that it
        /// stays between the given normalized boundaries.
        /// </summary>
        private void DrawScore(ref ScoreHUDGraphics HUD, Vector2 center, Vector2 size, Vector2 horizontalBoundaries, CharacterScorePuckDef puckDef)
        {
            HUD.Score.Justification = GetScorePortraitTextJustification(puckDef.SpriteIndex);
            HUD.Score.Size = new Vector2(-1, GetScorePortraitTextNormalizedSize(puckDef.SpriteIndex, HUD.Score.TextBuilder) * size.Y);
            Logger.Assert(HUD.Score.Size.Y > 0, "Score visual must have positive height");
            // For puck sprites the text sits at 0.6 of the portrait size to the right and 0.65
            // below the centre.
            Vector2 scoreCenter = center + size * new Vector2(1, -1) * GetScorePortraitTextNormalizedOffset(puckDef.SpriteIndex);
            scoreCenter = GraphicsHelpers.HUDAbsoluteCoordsToNormalizedCoords(scoreCenter, HUDScene.GetCameraControlProxy(0));

            var bufferSize = GraphicsHelpers.GetWindowDimensions();
            var HUDSize = HUD.Score.GetSizeOnScreen(bufferSize);
            var justificationOrigin = ScreenText.GetJustificationOrigin(HUD.Score.Justification);

            // Offset the text based on its margins.
            Vector2 jo = justificationOrigin;
            // Positive when the text's left edge crosses the left boundary. With centre 0.06,
            // width 0.04 and centred justification, the left edge is 0.04; a boundary of 0.05
            // shifts it right by 0.01.
            float offsetLeft = horizontalBoundaries.X - (scoreCenter.X - (HUDSize.X * jo.X));
            if (offsetLeft > 0)
            {
                scoreCenter.X = scoreCenter.X + offsetLeft;
            }
            // The fraction of the text width that lies right of the justification origin, used to
            // find the right edge.
            Vector2 jo2 = new Vector2(1) - justificationOrigin;
            float offsetRight = (scoreCenter.X + HUDSize.X * jo2.X) - (horizontalBoundaries.Y);
            if (offsetRight > 0)
            {
                scoreCenter.X = scoreCenter.X - offsetRight;
            }

            HUD.Score.SetPosition(scoreCenter);
        }

        /// <summary>
        /// Reveals kill icons over time as a grid next to a portrait, draws the victim's portrait
        /// with a weapon icon for each, and returns a 0..1 progress value used to hold the summary
        /// phase.
        /// </summary>
        protected float DisplayScoringIcons(ref ScoreHUDGraphics HUD, CharacterDefinition charDef, DynamicArray<FighterGameStats.KillInfo> victimsInfo,
            Vector2 mainScorePortraitLocation, Vector2 mainScorePortraitSize,
            float elapsedTime, int maxColumns, int maxRows, Vector2 pinCoordinate,
            float initialInterScorePortraitTime, float finalInterScorePortraitTime,
            int timeReductionStartIndex, int timeReductionEndIndex)
        {
            // Having no kills, or no time elapsed, shows nothing and reports completion
            // immediately.
            if (victimsInfo.Count == 0 || elapsedTime <= 0)
            {
                HUD.NumScoringIconsDrawn = 0;
                return 1;
            }

            // PORTRAIT POSITIONING CONSTANTS
            Vector2 borderedKillPortraitSize = 2 * ScoreHUDGraphics.GetDefaultScorePortraitSize() * 0.25f;
            // Kill portraits are 0.065 wide, with a gap of 0.0065, giving a grid cell of 0.0715.
            Vector2 borderedPortraitSpacing = borderedKillPortraitSize * 0.1f;
            Vector2 borderedPortraitSize = borderedKillPortraitSize + borderedPortraitSpacing;

            // UI DYNAMICS
            int i = 0;
            // Counts revealed icons by taking each icon's time slot from elapsed time. With 0.8 s:
            // 0.35 leaves 0.45, then 0.308 leaves 0.142, then 0.267 goes negative, so 3 icons. Any
            // positive time reveals the first icon.
            for (; i < victimsInfo.Count; ++i)
            {
                if (elapsedTime < 0)
                {
                    break;
                }

                float t = MiscMath.Clamp((float)(i - timeReductionStartIndex) / Math.Max(1, timeReductionEndIndex - timeReductionStartIndex), 0, 1);
                float timeAllowance = MiscMath.Lerp(initialInterScorePortraitTime, finalInterScorePortraitTime, t);
                elapsedTime -= timeAllowance;
            }

            // More icons than on the last draw requests one progress sound for this frame.
            if (i > HUD.NumScoringIconsDrawn)
            {
                bPlayProgressSound = true;
            }

            // DISPLAY STUFF
            int maxEntries = maxColumns * maxRows;
            // Only the newest 30 revealed kills are shown; older ones scroll out.
            int startIndex = Math.Max(0, i - maxEntries);
            int numColumns = Math.Min(victimsInfo.Count, maxColumns);
            // Rows are the ceiling of kills over columns, capped at 3; for example 13 kills give
            // 10 columns and 2 rows.
            int numRows = Math.Min((victimsInfo.Count + maxColumns - 1) / maxColumns, maxRows);

            Vector2 scoringIconsExtents = new Vector2(numColumns, numRows) * borderedPortraitSize;

            Vector2 mainScorePortraitTopLeft = mainScorePortraitLocation + (pinCoordinate - new Vector2(0.5f)) * mainScorePortraitSize;
            Vector2 borderedKillPortraitTopLeft = new Vector2();
            // Horizontally, the pin X blends between aligning the grid with the portrait's left
            // edge (0) and its right edge (1).
            borderedKillPortraitTopLeft.X = MiscMath.Lerp(mainScorePortraitLocation.X - 0.5f * mainScorePortraitSize.X,
                mainScorePortraitLocation.X + 0.5f * mainScorePortraitSize.X - scoringIconsExtents.X,
                pinCoordinate.X);
            // Vertically, the grid starts at the portrait edge chosen by the pin Y.
            borderedKillPortraitTopLeft.Y = mainScorePortraitLocation.Y - (pinCoordinate.Y - 0.5f) * mainScorePortraitSize.Y;

            // Pin Y 1 gives -1 and pin Y 0 gives +1, so the rows grow away from the portrait in
            // the direction chosen by the pin.
            float yDir = MiscMath.Clamp((pinCoordinate.Y - 0.5f) * -2, -1, 1);

            for (int k = startIndex; k < i; ++k)
            {
                FighterGameStats.KillInfo killInfo = victimsInfo[k];

                var victim = (Fighter)GameStateObject.GetObject(killInfo.VictimNetID);
                var killRecordCharDef = victim.CharacterDef.Asset;
                var killRecordScorePuckDef = killRecordCharDef.Visuals.Asset.Puck;
                var scorePortraitMaterial = GetScorePortraitCharacterMaterial(victim);

                string killDescription = killInfo.DamageEvent.DamageDesc.Name;

                var killPortraitIndex = k - startIndex;
                Vector2 portraitCoordsLinear;
                portraitCoordsLinear.Y = killPortraitIndex / numColumns;
                portraitCoordsLinear.X = killPortraitIndex % numColumns;
                // Odd rows run right to left, so the reveal snakes back and forth instead of
                // jumping to the row start.
                if (1 == portraitCoordsLinear.Y % 2)
                {
                    portraitCoordsLinear.X = numColumns - portraitCoordsLinear.X - 1;
                }

                Logger.Assert(portraitCoordsLinear.Y < maxRows, "Drew too many victim icons");

                // Grid cell plus half a cell gives the icon centre, flipped by yDir, then scaled
                // to cell size and offset from the grid origin.
                Vector2 borderedKillPortraitCenter = (portraitCoordsLinear + new Vector2(0.5f)) * new Vector2(1, yDir);
                borderedKillPortraitCenter = borderedKillPortraitCenter * borderedPortraitSize;
                borderedKillPortraitCenter = borderedKillPortraitCenter + borderedKillPortraitTopLeft;

                DrawScorePortrait(borderedKillPortraitCenter, borderedKillPortraitSize, Color.White,
                    killRecordScorePuckDef.SpriteIndex, ScorePortraitBaseLayer,
                    ScoreHUDGraphics.ScorePortraitFrameMaterial, scorePortraitMaterial,
                    ScoreHUDGraphics.ScorePortraitFrameMaterial);

                string iconSprite = "FX/DefaultDeathIcon";

                Vector2 iconOffset = new Vector2();
                Vector2 iconScale = new Vector2(1);
                float rotationAngle = 0;
                Color iconColor = Color.White;

                // A kill counts as melee when the damage name matches the owner character's melee
                // weapon name; a missing texture falls back to "DefaultSword", drawn larger and
                // tilted 45 degrees.
                if (charDef != null && StringHelpers.AreStringsEqualIgnoreCase(killDescription, charDef.MeleeWeaponName))
                {
                    iconSprite = charDef.Visuals.Asset.SpriteSet.MeleeWeapon.TextureName;
                    if (String.IsNullOrWhiteSpace(iconSprite))
                    {
                        iconSprite = "DefaultSword";
                    }
                    iconOffset = new Vector2(0.1f, -0.1f);
                    iconScale = new Vector2(1.6f);
                    rotationAngle = (float)(Math.PI / 4);
                }
                else if (StringHelpers.AreStringsEqualIgnoreCase(killDescription, "shuriken"))
                {
                    // Shuriken kills draw the shuriken sprite turned 135 degrees.
                    iconSprite = "Shuriken";
                    iconOffset = new Vector2(0.1f, 0.1f);
                    rotationAngle = (float)(3 * Math.PI / 4);
                }
                else if (StringHelpers.AreStringsEqualIgnoreCase(killDescription, "grenade"))
                {
                    // Grenade kills use the ink icon, upside down and slightly transparent (alpha
                    // 225).
                    iconSprite = "FX/InkDeathIcon2";
                    iconOffset = new Vector2(0.1f, -0.35f);
                    iconScale = new Vector2(1.1f);
                    rotationAngle = (float)Math.PI;
                    iconColor.A = 225;
                }

                // Offset and scale are fractions of the kill portrait size, so the icon follows
                // the portrait at any size.
                Vector2 iconPosition = borderedKillPortraitCenter + borderedKillPortraitSize * iconOffset;
                Vector2 iconSize = borderedKillPortraitSize * iconScale;

                Vector2 iconRotationVector = new Vector2((float)Math.Cos(rotationAngle), (float)Math.Sin(rotationAngle));

                // Plus 3 puts the weapon icon above the background, character and frame layers of
                // the kill portrait.
                HUDScene.SpriteBatcher.DrawSprite(null, iconSprite, ScorePortraitBaseLayer + 3, RenderCamera.ERenderPass.Regular,
                    iconPosition, iconSize, iconRotationVector,
                    iconColor, new Vector4());
            }
            // Stores the revealed count for the next frame's sound check; callers holding a copy
            // must write it back.
            HUD.NumScoringIconsDrawn = i;

            float iconProgress = (float)i / (float)victimsInfo.Count;
            // This is -0.05 while time remains negative and rises to 0 once 0.5 s has passed after
            // the last slot. For example, 0.25 s left gives -0.025, so progress reaches 1 about
            // half a second after the last icon.
            float extraTime = 0.05f * (MiscMath.Clamp(elapsedTime / 0.5f, 0, 1) - 1.0f);
            return MiscMath.Clamp(iconProgress + extraTime, 0, 1);
        }

        /// <summary>
        /// Uses the material of the victim's owner's HUD slot, so the victim must be
        /// player-controlled with a HUD slot at its PlayerID. The icon shows whatever colours were
        /// last applied to that material.
        /// </summary>
        protected virtual Material GetScorePortraitCharacterMaterial(Fighter fighter)
        {
            var owner = ((PlayerFighterController)fighter.Controller).Owner;
            return IndividualScoreHUDs[(int)owner.PlayerID].ScorePortraitCharacterMaterial;
        }

        /// <summary>
        /// Blends a cubic into a cube root, weighted by t itself. Both ends stay fixed at 0 and 1,
        /// and 0.5 maps to about 0.459.
        /// </summary>
        protected static float ComputeIconCenteringInterpolation(float movementProgress)
        {
            float t = movementProgress;
            t = MiscMath.Lerp(t * t * t, (float)Math.Pow(t, (1.0 / 3)), t);
            return t;
        }

        protected virtual CharacterScorePuckDef GetScorePortraitDef(GameWorld world, int hudIndex)
        {
            var player = world.Players[hudIndex];
            var visuals = player.Fighter.CharacterDef.Asset.Visuals.Asset;
            var scorePortraitDef = visuals.Puck;
            return scorePortraitDef;
        }

        /// <summary>
        /// Applies the character's replacement colours to this HUD's own material just before
        /// drawing, because the material is reused every frame.
        /// </summary>
        protected void DrawScorePortrait(ref ScoreHUDGraphics HUD, CharacterScorePuckDef scorePortraitDef, Vector2 center, Vector2 size, uint baseLayer)
        {
            FighterVisualProperties.ApplyColorReplacements(HUD.ScorePortraitCharacterMaterial, ref scorePortraitDef.ReplacementColors);
            DrawScorePortrait(center, size, Color.White, scorePortraitDef.SpriteIndex, baseLayer, ScoreHUDGraphics.ScorePortraitFrameMaterial,
                HUD.ScorePortraitCharacterMaterial, ScoreHUDGraphics.ScorePortraitFrameMaterial);
        }

        static protected Vector2 GetBorderRegion()
        {
            float border = EngineGlobalSettings.GraphicsSettings.GetSafeZoneBorder();
            var borderRegion = new Vector2(border);
            return borderRegion;
        }

        /// <summary>
        /// Places player 0 to 3 at the normalized corners (0,0), (1,0), (0,1) and (1,1), inset by
        /// the border and then pushed inward by 0.6 of the portrait size. Any other index gets a
        /// zero vector.
        /// </summary>
        protected virtual Vector2 GetDefaultScorePortraitLocation(int playerIndex, Vector2 borderRegion, Vector2 portraitSize)
        {
            var HUDCam = HUDScene.GetCameraControlProxy(0);
            Vector2 portraitLocation = new Vector2();
            if (playerIndex == 0)
            {
                portraitLocation = GraphicsHelpers.HUDNormalizedCoordsToAbsoluteCoords(new Vector2(0, 0) + borderRegion, HUDCam);
                portraitLocation += 0.6f * new Vector2(portraitSize.X, -portraitSize.Y);
            }
            else if (1 == playerIndex)
            {
                portraitLocation = GraphicsHelpers.HUDNormalizedCoordsToAbsoluteCoords(new Vector2(1, 0) + new Vector2(-borderRegion.X, +borderRegion.Y), HUDCam);
                portraitLocation += 0.6f * new Vector2(-portraitSize.X, -portraitSize.Y);
            }
            else if (2 == playerIndex)
            {
                portraitLocation = GraphicsHelpers.HUDNormalizedCoordsToAbsoluteCoords(new Vector2(0, 1) + new Vector2(borderRegion.X, -borderRegion.Y), HUDCam);
                portraitLocation += 0.6f * new Vector2(portraitSize.X, portraitSize.Y);
            }
            else if (3 == playerIndex)
            {
                portraitLocation = GraphicsHelpers.HUDNormalizedCoordsToAbsoluteCoords(new Vector2(1, 1) - borderRegion, HUDCam);
                portraitLocation += 0.6f * new Vector2(-portraitSize.X, portraitSize.Y);
            }
            return portraitLocation;
        }

        /// <summary>
        /// Releases the HUD proxies, returns the borrowed builders and destroys the reminder text
        /// after the base teardown.
        /// </summary>
        public override void Destroy(GameWorld world)
        {
            base.Destroy(world);
            for (int i = 0; i < IndividualScoreHUDs.Count; ++i)
            {
                IndividualScoreHUDs[i].Destroy();
            }
            IndividualScoreHUDs.Count = 0;
            for (int i = 0; i < IndividualScoreText.Count; ++i)
            {
                StringHelpers.ReturnStringBuilder(IndividualScoreText[i]);
            }
            if (ProjectileReminderText != null)
            {
                ProjectileReminderText.Destroy();
            }
        }

        /// <summary>
        /// True when the fighter's last position lies within one fighter size of this spawn point
        /// in the point's own axes, it died within the last 4 s, and no arena geometry blocks the
        /// line between them. A fighter without a world counts as true.
        /// </summary>
        private bool ShouldAvoidRespawning(Fighter fighter, SpawnPoint sp)
        {
            var fighterLastLocation = new Vector3(fighter.GetLastWorldLocation(), 0);
            var deltaFromRespawnPointToLastLocation = new Vector3(sp.Location, 0) - fighterLastLocation;

            // Expresses the offset in the spawn point's right and up axes, so the box test works
            // for rotated spawn points.
            Vector2 oo = new Vector2(Vector3.Dot(deltaFromRespawnPointToLastLocation, sp.Transform.Right),
                Vector3.Dot(deltaFromRespawnPointToLastLocation, sp.Transform.Up));
            if (Math.Abs(oo.X) < fighter.PhysicalSize.X && Math.Abs(oo.Y) < fighter.PhysicalSize.Y)
            {
                if (fighter.World == null)
                {
                    return true;
                }

                var stats = fighter.Stats.CurrentRound;
                // No deaths, or a death more than 4 s ago, means respawning on the same spot is
                // allowed.
                if (stats.DeathRecords.Count == 0 || (fighter.World.CurrentTime - stats.DeathRecords.Last().TimeOfDeath) > 4.0)
                {
                    // Died early enough that it is not a problem...
                    return false;
                }

                var respawnLineSegment = new GameWork.Geometry.LineSegment(new Vector3(sp.Location, 0), fighterLastLocation);
                var respawnLineTrace = fighter.World.CollisionWorld.TraceLine(respawnLineSegment,
                    CollisionQueryFlags.Arena | CollisionQueryFlags.AllLayers,
                    fighter.CollisionMesh.CollisionGroup, fighter);
                // With no arena block on the line between the two points, the fighter would
                // reappear in view of where it died.
                if (respawnLineTrace.ArenaResult.Block == null)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Picks a spawn point far from living or about-to-spawn opponents. When several qualify,
        /// it picks among them using the rotating search start; otherwise it falls back to the
        /// farthest point, then retries allowing secondary points, then uses the first point.
        /// </summary>
        public override SpawnPoint FindNextSpawnPoint(GameWorld world, Fighter fighter, bool bAvoidSecondary)
        {
            Arena arena = world.TheArena;
            var spawns = arena.SpawnPoints;

            int PrevSearchStart = SpawnPointSearchStart;
            // Advances the shared counter by at least one plus a deterministic random amount, so
            // successive spawns start from different points.
            SpawnPointSearchStart += 1 + MiscMath.DeterministicRand(Math.Max(spawns.Count - 2, 1));

            // Without a fighter there is nothing to measure against, so the point at the old
            // search start is used.
            if (fighter == null)
            {
                if (spawns.Count > 0)
                {
                    return spawns[PrevSearchStart % spawns.Count];
                }
                return null;
            }

            float maxMinDistance = 0;

            // Squared once so it can be compared with the squared distances below without square
            // roots.
            float deleteRadiusSqrd = world.TheArena.Properties.MinDesiredSpawnDistance;
            deleteRadiusSqrd *= deleteRadiusSqrd;
            SpawnPoint bestSP = null;
            int numRespawns = 0;
            for (int i = 0; i < spawns.Count; ++i)
            {
                SpawnPoint sp = spawns[i];
                if (sp.CanSpawn(world, fighter, !bAvoidSecondary))
                {
                    // Mask bit 1 << team skips the fighter's own team, so only opponents push
                    // spawns away.
                    float dist2 = GetMinDistanceFromUndesirableSpawnNeighborsSquared(world, fighter, sp, 1 << fighter.GetTeam());

                    // Avoid the spawn point if the last place the fighter lived
                    // is in the sprite that his fighter was at
                    if (ShouldAvoidRespawning(fighter, sp))
                    {
                        dist2 = 0;
                    }

                    // Counts points beyond the minimum desired distance; a point with no opponents
                    // at all gets float.MaxValue.
                    if (dist2 > deleteRadiusSqrd)
                    {
                        numRespawns++;
                    }
                    // maxMinDistance starts at 0, so a point with distance 0, such as one marked
                    // to avoid, never becomes bestSP.
                    if (dist2 > maxMinDistance)
                    {
                        maxMinDistance = dist2;
                        bestSP = sp;
                    }
                }
            }

            // With no point far enough, the farthest usable point is returned.
            if (numRespawns == 0)
            {
                if (bestSP != null)
                {
                    return bestSP;
                }

                // Retries once with secondary points allowed before falling back.
                if (bAvoidSecondary)
                {
                    return FindNextSpawnPoint(world, fighter, false);
                }

                AnalyticsSystem.RecordFighterEvent(9, fighter, "Bug.FailureToFindSpawnPoint");
                return spawns[0];
            }
            else
            {
                // We are intentionally not blacklisting old spawn points
                // By using the search start, spawn points are randomized.
                // I'm sure this can be tweaked, but I'd much rather tune it after we know the game is fun again
                int respawnStart = PrevSearchStart % numRespawns;

                // Second pass over the same points in the same order, selecting the qualifying one
                // at position PrevSearchStart % numRespawns. For example, with 3 qualifying points
                // and PrevSearchStart 7 it picks the second.
                int numRespawnsSeen = 0;
                for (int i = 0; i < spawns.Count; ++i)
                {
                    SpawnPoint sp = spawns[i];
                    if (sp.CanSpawn(world, fighter, !bAvoidSecondary))
                    {
                        float dist2 = GetMinDistanceFromUndesirableSpawnNeighborsSquared(world, fighter, sp, 1 << fighter.GetTeam());

                        // Avoid the spawn point if the last place the fighter lived
                        // is in the sprite that his fighter was at
                        if (ShouldAvoidRespawning(fighter, sp))
                        {
                            dist2 = 0;
                        }

                        if (dist2 > deleteRadiusSqrd)
                        {
                            if (numRespawnsSeen == respawnStart)
                            {
                                return sp;
                            }
                            else
                            {
                                ++numRespawnsSeen;
                            }
                        }
                    }
                }

                // Should never reach this point... hopefully this gets fixed by now.
                AnalyticsSystem.RecordFighterEvent(9, fighter, "Bug.FailureToChooseAmongViableSpawnPoints");
                return spawns[0];
            }
        }

        protected virtual float GetMinDistanceFromUndesirableSpawnNeighborsSquared(GameWorld world, Fighter fighter, SpawnPoint sp, int ignoreTeamMask)
        {
            return GetMinimumDistanceFromLivingFightersSquared(world, fighter, sp, ignoreTeamMask);
        }

        /// <summary>
        /// Smallest squared distance from the spawn point to any opponent, or float.MaxValue when
        /// none count. Dead fighters not queued to spawn, the fighter itself and masked teams are
        /// ignored.
        /// </summary>
        protected static float GetMinimumDistanceFromLivingFightersSquared(GameWorld world, Fighter fighter, SpawnPoint sp, int ignoreTeamMask)
        {
            float min = float.MaxValue;
            for (int i = 0; i < world.CollisionWorld.Fighters.Count; ++i)
            {
                var otherFighter = world.CollisionWorld.Fighters[i];
                bool fighterQueuedToSpawn = otherFighter.Controller.IsSpawnQueued();
                if ((!otherFighter.IsAlive() && !fighterQueuedToSpawn) || otherFighter == fighter)
                {
                    continue;
                }

                var otherTeamMask = (1 << otherFighter.GetTeam());
                if ((ignoreTeamMask & otherTeamMask) != 0)
                {
                    continue;
                }

                // A fighter waiting to respawn is measured at its queued spawn point, so two
                // fighters do not pick nearby spots in the same moment.
                if (fighterQueuedToSpawn)
                {
                    var otherSpawnPoint = otherFighter.Controller.GetQueuedSpawnPoint();
                    if (otherSpawnPoint != null)
                    {
                        float respawnDistance = (sp.Location - otherSpawnPoint.Location).LengthSquared();
                        min = Math.Min(respawnDistance, min);
                    }
                }
                else
                {
                    // Living fighters are measured from their bounding-sphere centre, with the
                    // spawn point lifted to Z 0.
                    float dist = (new Vector3(sp.Location, 0) - otherFighter.CollisionMesh.WorldSpaceBoundingSphere.Center).LengthSquared();
                    min = Math.Min(dist, min);
                }
            }
            return min;
        }

        /// <summary>
        /// Round-robin choice for round starts. Each call tries points from the next search start;
        /// with 5 points and a start of 7 it tries indices 2, 3, 4, 0, 1. Fallbacks are a retry
        /// allowing secondary points, then the first point, then a new point at the origin.
        /// </summary>
        public override SpawnPoint GetNextStartingSpawnPoint(GameWorld world, Fighter fighter, bool bAvoidSecondary)
        {
            Arena arena = world.TheArena;
            var spawns = arena.SpawnPoints;

            int searchStart = SpawnPointSearchStart++;
            for (int i = 0; i < spawns.Count; ++i)
            {
                int j = (i + searchStart) % spawns.Count;
                SpawnPoint sp = spawns[j];

                if (sp.CanSpawn(world, fighter, !bAvoidSecondary))
                {
                    return sp;
                }
            }

            if (bAvoidSecondary)
            {
                return GetNextStartingSpawnPoint(world, fighter, false);
            }

            if (spawns.Count > 0)
            {
                return spawns[0];
            }

            return new SpawnPoint(default(Vector2), 0, ESpawnPointTeam.All, ESpawnPointSupportedType.All, world.Scene, System.Guid.Empty, true);
        }

        /// <summary>
        /// Puck sprites (index above 0) draw text at 0.85 of portrait height; index 0 uses the full
        /// height.
        /// </summary>
        protected virtual float GetScorePortraitTextNormalizedSize(int spriteIndex, StringBuilder score)
        {
            // Character scorepuck
            if (spriteIndex > 0)
            {
                return 0.85f;
            }

            return 1;
        }

        /// <summary>
        /// Only puck sprites shift the text; index 0 keeps it at the portrait centre.
        /// </summary>
        protected virtual Vector2 GetScorePortraitTextNormalizedOffset(int spriteIndex)
        {
            if (spriteIndex > 0)
            {
                return new Vector2(.6f, .65f);
            }

            return new Vector2();
        }

        protected virtual EImageAlignment GetScorePortraitTextJustification(int spriteIndex)
        {
            if (spriteIndex > 0)
            {
                return EImageAlignment.Center;
            }
            return EImageAlignment.TopLeft;
        }

        /// <summary>
        /// Draws a portrait as three stacked sprites from the puck sheet, on baseLayer, plus 1 and
        /// plus 2: background from cell 1, the character from the given cell, and the frame from
        /// cell 0.
        /// </summary>
        protected void DrawScorePortrait(Vector2 location, Vector2 size, Color color, int mainImageSpriteIndex,
            uint baseLayer, Material bgMaterial, Material mainMaterial, Material frameMaterial)
        {
            Vector2 defsheetSize = new Vector2(4, 5);
            // The sheet is 4 by 5 cells, so each cell spans (0.25, 0.2) of the texture.
            Vector2 defsheetOffset = new Vector2(1) / defsheetSize;

            HUDScene.SpriteBatcher.DrawSprite(bgMaterial, "Characters/CharacterPucks", baseLayer, RenderCamera.ERenderPass.Regular,
                location, size, new Vector2(1, 0), color, new Vector4(defsheetOffset, 1, 0));
            HUDScene.SpriteBatcher.DrawSprite(mainMaterial, "Characters/CharacterPucks", baseLayer + 1, RenderCamera.ERenderPass.Regular,
                location, size, new Vector2(1, 0), color, new Vector4(defsheetOffset, mainImageSpriteIndex, 0));
            HUDScene.SpriteBatcher.DrawSprite(frameMaterial, "Characters/CharacterPucks", baseLayer + 2, RenderCamera.ERenderPass.Regular,
                location, size, new Vector2(1, 0), color, new Vector4(defsheetOffset, 0/*index of the frameMaterial*/, 0));
        }

        /// <summary>
        /// Plays a random footstep sound from the character sound set of every player that has a
        /// fighter, giving each revealed icon an audible tick.
        /// </summary>
        protected void PlaySummaryProgressSound(GameWorld world)
        {
            int winningTeam = GetWinningTeam(world);
            var players = world.Players;
            for (int pi = 0; pi < players.Count; ++pi)
            {
                if (players[pi] != null && players[pi].Fighter != null)
                {
                    int team = players[pi].Fighter.GetTeam();
                    var charDef = players[pi].Fighter.CharacterDef.Asset;
                    charDef.Sounds.Asset.PlayRandomSound("footstep", 2.0f);
                }
            }
        }

        /// <summary>
        /// Fills ComparisonParameters with the defaults for the game type and scoring mode, then
        /// checks whether the given parameters match or are harder. PreventEscape and NoneShallPass
        /// always pass, and any other unlisted type throws.
        /// </summary>
        public bool AreLaunchParametersDefaultForGameTypeOrMoreChallenging(GameLaunchParameters launchParams)
        {
            var scoringMode = launchParams.GameOptions.ScoringMode;
            switch (launchParams.GameType)
            {
                case EGameType.Deathmatch:
                    if (EScoringMode.LastManStanding == scoringMode)
                    {
                        ComparisonParameters.SetDefaultLastManStandingValues();
                    }
                    else if (EScoringMode.Kingliness == scoringMode)
                    {
                        ComparisonParameters.SetDefaultKillTheKingValues();
                    }
                    else
                    {
                        ComparisonParameters.SetDefaultDeathmatchValues();
                    }
                    break;
                case EGameType.TeamDeathmatch:
                    if (EScoringMode.LastManStanding == scoringMode)
                    {
                        ComparisonParameters.SetDefaultTeamLastManStandingValues();
                    }
                    else if (EScoringMode.Kingliness == scoringMode)
                    {
                        ComparisonParameters.SetDefaultTeamKillTheKingValues();
                    }
                    else
                    {
                        ComparisonParameters.SetDefaultTeamDeathmatchValues();
                    }
                    break;
                case EGameType.CaptureTheFlag:
                    ComparisonParameters.SetDefaultCaptureTheFlagValues();
                    break;
                case EGameType.Soccer:
                    ComparisonParameters.SetDefaultSoccerValues();
                    break;
                case EGameType.PreventEscape:
                    return true;
                case EGameType.NoneShallPass:
                    return true;
                default:
                    throw new NotImplementedException("GameType " + launchParams.GameType +
                        " is not handled in DeathmatchGameType.AreLaunchParametersDefaultForGameTypeOrMoreChallenging");
            }
            return ComparisonParameters.AreOtherRulesEqualOrMoreChallenging(launchParams);
        }
    }
}
