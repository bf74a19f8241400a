/*
 * Maps the JSON fields place_id and description onto two settable string properties.
 */
using System.Text.Json.Serialization;

namespace zalrora.UI;
public class Prediction
{
    [JsonPropertyName("place_id")]
    public string PlaceId { get; set; }

    [JsonPropertyName("description")]
    public string Description { get; set; }
}
