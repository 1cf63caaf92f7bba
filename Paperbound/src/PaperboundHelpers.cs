/*
 * Picks the name of the level preview screen from the launch parameters and the random game mode
 * options.
 */
using System;
using Inversion2D.GameLaunching;
using Inversion2D.UI;

namespace Inversion2D
{
    public static class PaperboundHelpers
    {
        public static String GetLevelPreviewScreenName(GameLaunchParameters launchParams, InversionUserInterface.RandomGameModesOptions randomOptions)
        {
            // Campaign wins: with bCampaign set, the campaign screen is returned even when
            // randomOptions is non-null.
            if (launchParams.bCampaign)
            {
                return "CampaignLevelPreviewScreen";
            }
            else if (randomOptions != null)
            {
                return "RandomOptionsLevelPreviewScreen";
            }
            return "LevelPreviewScreen";
        }
    }
}
