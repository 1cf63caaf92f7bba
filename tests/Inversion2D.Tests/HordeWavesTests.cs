using GameWork;
using Inversion2D.GameLaunching;
using Microsoft.Xna.Framework;
using Xunit;

namespace Inversion2D.Tests
{
    public class HordeWavesTests
    {
        [Fact]
        public void TheNextWaveBeginsOnceTheWavesHordeIsDead()
        {
            var tw = new TestWorld();
            tw.AddSpawnPoint(new Vector2(-10, 0), ESpawnPointTeam.All, ESpawnPointSupportedType.PlayerFighter);
            tw.AddSpawnPoint(new Vector2(10, 0), ESpawnPointTeam.All, ESpawnPointSupportedType.AIFighter);
            var launchParams = new GameLaunchParameters { GameType = EGameType.NoneShallPass };
            launchParams.GameOptions.WaveCount = 3;
            launchParams.GameOptions.FirstWaveSize = 1;
            launchParams.GameOptions.WaveSizeIncrement = 0;
            launchParams.GameOptions.MaxSimultaneousEnemies = 1;
            launchParams.GameOptions.FriendlyTeam = 0;
            GameGlobalSettings.GameOptions = launchParams.GameOptions;
            var gameType = new NoneShallPassGameType(launchParams, 0.5f);
            tw.World.TheGameType = gameType;
            Fighter player = tw.AddPlayer(0, new Vector2(-10, 0));

            var hordeCharDef = new CharacterDefinition();
            hordeCharDef.ControllerSettings = new AssetReference<FighterControllerSettings>(new AIFighterControllerSettings());
            hordeCharDef.Visuals = tw.CharDef.Visuals;
            var horde = new DynamicArray<AICharacter>();
            horde.Add(new AICharacter { CharDef = hordeCharDef });
            gameType.SetCharacters(null, tw.World, horde);
            gameType.BeginMatch(tw.World, null);
            gameType.BeginRound(tw.World, null);
            Assert.Equal(3, gameType.GetRemainingWaveCount());

            Fighter hordeFighter = gameType.HordeMembers[0].Fighter;
            for (int frame = 0; frame < 900 && !hordeFighter.IsAlive(); ++frame)
                tw.Step(1.0f / 60.0f);
            Assert.True(hordeFighter.IsAlive());
            Assert.Equal(3, gameType.GetRemainingWaveCount());

            var dmg = new DamageEvent();
            dmg.DamageDesc.Name = "Sword";
            hordeFighter.ForceDie(tw.World, ref dmg, player.NetID);
            tw.Step(1.0f / 60.0f);

            Assert.Equal(2, gameType.GetRemainingWaveCount());
        }
    }
}
