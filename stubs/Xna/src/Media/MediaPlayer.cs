// Part of the XNA Framework stand-in (stubs/Xna, see README.md): songs play nothing; the player keeps
// its state and raises its events as the state changes.
using System;

namespace Microsoft.Xna.Framework.Media
{
    public enum MediaState
    {
        Stopped = 0,
        Playing = 1,
        Paused = 2,
    }

    public sealed class Song : IDisposable
    {
        internal Song(string name, TimeSpan duration)
        {
            Name = name;
            Duration = duration;
        }

        public string Name { get; private set; }
        public TimeSpan Duration { get; private set; }
        public bool IsDisposed { get; private set; }

        public void Dispose() { IsDisposed = true; }
    }

    public static class MediaPlayer
    {
        private static MediaState state = MediaState.Stopped;
        private static Song activeSong;

        public static MediaState State { get { return state; } }
        public static bool IsRepeating { get; set; }
        /// <summary>
        /// Volume starts at 0 here, whereas XNA's MediaPlayer starts at full volume (1).
        /// </summary>
        public static float Volume { get; set; }

        public static event EventHandler<EventArgs> ActiveSongChanged;
        public static event EventHandler<EventArgs> MediaStateChanged;

        public static void Play(Song song)
        {
            if (activeSong != song)
            {
                activeSong = song;
                Raise(ActiveSongChanged);
            }
            SetState(MediaState.Playing);
        }

        public static void Stop()
        {
            SetState(MediaState.Stopped);
        }

        private static void SetState(MediaState newState)
        {
            if (state == newState)
                return;
            state = newState;
            Raise(MediaStateChanged);
        }

        private static void Raise(EventHandler<EventArgs> handler)
        {
            if (handler != null)
                handler(null, EventArgs.Empty);
        }
    }
}
