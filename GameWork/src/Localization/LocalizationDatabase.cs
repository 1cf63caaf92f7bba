/*
 * Holds one key-to-text dictionary per ELanguageID value, fills them from a tab-separated file at
 * Init, and answers lookups for the current language under a mutex. Init must run before any
 * lookup or SetGlobalString, because it creates the mutex and the dictionaries. A lookup falls
 * back to the dictionary at index 1 and then to the key itself.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;

namespace GameWork.Localization
{

    public class LocalizationDatabase
    {
        /// <summary>
        /// Indexed by the integer value of ELanguageID, with one dictionary for each enum value.
        /// </summary>
        static Dictionary<string, string>[] LocalizedStrings;
        public static ELanguageID CurrentLanguage;

        static ELanguageID[] PlatformLanguageMapping;
        public static int SupportedLanguageCount = 0;
   
        static System.Threading.Mutex LocalizationMutex;

        /// <summary>
        /// Initializes the localization database system.  During this, it instantiates all translations.
        /// </summary>
        static public void Init()
        {
            LocalizationMutex = new Mutex();

			SupportedLanguageCount = Enum.GetValues(typeof(ELanguageID)).Length;
			
            // Fill in a dummy platform mapping.  This way we can just use the ELanguageID enum directly as an array of indices.
            PlatformLanguageMapping = new ELanguageID[SupportedLanguageCount];
            for (var i = ELanguageID.Default; (int)i < SupportedLanguageCount; i++)
            {
                PlatformLanguageMapping[(int)i] = i;
            }

            // Because the offset is fixed at zero, the first mapping entry is chosen; if that
            // entry is Default, English is used instead.
            int platformOffset = 0;

			LocalizedStrings = new Dictionary<string, string>[ SupportedLanguageCount ];
			for (int i = 0; i < LocalizedStrings.Length; ++i)
			{
				LocalizedStrings[i] = new Dictionary<string,string>();
			}

            // Normal language setting.  Default the language based on the platform
            if (platformOffset < PlatformLanguageMapping.Length)
            {
                CurrentLanguage = PlatformLanguageMapping[platformOffset];
            } 

            if (CurrentLanguage == ELanguageID.Default)
            {
                // If no language is forced and the platform returns us with a strange search result, then just default to English.
                CurrentLanguage = ELanguageID.English;
            }

			// read the localization file from the current path
			ReadTranslationFile();
        }

		static public void SetGlobalString(string key, string val)
		{
            LocalizationMutex.WaitOne();
			for ( int i = 0; i < SupportedLanguageCount; ++i )
			{
				// The value is written to every language's dictionary, replacing any translation
				// already stored under that key.
				LocalizedStrings[i][key] = val;
			}
            LocalizationMutex.ReleaseMutex();
		}

		static public string GetLocalizedString(string key)
		{
			if (null == key)
			{
				return null;
			}

            // Language indexes below 1 are raised to 1, so index 0 is never searched.
            int langToUse = Math.Max((int)CurrentLanguage, 1);
            
            LocalizationMutex.WaitOne();
            string local = null;
			var localDict = LocalizedStrings[langToUse];
            if (!localDict.TryGetValue(key, out local))
            {
                localDict = LocalizedStrings[1];
                localDict.TryGetValue(key, out local);
            }
            LocalizationMutex.ReleaseMutex();
            
            // A key with no translation in either dictionary is returned unchanged, so missing
            // entries show up as their key text.
            if ( local == null )
            {
                local = key;
            }
            return local;
		}

        /// <summary>
        /// Reads the tab-separated localization file from the game data path and fills in the localized strings for each language.
        /// </summary>
        static void ReadTranslationFile()
        {
            string [] languageToPath = new string[SupportedLanguageCount];
            for (var i = ELanguageID.Default; (int)i < SupportedLanguageCount; i++)
            {          
                string langual = Enum.GetName(typeof(ELanguageID), (int)i);
                languageToPath[(int)i] = langual;
            }

			string fullPath = Path.Combine( FileHelpers.GetGameDataPath(), Path.Combine("Localization","PaperboundLocalization.tsv") );
            using (StreamReader sr = new StreamReader(fullPath))
            {
                char[] splitter = new char[1]{'\t'};
                string firstLine = sr.ReadLine();
                // The header row is kept only to name the columns; data rows start with the next
                // line.
                string[] splitFirst = firstLine.Split(splitter);

                while (false == sr.EndOfStream)
                {
                    int offset = 2;

                    string nextLine = sr.ReadLine();
                    string[] splitLine = nextLine.Split(splitter);

                    // The key normally sits in column 1. If that cell is blank, column 3 is used,
                    // and a row with both cells blank is skipped.
                    string translationKeyName = splitLine[1];
                    if (string.IsNullOrWhiteSpace(translationKeyName))
                    {
                        translationKeyName = splitLine[1 + offset];
                        if (string.IsNullOrWhiteSpace(translationKeyName))
                        {
                            continue;
                        }
                    }
                    for (int i = 1 + offset; i < splitLine.Length; ++i)
                    {
                        string translation = splitLine[i];
                        if (string.IsNullOrWhiteSpace(translation))
                        {
                            continue;
                        }
                        string languageName = splitFirst[i];
                        // Column i belongs to language i minus 2, so column 3 fills language 1.
                        // Blank cells leave that language without the key.
                        ELanguageID lang = (ELanguageID)(i - offset);

                        string key = translationKeyName;
                        if (translationKeyName.Equals("LanguageName"))
                        {
                            // A row keyed "LanguageName" is stored under each language's own enum
                            // name.
                            key = lang.ToString();
                        }
                        // Add throws if the same key appears twice for one language.
                        LocalizedStrings[(int)lang].Add(key, translation);
                    }
                }
            }
        }
    }
} // GameWork.Localization
