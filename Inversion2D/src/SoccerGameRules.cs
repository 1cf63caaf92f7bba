/*
 * Keeps the deathmatch win conditions built by the base constructor and only turns on
 * bRememberSpawnPoint.
 */
using GameWork;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Inversion2D
{
    public class SoccerGameRules : DeathmatchGameRules
    {
        public SoccerGameRules()
            : base()
        {
            bRememberSpawnPoint = true;
        }
    }
}
