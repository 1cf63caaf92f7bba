using GameWork;
using GameWork.Collision;
using GameWork.Collision.Gjk;
using GameWork.Core;
using GameWork.Core.Commands;
using GameWork.Geometry;
using GameWork.Graphics;
using GameWork.Physics;
using GameWork.Serialization;
using GameWork.Visual;
using Microsoft.Xna.Framework;
using GameWork.Physics.Gjk;
using GameWork.Steam;
using GameWork.Gameplay;
using GameWork.PlatformInterface;
using Inversion2D.Campaign;

namespace Inversion2D
{
}
