/*
 * Tracks campaign progress as an ordered challenge list and an index into it; reaching the list's
 * end means the campaign is complete.
 */
using GameWork;
using System;
namespace Inversion2D
{
    struct CampaignMetagameStateData
    {
        public void Destroy()
        {
            TypeHelpers.DestroyReference(ref ArenaList);
            TypeHelpers.DestroyReference(ref BookList);
            TypeHelpers.DestroyReference(ref Challenges);
        }

        public CampaignChallenge GetCurrentChallenge()
        {
            Logger.Assert(ChallengeIndex < Challenges.Count, "Attempting to get current challenge when campaign is complete", false);
            return Challenges[ChallengeIndex];
        }

        public bool IsComplete()
        {
            return ChallengeIndex >= Challenges.Count;
        }

        public bool DidJustFinishBook()
        {
            // IsComplete runs first so the current slot is never read past the end; otherwise a
            // book name differing from the previous challenge's means a book just ended.
            return IsComplete() || Challenges[ChallengeIndex-1].Arena.BookName != Challenges[ChallengeIndex].Arena.BookName;
        }

        public int CampaignDifficulty;
        public uint AllowedGameTypeMask;
        public DynamicArray<CampaignArenaInfo> ArenaList;
        public DynamicArray<CampaignBookInfo> BookList;
        public DynamicArray<CampaignChallenge> Challenges;
        /// <summary>
        /// Current challenge position; equals Challenges.Count once every challenge is done.
        /// </summary>
        public int ChallengeIndex;
    }
}
