using System.Linq;

namespace GameWork
{
    /// <summary>
    /// Any object that can determinsitically save off what it knows to inform its simulation state.
    /// </summary>
    interface ISimNonDeterminismSource
    {
        /// <summary>
        /// This is called when recording begins to set our base state there.
        /// </summary>
        void ClearSimRecord();

        /// <summary>
        /// Same format as serialization for object history
        /// </summary>
        /// <param name="serializer"></param>
        void Serialize(GameWork.Serialization.DataSerializer serializer);

        #region Enable/Disable Input Code

        /// <summary>
        /// We should notify this object that it should no longer be receiving events from external sources due to playback.
        /// </summary>
        void EnablePlaybackMode();

        /// <summary>
        /// We need this object to start asking for real inputs.
        /// </summary>
        void DisablePlaybackMode();

        #endregion	
    }
}
