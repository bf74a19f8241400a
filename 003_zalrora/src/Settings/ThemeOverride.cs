using System;

namespace zalrora.Settings
{
    /// <summary>
    /// Explicit per-launch override of the UI theme, driven by the
    /// <c>FIRECAD_THEME</c> environment variable. Used by visual QA and the
    /// light-theme review workflow to force a theme regardless of the user's
    /// saved setting; unset (the normal case), the saved preference applies.
    /// </summary>
    public static class ThemeOverride
    {
        /// <summary>
        /// The variable is read once per call. Changing it takes effect only when the process is
        /// started again.
        /// </summary>
        public const string Variable = "FIRECAD_THEME";

        /// <summary>Anything but an explicit "light" means dark.</summary>
        public static bool IsDark(string? value)
            => !string.Equals(value?.Trim(), "light", StringComparison.OrdinalIgnoreCase);

        /// <summary>The override for this process, defaulting to dark.</summary>
        public static bool IsDarkFromEnvironment()
        {
            // If the environment cannot be read, the exception is swallowed and the theme falls
            // back to dark, the same result as an unset variable. Whitespace and case are ignored,
            // so " Light " selects light.
            try { return IsDark(Environment.GetEnvironmentVariable(Variable)); }
            catch { return true; }
        }
    }
}
