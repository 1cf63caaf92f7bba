/*
 * Checks how touch stimuli reach a CollisionBlock's actions, using two CountingActions filtered to
 * fighter touches that record BeginTouch and ContinueTouch calls. The first test runs
 * GameWorld.ProcessTouchEvents in a started deathmatch round, setting the fighter's last-frame and
 * this-frame touch lists by hand to stage a first frame and a following frame. The second calls
 * TouchComponent.OnTouch directly, with no game type set.
 */
using Inversion2D.GameLaunching;
using Microsoft.Xna.Framework;
using Xunit;

namespace Inversion2D.Tests
{
    public class BlockActionTests
    {
        /// <summary>
        /// Counts only the two touch events; any other event is ignored.
        /// </summary>
        class CountingAction : ScriptableAction
        {
            public int BeginCount;
            public int ContinueCount;

            public override void Activate(GameWorld world, EActionStimulusEvent stimulusEvent, ScriptableObject owner, ScriptableObject source)
            {
                if (EActionStimulusEvent.BeginTouch == stimulusEvent)
                    ++BeginCount;
                if (EActionStimulusEvent.ContinueTouch == stimulusEvent)
                    ++ContinueCount;
            }
        }

        [Fact]
        public void EachActionOfATouchedBlockRunsOncePerFrame()
        {
            var tw = new TestWorld();
            tw.AddSpawnPoint(new Vector2(0, 0), ESpawnPointTeam.All, ESpawnPointSupportedType.PlayerFighter);
            var gameType = new DeathmatchGameType(new GameLaunchParameters());
            tw.World.TheGameType = gameType;
            Fighter fighter = tw.AddPlayer(0, new Vector2(0, 0));
            gameType.BeginMatch(tw.World, null);
            gameType.BeginRound(tw.World, null);
            // Steps the world until the player's fighter has spawned at the spawn point added
            // above.
            tw.StepUntilSpawned();

            var block = new Arena.CollisionBlock(tw.Scene);
            var first = new CountingAction();
            var second = new CountingAction();
            first.Stimuli.EventFilter = second.Stimuli.EventFilter = EActionStimulusEvent.BeginTouch | EActionStimulusEvent.ContinueTouch;
            first.Stimuli.SourceFilter = second.Stimuli.SourceFilter = EActionStimulusSource.Fighter;
            block.Actions = new ScriptableAction[] { first, second };

            // First frame on the block: one BeginTouch each.
            fighter.TouchingBlocks_LastFrame.Count = 0;
            // An empty last-frame list with the block in this frame's list is the pattern that
            // gives BeginTouch.
            fighter.TouchingBlocks_ThisFrame.Count = 0;
            fighter.TouchingBlocks_ThisFrame.Add(block);
            tw.World.ProcessTouchEvents(fighter);
            Assert.Equal(1, first.BeginCount);
            Assert.Equal(1, second.BeginCount);

            // Next frame, still on it: one ContinueTouch each.
            fighter.TouchingBlocks_LastFrame.Add(block);
            // The block is now in both lists, which gives ContinueTouch. Each action must be
            // called once, not once for every action on the block.
            tw.World.ProcessTouchEvents(fighter);
            Assert.Equal(1, first.ContinueCount);
            Assert.Equal(1, second.ContinueCount);
        }

        [Fact]
        public void ATouchWithoutAHandlerRunsEachActionOnce()
        {
            var tw = new TestWorld();
            Fighter fighter = tw.AddPlayer(0, new Vector2(0, 0));
            var block = new Arena.CollisionBlock(tw.Scene);
            var first = new CountingAction();
            var second = new CountingAction();
            first.Stimuli.EventFilter = second.Stimuli.EventFilter = EActionStimulusEvent.BeginTouch;
            first.Stimuli.SourceFilter = second.Stimuli.SourceFilter = EActionStimulusSource.Fighter;
            block.Actions = new ScriptableAction[] { first, second };

            // A single OnTouch must reach each action exactly once.
            new TouchComponent().OnTouch(block, fighter, tw.World);
            Assert.Equal(1, first.BeginCount);
            Assert.Equal(1, second.BeginCount);
        }
    }
}
