using GameWork;
using GameWork.Geometry;
using GameWork.Graphics;
using GameWork.Interpolation;
using GameWork.Log;
using GameWork.Serialization;
using GameWork.Visual;
using Microsoft.Xna.Framework;
using GameWork.Steam;
using GameWork.Gameplay;

namespace Inversion2D
{
}
