/*
 * Holds the chatbot credentials, channel name and feature switches for chat integration. IsValid
 * requires all three strings to be non-blank, and AreAnyTwitchFeaturesEnabled reports whether
 * voting or betting is on.
 */
using GameWork;

namespace Inversion2D
{
    public class TwitchSettings : ConfigSettings
    {
        public string ChatbotUsername;
        public string ChatbotOauth;
        public string ChannelName;

        public bool EnableMutatorVoting = false;
        public int VoteDuration = 25;

        public bool EnableWinnerBetting = false;
    
        public override void ClearReferences()
        {
        }

        public bool IsValid()
        {
            // Null, empty or whitespace-only values each make the settings invalid.
            return !string.IsNullOrWhiteSpace(ChatbotUsername) &&
                   !string.IsNullOrWhiteSpace(ChatbotOauth) &&
                   !string.IsNullOrWhiteSpace(ChannelName);
        }

        public bool AreAnyTwitchFeaturesEnabled()
        {
            return EnableMutatorVoting || EnableWinnerBetting;
        }
    }
}
