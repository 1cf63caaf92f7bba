/*
 * Steps of connecting to Twitch, from not connected to joined channel, plus failure.
 */
namespace Inversion2D
{
    public enum ETwitchConnectionStatus
    {
        NotConnected,
        ConnectionFailed,
        Connecting,
        ConnectedToServer,
        JoinedChannel,
    }
}
