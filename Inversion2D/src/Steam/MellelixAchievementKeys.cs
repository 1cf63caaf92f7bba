namespace Inversion2D.Steam
{
}
