/*
 * Callbacks for a fighter at an exit point: one for touching only its outer volume, another for
 * touching its inner volume.
 */
using Microsoft.Xna.Framework;
using GameWork;

// NCrunch pragmas
#pragma warning disable 1591   // Disable "missing XML comment" warning

namespace Inversion2D
{
    public interface IExitPointListener
    {
        void OnTouchingOnlyExitPointOuterVolume( ExitPoint exitPoint, Fighter fighter, GameWorld world );
        void OnTouchingExitPointInnerVolume( ExitPoint exitPoint, Fighter fighter, GameWorld world );
    }
}
