using GameWork.Delta;

namespace Inversion2D
{
}
