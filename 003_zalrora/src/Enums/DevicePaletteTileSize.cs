/*
 * Three device palette tile sizes, from Small, the zero default, up to Large.
 */
namespace zalrora.Enums;

public enum DevicePaletteTileSize
{
    Small = 0,
    Medium = 1,
    Large = 2,
}
