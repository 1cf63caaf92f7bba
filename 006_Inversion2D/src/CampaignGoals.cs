using GameWork.PlatformInterface;
using GameWork.Serialization.SerializableObjectHelpers;
using GameWork.Visual;

namespace Inversion2D
{
}
