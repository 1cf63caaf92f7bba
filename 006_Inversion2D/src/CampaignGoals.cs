
namespace Inversion2D
{
}
