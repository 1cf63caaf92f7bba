/*
 * Starts a slow-motion time bubble centered on each dead fighter, unless the cause is "Grenade".
 * Init must set the GameSpeedManager before OnDeath is called.
 */
using System;
using GameWork;

namespace Inversion2D
{
    public static class DeathManager
    {
        static GameSpeedManager GameSpeedMgr;

        static public void Init( GameSpeedManager gameSpeedMgr )
        {
            GameSpeedMgr = gameSpeedMgr;
        }

        static public void OnDeath( Fighter victim, ScriptableObject killer, string cause )
        {
            // A null cause would throw here.
            if( !cause.Equals( "Grenade" ) )
            {
                GameSpeedMgr.AddTimeBubble( 0.1f, 0.75f, 5.0f, 10.0f, victim.CollisionMesh.WorldSpaceBoundingSphere.Center );
            }
        }
    }
}
