using System;
using GameWork;

namespace Inversion2D.Physics
{
    /// <summary>
    /// Composite members may refer to ones declared later. For example, AllBlockers uses Arena
    /// before Arena is declared.
    /// </summary>
    [BitField]
    public enum CollisionQueryFlags
    {
        /// <summary>
        /// This bit modifies how a query behaves rather than selecting a kind of object.
        /// </summary>
        AdjustForOthersVelocities   = 1 << 0,
        PlayerFighters              = 1 << 1,
        AiFighters                  = 1 << 2,
        /// <summary>
        /// 2 | 4 = 6.
        /// </summary>
        Fighters                    = PlayerFighters
                                    | AiFighters,
        PhysObjects                 = 1 << 3,
        /// <summary>
        /// 6 | 8 | 1536 = 1550. Pickups, layers, Flags and Decorative are not included.
        /// </summary>
        AllBlockers                 = Fighters
                                    | PhysObjects
                                    | Arena,
        Pickups                     = 1 << 4,
        Layer0                      = 1 << 5,
        Layer1                      = 1 << 6,
        Layer2                      = 1 << 7,
        Layer3                      = 1 << 8,
        /// <summary>
        /// 32 + 64 + 128 + 256 = 480.
        /// </summary>
        AllLayers                   = Layer0
                                    | Layer1
                                    | Layer2
                                    | Layer3,
        StaticGeometry              = 1 << 9,
        DynamicGeometry             = 1 << 10,
        Arena                       = StaticGeometry
                                    | DynamicGeometry,
        Flags                       = 1 << 11,
        Decorative                  = 1 << 12,
        None                        = 0,
        /// <summary>
        /// Every kind of object and every layer; the query modifier bit is not included.
        /// </summary>
        All                         = Fighters | PhysObjects | Pickups | AllLayers | Arena | Flags | Decorative,
        /// <summary>
        /// What a plain query hits: fighters, physics objects and the arena, on every layer.
        /// </summary>
        Default                     = AllBlockers | AllLayers
    }
}
