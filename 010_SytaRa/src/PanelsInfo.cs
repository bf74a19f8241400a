/*
 * Immutable, value-compared triple of panel, device and circuit counts.
 */
namespace SytaRa
{
	public record PanelsInfo(int PanelsCount, int DevicesCount, int CircuitsCount);
}
