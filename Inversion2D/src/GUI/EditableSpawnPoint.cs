using System.Windows.Forms;
using GameWork.Serialization;
using Microsoft.Xna.Framework;

namespace Inversion2D.GUI
{
}
