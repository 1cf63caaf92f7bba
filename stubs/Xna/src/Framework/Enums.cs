// Part of the XNA Framework 4.0 stand-in (stubs/Xna, see README.md): enums of Microsoft.Xna.Framework.
namespace Microsoft.Xna.Framework
{
    public enum ContainmentType
    {
        Disjoint = 0,
        Contains = 1,
        Intersects = 2,
    }

    public enum PlayerIndex
    {
        One = 0,
        Two = 1,
        Three = 2,
        Four = 3,
    }
}
