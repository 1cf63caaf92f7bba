/*
 * A gamer whose fields are fixed: a new NetworkMachine, tag "???", local and host.
 */
namespace GameWork
{
	public class NetworkGamer
	{
		public readonly GameWork.NetworkMachine Machine = new NetworkMachine();
		public readonly string Gamertag = "???";
		public readonly bool IsLocal = true;
		public readonly bool IsHost = true;
	}
}
