/*
 * Tests wave modes built on HordeWavesGameType. In NoneShallPass, the remaining wave count falls
 * once the current wave's computer fighter dies. In a campaign PreventEscape round lost to an
 * escape, the summary reaches its menu once per loss, including after a retry. BeginMatch adds the
 * human fighter and a one-member AI horde and starts the match; StepUntilHordeSpawned steps frames
 * until that member is alive.
 */
using GameWork;
using Inversion2D.GameLaunching;
using Microsoft.Xna.Framework;
using Xunit;

namespace Inversion2D.Tests
{
    public class HordeWavesTests
    {
        // Adds the human's fighter and a horde of one computer fighter, and begins the match.
        static Fighter BeginMatch(TestWorld tw, HordeWavesGameType gameType)
        {
            tw.World.TheGameType = gameType;
            Fighter player = tw.AddPlayer(0, new Vector2(-10, 0));

            var hordeCharDef = new CharacterDefinition();
            // The horde character gets AI controller settings and reuses the test character's
            // visuals, so only its controller differs from the player's.
            hordeCharDef.ControllerSettings = new AssetReference<FighterControllerSettings>(new AIFighterControllerSettings());
            hordeCharDef.Visuals = tw.CharDef.Visuals;
            var horde = new DynamicArray<AICharacter>();
            horde.Add(new AICharacter { CharDef = hordeCharDef });
            // The horde is set before BeginMatch, and HordeMembers[0] later refers to this one
            // character.
            gameType.SetCharacters(null, tw.World, horde);
            gameType.BeginMatch(tw.World, null);
            gameType.BeginRound(tw.World, null);
            return player;
        }

        static Fighter StepUntilHordeSpawned(TestWorld tw, HordeWavesGameType gameType)
        {
            // Only the first horde member is watched; up to 900 frames (15 s) are stepped until it
            // is alive.
            Fighter hordeFighter = gameType.HordeMembers[0].Fighter;
            for (int frame = 0; frame < 900 && !hordeFighter.IsAlive(); ++frame)
                tw.Step(1.0f / 60.0f);
            Assert.True(hordeFighter.IsAlive());
            return hordeFighter;
        }

        [Fact]
        public void TheNextWaveBeginsOnceTheWavesHordeIsDead()
        {
            var tw = new TestWorld();
            tw.AddSpawnPoint(new Vector2(-10, 0), ESpawnPointTeam.All, ESpawnPointSupportedType.PlayerFighter);
            tw.AddSpawnPoint(new Vector2(10, 0), ESpawnPointTeam.All, ESpawnPointSupportedType.AIFighter);
            var launchParams = new GameLaunchParameters { GameType = EGameType.NoneShallPass };
            // These settings give three waves of exactly one enemy each (first size 1, increment
            // 0), with at most one enemy at a time.
            launchParams.GameOptions.WaveCount = 3;
            launchParams.GameOptions.FirstWaveSize = 1;
            launchParams.GameOptions.WaveSizeIncrement = 0;
            launchParams.GameOptions.MaxSimultaneousEnemies = 1;
            launchParams.GameOptions.FriendlyTeam = 0;
            // The same options object is also assigned to the global settings.
            GameGlobalSettings.GameOptions = launchParams.GameOptions;
            var gameType = new NoneShallPassGameType(launchParams, 0.5f);
            Fighter player = BeginMatch(tw, gameType);
            Assert.Equal(3, gameType.GetRemainingWaveCount());

            Fighter hordeFighter = StepUntilHordeSpawned(tw, gameType);
            // Spawning the first wave's fighter does not use up a wave; the count drops only when
            // that fighter dies.
            Assert.Equal(3, gameType.GetRemainingWaveCount());

            var dmg = new DamageEvent();
            dmg.DamageDesc.Name = "Sword";
            // The damage is named and the death is given the player's NetID.
            hordeFighter.ForceDie(tw.World, ref dmg, player.NetID);
            tw.Step(1.0f / 60.0f);

            // One step after the death is enough for the count to go from 3 to 2.
            Assert.Equal(2, gameType.GetRemainingWaveCount());
        }

        // Each gatekeeper round lost by an escape shows its round-complete screen once (the
        // summary shows it as it enters DisplayingMenu): after Retry the summary's portraits go
        // home without showing it again.
        [Fact]
        public void ALostGatekeeperRoundShowsItsRoundCompleteScreenOnce()
        {
            var tw = new TestWorld();
            tw.AddSpawnPoint(new Vector2(-10, 0), ESpawnPointTeam.All, ESpawnPointSupportedType.PlayerFighter);
            // The escaper spawns at x = 10, and the escapers' exit point is placed at x = 20.
            tw.AddSpawnPoint(new Vector2(10, 0), ESpawnPointTeam.All, ESpawnPointSupportedType.EscaperGroup0);
            var exitPoint = new ExitPoint(Matrix.CreateTranslation(20, 0, 0));
            exitPoint.LoadDependencies();
            exitPoint.Purpose = EExitPointPurpose.Escapers;
            tw.Arena.AddExitPoint(exitPoint);
            var launchParams = new GameLaunchParameters { GameType = EGameType.PreventEscape, bCampaign = true };
            launchParams.GameOptions.WaveCount = 1;
            launchParams.GameOptions.FirstWaveSize = 1;
            // With MaxEnemyVictories at 0, the single escape below is expected to lose the round.
            launchParams.GameOptions.MaxEnemyVictories = 0;
            launchParams.GameOptions.FriendlyTeam = 0;
            GameGlobalSettings.GameOptions = launchParams.GameOptions;
            var gameType = new PreventEscapeGameType(launchParams, 0.5f, 1, true);
            // The summary plays each player's footstep sound as an escapee's portrait appears.
            tw.CharDef.Sounds = new AssetReference<GameWork.Audio.SoundLibrary>(new GameWork.Audio.SoundLibrary());
            BeginMatch(tw, gameType);

            int shown = 0;
            // step runs seconds × 60 frames, so 8 s is 480 frames, and it counts each change into
            // DisplayingMenu. The phase is read before every step, so a phase that stays
            // DisplayingMenu across several frames is counted once.
            System.Action<float> step = seconds =>
            {
                for (int frame = 0; frame < seconds * 60; ++frame)
                {
                    var phase = gameType.SummaryPhase;
                    tw.Step(1.0f / 60.0f);
                    if (phase != gameType.SummaryPhase && gameType.SummaryPhase == DeathmatchGameType.ESummaryPhase.DisplayingMenu)
                        shown++;
                }
            };
            // Retry sends "startround", which queues the next round; it begins 1.2 s later.
            for (int loss = 1; loss <= 2; ++loss)
            {
                Fighter escaper = StepUntilHordeSpawned(tw, gameType);
                // The escaper is reported at the exit's inner volume directly, which ends the
                // round as an escape.
                gameType.Rules.FindCondition<PreventEscapeFinishedCondition>().OnTouchingExitPointInnerVolume(exitPoint, escaper, tw.World);
                step(8);
                // After 8 s, each loss has shown the screen exactly once so far: 1 after the first
                // loss and 2 after the second.
                Assert.Equal(loss, shown);
                gameType.QueueNextRound(tw.World);
                step(2);
                // The round is active again and the count is unchanged, so the retry did not show
                // the screen a second time.
                Assert.True(gameType.IsRoundActive());
                Assert.Equal(loss, shown);
            }
        }
    }
}
