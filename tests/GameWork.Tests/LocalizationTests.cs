using GameWork.Localization;
using Xunit;

namespace GameWork.Tests
{
    public class LocalizationTests
    {
        [Fact]
        public void LooksUpTheCurrentLanguageAndFallsBackToEnglish()
        {
            TestData.UseAsGamePath();
            LocalizationDatabase.Init();

            LocalizationDatabase.CurrentLanguage = ELanguageID.French;
            Assert.Equal("Jouer", LocalizationDatabase.GetLocalizedString("Menu_Play"));
            // No French text for this key: the English one is used.
            Assert.Equal("Quit", LocalizationDatabase.GetLocalizedString("Menu_Quit"));
            // The LanguageName row is keyed by each language's own name.
            Assert.Equal("Fran\u00e7ais", LocalizationDatabase.GetLocalizedString("French"));
            // Unknown keys come back as they are.
            Assert.Equal("Menu_Missing", LocalizationDatabase.GetLocalizedString("Menu_Missing"));
        }
    }
}
