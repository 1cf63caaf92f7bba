// Part of the XNA Framework stand-in (stubs/Xna, see README.md): sounds play nothing, but keep their
// duration (from the WAV header or the .xnb) and the play state the code reads back; a sound that is
// not looped stops when its duration has passed.
using System;
using System.IO;

namespace Microsoft.Xna.Framework.Audio
{
    public enum SoundState
    {
        Playing = 0,
        Paused = 1,
        Stopped = 2,
    }

    public class SoundEffect : IDisposable
    {
        private readonly TimeSpan duration;

        internal SoundEffect(TimeSpan duration)
        {
            this.duration = duration;
        }

        public TimeSpan Duration { get { return duration; } }
        public string Name { get; set; }
        public bool IsDisposed { get; private set; }

        /// <summary>Reads a RIFF/WAVE stream: the duration is the data chunk's size over the format's byte rate.</summary>
        public static SoundEffect FromStream(Stream stream)
        {
            BinaryReader reader = new BinaryReader(stream);
            if (new string(reader.ReadChars(4)) != "RIFF")
                throw new ArgumentException("Not a RIFF/WAVE stream.");
            reader.ReadInt32();
            if (new string(reader.ReadChars(4)) != "WAVE")
                throw new ArgumentException("Not a RIFF/WAVE stream.");
            int byteRate = 0;
            while (true)
            {
                string id = new string(reader.ReadChars(4));
                int size = reader.ReadInt32();
                if (id == "fmt ")
                {
                    byte[] fmt = reader.ReadBytes(size);
                    byteRate = BitConverter.ToInt32(fmt, 8);
                }
                else if (id == "data")
                {
                    if (byteRate <= 0)
                        throw new ArgumentException("WAVE stream has no format chunk before its data.");
                    return new SoundEffect(FromBytes(size, byteRate));
                }
                else
                {
                    reader.ReadBytes(size);
                }
                if ((size & 1) != 0)
                    reader.ReadByte();
            }
        }

        internal static TimeSpan FromBytes(long dataBytes, int byteRate)
        {
            return TimeSpan.FromTicks(dataBytes * TimeSpan.TicksPerSecond / byteRate);
        }

        public SoundEffectInstance CreateInstance()
        {
            return new SoundEffectInstance(this);
        }

        public void Dispose()
        {
            IsDisposed = true;
        }
    }

    public class SoundEffectInstance : IDisposable
    {
        private readonly SoundEffect effect;
        private SoundState state = SoundState.Stopped;
        private readonly System.Diagnostics.Stopwatch played = new System.Diagnostics.Stopwatch();

        internal SoundEffectInstance(SoundEffect effect)
        {
            this.effect = effect;
            Volume = 1f;
        }

        public bool IsDisposed { get; private set; }
        public bool IsLooped { get; set; }
        public float Volume { get; set; }

        /// <summary>A sound that is not looped stops by itself once its duration has passed since Play.</summary>
        public SoundState State
        {
            get
            {
                if (state == SoundState.Playing && !IsLooped && played.Elapsed >= effect.Duration)
                    state = SoundState.Stopped;
                return state;
            }
        }

        public void Play()
        {
            if (State == SoundState.Playing)
                return;
            played.Restart();
            state = SoundState.Playing;
        }
        public void Resume() { if (state == SoundState.Paused) state = SoundState.Playing; }
        public void Stop() { state = SoundState.Stopped; }

        public void Dispose()
        {
            state = SoundState.Stopped;
            IsDisposed = true;
        }
    }
}
