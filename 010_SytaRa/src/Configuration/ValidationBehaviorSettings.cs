/*
 * Holds a process-wide switch for whether device connections get copied.
 */
namespace SytaRa.Configuration
{
    public static class ValidationBehaviorSettings
    {
        public static bool CopyDeviceConnections { get; set; } = false;
    }
}
