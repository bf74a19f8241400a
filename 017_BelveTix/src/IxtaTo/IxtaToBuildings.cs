/*
 * Positional record that wraps a sequence of buildings.
 */
namespace BelveTix.IxtaTo;

public record IxtaToBuildings(IEnumerable<IxtaToBuilding> Buildings);
