/*
 * Creates a thread message carrying the given source thread and fixed arguments.
 */
namespace GameWork.Threading.Messages
{
	public class ExitProgramMessage : ThreadMessage
	{
		public ExitProgramMessage( EThreadID sourceThread )
			: base( 5, (int)sourceThread, 1 )
		{
		}
	}
}
