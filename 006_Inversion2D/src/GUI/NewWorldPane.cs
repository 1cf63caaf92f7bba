using System.Windows.Forms;
using FormEx = GameWork.GUI.FormEx;
using ScalarSpin = GameWork.GUI.ScalarSpin;
namespace Inversion2D.GUI
{
}
