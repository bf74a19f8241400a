using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SytaRa.RegistrySettings
{
    /// <summary>
    /// Probes the updater locations in order; callers take the first path that exists.
    /// </summary>
    public static class UpdaterLocator
    {
        /// <summary>
        /// Yields candidate paths for the updater executable in priority order: explicit
        /// UpdateExePath, then InstallPath\UpdaterFileName, then up to three directories
        /// walking up from the assembly location.
        /// </summary>
        /// <param name="configuredUpdatePath">The explicit UpdateExePath setting, if any.</param>
        /// <returns>Candidate absolute paths, possibly empty.</returns>
        public static IEnumerable<string> GetCandidatePaths(string? configuredUpdatePath)
        {
            if (!string.IsNullOrWhiteSpace(configuredUpdatePath))
                yield return configuredUpdatePath;

            // Read only when enumeration reaches this point, because the method is a lazy
            // iterator.
            string? installPath = InstallPathIO.ReadInstallPath();
            if (!string.IsNullOrWhiteSpace(installPath))
                yield return Path.Combine(installPath, SplashCfg.UpdaterFileName);

            string assemblyDir = Path.GetDirectoryName(
                System.Reflection.Assembly.GetExecutingAssembly().Location) ?? string.Empty;
            string currentDir = assemblyDir;
            // Checks the assembly folder, its parent and grandparent, stopping early at the drive
            // root.
            for (int i = 0; i < 3 && !string.IsNullOrWhiteSpace(currentDir); i++)
            {
                yield return Path.Combine(currentDir, SplashCfg.UpdaterFileName);
                currentDir = Path.GetDirectoryName(currentDir) ?? string.Empty;
            }
        }
    }
}
