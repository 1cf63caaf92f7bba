using GameWork;
using GameWork.Collision;
using GameWork.Gameplay;
using GameWork.Graphics;
using GameWork.Log;
using GameWork.Script;
using GameWork.Serialization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using GameWork.PlatformInterface;
using Inversion2D.Gameplay;
namespace Inversion2D
{
}
