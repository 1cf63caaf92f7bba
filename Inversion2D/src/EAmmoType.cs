namespace Inversion2D
{
    /// <summary>
    /// Index to each weapon type
    /// </summary>
    public enum EAmmoType
    {
        /// <summary>
        /// Values index into the inventory ammo array; Count is the array size.
        /// </summary>
        Shuriken,
        Bullet,
        FragGrenade,
        Melee,
        Count,
    }
}
