using Microsoft.Xna.Framework;
using GameWork;
using GameWork.Geometry;
using GameWork.Serialization;
using Microsoft.Xna.Framework.Audio;
using GameWork.Graphics;
using GameWork.Collision;
using GameWork.Input;
using static GameWork.Physics;

namespace Inversion2D
{
}
