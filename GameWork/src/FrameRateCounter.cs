/*
 * Declares an empty counter type with only a constructor.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace GameWork
{
    internal class FrameRateCounter
    {

       public FrameRateCounter()
       {

       }

    }
}
