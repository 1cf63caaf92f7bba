using GameWork;
using GameWork.Serialization;
using Microsoft.Xna.Framework;
using GameWork.Collision;
using static GameWork.Physics;

namespace Inversion2D
{
}
