/*
 * Pause request: pause, unpause, or toggle the current pause state.
 */
namespace GameWork.Threading.Messages
{
    public enum EPauseAction
    {
        Pause,
        Unpause,
        Toggle
    }
}
