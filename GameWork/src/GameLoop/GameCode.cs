using System;
using GameWork.NetWork;
using GameWork.Threading;
using Microsoft.Xna.Framework;

namespace GameWork.GameLoop
{
    /// <summary>
    /// Interface for higher-up game code to be called from the games primary GameLoop.
    /// </summary>
    public abstract class GameCode : IThreadMessageReceiver, IThreadMessageSender
    {
        #region ThreadMessaging Variables

        /// <summary>
        /// The Queue that the Loop abstraction will read thread messages from.
        /// </summary>
        protected ThreadMessageQueue ThreadedMessageQueue;

        #endregion
        #region Functionality

        /// <summary>
        /// Called shortly after Engine Instance is created in the game's Main function, and before the Main game loop starts.
        /// </summary>
        public abstract void Init(GameLoop loop);

        /// <summary>
        /// Call games simulation step with the given time. This is the function that the loop will apply time to. Returns true if the game
        /// loop should terminate (Best to call this right after updating the main game object or objects)
        /// </summary>
        /// <param name="CurrentGameTime">Current game time.</param>
        /// <returns></returns>
        public abstract bool SimulateGame(GameTime CurrentGameTime);

        /// <summary>
        /// Process input related things for the game each iteration.
        /// </summary>
        /// <param name="CurrentGameTime"></param>
        public abstract void ProcessInput(GameTime CurrentGameTime, LocalUser user);

        /// <summary>
        /// Inject asynchronous jobs to be done in anticipation of the next frame by this function.
        /// </summary>
        /// <param name="CurrentGameTime"></param>
        public abstract void BeginAsynchTasks(GameTime CurrentGameTime);

        /// <summary>
        /// Blocks for important asynchronous tasks that other logic will need soon.
        /// </summary>
        public abstract void WaitPreSimulationAsynchTasks();

        /// <summary>
        /// Blocks for asynchronous tasks that otherwise should be sync'd during simulation.
        /// </summary>
        public abstract void WaitSimulationConcurrentAsynchTasks();

        /// <summary>
        /// Ran whenever a gamer signs in to the device.
        /// </summary>
        /// <param name="gamerIndex">The new Gamer signing in.</param>
        public abstract void GamerSignedIn(PlayerIndex gamerIndex);

        /// <summary>
        /// RAn whenever a gamer signs out to the device.
        /// </summary>
        /// <param name="gamerIndex">The Gamer signing out.</param>
        public abstract void GamerSignedOut(PlayerIndex gamerIndex);

        /// <summary>
        /// Ran whenever a new gamer has joined the current network game.
        /// </summary>
        /// <param name="client">The new client.</param>
        /// <param name="gamer">The local gamer who has joined.</param>
        public abstract void GamerJoined(NetworkClient client, NetworkGamer gamer);

        /// <summary>
        /// Ran whenever a gamer has left the current network game.
        /// </summary>
        /// <param name="client">The client.</param>
        /// <param name="gamer">The gamer that has left.</param>
        public abstract void GamerLeft(NetworkClient client, NetworkGamer gamer);

        /// <summary>
        /// Called before the playback begins.
        /// </summary>
        /// <param name="playbackSystem"></param>
        public abstract void StartPlayback(PlaybackSystem playbackSystem);

        /// <summary>
        /// Called after the playback has finished.
        /// </summary>
        /// <param name="playbackSystem"></param>
        public abstract void EndPlayback(PlaybackSystem playbackSystem);

        /// <summary>
        /// Called when the game is altering the timestep that's used
        /// </summary>
        /// <param name="deltaTime"></param>
        public abstract void SetFixedDeltaTime(float deltaTime);

        /// <summary>
        /// Called to update GWBindables that do not wish to be sent event messages via the engine built-in system
        /// </summary>
        public virtual void UpdateSettings() { }
        #endregion
        #region Virtuals

        /// <summary>
        /// Gets the audio path to use. 
        /// Typical Code is: return Path.Combine(Environment.CurrentDirectory, "Audio") + '\\';
        /// </summary>
        /// <returns></returns>
        public virtual string GetAudioPath()
        {
            // By default no audio path is given.
            return null;
        }

        /// <summary>
        /// Gets the Global Settings filename for XACT. For example if it is MySoundSettings.xgs, this function simply returns "MySoundSettings.xgs".
        /// </summary>
        /// <returns></returns>
        public virtual string GetXACTSettingsFileName()
        {
            // Fallback file names used when a game does not override these.
            return "XActSettings.xgs";
        }

        /// <summary>
        /// Gets the Wave Bank filename (.xwb) for XACT. For example if it is MyWaveBank.xwb, this function simply returns "MyWaveBank.xwb".
        /// </summary>
        /// <returns></returns>
        public virtual string GetWaveBankFileName()
        {
            return "WaveBank.xwb";
        }

        /// <summary>
        /// Gets the Streaming Wave Bank filename (.xwb) for XACT. For example if it is MyMusicWaveBank.xwb, this function simply returns "MyMusicWaveBank.xwb".
        /// </summary>
        /// <returns></returns>
        public virtual string GetMusicWaveBankFileName()
        {
            // A null result means no streaming music wave bank is used.
            return null;
        }

        /// <summary>
        /// Gets the Sound Bank filename for XACT. For example if it is MySoundBank.xsb, this function simply returns "MySoundBank.xsb".
        /// </summary>
        /// <returns></returns>
        public virtual string GetSoundBankFileName()
        {
            return "SoundBank.xsb";
        }

        /// <summary>
        /// Called to process data points before they are sent to the local player.
        /// This gives the code a chance to modify the input or perform any game-related changes.
        /// </summary>
        /// <param name="playbackSystem"></param>
        /// <param name="datapoint"></param>
        public virtual void ProcessPlaybackDatapoint(PlaybackSystem playbackSystem, ref PlaybackSystem.PlaybackDatapoint datapoint)
        {
            //By default, send the data to the player
            playbackSystem.ApplyDatapoint(ref datapoint);
        }
        /// <summary>
        /// Called when the main thread receives a message from another thread.
        /// </summary>
        /// <param name="msg"></param>
        /// <returns>True if the message is handled.</returns>
        public virtual bool HandleMessage(ThreadMessage msg)
        {
            // Returning false reports the message as unhandled.
            return false;
        }

        /// <summary>
        /// Called from worker thread to update playback system.
        /// </summary>
        public virtual void UpdatePlaybackSystem(float deltaTime, bool bSimulate)
        {
            // Does nothing unless playback is active, so this can be called every frame from the
            // worker thread.
            if (!PlaybackSystem.ThePlaybackSystem.IsActive()) return;

            PlaybackSystem.ThePlaybackSystem.Update(this, deltaTime, bSimulate);
        }

        #endregion

        #region ThreadedMessaging

        /// <summary>
        /// Gets the unique identifier for this messaging source.
        /// </summary>
        /// <returns></returns>
        public int GetReceiverID()
        {
            // The receiver and sender share ID 1 and the name "Simulation", so this object is
            // addressed the same way in both directions.
            return 1; //Same ID as the sender.
        }

        /// <summary>
        /// Gets the string name of the message source.
        /// </summary>
        /// <returns></returns>
        public string GetReceiverName()
        {
            return "Simulation";
        }

        /// <summary>
        /// Assigns the queue pointer to us so we can process messages in PreSimulationAsynchTasks().
        /// </summary>
        /// <param name="Q"></param>
        public void SetReceivingQueue(ThreadMessageQueue Q)
        {
            // The queue is only stored here; the class reads messages from it but does not create
            // it.
            ThreadedMessageQueue = Q;
        }

        /// <summary>
        /// Gets the unique identifier for this messaging source.
        /// </summary>
        public int GetSenderID()
        {
            return 1;
        }

        /// <summary>
        /// Gets the string name of the message source.
        /// </summary>
        public string GetSenderName()
        {
            return "Simulation";
        }
        #endregion
    }
}
