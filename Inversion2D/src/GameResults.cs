/*
 * Holds who won a match and builds the sentence announcing the result.
 */
using System;
using Microsoft.Xna.Framework;

using GameWork;

using GameWork.Localization;

namespace Inversion2D
{
    public class GameResults
    {
        public string WinnerDescription;
        public bool bMultipleNamesListed;
        public bool bCustomMessage;
        public DynamicArray<int> Winners;
        public Color WinningTeamColor;

        public string GetWinnerStatement()
        {
            if (bCustomMessage)
            {
                return WinnerDescription;
            }

            // A custom message is returned unchanged; otherwise the localized singular or plural
            // verb is added, giving "{description} {verb}!".
            string verb = bMultipleNamesListed? "WinPluralVerb" : "WinsVerb";
            verb = LocalizationDatabase.GetLocalizedString(verb);
            return String.Format("{0} {1}!", WinnerDescription, verb);
        }
    }
}
