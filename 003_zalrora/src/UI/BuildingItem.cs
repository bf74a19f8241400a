/*
 * Holds a building's id, name, address and territory, defaulting to zero, empty strings and a new
 * TerritoryItem.
 */
using zalrora.UI;

namespace zalrora.UI
{
    public class BuildingItem
    {
        public int Id { get; set; } = 0;
        public string Name { get; set; } = string.Empty;
        public string Address { get; set; } = string.Empty;
        public TerritoryItem Territory { get; set; } = new TerritoryItem();
    }
}
