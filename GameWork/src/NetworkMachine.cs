using Microsoft.Xna.Framework;

namespace GameWork
{
    /// <summary>
    /// basic "machine" representation for a session
    /// </summary>
    public class NetworkMachine
    {
        /// <summary>
        /// list of all participants in a session
        /// </summary>
        public readonly DynamicArray<NetworkGamer> Gamers;
    }
}
