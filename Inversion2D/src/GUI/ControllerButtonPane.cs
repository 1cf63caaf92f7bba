using System.Windows.Forms;
using System.Xml.Serialization;
using GameWork;
using GameWork.Input;
using GameWork.Serialization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using MenuItem = System.Windows.Forms.MenuItem;
using Padding = System.Windows.Forms.Padding;

namespace Inversion2D.GUI
{
}
