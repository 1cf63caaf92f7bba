/*
 * Three load states of a streamed content item: unloaded, loading, loaded.
 */
namespace GameWork.Streaming
{
    public enum EContentStreamingStatus
    {
        Unloaded,
        Loading,
        Loaded
    }
}
