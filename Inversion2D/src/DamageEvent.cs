/*
 * One delivered hit: its source, attack and reflection IDs, descriptor, scale and origin.
 */
using Microsoft.Xna.Framework;

namespace Inversion2D
{
    public struct DamageEvent
    {
        public ScriptableObject Source;
        public uint AttackID;
        public uint ReflectionAttackID;
        public DamageDescriptor DamageDesc;
        public float DamageScale;
        public Vector3 Origin;
    }
}
