/*
 * Keeps the last 30 frame durations in a ring and shows the slowest of them as on-screen text,
 * either as frames per second or as milliseconds. The constructor borrows a pooled string builder
 * for the text, AddFrame records a frame and rewrites the text, and Destroy returns the builder
 * before releasing the proxy.
 */
using System;
using GameWork;
using GameWork.Graphics;
using GameWork.NetWork;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Inversion2D
{
    public class FPSRenderer
    {
        public const int HistoryDepth = 30;

        /// <summary>
        /// Ring buffer of frame durations in seconds; NextFrame is the slot the next AddFrame
        /// overwrites.
        /// </summary>
        public float[] FrameTimeHistory;
        public int NextFrame { get; private set; }
        /// <summary>
        /// Counts every AddFrame call without a cap, so the scan below limits it with Math.Min.
        /// </summary>
        public int NumRecordedFrames { get; private set; }

        public ScreenTextControlProxy FPSCounterVisual;
        public EDisplayMode DisplayMode;

        public FPSRenderer(Scene scene, EDisplayMode displayMode, Vector2 location, Color color)
        {
            FrameTimeHistory = new float[HistoryDepth];
            NextFrame = 0;
            NumRecordedFrames = 0;

            DisplayMode = displayMode;
            FPSCounterVisual = new ScreenTextControlProxy(scene);
            FPSCounterVisual.Name = @"FPSCounter";
            FPSCounterVisual.bUIcoordinates = true;
            FPSCounterVisual.Location = location;
            FPSCounterVisual.Justification = EImageAlignment.BottomLeft;
            FPSCounterVisual.RenderFlags.Layer = 255;
            FPSCounterVisual.RenderFlags.SortOrder = 8388607;
            FPSCounterVisual.Color = color;
            FPSCounterVisual.TextBuilder = StringHelpers.BorrowStringBuilder();
        }

        public void Destroy()
        {
            // The null check lets Destroy run twice; the builder goes back to the pool before the
            // proxy holding it is destroyed.
            if(FPSCounterVisual != null)
            {
                StringHelpers.ReturnStringBuilder(FPSCounterVisual.TextBuilder);
                FPSCounterVisual.Destroy();
            }
            FPSCounterVisual = null;
        }

        public void Show(bool bShow)
        {
            if(FPSCounterVisual == null)
                return;

            FPSCounterVisual.bVisible = bShow;
        }

        /// <summary>
        /// Reads FPSCounterVisual without a null check, unlike Show, so it relies on Destroy not
        /// having run.
        /// </summary>
        public void AddFrame(float deltaTime)
        {
            FrameTimeHistory[NextFrame] = deltaTime;
            NextFrame = (NextFrame + 1) % HistoryDepth;
            NumRecordedFrames += 1;

            // Find the frame with the longest duration
            float longestFrame = 0.001f;
            // The 0.001 starting value keeps the division below finite and caps the readout at
            // 1000 FPS.
            var framesToCount = Math.Min(NumRecordedFrames, HistoryDepth);
            for(int kk = 0; kk < framesToCount; kk++)
            {
                var index = (kk - framesToCount + HistoryDepth) % HistoryDepth;
                longestFrame = Math.Max(FrameTimeHistory[index], longestFrame);
            }

            // History keeps being recorded while hidden; only the text rebuild is skipped.
            if(FPSCounterVisual.bVisible)
            {
                FPSCounterVisual.TextBuilder.Clear();
                switch(DisplayMode)
                {
                    case EDisplayMode.FPS:
                        // Reports the slowest recent frame, not an average: a longest frame of
                        // 0.02 s shows 50.0 here and 20.0 in Milliseconds mode.
                        StringHelpers.AppendFloat(FPSCounterVisual.TextBuilder, 1.0f / longestFrame, 1);
                        break;
                    default:
                        StringHelpers.AppendFloat(FPSCounterVisual.TextBuilder, longestFrame * 1000.0f, 1);
                        break;
                }
            }
        }

        public enum EDisplayMode
        {
            FPS,
            Milliseconds,
        }
    }
}
