using GameWork.Serialization;

namespace Inversion2D
{
}
