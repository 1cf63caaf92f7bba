/*
 * Network send options; ReliableInOrder is 3, the sum of Reliable and InOrder.
 */
namespace GameWork
{
    public enum SendDataOptions
    {
        None = 0,
        Reliable = 1,
        InOrder = 2,
        ReliableInOrder = 3,
        Chat = 4,
    }
}
