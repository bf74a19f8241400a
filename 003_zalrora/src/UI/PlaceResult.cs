/*
 * Holds a place's address components in one settable list property.
 */
namespace zalrora.UI;
public class PlaceResult
{
    public List<AddressComponent> address_components { get; set; }
}
