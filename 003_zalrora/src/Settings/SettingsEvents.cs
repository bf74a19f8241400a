/*
 * An empty class with only a parameterless constructor; it holds no state and declares no events.
 */
namespace zalrora.Settings
{
    public class SettingsEvents
    {
        public SettingsEvents()
        {

        }
    }
}
