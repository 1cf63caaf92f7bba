namespace GameWork
{
    public enum ELanguageID
    {
        /// <summary>
        /// Default means no language has been chosen yet. It must never be chosen as a language.
        /// </summary>
        Default,    // CANNOT USE THIS: Is used to indicate that we haven't called ChooseLanguage yet (e.g. No language was chosen, so we defaulted)
        English,
        French,
        Spanish,
        LatinAmericanSpanish,
        BrazilianPortuguese,
        Portuguese_Portugal,
        German,
        Italian,
        Dutch,
        Polish,
        Swedish,
        Slovakian,
        Japanese,
    }
}
