using GameWork.Core.Commands;
using GameWork.Serialization;

namespace Inversion2D
{
}
