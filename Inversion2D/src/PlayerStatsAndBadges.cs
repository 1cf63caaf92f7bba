using GameWork;
using GameWork.Collision;
using GameWork.Graphics;
using GameWork.Serialization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
namespace Inversion2D
{
}
