using GameWork;
using GameWork.Collision;
using GameWork.Core.Commands;
using GameWork.Geometry;
using GameWork.Graphics;
using GameWork.Input;
using GameWork.Serialization;
using Microsoft.Xna.Framework;
using GameWork.Physics;
using GameWork.Physics.Collision;
using GameWork.Visual;
using Inversion2D.Physics;
using GameWork.PlatformInterface;

namespace Inversion2D
{
}
