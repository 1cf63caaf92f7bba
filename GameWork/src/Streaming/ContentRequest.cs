using System;
using System.Linq;

namespace GameWork.Streaming
{
    /// <summary>
    /// Identifies who this content request is coming from and what we need for fulfillment.
    /// </summary>
    internal struct ContentRequest
    {
        /// <summary>
        /// Names the content to load. Type, ID and LoadFlags are marked NoSerialize.
        /// </summary>
        public string Name;
        // The requested ID
        public EContentType Type;         // NoSerialize
        // The requested type
        public uint ID;         // NoSerialize
        // The ID instigating the request
        public uint LoadFlags;   // NoSerialize
        // Requested loading flags (hmm, anything to put here for game assets?)
    }
}
