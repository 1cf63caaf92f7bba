namespace Inversion2D
{
}
