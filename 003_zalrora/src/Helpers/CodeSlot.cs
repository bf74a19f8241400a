/*
 * Selects one of four code slots, Nfpa, Building, Fire or Electrical, with None at zero.
 */
namespace zalrora.Helpers;

public enum CodeSlot
{
    None = 0,
    Nfpa = 1,
    Building = 2,
    Fire = 3,
    Electrical = 4,
}
