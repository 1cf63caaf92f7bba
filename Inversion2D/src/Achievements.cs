/*
 * Holds two parallel lists of achievements: string identifiers and an enum. Both have twelve
 * entries, and the first eleven match by position. The last pair differs: ACH_INVALID sits against
 * TestAchievement.
 */
namespace Inversion2D
{
    public class Achievements
    {
        public static string[] AchievementNames =
        {
            "ACH_THE_CHOPPER",
            "ACH_TALK_TO_THE_HAND",
            "ACH_HOT_POTATO",
            "ACH_SWISS_ARMY_KNIFE",
            "ACH_THE_BOUNCER",
            "ACH_NO_REST_FOR_THE_WICKED",
            "ACH_UNSTOPPABLE",
            "ACH_FLAGBEARER",
            "ACH_LONGER_LIVE_THE_KING",
            "ACH_NINE_LIVES",
            "ACH_MAYHEM_MACHINE",
            "ACH_INVALID"
        };

        public enum EAchievement
        {
            TheChopper,
            TalkToTheHand,
            HotPotato,
            SwissArmyKnife,
            TheBouncer,
            NoRestForTheWicked,
            Unstoppable,
            Flagbearer,
            LongerLiveTheKing,
            NineLives,
            MayhemMachine,
            TestAchievement
        }
    }
}
