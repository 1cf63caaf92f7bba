using GameWork;

namespace Inversion2D.ThreadMessages
{
    /// <summary>
    /// Big, huge, ugly kludge because the Threads and ThreadMessages classes are in
    /// the FenviNiaConsole executable (and deps are cross to boot?), but the Code\2D
    /// project needs to get access to this info.
    /// </summary>
    public enum EInversionThreadID
    {
        /// <summary>
        /// The value is set explicitly, so keep it unchanged.
        /// </summary>
        Dummy = 9,
    }

    /// <summary>
    /// The numbers are explicit and start at 6, so other code can depend on them. Don't renumber
    /// them; add new ids with new values.
    /// </summary>
    public enum EThreadMessageTypes
    {
        GameLaunch = 6,
        GameBegin = 7,
        UIExitGame = 8,
        UIKillPlayer = 9,
        RoundCompleted = 10,
        ArenaCompleted = 11,
        StartPlayback = 12,
    }
}
