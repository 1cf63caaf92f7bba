/*
 * Describes one AI fighter action: a category, completion and gate flags, delays before and after,
 * and generic integer, float, vector and object slots that hold its parameters.
 */
using System;
using GameWork;

namespace Inversion2D
{
    public struct AIFighterAction
    {
        public AIFighterActionCategory Category;

        public bool bCompleted;
        public bool bGate;
        public float PreDelay;
        public float PostDelay;

        public Int32 Integer0;
        public Int32 Integer1;

        public float Float0;

        public Microsoft.Xna.Framework.Vector3 Vector0;
        
        public object Object0;
    }

    public enum AIFighterActionCategory
    {
        Move,
        PlayAnim,
        Attack,
    }
}
