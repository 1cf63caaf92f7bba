namespace Inversion2D.MainLoop
{
    /*
     * Represents the current thread mode
     */
    public enum EProgramState
    {
        SplashScreen,
        FrontEnd,
        Lobby,
        Launching,
        ActiveGame,
        Editor
    }
}
