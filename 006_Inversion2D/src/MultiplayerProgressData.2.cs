using GameWork;
using GameWork.Graphics;
using GameWork.Serialization;
using Inversion2D.GUI;
using Inversion2D.GUI.Resources;

namespace Inversion2D
{
}
