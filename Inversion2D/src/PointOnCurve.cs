using GameWork;
using GameWork.Serialization;
using Microsoft.Xna.Framework;

namespace Inversion2D
{
}
