using GameWork;
using GameWork.Graphics;
using GameWork.Serialization;
using Microsoft.Xna.Framework;

namespace Inversion2D
{
}
