using GameWork;
using GameWork.PlatformInterface;
using GameWork.Serialization;
using GameWork.Visual;
using Microsoft.Xna.Framework;

namespace Inversion2D
{
}
