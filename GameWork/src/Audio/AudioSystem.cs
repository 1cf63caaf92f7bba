using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework.Audio;
using System.Xml.Serialization;
using GameWork.Streaming;

namespace GameWork.Audio
{
    /// <summary>
    /// Keeps pooled sound effect instances per SoundEffect and at most one playing music track,
    /// which is either a Song through MediaPlayer or a SoundEffect instance.
    /// </summary>
    public static class AudioSystem
    {
        /// <summary>
        /// One per loaded track, stored by value in LoadedMusic, so changes must be written through
        /// LoadedMusic.Data[idx].
        /// </summary>
        struct MusicEntry
        {
            public string Alias;        // Not really used but gets sent with commands, so must be unique
            public string Filename;     // Player will use it to determine music type if it it either a song (MP3) or sound effect(WAV)
            
            // Status
            public bool bPlaying;
            public bool bPendingPlay;   // Music will start playing once the song is loaded
            
            public bool bLooping;
            public bool bPendingStop;   // Music will stop as soon as it finishes fade out
            public bool bPendingUnload;

            public float CurrentVolume;
            public float DesiredVolume;
            public float VolumeLerpDuration;

            // Associated objects
            public Song SongContent;
            public SoundEffect SoundEffectContent;
            public SoundEffectInstance Instance;
        }

        /// <summary>
        /// The music lock covers LoadedMusic and the sounds lock covers SoundInstances; Update
        /// takes them one after the other, never nested.
        /// </summary>
        static Mutex MusicMutex = new Mutex();      // Separate mutexes, so the loading thread can still acquire them
        static Mutex SoundsMutex = new Mutex();
        static int SongsPlayed = 0;                 // To be able to use an integer in the alias instead of string
        /// <summary>
        /// Cached last volume pushed to the player; -1 can never equal a clamped volume, so the
        /// first update always applies it.
        /// </summary>
        static float MusicVolume = -1.0f;
 
        static float MusicDuckingFactor = 1.0f;
        static float CurrentDuckingAmount = 1.0f;
        static float MusicDuckingDuration;
        static float MusicDuckingTimeRemaining;

        /// <summary>
        /// Example: with 0.05, a sound played at time 1.00 is refused until TotalSoundTime passes
        /// 1.05.
        /// </summary>
        public static float MinimumSoundRepeatDelay = 0.05f;                                        // in seconds. If a sound is redundantly played too often, it won't choke the system

        // Global state
        static DynamicArray<MusicEntry> LoadedMusic = new DynamicArray<MusicEntry>(20);             // Holds all entries in the music tracks collection, even the ones pending unload
        static StringBuilder MusicCommandBuilder = new StringBuilder(1024);
        static StringBuilder SendStringReturnMsg = new StringBuilder(1024);
        static double TotalSoundTime;

        private class SoundInstancesContainer
        {
            public const int DefaultInstanceCount = 9;
            public DynamicArray<SoundEffectInstance> UnusedInstances = new DynamicArray<SoundEffectInstance>(DefaultInstanceCount);
            public DynamicArray<SoundEffectInstance> UsedInstances = new DynamicArray<SoundEffectInstance>(DefaultInstanceCount);
            public double LastPlayTime;
        }

        /// <summary>
        /// A sound must be passed to AllocateSound before GetInstance or IsPlayingSound, otherwise
        /// the dictionary lookup throws.
        /// </summary>
        static Dictionary<SoundEffect, SoundInstancesContainer> SoundInstances = new Dictionary<SoundEffect, SoundInstancesContainer>(1000);

        public static void Init()
        {
            MediaPlayer.ActiveSongChanged += OnSongChanged;
            MediaPlayer.MediaStateChanged += OnMediaStateChanged;
        }

        /// <summary>
        /// MediaPlayer raises this when a repeating song loops too; setting MusicVolume to 0 makes
        /// the next volume compare differ so the volume is pushed again.
        /// </summary>
        static void OnSongChanged(object sender, EventArgs e)
        {
            Console.WriteLine("Song changed or looped");
            // Force a music volume update to reset the variables
            MusicVolume = 0.0f;
            Update(0.001f);
        }

        static void OnMediaStateChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Music is updated under its lock first, then sounds under their own lock.
        /// </summary>
        public static void Update(float deltaTime)
        {
            MusicMutex.WaitOne();
            // Update loaded musics to start the ones pending play, remove the ones pending unload etc.
            for (int i = 0; i < LoadedMusic.Count; ++i)
            {
                UpdateMusic(i, deltaTime);
            }
            MusicMutex.ReleaseMutex();

            UpdateSounds(deltaTime);
        }

        /// <summary>
        /// Moves finished instances back to the unused pool so later plays reuse them instead of
        /// creating new ones.
        /// </summary>
        static void UpdateSounds(float deltaTime)
        {
            SoundsMutex.WaitOne();
            foreach(var pair in SoundInstances)
            {
                var instances = pair.Value.UsedInstances;
                for(int i = 0; i < instances.Count; ++i)
                {
                    var instance = instances[i];
                    if(SoundState.Stopped == instance.State)
                    {
                        // RemoveNoOrder moves another element into slot i, and i still advances,
                        // so that element is only checked on the next update.
                        instances.RemoveNoOrder(i);
                        pair.Value.UnusedInstances.Add(instance);
                    }
                }
            }

            // Only ever grows by deltaTime; this is the clock the repeat delay is measured
            // against.
            TotalSoundTime += deltaTime;
            SoundsMutex.ReleaseMutex();
        }

        /// This function simply calls PlaySound with a sound's name and volume
        public static SoundEffectInstance PlaySound(SoundClip sound, float volume = 1.0f)
        {
            return PlaySound(sound.Name, sound.Volume * volume);
        }

        /// <summary>
        /// Returns null when the sound was played too recently; the volume is clamped to 0..1
        /// before playing.
        /// </summary>
        static SoundEffectInstance PlaySound_Internal(SoundEffect sound, float volume, bool bLooped)
        {
            SoundEffectInstance instance = GetInstance(sound, bLooped);
            if (null == instance)
                return null;

            SoundsMutex.WaitOne();
            instance.Volume = MiscMath.Clamp(volume, 0.0f, 1.0f);
            instance.Play();
            SoundsMutex.ReleaseMutex();
            return instance;
        }

        // Dont forget to put instance back into unused list
        static SoundEffectInstance GetInstance(SoundEffect sound, bool bLooped)
        {
            SoundsMutex.WaitOne();
            SoundEffectInstance instance = null;
            SoundInstancesContainer instances = SoundInstances[sound];
            // Strict less-than, so a replay exactly MinimumSoundRepeatDelay later is still
            // refused.
            if ( instances.LastPlayTime < TotalSoundTime - MinimumSoundRepeatDelay )
            {
                for (int i = 0; i < instances.UnusedInstances.Count; ++i)
                {
                    // Only an instance with the same IsLooped value is reused; if none matches, a
                    // new one is created, so the pool can grow.
                    if (bLooped == instances.UnusedInstances[i].IsLooped)
                    {
                        instance = instances.UnusedInstances[i];
                        instances.UnusedInstances.RemoveNoOrder(i);
                        break;
                    }
                }

                if (null == instance)
                    instance = sound.CreateInstance();

                instances.UsedInstances.Add(instance);
                instances.LastPlayTime = TotalSoundTime;
            }
            else
            {
                instance = null;
            }
            SoundsMutex.ReleaseMutex();
            return instance;
        }

        public static SoundEffectInstance PlaySound(string name, float volume = 1.0f, bool bLooped = false)
        {
            var sound = ContentStreamer.GetContent<SoundEffect>(name, EContentType.Sound, false);
            if (null == sound)
                return null;

            // Takes into account the global and sound effects volume
            float actualVolume = volume * EngineGlobalSettings.AudioSettings.AudioVolume * EngineGlobalSettings.AudioSettings.SoundFXVolume;
            return PlaySound_Internal(sound, actualVolume, bLooped);
        }

        public static bool IsPlayingSound(string name)
        {
            var sound = ContentStreamer.GetContent<SoundEffect>(name, EContentType.Sound, false);
            if (null == sound)
                return false;

            var instances = SoundInstances[sound];
            return instances.UsedInstances.Count > 0; 
        }

        public static float GetSoundDuration(string name)
        {
            var sound = ContentStreamer.GetContent<SoundEffect>(name, EContentType.Sound, false);
            if (null == sound)
                return 0.0f;

            return (float)(sound.Duration.TotalMilliseconds / 1000.0);
        }

        public static void AllocateSound(SoundEffect sound)
        {
            SoundsMutex.WaitOne();
            if (!SoundInstances.ContainsKey(sound))
            {
                var container = new SoundInstancesContainer();

                // Could have simply allocated them with the default size but this way we avoid resizing operations
                int count = container.UnusedInstances.Capacity;
                for (int i = 0; i < count; ++i)
                    container.UnusedInstances.Add(sound.CreateInstance());

                // Of the 9 preallocated instances, 8 are one-shot and one is looped.
                container.UnusedInstances.Last().IsLooped = true;

                SoundInstances[sound] = container;
            }

            SoundsMutex.ReleaseMutex();
        }

        /// Doesn't actually load the music, it just notifies the music thread to load it
        public static void LoadMusic(string filename)
        {
            MusicMutex.WaitOne();

            int idx = FindMusic(filename);
            if (-1 != idx)
            {
                // Loading a track that is fading out to be unloaded cancels the unload and keeps
                // the entry.
                if (LoadedMusic.Data[idx].bPendingUnload)
                    LoadedMusic.Data[idx].bPendingUnload = false;

                MusicMutex.ReleaseMutex();
                return;
            }

            // The counter never decreases, so each alias stays unique even after entries are
            // removed.
            string alias = "Song" + SongsPlayed++;

            idx = LoadedMusic.Count;
            LoadedMusic.Add(new MusicEntry());
            LoadedMusic.Data[idx].Alias = alias;
            LoadedMusic.Data[idx].Filename = filename;

            // Try pre-loading the content to avoid a stall the first time a song is played
            ContentStreamer.LoadContent(filename, EContentType.Song);
            
            MusicMutex.ReleaseMutex();
        }

        public static void PlayMusic(MusicPreset music)
        {
            PlayMusic(music.Name, music.Volume, music.FadeDuration, music.bLooping);
        }

        public static void PlayMusic(string filename, float volume, float fadeDuration, bool bLooping)
        {
            Console.WriteLine("Playing music " + filename + " at volume " + volume);
            MusicMutex.WaitOne();
            int idx = FindMusic(filename);
            if (-1 == idx)
            {
                Logger.LogFailure("Tried to play music \"" + filename + "\" without loading it first");
                MusicMutex.ReleaseMutex();
                return;
            }

            // Only one track can be active, so another playing track fades out over the same
            // fadeDuration.
            int activeMusic = GetActiveMusic();
            if (activeMusic >= 0 && activeMusic != idx)
            {
                // Only one song can play at a time, so if there's one already playing, stop it first
                StopMusic_Internal(activeMusic, fadeDuration, false);
            }

            volume = Math.Max(volume, 0.0f);
            LoadedMusic.Data[idx].DesiredVolume = volume;
            LoadedMusic.Data[idx].VolumeLerpDuration = fadeDuration;
            LoadedMusic.Data[idx].bPendingStop = false;
            LoadedMusic.Data[idx].bPendingUnload = false;

            // Tries to see if it can immediately set the volume
            if (volume != LoadedMusic[idx].CurrentVolume)
            {
                if (0 == fadeDuration)
                    LoadedMusic.Data[idx].CurrentVolume = volume;
                else if (!LoadedMusic[idx].bPlaying)
                    LoadedMusic.Data[idx].CurrentVolume = 0.0f;
            }

            // A track that is already playing just takes the new target volume and keeps its old
            // looping setting.
            if(LoadedMusic[idx].bPlaying)
            {
                MusicMutex.ReleaseMutex();
                return;
            }
            
            // If not, then at least set the pending play flag. If it's a song, it might need time to load.
            LoadedMusic.Data[idx].bPendingPlay = true;
            LoadedMusic.Data[idx].bLooping = bLooping;
            MusicMutex.ReleaseMutex();
        }

        public static void StopMusic(MusicPreset music, bool bUnload)
        {
            StopMusic(music.Name, music.FadeDuration, bUnload);
        }

        public static void StopMusic(string filename, float fadeDuration, bool bUnload)
        {
            MusicMutex.WaitOne();
            int idx = FindMusic(filename);
            if (-1 == idx)
            {
                MusicMutex.ReleaseMutex();
                return;
            }

            StopMusic_Internal(idx, fadeDuration, bUnload);
            MusicMutex.ReleaseMutex();
        }

        /// <summary>
        /// With a zero fade the track stops and unloads now; otherwise it is flagged and
        /// UpdateMusic stops it once the fade reaches 0.
        /// </summary>
        static void StopMusic_Internal(int idx, float fadeDuration, bool bUnload)
        {
            if (0 == fadeDuration)
            {
                SendStopMusicCommand(idx);
                if(bUnload)
                    UnloadMusic(idx);
            }
            else
            {
                LoadedMusic.Data[idx].DesiredVolume = 0.0f;
                LoadedMusic.Data[idx].VolumeLerpDuration = fadeDuration;
                LoadedMusic.Data[idx].bPendingStop = true;
                LoadedMusic.Data[idx].bPendingUnload = bUnload;
            }
        }

        public static bool IsPlayingMusic()
        {
            MusicMutex.WaitOne();
            bool isPlaying = GetActiveMusic() >= 0;   // Only one song can play at a time
            MusicMutex.ReleaseMutex();
            return isPlaying;
        }

        static bool IsSongContent(string filename)
        {
            // A file with no extension, or any of these mp3 casings, is treated as a Song; every
            // other file is a SoundEffect.
            return !Path.HasExtension(filename) || filename.EndsWith(".mp3") || filename.EndsWith(".MP3") || filename.EndsWith(".Mp3");
        }

        // Gets the song or sound effect but only if they are already loaded. Never loads them.
        static object GetMusicContent(int idx)
        {
            object content = null;
            if (IsSongContent(LoadedMusic[idx].Filename))
                content = ContentStreamer.GetContent<Song>(LoadedMusic[idx].Filename, EContentType.Song, false);   // No autoload in case it's not loaded yet
            else
                content = ContentStreamer.GetContent<SoundEffect>(LoadedMusic[idx].Filename, EContentType.Song, false);

            return content;
        }

        /// <summary>
        /// If the content is not loaded yet, the play stays pending and is retried on each update.
        /// </summary>
        static void TryPlay(int idx)
        {
            object content = GetMusicContent(idx);
            if (null == content)
            {
                LoadedMusic.Data[idx].bPendingPlay = true;
                return;
            }

            bool bSong = IsSongContent(LoadedMusic[idx].Filename);
            Console.WriteLine("Playing music " + LoadedMusic[idx].Filename);
            LoadedMusic.Data[idx].SongContent = content as Song;
            LoadedMusic.Data[idx].SoundEffectContent = content as SoundEffect;
            LoadedMusic.Data[idx].bPlaying = true;
            LoadedMusic.Data[idx].bPendingPlay = false;
            if (bSong)
            {
                MediaPlayer.IsRepeating = LoadedMusic.Data[idx].bLooping;
                MediaPlayer.Play(LoadedMusic[idx].SongContent);
            }
            else
            {
                // Actual sound effects
                if (null == LoadedMusic.Data[idx].Instance)
                {
                    LoadedMusic.Data[idx].Instance = LoadedMusic.Data[idx].SoundEffectContent.CreateInstance();
                    LoadedMusic.Data[idx].Instance.IsLooped = LoadedMusic.Data[idx].bLooping;
                    LoadedMusic.Data[idx].Instance.Volume = LoadedMusic.Data[idx].CurrentVolume;
                }

                // A paused instance resumes where it left off; one that is already playing is left
                // alone.
                if (SoundState.Paused == LoadedMusic.Data[idx].Instance.State)
                    LoadedMusic.Data[idx].Instance.Resume();
                else if( SoundState.Stopped == LoadedMusic.Data[idx].Instance.State )
                    LoadedMusic.Data[idx].Instance.Play();
            }
        }

        /// <summary>
        /// Only clears flags; the entry stays in LoadedMusic unless UnloadMusic is also called.
        /// </summary>
        static void SendStopMusicCommand(int idx)
        {
            if (null != LoadedMusic[idx].SongContent && MediaState.Stopped != MediaPlayer.State)
            {
                MediaPlayer.Stop();
            }

            if (null != LoadedMusic[idx].Instance && SoundState.Stopped != LoadedMusic[idx].Instance.State)
            {
                LoadedMusic[idx].Instance.Stop();
            }

            LoadedMusic.Data[idx].bPlaying = false;
            LoadedMusic.Data[idx].bPendingStop = false;
        }

        static void SetMusicVolume(int idx, float volume)
        {
            LoadedMusic.Data[idx].CurrentVolume = volume;
            UpdateMusicVolume(idx, 0.0f);
        }

        public static void StartMusicDucking(float duckingFactor, float duration)
        {
            Logger.Assert(duration > 0.0f, "Music ducking duration must be greater than zero");
            MusicDuckingFactor = duckingFactor;
            // The 0.01 floor prevents dividing by zero in the ducking curve.
            MusicDuckingDuration = Math.Max(duration, 0.01f);       // 0.01 doesn't have to be this value but just so we never have a 0 duration
            MusicDuckingTimeRemaining = MusicDuckingDuration;
        }

        /// Called on the actual audio thread
        static void UpdateMusic(int idx, float deltaTime)
        {
            // A pending song waits while MediaPlayer is playing anything; a sound effect track
            // does not wait.
            if( LoadedMusic[idx].bPendingPlay && (!(IsSongContent(LoadedMusic[idx].Filename) && MediaState.Playing == MediaPlayer.State )))
            {
                // We used to not try to call play if currently something else is playing BUT we have to take into account that the song ended playing
                // Of next we can point to another file without receiving a "stop" message
                TryPlay(idx);
            }
            
            // At beginning of frame so it can set a new looping state on previous' frame song
            if (!LoadedMusic[idx].bPlaying)
                return;

            UpdateMusicVolume(idx, deltaTime);

            // Check if the music should stop playing after this volume update
            if(LoadedMusic[idx].bPendingStop)
            {
                // If there was a 0 volume request, then the song should have been stopped already by the volume update function
                // but we still need to check
                if (0.0f == LoadedMusic[idx].CurrentVolume || !LoadedMusic[idx].bPlaying)
                {
                    SendStopMusicCommand(idx);
                    if(LoadedMusic[idx].bPendingUnload)
                        UnloadMusic(idx);
                }
            }
        }

        /// Directly modifies the volume value.
        static void UpdateMusicVolume(int idx, float deltaTime)
        {
            // Gradually update to the new one
            float vollerpDuration = LoadedMusic[idx].VolumeLerpDuration;
            float updatedVolume;
            if (0.0f == vollerpDuration)
            {
                updatedVolume = LoadedMusic[idx].DesiredVolume;
            }
            else
            {
                // Moves the remaining fraction toward the target. Example: 0.1s left and a 0.02s
                // step gives alpha 0.8, so volume goes 80% current and 20% desired.
                float alpha = MiscMath.Clamp(1.0f - deltaTime / Math.Max(vollerpDuration, 0.001f), 0.0f, 1.0f);
                updatedVolume = MiscMath.Lerp(LoadedMusic[idx].DesiredVolume, LoadedMusic[idx].CurrentVolume, alpha);

                LoadedMusic.Data[idx].VolumeLerpDuration = Math.Max(vollerpDuration - deltaTime, 0.0f);
            }

            // Save the unattenuated song volume, so a volume set to 0 on previous frame won't override the fade duration on next one
            LoadedMusic.Data[idx].CurrentVolume = updatedVolume;

            // Now apply atenuation
            float actualVolume = updatedVolume * EngineGlobalSettings.AudioSettings.AudioVolume * EngineGlobalSettings.AudioSettings.MusicVolume;

            if (MusicDuckingTimeRemaining > 0.0f)
            {
                // sin² rises from 0 to 1 at mid-duration and falls back, so the music dips toward
                // the factor and returns.
                float alpha = 1.0f - MusicDuckingTimeRemaining / MusicDuckingDuration;
                double clampedAlpha = Math.Sin(alpha * Math.PI);
                clampedAlpha = clampedAlpha * clampedAlpha;
                float desiredMusicVol = MiscMath.Lerp(1.0f, MusicDuckingFactor, (float)clampedAlpha);
                // Smooths toward the curve at about 5 times per second, to avoid a jump when
                // ducking restarts.
                CurrentDuckingAmount = MiscMath.Lerp(CurrentDuckingAmount, desiredMusicVol, MiscMath.Clamp(deltaTime * 5.0f, 0.0f, 1.0f));
                actualVolume *= CurrentDuckingAmount;
                MusicDuckingTimeRemaining = Math.Max(0.0f, MusicDuckingTimeRemaining - deltaTime);
            }
            else
            {
                CurrentDuckingAmount = 1.0f;
            }
            actualVolume = MiscMath.Clamp(actualVolume, 0.0f, 1.0f);

            // Cache them also, so there's no need to access them when receiving params from application
            if (actualVolume != MusicVolume)
            {
                if(null != LoadedMusic[idx].SongContent)
                    MediaPlayer.Volume = actualVolume;
                else if( null != LoadedMusic[idx].Instance )
                {
                    if(!LoadedMusic[idx].Instance.IsDisposed)
                        LoadedMusic[idx].Instance.Volume = actualVolume;
                    else
                    {
                        // A disposed instance marks the track as not playing, so it stops being
                        // updated.
                        LoadedMusic.Data[idx].Instance = null;
                        LoadedMusic.Data[idx].bPlaying = false;
                    }
                }

                MusicVolume = actualVolume;
            }
        }

        // Returns -1 if not found
        static int FindMusic(string filename)
        {
            for (int i = 0; i < LoadedMusic.Count; ++i)
            {
                if (filename.Equals(LoadedMusic[i].Filename))
                    return i;
            }

            return -1;
        }

        /// <summary>
        /// Returns the first playing entry, or -1 if none.
        /// </summary>
        static int GetActiveMusic()
        {
            for(int i = 0; i < LoadedMusic.Count; ++i)
            {
                if( LoadedMusic[i].bPlaying )
                {
                    if( null != LoadedMusic[i].SongContent )
                        Logger.Assert(MediaState.Playing == MediaPlayer.State, "Active music media is not playing");
                    else
                        Logger.Assert(LoadedMusic[i].Instance.State == SoundState.Playing, "Active music is not in playing state");
                    return i;
                }
            }

            return -1;
        }
        
        /// <summary>
        /// Removing shifts later indexes, so callers must not use the old indexes after this call.
        /// </summary>
        static void UnloadMusic(int idx)
        {
            MusicCommandBuilder.Clear();
            MusicCommandBuilder.Append("close ");
            MusicCommandBuilder.Append(LoadedMusic[idx].Alias);
            LoadedMusic.Remove(idx);
        }
    }
}
