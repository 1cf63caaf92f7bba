using GameWork;

namespace Inversion2D.Steam
{
}
