using GameWork;
using GameWork.GUI;
using GameWork.Graphics;
using GameWork.Serialization;
using Microsoft.Xna.Framework;

namespace Inversion2D
{
}
