/*
 * Holds multiplayer progress settings: matches played, whether Inferno is unlocked, and the
 * unlocked campaign characters as character definition paths. Fields marked DiskSerializable are
 * the ones meant to be saved and loaded.
 */
using GameWork;
using GameWork.Graphics;
using GameWork.Serialization;
using Inversion2D.GUI;
using Inversion2D.GUI.Resources;

namespace Inversion2D
{
    public class MultiplayerProgressData : ConfigSettings
    {
        /// <summary>
        /// New progress data always starts with the three default campaign characters unlocked.
        /// </summary>
        public MultiplayerProgressData()
        {
            this.UnlockInitialCampaignCharacters();
        }

        [DiskSerializable]
        public int MatchesPlayed = 0;

        [DiskSerializable]
        public bool InfernoUnlocked = false;

        [DiskSerializable]
        public string[] UnlockedCampaignCharacters;

        public void UnlockInitialCampaignCharacters()
        {
            // This replaces the whole array rather than appending, so calling it later discards
            // any characters unlocked since.
            UnlockedCampaignCharacters = new string[3];
            UnlockedCampaignCharacters[0] = "Presets/Char/Eddy/EddyCharDef.xml";
            UnlockedCampaignCharacters[1] = "Presets/Char/Jasmine/JasmineCharDef.xml";
            UnlockedCampaignCharacters[2] = "Presets/Char/SamuraiEddy/SamuraiEddyCharDef.xml";
        }

        public override void ClearReferences()
        {
            // The override does nothing and returns at once.
            return;
        }
    }
}
