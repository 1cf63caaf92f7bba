/*
 * Bit-flag stimulus sources; Fighter combines the player and AI fighter bits so it matches either
 * one.
 */
using GameWork;

namespace Inversion2D
{
    [BitField]
    public enum EActionStimulusSource
    {
        Block           = (1 << 0),
        PlayerFighter   = (1 << 1),
        AIFighter       = (1 << 2),
        Projectile      = (1 << 3),
        SoccerBall      = (1 << 4),
		Weapon			= (1 << 5),
		Flag			= (1 << 6),
        Fighter = PlayerFighter | AIFighter,
    }
}
