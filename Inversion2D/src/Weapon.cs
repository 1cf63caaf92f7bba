using GameWork;
using GameWork.Collision;
using GameWork.Geometry;
using GameWork.Graphics;
using static GameWork.Physics;
using GameWork.Serialization;
using Microsoft.Xna.Framework;

namespace Inversion2D
{
}
