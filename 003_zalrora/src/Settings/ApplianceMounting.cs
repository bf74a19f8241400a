/*
 * Appliance mounting setting: ceiling or wall, or Ask as the zero default.
 */
namespace zalrora.Settings;

public enum ApplianceMounting
{
    Ask = 0,
    Ceiling = 1,
    Wall = 2,
}
