using System;

using Microsoft.Xna.Framework;

namespace GameWork
{
    #region events

    /// <summary>
    /// event args - because you can register in C# with 'Func's
    /// </summary>
    public class GamerJoinedEventArgs : EventArgs
    {
        /// <summary>
        /// who joined
        /// </summary>
        public readonly NetworkGamer Gamer;

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="gamer"></param>
        public GamerJoinedEventArgs(NetworkGamer gamer)
        {
            // The gamer is stored as given; a null gamer is not rejected here.
            Gamer = gamer;
        }
    }

    /// <summary>
    /// event args for who left
    /// </summary>
    public class GamerLeftEventArgs : EventArgs
    {
        /// <summary>
        /// who left
        /// </summary>
        public readonly NetworkGamer Gamer;

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="gamer"></param>
        public GamerLeftEventArgs(NetworkGamer gamer)
        {
            Gamer = gamer;
        }
    }
    #endregion

    /// <summary>
    /// A virtual implementation network session
    /// </summary>
    public class NetworkSession : IDisposable
    {
        /// <summary>
        /// the session type
        /// </summary>
        public readonly NetworkSessionType SessionType;

        /// <summary>
        /// not used for a virtual session
        /// </summary>
        public readonly int MaxGamers = 1;

        /// <summary>
        /// update call for session
        /// </summary>
        public void Update() {/*no op*/}

        /// <summary>
        /// dispose
        /// </summary>
        public void Dispose() { }
    }
}
