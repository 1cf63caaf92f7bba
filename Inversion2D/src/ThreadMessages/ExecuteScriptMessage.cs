/*
 * Defines thread messages that announce a game start to the simulation thread; the UI version
 * fixes the sender as the UI thread.
 */
using GameWork;
using GameWork.Threading;
using GameWork.Serialization;

namespace Inversion2D.ThreadMessages
{
	public class BeginGameMessage : ThreadMessage
	{
		public BeginGameMessage(EThreadID sourceThread)
			: base((int)EThreadMessageTypes.GameBegin, (int)sourceThread, (int)EThreadID.Simulation)
		{
		}
	}

	public class UIBeginGameMessage : BeginGameMessage
	{
		public UIBeginGameMessage()
			: base(EThreadID.UI)
		{
		}
	}
}
