using Microsoft.Win32;
using Serilog;

namespace SytaRa.Configuration
{
    public partial class AlriMexApiSettings
    {
        /// <summary>
        /// Runs a registry read; a missing key, denied access or a platform without a registry
        /// gives null instead of an error.
        /// </summary>
        private static string? SafeRead(Func<string?> read)
        {
            try
            {
                return read();
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "[SytaRa/AlriMexApiSettings.SafeRead]: registry read failed");
                return null;
            }
        }

        /// <summary>
        /// Opens the product key: machine-wide in the 32-bit view (the WOW6432Node branch the
        /// installer writes), per-user directly under HKCU.
        /// </summary>
        private static class Registry
        {
            public static RegistryKey? ReadFromLocalMachine(string keyPath) =>
                RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(keyPath);

            public static RegistryKey? ReadFromCurrentUser(string keyPath) =>
                Microsoft.Win32.Registry.CurrentUser.OpenSubKey(keyPath);
        }
    }
}
