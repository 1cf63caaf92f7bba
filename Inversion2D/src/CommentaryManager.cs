/*
 * Drives a game's narrator: each frame it scans fighters' kill and death records for new
 * multi-kills, reflection kills and crushing deaths, and shows short on-screen text for some of
 * them. It also queues a voice clip and later plays it, through AudioSystem. Init builds one
 * definition and one state per event type, indexed by the event enum, plus a shared table of
 * unique sound clips. Update must run each frame: it trims history, fires any queued clip whose
 * delay has passed, and runs the record searches, which treat records at or after LastWorldTime as
 * new. UpdateHUD separately draws and ages the front entry of the text queue. OnSceneCreate must
 * precede UpdateHUD, or it does nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using GameWork;
using GameWork.Audio;
using GameWork.Graphics;
using GameWork.Streaming;
using GameWork.Types;

namespace Inversion2D
{
    /// <summary>
    /// Holds at most one pending voice clip at a time; every play request is filtered by timing,
    /// probability and repeat rules before it is queued.
    /// </summary>
    public class CommentaryManager
    {
        // no. of commentary clips to remember so we don't play the same twice too quickly
        const int HistoryDepth  = 20;

        /// <summary>
        /// Single HUD text control reused for every text comment; null outside the
        /// OnSceneCreate/OnSceneDestroy window.
        /// </summary>
        ScreenTextControlProxy  CommentaryText;

        /// <summary>
        /// FIFO of text comments; only entry 0 is displayed and aged, so later entries wait their
        /// turn.
        /// </summary>
        DynamicArray<TextCommentaryState>      TextStates;

        DynamicArray<CommentaryDefinition>  CommentaryDefs;     // definition of commentary
        DynamicArray<CommentaryEventState>  EventStates;        // state of each type of commentary event
        DynamicArray<SoundClipInfo> SoundClips;     // information about each sound clip
        DynamicArray<CommentaryHistoryItem> History; // history of most recent commentary played

        /// <summary>
        /// EEventType.Count doubles as the "nothing queued" sentinel; QueuedSoundTime is the real
        /// time after which the queued clip plays.
        /// </summary>
        EEventType              QueuedSoundEvent = EEventType.Count;
        double                  QueuedSoundTime = 0;

        bool                    bSoundEnabled;
        bool                    bTextEnabled;
        double                  LastRealTime;               // last known value of "real" time, as given to Update()
        double                  LastSkillShotTime;          // last known "real" time when skill shot occurred

        /// <summary>
        /// World time seen by the last Update that finished scanning every event type; record
        /// searches treat deaths at or after this time as not yet reported.
        /// </summary>
        double                  LastWorldTime;

        /// <summary>
        /// Builds all definitions and starts streaming the sounds immediately; the HUD text control
        /// is created later by OnSceneCreate.
        /// </summary>
        public CommentaryManager(bool soundEnabled, bool textEnabled)
        {
            Init(soundEnabled, textEnabled);
        }

        public void OnSceneCreate(Scene hudScene)
        {
            // Creating twice without OnSceneDestroy in between would leak the previous control.
            Logger.Assert(CommentaryText == null, "CommentaryText already exists!");

            CommentaryText              = new ScreenTextControlProxy(hudScene);
            CommentaryText.Color        = Color.White;
            // Size and Location are in UI coordinates (bUIcoordinates), where 0..1 spans the
            // screen; Location is overwritten per comment in UpdateHUD.
            CommentaryText.Size         = new Vector2(-1, 0.075f);
            CommentaryText.Location     = new Vector2(0.5f, 0.25f);
            CommentaryText.Justification = EImageAlignment.Center;
            CommentaryText.bUIcoordinates = true;
            CommentaryText.bVisible     = false;

        }

        /// <summary>
        /// A scene mismatch is only logged; the control is still destroyed and cleared, so
        /// OnSceneCreate can run again.
        /// </summary>
        public void OnSceneDestroy(Scene hudScene)
        {
            if (CommentaryText != null)
            {
                if (CommentaryText.GetScene() != hudScene)
                    Logger.LogFailure("CommentaryText belongs to incorrect scene: " + DescribeScene(CommentaryText.GetScene()) + " != " + DescribeScene(hudScene));

                CommentaryText.Destroy();
                CommentaryText = null;
            }
        }

        private string DescribeScene(Scene scene)
        {
            if (scene == null)
                return "<null>";

            return scene.Name;
        }

        #region Per-frame Processing Methods

        /// <summary>
        /// Update per-tick commentary states
        /// </summary>
        /// <param name="currentRealTime">what should be identical to GameWork.Time.CurrentTime</param>
        public void Update(GameWorld world, double currentRealTime)
        {
            // Recorded first so that event callbacks arriving between frames (OnSkillShot,
            // OnEndRound, etc.) can use the latest real time.
            LastRealTime = currentRealTime;

            // Drops the oldest entry, one per call, once 20 are stored; PlayQueuedSound adds at
            // most one per call, so the list stays near HistoryDepth.
            if (History.Count >= HistoryDepth)
            {
                History.Remove(0);
            }

            // Strictly later than QueuedSoundTime, so a clip queued with delay 0.1 at t=5.0 plays
            // on the first Update where time exceeds 5.1.
            if (QueuedSoundEvent != EEventType.Count && currentRealTime > QueuedSoundTime)
            {
                PlayQueuedSound(currentRealTime);
            }

            // With no world, the new-record threshold resets to 0, so records already present when
            // a world appears are seen as new on the first scan.
            if (world == null)
            {
                LastWorldTime = 0;
                return;
            }

            // Events are checked in enum order, so DoubleKill is tested before TripleKill; the
            // loop stops at the first event that queues a sound.
            for (var evt = EEventType.DoubleKill; evt < EEventType.Count; ++evt)
            {
                // An early return skips the LastWorldTime update below, so the same records stay
                // "new" for the next frame's scan.
                if (CheckPlayEventSound(world, currentRealTime, evt))
                    return;
            }

            LastWorldTime = world.CurrentTime;
        }

        /// <summary>
        /// Hides the text each call and re-shows it only when visible and a comment is pending, so
        /// an empty queue or hidden HUD leaves nothing on screen.
        /// </summary>
        public void UpdateHUD(GameWorld world, Scene hudScene, bool bVisible, double currentSimTime, double currentRealTime, float deltaTime)
        {
            if (CommentaryText == null)
            {
                return;
            }

            CommentaryText.bVisible = false;

            if (!bVisible)
                return;

            if (TextStates.Count > 0)
            {
                CommentaryText.bVisible = true;

                TextCommentaryState state   = TextStates[0];

                CommentaryText.Text         = state.Text;
                CommentaryText.Location     = state.Location;

                // Keeps the text inside the safe-zone border: both edges are compared against
                // safeZone and 1 - safeZone in the same 0..1 UI space as the position.
                float safeZone              = EngineGlobalSettings.GraphicsSettings.GetSafeZoneBorder();
                Vector2 uiSize              = GraphicsHelpers.GetWindowDimensions();
                
                float xEdgeLocation         = CommentaryText.GetSizeOnScreen(uiSize).X;
                // Left edge = centre minus half width. E.g. safeZone 0.05, centre 0.02, width 0.2:
                // edge is -0.08, so the text shifts right by 0.13 to centre 0.15.
                float distanceToLeftEdge    = safeZone - (CommentaryText.GetPosition().X - 0.5f * xEdgeLocation);

                if (distanceToLeftEdge > 0)
                    CommentaryText.SetPosition(CommentaryText.GetPosition() + new Vector2(distanceToLeftEdge, 0));

                // Measured after any left shift, so a text wider than the safe area ends up pushed
                // left from the right border.
                float distanceToRightEdge     = CommentaryText.GetPosition().X + 0.5f * xEdgeLocation - (1.0f - safeZone);

                if (distanceToRightEdge > 0)
                    CommentaryText.SetPosition(CommentaryText.GetPosition() - new Vector2(distanceToRightEdge, 0));

                // Alpha is TimeRemaining * 2 * 150, capped at 150: a 2-second comment stays at 150
                // until its last 0.5 s, e.g. 0.25 s remaining gives 75, then fades to 0.
                float fadeIn    = (state.TimeRemaining * 2);

                byte alpha      = (byte)MiscMath.Clamp((int)(fadeIn * 150f), 0, 150);

                CommentaryText.Color    = state.Color;
                CommentaryText.Color.A  = alpha;

                state.TimeElapsed       = state.TimeElapsed + deltaTime;
                float newTimeRemaining  = state.TimeRemaining - deltaTime;

                // Expired comments are removed, letting the next queued one show on the following
                // call; otherwise the decremented copy is written back because state is a struct
                // copy.
                if (newTimeRemaining <= 0)
                {
                    TextStates.Remove(0);
                }
                else
                {
                    state.TimeRemaining = newTimeRemaining;
                    state.TimeElapsed   = state.TimeElapsed + deltaTime;

                    TextStates[0]       = state;
                }
            }
        }

        #endregion
        #region Event Sound Control

        /// <summary>
        /// Each supported event pairs a record query with a reaction; returns true only when the
        /// reaction queued a sound, which ends Update's event loop.
        /// </summary>
        private bool CheckPlayEventSound(GameWorld world, double currentRealTime, EEventType evt)
        {
            switch (evt)
            {
                case EEventType.TripleKill:
                {
                    Fighter killer;
                    if (HasNewTripleKillOccurred(world, out killer))
                        return OnTripleKill(world, killer, currentRealTime);

                    break;
                }

                case EEventType.DoubleKill:
                {
                    Fighter killer;
                    if (HasNewDoubleKillOccurred(world, out killer))
                        return OnDoubleKill(world, killer, currentRealTime);

                    break;
                }

                case EEventType.ReflectionKill:
                {
                    Fighter killer;
                    if (HasNewReflectionKillOccurred(world, out killer))
                        return OnReflectionKill(world, killer, currentRealTime);

                    break;
                }

                case EEventType.Crushing:
                {
                    Fighter killer;
                    if (HasNewCrushingOccurred(world, out killer))
                        return OnCrushing(world, killer, currentRealTime);

                    break;
                }

                // These events are triggered from outside the scan (public On* methods), so the
                // per-frame loop has nothing to detect for them.
                case EEventType.TearClosureKill:
                case EEventType.ProjectileReminder:
                case EEventType.Victory:
                case EEventType.FirstTimeIntro:
                    break;

                // Reached only if a new enum value is added without a case here.
                default:
                    Logger.LogFailure("Unhandled commentary event:" + evt);
                    break;
            }

            return false;
        }

        /// <summary>
        /// Returns true only when the clip for evt has been queued to play after delay seconds;
        /// every failed check leaves all state untouched.
        /// </summary>
        private bool TryPlaySound(EEventType evt, double currentRealTime, float delay = 0.1f)
        {
            if (!bSoundEnabled)
                return false;

            // Only one clip can be pending; later requests are dropped rather than replacing it.
            if (QueuedSoundEvent != EEventType.Count)
            {
                return false;
            }

            // Rejects while the most recently played clip is still running by its recorded end
            // time.
            if (History.Count > 0 && History.Last().EndTime >= currentRealTime)
            {
                return false;
            }

            // determine when the last event played (check all events)
            double lastTime = float.MinValue;
            {
                // Latest end time over all event types, for the any-event spacing rule; stays at
                // float.MinValue until something has played.
                for (int i = 0; i < (int)EEventType.Count; i++)
                    lastTime = System.Math.Max(lastTime, EventStates[i].LastSoundEndTime);
            }

            var index           = (int)evt;
            var eventDef        = CommentaryDefs[index];
            var eventState      = EventStates[index];

            {
                // E.g. with MinimumInterval_AnyEvent 0.1, a clip that ended at 10.00 blocks
                // requests until 10.10.
                if (currentRealTime - lastTime < eventDef.MinimumInterval_AnyEvent)
                    return false;

                if (currentRealTime - EventStates[index].LastSoundEndTime < eventDef.MinimumInterval_SameEvent)
                    return false;
            }

            // Probability 0.5 lets roughly half the requests through; 1.0 always passes.
            if (MiscMath.DeterministicRandDouble() > eventDef.Probability)
                return false;
            
            // don't speak the same line twice in a row
            {
                // find the last time we expressed a sound that is a candidate for the event we're trying to play
                int  mostRecentEventCandidate = -1;
                // Searches history newest first for a clip belonging to this event; the resulting
                // value is used as a position in this event's clip list, with -1 meaning none
                // found.
                for (int i = History.Count - 1; i >= 0; i--)
                {
                    int soundRef = FindSoundClip(History[i].SoundName);
                    int eventRef = ArrayHelpers.FindUniqueInteger(eventDef.SoundClips, soundRef);
                    if (eventRef >= 0)
                    {
                        mostRecentEventCandidate = eventRef;
                        break;
                    }
                }

                // if the picked voice line is the same as the last spoken line, pick a different one
                if (mostRecentEventCandidate == eventState.NextPlaybackIndex)
                {
                    // Single-clip events (e.g. Victory, FirstTimeIntro) cannot avoid repeating and
                    // are silently skipped when their clip was the last one of theirs in history.
                    if (eventDef.SoundClips.Count < 2)
                    {
                        // can't pick a different valid one, don't play voice line
                        return false;
                    }

                    // Moves the just-played clip one slot later, wrapping, so a different clip
                    // sits at the playback index; e.g. with 3 clips and index 2, slots 2 and 0
                    // swap.
                    eventDef.SoundClips.Swap(mostRecentEventCandidate, (mostRecentEventCandidate + 1) % eventDef.SoundClips.Count);
                }
            }            

            // all criteria passed, play the sound

            QueuedSoundEvent    = evt;
            QueuedSoundTime     = currentRealTime + delay;             

            return true;
        }

        /// <summary>
        /// Clears the queue before anything else, so a new request can be accepted on the next
        /// TryPlaySound even if this playback is skipped.
        /// </summary>
        private void PlayQueuedSound(double currentRealTime)
        {
            var evt                 = QueuedSoundEvent;
            var index               = (int)evt;
            QueuedSoundEvent        = EEventType.Count;
            QueuedSoundTime         = 0;

            var eventDef            = CommentaryDefs[index];

            // NextPlaybackIndex is a position in the event's clip list, which holds indices into
            // the shared SoundClips table.
            int soundClipIndex      = eventDef.SoundClips[EventStates[index].NextPlaybackIndex];
            var soundName           = SoundClips[soundClipIndex].SoundName;

            // The end time and history are recorded even if sound is disabled, keeping the timing
            // rules consistent.
            if (bSoundEnabled)
                AudioSystem.PlaySound(soundName, 1.0f, false);
            // Absolute real time when the clip finishes; used by the history check and both
            // interval rules in TryPlaySound.
            var duration            = currentRealTime + AudioSystem.GetSoundDuration(soundName);

            SoundClips.Data[soundClipIndex].LastEndTime     = duration;

            // VO lines in each group are cycled through in a pseduo-random order, rather than
            //  being completely random, to prevent repeating lines while still having variety

            // Update the pseduo-random order for playing the sounds
            int nextVOLineIndex = EventStates.Data[index].NextPlaybackIndex + 1;
            // E.g. 3 clips and index 2: next would be 3, so the order is reshuffled and playback
            // restarts at 0.
            if (nextVOLineIndex >= eventDef.SoundClips.Count)
            {
                // reinitialize the playback order
                CommentaryDefs.Data[index].RandomizeSounds();
                nextVOLineIndex = 0;
            }
            EventStates.Data[index].NextPlaybackIndex   = nextVOLineIndex;
            EventStates.Data[index].LastSoundEndTime    = duration;

            // update history
            CommentaryHistoryItem history;
            history.EventType   = evt;
            history.SoundName   = soundName;
            history.StartTime   = currentRealTime;
            history.EndTime     = duration;
            History.Add(history);
        }

        /// <summary>
        /// Uses a 4-second delay; the 100-second intervals on this event stop it repeating soon
        /// after.
        /// </summary>
        public void OnFirstTimeLoad()
        {
            TryPlaySound(EEventType.FirstTimeIntro, LastRealTime, 4);
        }

        public void OnProjectileReminder(GameWorld world)
        {
            // Requested slightly ahead of the last known real time, shifting the interval and
            // history checks by 0.05 s.
            TryPlaySound(EEventType.ProjectileReminder, LastRealTime + 0.05, 0.1f);
        }

        public void OnExitTearClosed(GameWorld world, bool bDueToDeath)
        {
            // Event arrives before exit is destroyed, so delay Sound a tiny bit to get proper timing, and so event is queued
            TryPlaySound(EEventType.TearClosureKill, LastRealTime + 0.05, 0.1f);
        }

        #endregion
        #region Event Reactions

        /// <summary>
        /// Shows text and adds a global time bubble (InnerRadius float.MaxValue) of speed 0.25 for
        /// 0.75 s even when the sound is rejected; only the sound result is returned.
        /// </summary>
        private bool OnDoubleKill(GameWorld world, Fighter killer, double currentRealTime)
        {
            Vector2 pos = GetTextLocationForFighter(killer);

            TryAddTextComment("Double Frag", killer.CharacterDef.Asset.Visuals.Asset.Color, pos, 2);

            // float.MaxValue radii mark the bubble as global for GameSpeedManager, so the centre
            // is irrelevant.
            world.GameSpeedMgr.AddTimeBubble(0.25f, 0.75f, float.MaxValue, float.MaxValue, default(Vector3));

            return TryPlaySound(EEventType.DoubleKill, currentRealTime, 0.1f);
        }

        private bool OnTripleKill(GameWorld world, Fighter killer, double currentRealTime)
        {
            Vector2 pos = GetTextLocationForFighter(killer);

            TryAddTextComment("Triple Frag", killer.CharacterDef.Asset.Visuals.Asset.Color, pos, 2);

            world.GameSpeedMgr.AddTimeBubble(0.25f, 0.75f, float.MaxValue, float.MaxValue, default(Vector3));

            return TryPlaySound(EEventType.TripleKill, currentRealTime, 0.1f);
        }

        private bool OnReflectionKill(GameWorld world, Fighter killer, double currentRealTime)
        {
            return TryPlaySound(EEventType.ReflectionKill, currentRealTime, 0.1f);
        }

        /// <summary>
        /// Receives the fighter found in death records, hence the victim parameter.
        /// </summary>
        private bool OnCrushing(GameWorld world, Fighter victim, double currentRealTime)
        {
            return TryPlaySound(EEventType.Crushing, currentRealTime, 0.1f);
        }

        /// <summary>
        /// Text only; no sound event exists for skill shots.
        /// </summary>
        public void OnSkillShot(GameWorld world, Fighter killer)
        {
            LastSkillShotTime = LastRealTime;

            Vector2 pos = GetTextLocationForFighter(killer);

            TryAddTextComment("Skill Shot", killer.CharacterDef.Asset.Visuals.Asset.Color, pos, 2);
        }

        /// <summary>
        /// Places text above or below the fighter, 0.2 UI units away, but keeps it out of the
        /// central band 0.35–0.65.
        /// </summary>
        private Vector2 GetTextLocationForFighter(Fighter killer)
        {
            // Depth of the fighter's render layer, so the projection matches how the fighter is
            // drawn.
            float screenDepth   = killer.World.Scene.GetLayerDistances()[(int)killer.GetRenderLayer()];
            Vector3 pos3dWorld  = new Vector3(killer.GetCenter(), screenDepth);
            
            Vector2 posUIRaw    = WorldToUI(killer.World, pos3dWorld);
            Vector2 posUI       = posUIRaw;
            
            // decide where to put the text based on whats on screen right now
            if (posUI.Y < 0.5f)
            {
                posUI.Y += 0.2f;

                if (System.Math.Abs(posUI.Y - 0.5f) < 0.15f)
                {
                    // Raw 0.3 → 0.5 lands in the band; raw ≥ 0.275 flips above: max(0.1, 0.2) =
                    // 0.2.
                    if (posUIRaw.Y < 0.275f)
                    {
                        posUI.Y = System.Math.Min(posUIRaw.Y + 0.2f, 0.375f);
                    }
                    else
                    {
                        posUI.Y = System.Math.Max(posUIRaw.Y - 0.2f, 0.2f);
                    }
                }
            }
            else
            {
                // Lower half: text goes above. E.g. raw 0.8 → 0.6, inside the band; raw > 0.725 →
                // max(0.6, 0.625) = 0.625, otherwise the text flips below, capped at 0.85.
                posUI.Y -= 0.2f;

                if (System.Math.Abs(posUI.Y - 0.5f) < 0.15f)
                {
                    if (posUIRaw.Y > 0.725f)
                    {
                        posUI.Y = System.Math.Max(posUIRaw.Y - 0.2f, 0.625f);
                    }
                    else
                    {
                        posUI.Y = System.Math.Min(posUIRaw.Y + 0.2f, 0.85f);
                    }
                }
            }

            return posUI;
        }

        /// <summary>
        /// Projects with camera 0's projection matrix, divides by |Z|, then maps clip X and Y from
        /// -1..1 to 0..1 with Y flipped, e.g. (0,0) → (0.5,0.5) and (1,1) → (1,0).
        /// </summary>
        private Vector2 WorldToUI(GameWorld world, Vector3 location)
        {
            CameraControlProxy camera  = world.Scene.GetCameraControlProxy(0);
            Matrix projectionMatrix    = camera.Data.ComputeProjectionMatrix(camera.GetResolution());

            Vector4 uiv4               = Vector4.Transform(location, projectionMatrix);

            uiv4                      /= System.Math.Abs(uiv4.Z);

            Vector2 uiLocation         = new Vector2(uiv4.X, uiv4.Y) * new Vector2(0.5f, -0.5f) + new Vector2(0.5f);

            return uiLocation;
        }

        /// <summary>
        /// Requested once per human winner; after the first succeeds the pending queue rejects the
        /// rest, so at most one victory line is queued.
        /// </summary>
        public void OnEndRound(GameWorld world, DynamicArray<Fighter> winners)
        {
            for (int i = 0; i < winners.Count; i++)
            {
                PlayerFighterController controller = winners[i].Controller as PlayerFighterController;
                if (controller != null && !controller.IsAI())
                {
                    TryPlaySound(EEventType.Victory, LastRealTime + 0.05, 0.1f);
                }
            }
        }

        #endregion
        #region Text Commentary Methods

        private struct TextCommentaryState
        {
            public const string                 DoubleFragText      = "Double Frag";
            public const string                 TripleFragText      = "Triple Frag";
            public const string                 SkillShotText       = "Skill Shot";

            public string                       Text;
            public Color                        Color;
            public Vector2                      Location;
            public float                        TimeElapsed;
            public float                        TimeRemaining;

            /// <summary>
            /// Same text and colour; colour stands in for the fighter, so the same message for
            /// another fighter is still added.
            /// </summary>
            public bool IsEquivalent(ref TextCommentaryState other)
            {
                return other.Text.Equals(this.Text) && other.Color == this.Color;
            }

            /// <summary>
            /// True when this is "Triple Frag" and other is "Double Frag" of the same colour.
            /// </summary>
            public bool IsSuperiorButOtherwiseEquivalent(ref TextCommentaryState other)
            {
                return other.Color == this.Color && 
                       other.Text.Equals(DoubleFragText) &&
                       this.Text.Equals(TripleFragText);
            }
        }


        /// <summary>
        /// Does nothing when text is disabled; duplicates are dropped and a pending Double Frag of
        /// the same colour is upgraded in place.
        /// </summary>
        private void TryAddTextComment(string text, Color color, Vector2 location, float duration)
        {
            if (!bTextEnabled)
                return;

            TextCommentaryState textToAdd;

            textToAdd.Color         =  color;
            textToAdd.Text          = text;
            textToAdd.Location      = location;
            textToAdd.TimeRemaining = duration;
            textToAdd.TimeElapsed   = 0;

            for (var j = 0; j < TextStates.Count; ++j)
            {
                // Compares against every queued entry, including the one currently displayed.
                if (textToAdd.IsEquivalent(ref TextStates.Data[j]))
                {
                    // Don't readd the same frag.  Maybe allow in the future but may not like the "Double Double Frag" case
                    return;
                }

                if (textToAdd.IsSuperiorButOtherwiseEquivalent(ref TextStates.Data[j]))
                {
                    // New text is a superset of an already existing message.  Modify it accordingly
                    // i.e. Double Frag -> Triple Frag
                    TextStates.Data[j].Text = text;
                    return;
                }
            }

            TextStates.Add(textToAdd);
        }

        #endregion


        #region Kill Record Querying

        /// <summary>
        /// Tests a fighter's kill or death records against the current world time; the four fields
        /// below are assigned at the end of Init.
        /// </summary>
        private delegate bool KillRecordQuery(DynamicArray<FighterGameStats.KillInfo> records, double worldTime);

        private KillRecordQuery DoubleKillQueryDelegate;
        private KillRecordQuery TripleKillQueryDelegate;
        private KillRecordQuery ReflectionKillQueryDelegate;
        private KillRecordQuery CrushingDeathQueryDelegate;

        /// <summary>
        /// Returns on the first enabled player whose fighter's current-round records satisfy the
        /// query, so at most one fighter is reported per event per frame; nothing is found outside
        /// an active round.
        /// </summary>
        private bool SearchRecordsForEvent(GameWorld world, KillRecordQuery query, bool bKillRecords, out Fighter relevantFighter)
        {
            relevantFighter = null;

            if (!world.TheGameType.IsRoundActive())
                return false;

            var players = world.Players;

            for (int i = 0; i < players.Count; ++i)
            {
                var Player = players[i];

                if (Player != null && Player.bEnabled && Player.Fighter != null)
                {
                    var Fighter             = Player.Fighter;
                    var currentRoundData    = Fighter.Stats.CurrentRound;

                    // bKillRecords picks the killer's kill list; false searches death records,
                    // making relevantFighter the victim.
                    var targetRecords       = bKillRecords ? currentRoundData.KillRecords : currentRoundData.DeathRecords;

                    if (query(targetRecords, world.CurrentTime))
                    {
                        relevantFighter = Fighter;
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Counts the run of newest records that are both new and within 0.25 s of worldTime, and
        /// returns whether the count is within [min, max].
        /// </summary>
        private bool SearchForRapidKills(DynamicArray<FighterGameStats.KillInfo> records, double worldTime, int min, int max)
        {
            double minTimestamp = worldTime - 0.25;

            // count "recent" kills, starting from the newest record

            int countRecent = 0;

            for (var i = records.Count - 1; i >= 0; --i)
            {
                var record      = records[i];

                // Records whose IDs are non-positive or whose fighters can no longer be looked up
                // are counted as normal kills.
                if (record.KillerNetID > 0 && record.VictimNetID > 0)
                {
                    Fighter killer  = GameStateObject.GetObject(record.KillerNetID) as Fighter;
                    Fighter victim  = GameStateObject.GetObject(record.VictimNetID) as Fighter;

                    if (killer != null && victim != null && killer.GetTeam() == victim.GetTeam())
                        continue;   // don't count team kills
                }

                // must be different from last time, and must be "near" current time
                var bNearTime   = (countRecent != 0 || record.TimeOfDeath >= LastWorldTime) && (minTimestamp <= record.TimeOfDeath);

                if (!bNearTime)
                    break;

                ++countRecent;
            }

            return countRecent >= min && countRecent <= max;
        }

        /// <summary>
        /// Exactly two, so a third rapid kill is left to SearchForTripleKill.
        /// </summary>
        private bool SearchForDoubleKill(DynamicArray<FighterGameStats.KillInfo> records, double worldTime)
        {
            return SearchForRapidKills(records, worldTime, 2, 2);
        }

        private bool HasNewDoubleKillOccurred(GameWorld world, out Fighter killer)
        {
            return SearchRecordsForEvent(world, DoubleKillQueryDelegate, true, out killer);
        }

        private bool SearchForTripleKill(DynamicArray<FighterGameStats.KillInfo> records, double worldTime)
        {
            return SearchForRapidKills(records, worldTime, 3, int.MaxValue);
        }

        private bool HasNewTripleKillOccurred(GameWorld world, out Fighter killer)
        {
            return SearchRecordsForEvent(world, TripleKillQueryDelegate, true, out killer);
        }

        /// <summary>
        /// Walks records newest first, stopping at those older than LastWorldTime; true if any new
        /// kill came from a reflected attack.
        /// </summary>
        private bool SearchForReflectionKill(DynamicArray<FighterGameStats.KillInfo> records, double worldTime)
        {
            double minTimestamp = LastWorldTime;

            for (var i = records.Count - 1; i >= 0; --i)
            {
                var record = records[i];

                // must be different from last time
                if (record.TimeOfDeath < minTimestamp)
                {
                    break;
                }

                if (record.DamageEvent.ReflectionAttackID != 0)
                {
                    return true;
                }
            }

            return false;
        }

        private bool HasNewReflectionKillOccurred(GameWorld world, out Fighter killer)
        {
            return SearchRecordsForEvent(world, ReflectionKillQueryDelegate, true, out killer);
        }

        /// <summary>
        /// Scans new death records; a death with no damage source, or one from a collision block
        /// dealing zero initial and zero per-second damage, is treated as crushing.
        /// </summary>
        private bool SearchForCrushingDeath(DynamicArray<FighterGameStats.KillInfo> records, double worldTime)
        {
            double minTimestamp = LastWorldTime;

            for (int i = records.Count - 1; i >= 0; --i)
            {
                var record      = records[i];
                {
                    // must be different from last time
                    if (record.TimeOfDeath < minTimestamp)
                        break;
                }

                var source          = record.DamageEvent.Source;

                if (source == null)
                    return true;

                var damageContext   = source as Arena.CollisionBlock;

                if (damageContext != null)
                {
                    if (0 == damageContext.InitialDamage.DamageAmount && 0 == damageContext.DamagePerSecond.DamageAmount)
                        return true;
                }
            }

            return false;
        }

        private bool HasNewCrushingOccurred(GameWorld world, out Fighter killer)
        {
            return SearchRecordsForEvent(world, CrushingDeathQueryDelegate, false, out killer);
        }
        #endregion

        #region Metadata Setup

        /// <summary>
        /// Static data for one event type; its position in CommentaryDefs must equal its enum
        /// value, which VerifyData checks.
        /// </summary>
        private struct CommentaryDefinition
        {
            public EEventType                   EventType;
            public float                        MinimumInterval_SameEvent;
            public float                        MinimumInterval_AnyEvent;
            public float                        Probability;
            public DynamicArray<int>            SoundClips;         // index into SoundClips

            public void Init(EEventType evt, float minInterval_Same, float minInterval_Any, float prob)
            {
                EventType               = evt;
                MinimumInterval_SameEvent = minInterval_Same;
                MinimumInterval_AnyEvent = minInterval_Any;
                Probability             = prob;
                SoundClips              = new DynamicArray<int>();
            }

            /// <summary>
            /// Makes Count swaps of random index pairs from MiscMath.NonDeterministicRand, outside
            /// the deterministic random stream TryPlaySound uses.
            /// </summary>
            public void RandomizeSounds()
            {
                for (int i = 0; i < SoundClips.Count; i++)
                    SoundClips.Swap(MiscMath.NonDeterministicRand(SoundClips.Count), MiscMath.NonDeterministicRand(SoundClips.Count));
            }
        }

        private struct CommentaryEventState
        {
            public double                       LastSoundEndTime;
            /// <summary>
            /// Position in the event's clip list of the next clip to play; advanced and wrapped by
            /// PlayQueuedSound.
            /// </summary>
            public int                          NextPlaybackIndex;
        }

        private struct CommentaryHistoryItem
        {
            public EEventType                   EventType;
            public string                       SoundName;
            public double                       StartTime;
            public double                       EndTime;
        }

        /// <summary>
        /// Values index CommentaryDefs and EventStates directly; Count sizes them and also serves
        /// as the no-event sentinel.
        /// </summary>
        private enum EEventType
        {
            // events that are supported. may or may not actually have audio (i.e. not hooked up yet)
            DoubleKill = 0,
            TripleKill,
            ReflectionKill,
            TearClosureKill,
            ProjectileReminder,
            Crushing,
            Victory,
            FirstTimeIntro,
            
            // number of types of events
            Count
        }

        private struct SoundClipInfo
        {
            public string                       SoundName;
            public double                       LastEndTime;
        }

        /// <summary>
        /// Order matters: definitions must be added in enum order, and VerifyData runs before
        /// content loading and delegate setup.
        /// </summary>
        private void Init(bool soundEnabled, bool textEnabled)
        {
            bSoundEnabled   = soundEnabled;
            bTextEnabled    = textEnabled;

            TextStates      = new DynamicArray<TextCommentaryState>(4);

            History         = new DynamicArray<CommentaryHistoryItem>(HistoryDepth);
            SoundClips      = new DynamicArray<SoundClipInfo>();

            CommentaryDefs  = new DynamicArray<CommentaryDefinition>((int)EEventType.Count);

            {
                CommentaryDefinition eventDef;

                // add double kill data...
                eventDef                            = new CommentaryDefinition();
                eventDef.Init(EEventType.DoubleKill, 0.1f /* same */, 0.1f /* any */, 1.0f /* prob */);
                // AddSoundClip returns an existing index for a repeated name, so clips such as
                // ooh_01 are shared across events and stored once.
                eventDef.SoundClips.Add(AddSoundClip("Narrator/ooh_01"));
                eventDef.SoundClips.Add(AddSoundClip("Narrator/ooh_02"));
                eventDef.SoundClips.Add(AddSoundClip("Narrator/yes_01"));
                CommentaryDefs.Add(eventDef);

                // add triple kill data...
                eventDef                            = new CommentaryDefinition();
                eventDef.Init(EEventType.TripleKill, 0.1f, 0.1f, 1.0f);
                eventDef.SoundClips.Add(AddSoundClip("Narrator/yes_02"));
                eventDef.SoundClips.Add(AddSoundClip("Narrator/absolute_domination"));
                CommentaryDefs.Add(eventDef);

                // add reflection kills data...
                eventDef                            = new CommentaryDefinition();
                eventDef.Init(EEventType.ReflectionKill, 0.1f, 0.1f, 0.5f);
                eventDef.SoundClips.Add(AddSoundClip("Narrator/ooh_01"));
                eventDef.SoundClips.Add(AddSoundClip("Narrator/ooh_02"));
                eventDef.SoundClips.Add(AddSoundClip("Narrator/oh_my"));
                eventDef.SoundClips.Add(AddSoundClip("Narrator/would_you_look_at_that"));
                CommentaryDefs.Add(eventDef);

                // add tear closure kill data...
                eventDef                            = new CommentaryDefinition();
                eventDef.Init(EEventType.TearClosureKill, 0.1f, 0.1f, 0.4f);
                eventDef.SoundClips.Add(AddSoundClip("Narrator/ooh_01"));
                eventDef.SoundClips.Add(AddSoundClip("Narrator/oh_my"));
                CommentaryDefs.Add(eventDef);

                // add projectile reminder line...
                eventDef                            = new CommentaryDefinition();
                eventDef.Init(EEventType.ProjectileReminder, 0.1f /* same*/, 0.1f /* any */, 1.0f /* prob */);
                eventDef.SoundClips.Add(AddSoundClip("Narrator/move_your_fingers"));
                CommentaryDefs.Add(eventDef);

                // add crushing data...
                eventDef                            = new CommentaryDefinition();
                eventDef.Init(EEventType.Crushing, 0.1f, 0.1f, 0.5f);
                eventDef.SoundClips.Add(AddSoundClip("Narrator/smashy_smashy_01"));
                eventDef.SoundClips.Add(AddSoundClip("Narrator/squishy_squishy_01"));
                CommentaryDefs.Add(eventDef);

                // add victory data...
                eventDef                            = new CommentaryDefinition();
                eventDef.Init(EEventType.Victory, 0.1f, 0.1f, 0.5f);
                eventDef.SoundClips.Add(AddSoundClip("Narrator/yes_03"));
                CommentaryDefs.Add(eventDef);

                // add first time intro data...
                eventDef                            = new CommentaryDefinition();
                // Intervals of 100 s keep the intro from replaying within that span of any clip.
                eventDef.Init(EEventType.FirstTimeIntro, 100f /* same */, 100f /* any */, 1.0f /* prob */);
                eventDef.SoundClips.Add(AddSoundClip("Narrator/this_is_paperbound"));
                CommentaryDefs.Add(eventDef);
            }

            // initialize commentary trackers for each commentary event
            EventStates     = new DynamicArray<CommentaryEventState>(CommentaryDefs.Count);
            for (int i = 0; i < CommentaryDefs.Count; i++)
            {
                var state           = new CommentaryEventState();
                // A very old end time makes both interval checks pass for the first request.
                state.LastSoundEndTime = float.MinValue;

                EventStates.Add(state);
            }

            VerifyData();

            // Loads each unique clip once, since SoundClips holds no duplicates.
            for (int i = 0; i < SoundClips.Count; i++)
            {
                ContentStreamer.LoadContent(SoundClips[i].SoundName, EContentType.Sound);
            }

            // initialize query methods
            DoubleKillQueryDelegate         = SearchForDoubleKill;
            TripleKillQueryDelegate         = SearchForTripleKill;
            ReflectionKillQueryDelegate     = SearchForReflectionKill;
            CrushingDeathQueryDelegate      = SearchForCrushingDeath;
        }

        /// <summary>
        /// Linear search by exact name; -1 when absent.
        /// </summary>
        private int FindSoundClip(string soundName)
        {
            for (int i = 0; i < SoundClips.Count; i++)
            {
                if (SoundClips[i].SoundName == soundName)
                    return i;
            }

            return -1;
        }

        private int AddSoundClip(string soundName)
        {
            int index = FindSoundClip(soundName);
            if (index >= 0)
                return index;

            var clip            = new SoundClipInfo();
            clip.SoundName      = soundName;
            SoundClips.Add(clip);

            return SoundClips.Count - 1;
        }

        /// <summary>
        /// Violations are reported through Logger.Assert.
        /// </summary>
        private void VerifyData()
        {
            Logger.Assert(CommentaryDefs.Count == (int)EEventType.Count, "Incorrect number of commentary event types listed");

            for (int i = 0; i < CommentaryDefs.Count; i++)
            {
                Logger.Assert((int)CommentaryDefs[i].EventType == i, "Out-of-order commentary definitions");
            }
        }

        #endregion
    }
}
