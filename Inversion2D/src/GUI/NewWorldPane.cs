using System.Windows.Forms;
namespace Inversion2D.GUI
{
}
