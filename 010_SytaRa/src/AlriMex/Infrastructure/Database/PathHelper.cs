/*
 * Builds per-process names and paths for a LocalDB working database. Each name embeds a key, which
 * is the value given to Initialize or the ProcessId setter, or the current OS process id when none
 * was given. Calling Initialize before reading any name changes all of them together, and Reset
 * brings back the process-id fallback.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Principal;

namespace AlriMex.Infrastructure.Database
{
    public class PathHelper
    {
        private static string? _processId;
        private static bool _initialized;

        public static void Initialize(string processId)
        {
            _processId = processId;
            _initialized = true;
        }
        public static string ProcessId
        {
            // An empty string passed to Initialize counts as unset. For example, with no
            // Initialize call in process 4321, this returns "4321".
            get => _initialized && !string.IsNullOrEmpty(_processId)
                   ? _processId
                   : Process.GetCurrentProcess().Id.ToString();
            set => Initialize(value);
        }
        static string GetDynamicPath()
        {
            return _initialized && !string.IsNullOrEmpty(_processId)
                ? _processId
                : Process.GetCurrentProcess().Id.ToString();
        }
        /// <summary>
        /// With key "4321" this gives "(localdb)\FireCAD_4321", and the database file name becomes
        /// "FireCAD_4321.mdf".
        /// </summary>
        public static string LocalInstanceName => $"(localdb)\\FireCAD_{GetDynamicPath()}";
        public static string LocalServerName => LocalInstanceName;
        public static string DefaultWorkingDatabaseName => $@"FireCAD_{GetDynamicPath()}.mdf";
        public static string DefaultWorkingDatabaseLogName => $@"FireCAD_{GetDynamicPath()}_log.ldf";
        private static bool _useUserInstances = false;
        public static bool UseUserInstances { get => _useUserInstances; set => _useUserInstances = value; }

        /// <summary>
        /// If the assembly location has no directory, the combine starts from an empty string and
        /// yields the relative path "Database\FireCAD.mdf".
        /// </summary>
        public static string WorkingProjectTemplatePath
            => Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) ?? string.Empty, "Database", "FireCAD.mdf");

        public static string WorkingProjectDataFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FireCAD_Project", "Database");

        public static string WorkingProjectDataPath => Path.Combine(WorkingProjectDataFolder, DefaultWorkingDatabaseName);

        public static void Reset()
        {
            _processId = null;
            _initialized = false;
        }
    }
}
