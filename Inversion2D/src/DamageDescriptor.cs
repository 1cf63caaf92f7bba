/*
 * Editable description of a hit: the recipients it affects, its damage type, an amount up to
 * 10000, knockback, pop-up and knockback duration, plus a name.
 */
using GameWork;

namespace Inversion2D
{
    public struct DamageDescriptor
    {
        [EditableAttribute()]
        public EDamageRecipient Filter;
        [EditableAttribute()]
        public EDamageType Type;
        [EditableAttribute(Max = 10000.0)]
        public float DamageAmount;
        [EditableAttribute()]
        public float Knockback;
        [EditableAttribute()]
        public float PopUp;
        [EditableAttribute()]
        public float KnockbackDuration;

        /// <summary>
        /// Fighter's achievement checks compare this name case-insensitively with "sword",
        /// "Grenade" and "Shuriken".
        /// </summary>
        public string Name;
    }

    [BitField]
    public enum EDamageRecipient
    {
        None            = 0,
        PlayerFighter   = 1 << 0,
        AIFighter       = 1 << 1,
        Obstacle        = 1 << 2,
        All             = 0x0FFFFFFF,
    }

    public enum EDamageResult
    {
        None,
        Hurt,
        Die,
    }

    public enum EDamageType
    {
        Default,
        Explosive,
    }
}
