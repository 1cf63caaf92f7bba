using GameWork;
using GameWork.Collision;
using GameWork.Geometry;
using GameWork.Graphics;
using GameWork.Input;
using GameWork.Serialization;
using Microsoft.Xna.Framework;
using static GameWork.Physics;
using Inversion2D.Physics;

namespace Inversion2D
{
}
