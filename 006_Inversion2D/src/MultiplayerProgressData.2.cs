using GameWork;
using GameWork.Core.Commands;
using GameWork.Graphics;
using GameWork.PlatformInterface;
using GameWork.Serialization;
using GameWork.Steam;
using GameWork.Visual;
using Inversion2D.Campaign;
using Inversion2D.GUI;
using Inversion2D.GUI.Resources;
using Inversion2D.Resources;

namespace Inversion2D
{
}
