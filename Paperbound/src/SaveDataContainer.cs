/*
 * Groups six in-memory streams, one per category of save data, with a bSerialized flag; the class
 * itself neither fills nor reads any of them.
 */
using System.IO;

namespace Inversion2D
{
    public class SaveDataContainer
    {
        public MemoryStream GraphicsSettings;
        public MemoryStream AudioSettings;
        public MemoryStream InputSettings;
        public MemoryStream GameProgress;
        public MemoryStream CustomControls;
        public MemoryStream TwitchSettings;
        
        public bool bSerialized;
    } // end class SaveDataContainer
} // end namespace Inversion2D
