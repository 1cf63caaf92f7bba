using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace GameWork.Input
{
    /// <summary>
    /// Lets a recorder or script substitute gamepad input. It returns the state to use in place of
    /// the original.
    /// </summary>
    public interface IInputSpoofer
    {
        /// <summary>
        /// Allows custom input to replace the original input (somehow, some way).
        /// </summary>
        /// <param name="original">The original gamepad state.</param>
        /// <param name="player">The player index this gamepad state is for.</param>
        /// <param name="currentGameTime">The most recent sim time.</param>
        /// <returns>A replacement gamepad state.</returns>
        GamePadState GetGamePadState(GamePadState original, PlayerIndex player, GameTime currentGameTime);
    }
}
