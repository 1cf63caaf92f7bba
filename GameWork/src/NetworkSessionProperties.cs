/*
 * An empty class with no members, so instances carry no data.
 */
namespace GameWork
{
	public class NetworkSessionProperties
	{
	}
}
