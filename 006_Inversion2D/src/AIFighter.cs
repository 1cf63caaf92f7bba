using Inversion2D.Gameplay;
using Microsoft.Xna.Framework;
using GameWork.Core.Commands;
using GameWork;
using GameWork.Geometry;
using GameWork.Serialization;
using Microsoft.Xna.Framework.Audio;
using GameWork.Graphics;
using GameWork.Collision;
using GameWork.Input;
using GameWork.PlatformInterface;
using Inversion2D.Steering;
using GameWork.Geometry.Gjk;
using GameWork.Signal;
using GameWork.Serialization.SerializableObjectHelpers;
using Inversion2D.Steering.Forces;
using GameWork.Steam;
using GameWork.Physics;

namespace Inversion2D
{
}
