using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework;

namespace GameWork.Input
{
    /// <summary>
    /// if the developer is not doing anything deterministic in handling player input - then there should be no issues with random game pad states
    /// </summary>
    public class InputSpoofer_CompletelyRandom : IInputSpoofer
    {
        /// <summary>
        /// this is used to generate actual random local game pad states
        /// </summary>
        /// <param name="original"></param>
        /// <param name="player"></param>
        public GamePadState GetGamePadState(GamePadState original, PlayerIndex player, GameTime currentGameTime)
        {
            // Every field is drawn from the shared deterministic generator, so the sequence of
            // states depends on call order across all players and all other users of that
            // generator.
            GamePadState gs = new GamePadState(
                new GamePadThumbSticks(GetRandomThumbstickInput(), GetRandomThumbstickInput()),
                    new GamePadTriggers((float)MiscMath.DeterministicRandomNumberGenerator.NextDouble(), (float)MiscMath.DeterministicRandomNumberGenerator.NextDouble()),
                    new GamePadButtons((Buttons)(MiscMath.DeterministicRandomNumberGenerator.Next() & ~((int)Buttons.BigButton))),//'and' out the apple buttons
                    new GamePadDPad(GetRandomButtonState(), GetRandomButtonState(), GetRandomButtonState(), GetRandomButtonState()));

            return gs;
        }

        /// <summary>
        /// random button state
        /// </summary>
        /// <returns></returns>
        private ButtonState GetRandomButtonState()
        {
            // Next() is non-negative, so modulo 2 gives only 0 or 1, which selects between the two
            // ButtonState values.
            return (ButtonState)(MiscMath.DeterministicRandomNumberGenerator.Next() % 2);
        }

        /// <summary>
        /// random thumbstick
        /// </summary>
        /// <returns></returns>
        private Vector2 GetRandomThumbstickInput()
        {
            // NextDouble lies in [0, 1), so the sticks are only ever pushed toward positive X and
            // Y, never negative.
            return new Vector2((float)MiscMath.DeterministicRandomNumberGenerator.NextDouble(), (float)MiscMath.DeterministicRandomNumberGenerator.NextDouble());
        }
    }
}
