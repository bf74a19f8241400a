/*
 * Choices for which device attribute a search matches against, including Any.
 */
namespace SytaRa.Search
{
    public enum DeviceSearchField
    {
        Any,
        Manufacturer,
        Category,
        PartNo,
        Description,
        Properties,
        ProductLine
    }
}
