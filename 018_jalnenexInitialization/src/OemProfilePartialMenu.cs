using System;
using System.IO;
using System.Linq;

namespace jalnenex.Initialization
{
    // Refreshes the profile's Support-folder copy of the partial menu from the installed one. A copy that is
    // byte-identical to the installed one is already current. A missing profile copy is not created here.
    //
    // The live file is replaced through a staged copy, and the old one is kept under a .before-<timestamp> name.
    internal static class OemProfilePartialMenu
    {
        public const string BackupInfix = ".before-";

        public enum Outcome
        {
            NoProfileCopy,
            NoInstalledCopy,
            AlreadyCurrent,
            Replaced,
            Failed,
        }

        public static Outcome Refresh(string profileSupportFolder, string installedCuix, string fileName, Action<string> log = null, DateTime? now = null)
        {
            try
            {
                // The installed copy is checked first, so a missing installed file is reported
                // even when the profile copy is also missing.
                if (string.IsNullOrWhiteSpace(installedCuix) || !File.Exists(installedCuix))
                {
                    return Outcome.NoInstalledCopy;
                }
                if (string.IsNullOrWhiteSpace(profileSupportFolder))
                {
                    return Outcome.NoProfileCopy;
                }
                string inProfile = Path.Combine(profileSupportFolder, fileName);
                if (!File.Exists(inProfile)) return Outcome.NoProfileCopy;   // do not invent one: an absent copy is the other state
                // A path match skips the byte compare, and File.Replace could not replace a file
                // with itself anyway.
                if (SameFile(inProfile, installedCuix) || SameBytes(inProfile, installedCuix))
                {
                    return Outcome.AlreadyCurrent;
                }

                // Example: 3 March 2024 at 14:05:09 gives ".before-20240303-140509", then "-1",
                // "-2" while those names exist.
                string stamp = (now ?? DateTime.Now).ToString("yyyyMMdd-HHmmss");
                string keep = inProfile + BackupInfix + stamp;
                for (int n = 1; File.Exists(keep); n++)
                {
                    keep = inProfile + BackupInfix + stamp + "-" + n;
                }
                // A ".new" file left by an earlier failed run is overwritten.
                string staged = inProfile + ".new";
                File.Copy(installedCuix, staged, true);
                // Swaps in place and moves the old file to the backup name in one call.
                File.Replace(staged, inProfile, keep);
                if (log != null) log.Invoke("Replaced the profile's " + fileName + " with the installed one (old copy kept as " + Path.GetFileName(keep) + ")");
                return Outcome.Replaced;
            }
            catch (Exception ex)
            {
                if (log != null) log.Invoke("Could not refresh the profile's " + fileName + ": " + ex.Message);
                return Outcome.Failed;
            }
        }

        private static bool SameFile(string a, string b)
        {
            try
            {
                return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Comparing lengths first avoids reading both files when the sizes differ.
        /// </summary>
        private static bool SameBytes(string a, string b)
        {
            var fa = new FileInfo(a);
            var fb = new FileInfo(b);
            if (fa.Length != fb.Length) return false;
            return File.ReadAllBytes(a).SequenceEqual(File.ReadAllBytes(b));
        }
    }
}
