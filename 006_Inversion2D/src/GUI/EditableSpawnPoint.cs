using System.Windows.Forms;
using GameWork.GUI;
using GameWork.Serialization;
using GameWork.Visual;
using Microsoft.Xna.Framework;

namespace Inversion2D.GUI
{
}
