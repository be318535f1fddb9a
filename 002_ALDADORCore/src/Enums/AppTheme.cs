/*
 * The colour names share values with the theme names: Green equals Aldador and Purple equals
 * Nebula.
 */
namespace ALDADOR.Core.Enums
{
    public enum AppTheme
    {
        Aldador = 0,
        Abyss = 1,
        Magma = 2,
        Duna = 3,
        Nebula = 4,
        Green = 0,
        Blue = 1,
        Orange = 2,
        Gold = 3,
        Purple = 4
    }
}
