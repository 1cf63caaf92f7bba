using GameWork.Input;
using GameWork;

using Microsoft.Xna.Framework;



namespace Inversion2D
{
    /// <summary>
    /// Campaign challenge types. Survive challenges track how long characters stay alive.
    /// </summary>
    public enum ECampaignChallenge
    {
        ClassicVersus, // versus, but simple

        // Survive logger challenges:
        Survival, // camera track keep alive as long as possible
        LongLiveTheKing, // camera track life on specially marked area
        CaptureTheFlag, // camera track life on character

        // Alternate challenges:
        PreventEscape, // try to keep as many characters in a limited area
        NoneShallPass // (The Acolyte Duel)
    }

    /// <summary>
    /// Game-flow rules layered over a match: setup, input, update, character assignment and arena
    /// choice.
    /// </summary>
    public interface Metagame
	{
		void DoSetup(object setupData);
		void Destroy();
		bool HandleEvent(InputReceiverEvent e);
		void Update(GameTime time);
        void SetPlayerCharacter(int playerIndex, CharacterDefinition charDef);

        bool IsArenaSelectionAllowed();
        void OnBeginSelectingArena();
	}


    // MetaGame simulation specific data

    public interface MetagameSimData
    {
        /// <summary>
        /// Returns false when this metagame does not supply an AI for that player.
        /// </summary>
        bool GetAICharacter(int playerIndex, DynamicArray<AICharacter> aiCharacters, out AICharacter aiChar);
        void SetupGameCode(Inversion2D.MainLoop.InversionGameCode gameCode);
        void SetupSimulation(Inversion2D.MainLoop.InversionGameCode gameCode);
    }
}
