/*
 * Property bag carrying one place result and a status string.
 */
namespace zalrora.UI;
public class PlaceDetailsResponse
{
    public PlaceResult result { get; set; }
    public string status { get; set; }
}
