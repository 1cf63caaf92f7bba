/*
 * Checks that audio settings and TwitchSettings come back unchanged after a round trip through the
 * game's XML serializer. The second object also passes through Encryption.Encrypt and Decrypt.
 */
using System.IO;
using GameWork;
using Inversion2D;
using Xunit;

namespace Game.Tests
{
    public class SettingsTests
    {
        // As CreatePopulatedSaveDataContainer saves and OnSaveDataLoaded loads: settings as XML,
        // the Twitch settings as XML that is then encrypted. The bytes go through a fresh stream,
        // as they do through the settings files.
        [Fact]
        public void SettingsSurviveSaveAndLoad()
        {
            // Runs before any of the serializer calls below.
            GameAssemblies.Register();
            AudioConfig audio = new AudioConfig();
            audio.MusicVolume = 0.25f;
            audio.SoundFXVolume = 0.75f;
            TwitchSettings twitch = new TwitchSettings();
            twitch.ChatbotUsername = "paperbot";
            twitch.ChatbotOauth = "oauth:0123456789abcdef";
            twitch.ChannelName = "paperchannel";
            twitch.EnableWinnerBetting = true;
            twitch.VoteDuration = 40;

            // ToArray copies the written bytes, so each load below reads a new stream from its
            // start instead of the writer's position.
            byte[] audioFile = InversionGame.SerializeObjectIntoXmlMemoryStream(audio).ToArray();
            byte[] twitchFile = Encryption.Encrypt(InversionGame.SerializeObjectIntoXmlMemoryStream(twitch)).ToArray();
            // The encrypted bytes must not contain the username as plain UTF-8 text.
            Assert.DoesNotContain("paperbot", System.Text.Encoding.UTF8.GetString(twitchFile));

            AudioConfig loadedAudio = InversionGame.SerializeXmlMemoryStreamIntoObject<AudioConfig>(new MemoryStream(audioFile));
            TwitchSettings loadedTwitch = InversionGame.SerializeXmlMemoryStreamIntoObject<TwitchSettings>(Encryption.Decrypt(new MemoryStream(twitchFile)));

            Assert.Equal(0.25f, loadedAudio.MusicVolume);
            Assert.Equal(0.75f, loadedAudio.SoundFXVolume);
            Assert.Equal("paperbot", loadedTwitch.ChatbotUsername);
            Assert.Equal("oauth:0123456789abcdef", loadedTwitch.ChatbotOauth);
            Assert.Equal("paperchannel", loadedTwitch.ChannelName);
            Assert.True(loadedTwitch.EnableWinnerBetting);
            // EnableMutatorVoting was never set, and it is expected to load as false.
            Assert.False(loadedTwitch.EnableMutatorVoting);
            Assert.Equal(40, loadedTwitch.VoteDuration);
        }
    }
}
