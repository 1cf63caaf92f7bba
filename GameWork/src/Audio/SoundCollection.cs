using System;

using GameWork.Search;
using GameWork.Serialization;
using GameWork.Streaming;
using GameWork.Types;

using Microsoft.Xna.Framework.Audio;

namespace GameWork.Audio
{
    /// <summary>
	/// Provides a way to store a collection of objects with probabilities.  The
	/// GetSound function will return an object from this collection, using the 
	/// specified probabilities.
	/// </summary>
    public class SoundCollection : IDiskSerializable
    {
	    [DiskSerializable] public readonly string Name;

	    /// <summary>
	    /// Stays at 1 until PostLoad runs, and after that holds the sum of the entry weights.
	    /// </summary>
	    private float TotalProbability = 1f;

	    #region Private Memebers
	    [DiskSerializable] private SoundClip[] Entries;

	    private readonly EntryProbabilityComparer EntryFinder = new EntryProbabilityComparer();
	    private readonly Random Rand = new Random();
		#endregion

		#region Constructors
		public SoundCollection( string name )
		{
			Name = name;
		}

        public SoundCollection()
        {
        }
		#endregion

		#region Get Sound Methods
		/// <summary>
		/// Retrieve a sound using the default Random number object.  This is not
		/// a thread-safe call, since Random is not thread-safe.
		/// </summary>
		/// <returns>The requested sound</returns>
		public SoundClip GetSound()
		{
			// Rand is not thread-safe, so call this from only one thread or pass in your own
			// value.
			return GetSound( (float)Rand.NextDouble() );
		}

	    /// <summary>
	    /// randomVal is expected in [0,1). It is scaled by the total weight and matched against the
	    /// running sums. With weights 1 and 3 the sums are 1 and 4, so a value of 0.5 gives 2.0 and
	    /// picks the second entry.
	    /// </summary>
	    public SoundClip GetSound( float randomVal )
	    {
		    if (Entries != null)
		    {
			    // Find the sound that we want and return it
			    int entryIndex = Search<SoundClip,float>.BinarySearchGreaterThan( Entries, EntryFinder,
				    randomVal * TotalProbability );

			    // A negative index means no accumulated sum lies above the value, so the default
			    // clip is returned.
			    if (entryIndex >= 0)
			    {
				    return Entries[entryIndex];
			    }
		    }

		    // Default to an empty sound
		    return default(SoundClip);
	    }
		#endregion

       #region IDiskSerializable
        // Nothing to save.
        public void PreSave() { }
        public void PostSave() { }

        /// <summary>
        /// Skips entries whose name is null or empty, so no content load is requested for them.
        /// </summary>
        public void LoadDependencies()
        {
			if (Entries == null)  
				return;

			// Load all sound dependencies
			for (int i = 0; i < Entries.Length; i++)
			{
				if (Entries[i].Name != null && Entries[i].Name.Length > 0)
				{
					ContentStreamer.LoadContent( Entries[i].Name, EContentType.Sound );
				}
			}
        }

        // Load precalc SoundClips
        public void PostLoad()
        {
            ProcessEntries();
        }

        public void Serialize( DiskSerializer serializer )
        {
        }
        #endregion

        /// <summary>
        /// Must run before GetSound, because the binary search depends on the accumulated sums
        /// rising.
        /// </summary>
        private void ProcessEntries()
        {
	        if (Entries == null)
                return;

            float prevProb = 0f;
            for( int i = 0; i < Entries.Length; i++ )
            {
                // Default probability to 1.0f if not set
                if( Entries[i].Probability == 0f )
                    Entries[i].Probability = 1f;

                // Default volume to 1.0f if not set
                if( Entries[i].Volume == 0f )
                    Entries[i].Volume = 1f;

                // Precalc probabilities so we can pick them easily
                prevProb += Entries[i].Probability;
                Entries[i].AccumulatedProbability = prevProb;
            }

            // Precalc total probability so we can pick sounds easily
            TotalProbability = prevProb;
        }

        #region PrivateClasses

	    private class EntryProbabilityComparer : TypeComparer<SoundClip, float>
	    {
		    public int Compare(SoundClip e, float f)
		    {
			    return FloatComp.Compare(e.AccumulatedProbability, f);
		    }

		    private FloatComparer FloatComp = new FloatComparer();
	    }
        #endregion
    }
}
