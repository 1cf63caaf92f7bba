/*
 * Holds a serializable array of sound collections and finds one by case-insensitive name. It then
 * asks that collection for a clip through GetSound and hands the clip to AudioSystem.PlaySound.
 * The lookup, pick and play methods each come as a string overload and a StringBuilder overload
 * with the same logic. A missing collection gives an empty SoundClip instead of null, and the play
 * methods treat a clip with a null or empty Name as nothing to play.
 */
using System.Text;

using GameWork;
using GameWork.Serialization;

namespace GameWork.Audio
{
    /** SoundCollections that can be accessed by name * */
    public class SoundLibrary : GameAsset
    {
        /// <summary>
        /// Marked DiskSerializable so it is stored with the asset. It may be null, and every lookup
        /// treats null as no match.
        /// </summary>
        [DiskSerializable] public SoundCollection[] Collections;

        /// <summary>
        /// Scans the array in order and returns the first collection whose Name matches ignoring
        /// case, so with duplicate names the earlier entry wins. Returns null when the array is
        /// unset or nothing matches.
        /// </summary>
        public SoundCollection FindCollection(string name)
        {
            if (Collections == null)
            {
                return null;
            }

            for (int i = 0; i < Collections.Length; i++)
            {
                SoundCollection curCollection = Collections[i];
                if (StringHelpers.AreStringsEqualIgnoreCase(name, curCollection.Name))
                {
                    return curCollection;
                }
            }

            return null;
        }

        /// <summary>
        /// Same first-match scan as the string overload, but compares against the contents of a
        /// StringBuilder.
        /// </summary>
        public SoundCollection FindCollection(StringBuilder name)
        {
            if (Collections == null)
            {
                return null;
            }

            for (int i = 0; i < Collections.Length; i++)
            {
                SoundCollection curCollection = Collections[i];
                if (StringHelpers.AreStringsEqualIgnoreCase(name, curCollection.Name))
                {
                    return curCollection;
                }
            }

            return null;
        }

        public SoundClip GetRandomSound(string name)
        {
            SoundCollection collection = FindCollection(name);
            if (collection != null)
            {
                return collection.GetSound();
            }
            else
            {
                // A default clip stands in for a missing collection so callers never get null.
                // PlayRandomSound plays a clip only if its Name is non-empty.
                return new SoundClip();
            }
        }

        public SoundClip GetRandomSound(StringBuilder name)
        {
            SoundCollection collection = FindCollection(name);
            if (collection != null)
            {
                return collection.GetSound();
            }
            else
            {
                return new SoundClip();
            }
        }

        public bool PlayRandomSound(string name, float volume = 1.0f)
        {
            var sound = GetRandomSound(name);
            // Only a clip with a non-empty name is played. This is how an unknown collection name
            // becomes a false return instead of a play call.
            if ((sound.Name != null) && (sound.Name.Length > 0))
            {
                AudioSystem.PlaySound(sound, volume);
                return true;
            }
            return false;
        }

        public bool PlayRandomSound(StringBuilder name, float volume = 1.0f)
        {
            var sound = GetRandomSound(name);
            if ((sound.Name != null) && (sound.Name.Length > 0))
            {
                AudioSystem.PlaySound(sound, volume);
                return true;
            }
            return false;
        }

        /** Implements the GameAsset abstract ClearReferences function.
		  * SoundLibrary contains no references to other assets, so this function does nothing. */

        public override void ClearReferences()
        {
        }
    }
} // namespace
