/*
 * Pairs a decimal elevation with a name, as plain settable data with no change notification.
 */
namespace zalrora.Settings
{
    public class RiserElevationName
    {
        public RiserElevationName()
        {

        }
        public decimal Elevation { get; set; }
        public string Name { get; set; }
    }
}
