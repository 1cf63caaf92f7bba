using System;

namespace GameWork
{
    /// <summary>
    /// Disposable so that callers can scope a save mount, even though there is nothing to release
    /// on PC.
    /// </summary>
    public class SaveData : IDisposable
    {
        public string MountPoint { get { return FileHelpers.GetGameSettingsPath(); } }

        public void Dispose()
        {
            // nothing to do for PC
        }
    }
}
