/*
 * Minimal game-loop hook for the editor. It registers with the thread message system on
 * construction and runs the static setup of ExitPoint and Portal on Init. SimulateGame returns
 * true without simulating anything, the input, async-task and player callbacks do nothing, and the
 * fixed delta time and playback calls throw NotImplementedException.
 */
using Microsoft.Xna.Framework;
using GameWork.Threading;
using GameWork.NetWork;
using GameWork.GameLoop;
using Inversion2D;

namespace Inversion2DEditor
{
	public class EditorGameCode : GameCode
	{
		/// <summary>
		/// Default constructor.
		/// </summary>
		public EditorGameCode()
		{
			// Registered both as a sender under its own sender ID and as a receiver.
			ThreadMessageManager manager = ThreadMessageManager.GetManager();
			manager.RegisterSender(GetSenderID());
			manager.RegisterReceiver(this);
		}

		/// <summary>
		/// The loop argument is not used.
		/// </summary>
		public override void Init(GameLoop loop)
		{
            ExitPoint.StaticInit();
            Portal.StaticInit();
		}

		#region GameCode implementation
		public override bool SimulateGame(GameTime currentGameTime)
		{
			return true;
		}

		public override void ProcessInput(GameTime CurrentGameTime, GameWork.LocalUser user)
		{
		}

		public override void BeginAsynchTasks(GameTime CurrentGameTime)
		{
		}

		public override void WaitPreSimulationAsynchTasks()
		{
		}

		public override void WaitSimulationConcurrentAsynchTasks()
		{
		}

		public override void GamerSignedIn(PlayerIndex gamerIndex)
		{
		}

		public override void GamerSignedOut(PlayerIndex gamerIndex)
		{
		}

		public override void GamerJoined(NetworkClient client, GameWork.NetworkGamer gamer)
		{
		}

		public override void GamerLeft(NetworkClient client, GameWork.NetworkGamer gamer)
		{
		}

		public override void SetFixedDeltaTime(float deltaTime)
		{
			throw new System.NotImplementedException();
		}

		public override void StartPlayback(GameWork.PlaybackSystem playbackSystem)
		{
			throw new System.NotImplementedException();
		}

		public override void EndPlayback(GameWork.PlaybackSystem playbackSystem)
		{
			throw new System.NotImplementedException();
		}
		#endregion
	}
}
