/*
 * A continue-prompt screen shown when the campaign is complete. It adds hint lines to its centered
 * default group, each preceded by a small spacer item: one when fewer characters are unlocked than
 * there are entries in the playable-character array, and another when the campaign difficulty is
 * below 3. It swallows the PopScreen event so that back or cancel cannot dismiss it, and passes
 * all other input to the base prompt.
 */
using System;
using GameWork.Graphics;
using GameWork.Input;
using GameWork.UI;
using GameWork.Localization;
using GameWork.Audio;
using Microsoft.Xna.Framework;
using GameWork;

namespace Inversion2D.UI
{
    class UICampaignCompleteScreen : UIContinuePromptScreen
    {
        public UICampaignCompleteScreen(UICampaignCompleteScreenArchetype arch, UserInterface owner) : base(arch, owner)
        {
            DefaultGroup.AnchorPoint = EImageAlignment.Center;

            string[] UnlockedCharacters = InversionUserInterface.GetUnlockedCharacters();
            DynamicArray<DynamicArray<AssetReference<CharacterDefinition>>> AllPlayableCharacters = InversionUserInterface.GetPlayableCharacters();
            if (UnlockedCharacters.Length < AllPlayableCharacters.Count)
            {
                AddNamedItem("EmptyStringSmall");
                AddNamedItem("VictoryUnlockMoreCharacters");
            }

            InversionUserInterface IOwner = (InversionUserInterface)owner;
            // The cast assumes the owner's metagame is a CampaignMetagame; any other metagame type
            // throws an InvalidCastException here.
            CampaignMetagame Campaign = (CampaignMetagame)IOwner.GetMetagame();
            if (Campaign.Data.CampaignDifficulty < 3)
            {
                AddNamedItem("EmptyStringSmall");
                AddNamedItem("VictoryTryHarderDifficulty");
            }
        }

        public override bool HandleInputEvent(InputReceiverEvent e)
        {
            if (e.Name.Equals("PopScreen"))
            {
                // consume the Cancel event so there isn't a crash because we can't pop this screen yet...
                return true;
            }
            return base.HandleInputEvent(e);
        }
    }
}
