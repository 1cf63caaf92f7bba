/*
 * Thread message class IDs; the last member is 6, the count of classes before it.
 */
namespace GameWork.Threading.Messages
{
    public enum EThreadMessageClassID
    {
        SetKeyValue,
        Generic,
        UIPopScreen,
        UIPushScreen,
        Pause,
        ExitProgram,

        NumGameWorkThreadMessageClasses
    }
}
