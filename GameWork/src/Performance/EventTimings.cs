/*
 * Records start and end times for a fixed set of frame phases and draws them as a timeline
 * overlay. Each phase keeps a 120-slot ring buffer, and one mutex shared by all buffers guards
 * them. Producers call RecordStartTime and then RecordEndTime on a TimingHistory, which stamps the
 * current slot and advances it on the end call. EventTimings owns eighteen histories plus a static
 * MasterTimings instance, and CopyFrom snapshots one set into another so it can be drawn while the
 * source keeps recording. Show maps a caller-given time window onto x 0.1 to 0.9, gives each
 * history its own row of rectangles, and overlays alternating vertical bands, reusing a pool of
 * polygons across calls.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Threading;

using GameWork;
using GameWork.Graphics;
using GameWork.Streaming;

namespace GameWork.Performance
{
    public struct TimingHistory
    {
        /// <summary>
        /// Slots per history; after 120 end calls the oldest slots are overwritten.
        /// </summary>
        public const int HistoryDepth = 120;
        public double[] StartTimes;
        public double[] EndTimes;
        public double[] Durations;
        /// <summary>
        /// Static, so every TimingHistory in every EventTimings waits on the same mutex.
        /// </summary>
        static Mutex Mutey = new Mutex();
        /// <summary>
        /// Slot the next start and end are written to; only RecordEndTime moves it.
        /// </summary>
        int NextFrameIndex;
        public Color DisplayColor;

        /// <summary>
        /// Must run before any record or copy call, since the arrays are otherwise null; because
        /// TimingHistory is a struct, it has to be called on the stored field and not on a copy.
        /// </summary>
        public void Init(Color color)
        {
            StartTimes = new double[HistoryDepth];
            EndTimes = new double[HistoryDepth];
            Durations = new double[HistoryDepth];
            DisplayColor = color;
        }

        /// <summary>
        /// Copies array contents rather than references, so the destination keeps its own arrays;
        /// both histories must already be initialised.
        /// </summary>
        public void CopyFrom(TimingHistory other)
        {
            Mutey.WaitOne();
            Array.Copy(other.StartTimes, StartTimes, TimingHistory.HistoryDepth);
            Array.Copy(other.EndTimes, EndTimes, TimingHistory.HistoryDepth);
            Array.Copy(other.Durations, Durations, TimingHistory.HistoryDepth);
            NextFrameIndex = other.NextFrameIndex;
            DisplayColor = other.DisplayColor;
            Mutey.ReleaseMutex();
        }

        public void RecordStartTime()
        {
            Mutey.WaitOne();
            // Overwrites the slot's start without advancing, so a second start before the end
            // simply replaces the first.
            StartTimes[NextFrameIndex] = PerformanceTimer.GetCurrentTime();
            Mutey.ReleaseMutex();
        }

        public void RecordEndTime()
        {
            Mutey.WaitOne();
            EndTimes[NextFrameIndex] = PerformanceTimer.GetCurrentTime();
            // The duration uses the start stored in the same slot, so an end with no matching
            // start measures from whatever older start the slot still holds.
            Durations[NextFrameIndex] = EndTimes[NextFrameIndex] - StartTimes[NextFrameIndex];
            // Wraps from 119 back to 0.
            NextFrameIndex = (NextFrameIndex + 1) % TimingHistory.HistoryDepth;
            Mutey.ReleaseMutex();
        }

        public int GetNextFrameIndex() { return NextFrameIndex; }

        /// <summary>
        /// The slot before NextFrameIndex is the last completed one; with NextFrameIndex 0 this
        /// reads slot 119.
        /// </summary>
        public double GetMostRecentStartTime() { return StartTimes[(NextFrameIndex - 1 + HistoryDepth) % HistoryDepth]; }
        public double GetMostRecentEndTime() { return EndTimes[(NextFrameIndex - 1 + HistoryDepth) % HistoryDepth]; }
    }

    public class EventTimings
    {
        /// <summary>
        /// Polygons preallocated when the visual is first created; SetRect appends more if a frame
        /// needs them.
        /// </summary>
        const int DefaultVisualPolygonCount = 128;
        const int DefaultVisualPolygonSize = 4;

        public TimingHistory UpdateTimes;
        public TimingHistory MainLoopTimes;
        public TimingHistory GameStateTimes;
        public TimingHistory SimulateTimes;
        public TimingHistory UpdatePlaybackSystemTimes;
        public TimingHistory FighterPhase1Times;
        public TimingHistory WorldUpdateTimes;
        public TimingHistory BlockMovementTimes;
        public TimingHistory EntityUpdateTimes;
        public TimingHistory FighterPhase2Times;
        public TimingHistory PlaybackEventTimes;
        public TimingHistory PassDataToRenderThreadTimes;
        public TimingHistory DrawTimes;
        public TimingHistory PresentTimes;
        public TimingHistory VSyncTimes;
        public TimingHistory UITimes;
        public TimingHistory ContentStreamingTimes;
        public TimingHistory ContentWaitTimes;

        /// <summary>
        /// Created on the first Show and kept afterwards; Hide only clears its visibility.
        /// </summary>
        PolygonListControlProxy Visual;

        public EventTimings()
        {
            // Init is called on each struct field directly so that the arrays land in the stored
            // histories.
            UpdateTimes.Init(Color.Purple);
            MainLoopTimes.Init(Color.Beige);
            GameStateTimes.Init(Color.MistyRose);
            SimulateTimes.Init(Color.Green);
            UpdatePlaybackSystemTimes.Init(Color.DarkSlateGray);
            FighterPhase1Times.Init(Color.DarkBlue);
            WorldUpdateTimes.Init(Color.DarkGreen);
            BlockMovementTimes.Init(Color.Tan);
            EntityUpdateTimes.Init(Color.DarkCyan);
            FighterPhase2Times.Init(Color.Orange);
            PlaybackEventTimes.Init(Color.BlanchedAlmond);
            PassDataToRenderThreadTimes.Init(Color.MistyRose);
            DrawTimes.Init(Color.Red);
            PresentTimes.Init(Color.Black);
            VSyncTimes.Init(Color.Gray);
            UITimes.Init(Color.Yellow);
            ContentStreamingTimes.Init(Color.SaddleBrown);
            ContentWaitTimes.Init(Color.SlateGray);
        }

        /// <summary>
        /// Set by the static Init and null until it runs.
        /// </summary>
        public static EventTimings MasterTimings;
        public static void Init() { MasterTimings = new EventTimings(); }

        /// <summary>
        /// Each history takes the shared mutex on its own, one after another.
        /// </summary>
        public void CopyFrom(EventTimings other)
        {
            UpdateTimes.CopyFrom(other.UpdateTimes);
            MainLoopTimes.CopyFrom(other.MainLoopTimes);
            GameStateTimes.CopyFrom(other.GameStateTimes);
            SimulateTimes.CopyFrom(other.SimulateTimes);
            UpdatePlaybackSystemTimes.CopyFrom(other.UpdatePlaybackSystemTimes);
            FighterPhase1Times.CopyFrom(other.FighterPhase1Times);
            WorldUpdateTimes.CopyFrom(other.WorldUpdateTimes);
            BlockMovementTimes.CopyFrom(other.BlockMovementTimes);
            EntityUpdateTimes.CopyFrom(other.EntityUpdateTimes);
            FighterPhase2Times.CopyFrom(other.FighterPhase2Times);
            PlaybackEventTimes.CopyFrom(other.PlaybackEventTimes);
            PassDataToRenderThreadTimes.CopyFrom(other.PassDataToRenderThreadTimes);
            DrawTimes.CopyFrom(other.DrawTimes);
            PresentTimes.CopyFrom(other.PresentTimes);
            VSyncTimes.CopyFrom(other.VSyncTimes);
            UITimes.CopyFrom(other.UITimes);
            ContentStreamingTimes.CopyFrom(other.ContentStreamingTimes);
            ContentWaitTimes.CopyFrom(other.ContentWaitTimes);
        }

        public void Hide()
        {
            if (Visual != null)
            {
                Visual.bVisible = false;
            }
        }
        /// <summary>
        /// timeStart and timeEnd bound the time window drawn between x 0.1 and 0.9 in UI
        /// coordinates.
        /// </summary>
        public void Show(Scene scene, double timeStart, double timeEnd)
        {
            if (Visual == null)
                CreateVisual(scene);
            else if (Visual.GetScene() != scene)
                Visual.SetScene(scene);

            if (Visual.Polygons == null)
                Visual.Polygons = new DynamicArray<RenderPolygon>(100);

            Visual.bVisible = true;
            Visual.bUIcoordinates = true;
            Visual.RenderMode = PolygonList.ERenderMode.TriangleList;

            // Running index into the polygon pool; each draw call returns the next free index.
            int curPoly = 0;

            float minX = 0.1f;
            float maxX = 0.9f;
            float y = 0.05f;
            float estPolyHheight = 0.04f;
            float spaceBetweenItems = 0.01f;
            // Rows sit 0.05 apart starting at 0.05, so the eighteenth row is at 0.9.
            float yincr = estPolyHheight + spaceBetweenItems;

            curPoly = DrawEventHistory(UpdateTimes, timeStart, timeEnd, curPoly, minX, maxX, y, estPolyHheight);
            y += yincr;

            curPoly = DrawEventHistory(MainLoopTimes, timeStart, timeEnd, curPoly, minX, maxX, y, estPolyHheight);

            y += yincr;

            curPoly = DrawEventHistory(GameStateTimes, timeStart, timeEnd, curPoly, minX, maxX, y, estPolyHheight);
            y += yincr;

            curPoly = DrawEventHistory(SimulateTimes, timeStart, timeEnd, curPoly, minX, maxX, y, estPolyHheight);
            y += yincr;

            curPoly = DrawEventHistory(UpdatePlaybackSystemTimes, timeStart, timeEnd, curPoly, minX, maxX, y, estPolyHheight);
            y += yincr;

            curPoly = DrawEventHistory(FighterPhase1Times, timeStart, timeEnd, curPoly, minX, maxX, y, estPolyHheight);
            y += yincr;

            curPoly = DrawEventHistory(WorldUpdateTimes, timeStart, timeEnd, curPoly, minX, maxX, y, estPolyHheight);
            y += yincr;

            curPoly = DrawEventHistory(BlockMovementTimes, timeStart, timeEnd, curPoly, minX, maxX, y, estPolyHheight);
            y += yincr;

            curPoly = DrawEventHistory(EntityUpdateTimes, timeStart, timeEnd, curPoly, minX, maxX, y, estPolyHheight);
            y += yincr;

            curPoly = DrawEventHistory(FighterPhase2Times, timeStart, timeEnd, curPoly, minX, maxX, y, estPolyHheight);
            y += yincr;

            curPoly = DrawEventHistory(PlaybackEventTimes, timeStart, timeEnd, curPoly, minX, maxX, y, estPolyHheight);
            y += yincr;

            curPoly = DrawEventHistory(PassDataToRenderThreadTimes, timeStart, timeEnd, curPoly, minX, maxX, y, estPolyHheight);
            y += yincr;

            curPoly = DrawEventHistory(DrawTimes, timeStart, timeEnd, curPoly, minX, maxX, y, estPolyHheight);
            y += yincr;

            curPoly = DrawEventHistory(PresentTimes, timeStart, timeEnd, curPoly, minX, maxX, y, estPolyHheight);
            y += yincr;

            curPoly = DrawEventHistory(VSyncTimes, timeStart, timeEnd, curPoly, minX, maxX, y, estPolyHheight);

            y += yincr;

            curPoly = DrawEventHistory(UITimes, timeStart, timeEnd, curPoly, minX, maxX, y, estPolyHheight);
            y += yincr;

            curPoly = DrawEventHistory(ContentStreamingTimes, timeStart, timeEnd, curPoly, minX, maxX, y, estPolyHheight);
            y += yincr;

            curPoly = DrawEventHistory(ContentWaitTimes, timeStart, timeEnd, curPoly, minX, maxX, y, estPolyHheight);
            y += yincr;

            //draw vsync alternator
            curPoly = DrawVSyncGroups(timeEnd, curPoly, timeEnd - (timeEnd - timeStart) / (maxX - minX), maxX);

            // Clears polygons left from an earlier call that drew more rectangles, so stale ones
            // stop showing.
            for (int i = curPoly; i < Visual.Polygons.Count; ++i)
                Visual.Polygons[i].ClearVertices();

        }

        /// <summary>
        /// Fills the pool with 128 four-point polygons so early frames need no allocation.
        /// </summary>
        void CreateVisual(Scene scene)
        {
            Visual = new PolygonListControlProxy(scene, "EventTimings");
            Visual.Polygons.Capacity = DefaultVisualPolygonCount;

            for (int i = 0; i < DefaultVisualPolygonCount; ++i)
            {
                RenderPolygon poly = new RenderPolygon(DefaultVisualPolygonSize);
                Visual.Polygons.Add(poly);
            }
        }

        /// <summary>
        /// Draws one rectangle per recorded event that overlaps the window, newest to oldest, and
        /// returns the next unused polygon index.
        /// </summary>
        int DrawEventHistory(TimingHistory history, double minTime, double maxTime, int polyIndex, float minX, float maxX, float y, float height)
        {
            // A time t maps to minX + (t - minTime) / (maxTime - minTime) * (maxX - minX); with a
            // window of 10 to 12, a start at 11 lands at 0.1 + 0.5 * 0.8 = 0.5.
            double oneovertimespan = 1.0 / (maxTime - minTime);
            double ux = maxX - minX;

            int handled = 0;

            //back up to the first in the window
            int startSearchIndex = (history.GetNextFrameIndex() - 1 + TimingHistory.HistoryDepth) % TimingHistory.HistoryDepth;
            while(history.StartTimes[startSearchIndex] > maxTime && handled < TimingHistory.HistoryDepth)
            {
                startSearchIndex = (startSearchIndex - 1 + TimingHistory.HistoryDepth) % TimingHistory.HistoryDepth;
                ++handled;
            }

            // At most one full lap of slots is drawn.
            int cellsToProcess = TimingHistory.HistoryDepth;
            int index;
            for (int i = 0; i < cellsToProcess; i++)
            {
                index = (startSearchIndex - i + TimingHistory.HistoryDepth) % TimingHistory.HistoryDepth;
                double curStart = history.StartTimes[index];
                double curEnd = history.EndTimes[index];

                // History is walked newest to oldest, so the first event that ends before the
                // window stops the walk; never-written slots hold zero times and also stop it when
                // minTime is positive.
                if (curEnd < minTime)
                    break;

                float ex = (float)(minX + (curStart - minTime) * oneovertimespan * ux);
                float x = (float)(minX + (curEnd - minTime) * oneovertimespan * ux);
                SetRect(polyIndex, history.DisplayColor, ex, y, x, y + height);
                polyIndex++;
            }
            return polyIndex;
        }

        /// <summary>
        /// minTime arrives as timeEnd - (timeEnd - timeStart) / 0.8, so one x unit covers the same
        /// time as in the event rows: for a window of 0 to 1, minTime is -0.25, time is 0.8, and a
        /// strip of 0.016666 time units becomes about 0.0133 wide.
        /// </summary>
        int DrawVSyncGroups(double mostRecentTime, int polyIndex, double minTime, float maxX)
        {
            float visualYTop = 0.02f;
            float visualYBottom = 0.4f;
            double time = 1 / (mostRecentTime - minTime);
            float thirtyFramesWidth = (float)(0.016666f * time);

            float x = maxX;
            // Steps left from maxX one strip per iteration and fills every other strip, giving 60
            // translucent white bands from y 0.02 to 0.4.
            for (int i = 0; i < TimingHistory.HistoryDepth; i++)
            {
                x -= thirtyFramesWidth;

                if (i % 2 == 1)
                    continue;

                SetRect(polyIndex++, new Color(255, 255, 255, 32), x, visualYTop, x + thirtyFramesWidth, visualYBottom);
            }

            return polyIndex;
        }

        /// <summary>
        /// Reuses the polygon at polyIndex or appends a new one, then rewrites it as a closed
        /// single-colour quad with corners (x0,y0), (x0,y1), (x1,y1), (x1,y0).
        /// </summary>
        void SetRect(int polyIndex, Color color, float x0, float y0, float x1, float y1)
        {
            RenderPolygon poly = null;
            if (Visual.Polygons.Count > polyIndex)
            {
                poly = Visual.Polygons[polyIndex];
            }
            else
            {
                poly = new RenderPolygon(4);
                Visual.Polygons.Add(poly);
            }
            Visual.Polygons[polyIndex] = poly;

            poly.ClearVertices();
            poly.AddPoint(new Vector2(x0, y0));
            poly.AddPoint(new Vector2(x0, y1));
            poly.AddPoint(new Vector2(x1, y1));
            poly.AddPoint(new Vector2(x1, y0));
            poly.ApplyVertexColor(color);
            poly.bClosed = true;
        }

        /// <summary>
        /// Latest end time across all eighteen histories, or 0 when none has recorded yet.
        /// </summary>
        public double GetMostRecentEndTime()
        {
            double mostRecentEndTime = 0;

            mostRecentEndTime = Math.Max(mostRecentEndTime, UpdateTimes.GetMostRecentEndTime());
            mostRecentEndTime = Math.Max(mostRecentEndTime, MainLoopTimes.GetMostRecentEndTime());
            mostRecentEndTime = Math.Max(mostRecentEndTime, SimulateTimes.GetMostRecentEndTime());
            mostRecentEndTime = Math.Max(mostRecentEndTime, UpdatePlaybackSystemTimes.GetMostRecentEndTime());
            mostRecentEndTime = Math.Max(mostRecentEndTime, FighterPhase1Times.GetMostRecentEndTime());
            mostRecentEndTime = Math.Max(mostRecentEndTime, WorldUpdateTimes.GetMostRecentEndTime());
            mostRecentEndTime = Math.Max(mostRecentEndTime, BlockMovementTimes.GetMostRecentEndTime());
            mostRecentEndTime = Math.Max(mostRecentEndTime, EntityUpdateTimes.GetMostRecentEndTime());
            mostRecentEndTime = Math.Max(mostRecentEndTime, FighterPhase2Times.GetMostRecentEndTime());
            mostRecentEndTime = Math.Max(mostRecentEndTime, PlaybackEventTimes.GetMostRecentEndTime());
            mostRecentEndTime = Math.Max(mostRecentEndTime, PassDataToRenderThreadTimes.GetMostRecentEndTime());
            mostRecentEndTime = Math.Max(mostRecentEndTime, DrawTimes.GetMostRecentEndTime());
            mostRecentEndTime = Math.Max(mostRecentEndTime, PresentTimes.GetMostRecentEndTime());
            mostRecentEndTime = Math.Max(mostRecentEndTime, VSyncTimes.GetMostRecentEndTime());
            mostRecentEndTime = Math.Max(mostRecentEndTime, GameStateTimes.GetMostRecentEndTime());
            mostRecentEndTime = Math.Max(mostRecentEndTime, UITimes.GetMostRecentEndTime());
            mostRecentEndTime = Math.Max(mostRecentEndTime, ContentStreamingTimes.GetMostRecentEndTime());
            mostRecentEndTime = Math.Max(mostRecentEndTime, ContentWaitTimes.GetMostRecentEndTime());
            return mostRecentEndTime;
        }       

    }
}
