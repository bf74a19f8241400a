namespace jalnenex.Initialization
{
    // The marker file records the version of the partial menu last put in place; this carries the per-file refresh
    // decision.
    internal static class OemMenuVersionRefresh
    {
        internal const string MarkerFileName = "cgfcad.cuix.version";

        // No refresh on a match, nor when the current version is unknown.
        internal static bool ShouldRefresh(string recordedVersion, string currentVersion)
        {
            // An unknown current version never triggers a refresh, even when nothing has been
            // recorded yet.
            if (string.IsNullOrWhiteSpace(currentVersion))
            {
                return false;
            }

            // A null record counts as empty, so a missing marker always differs from a known
            // version; " 2.1 " and "2.1" match after trimming, case ignored.
            return !string.Equals((recordedVersion ?? string.Empty).Trim(), currentVersion.Trim(), System.StringComparison.OrdinalIgnoreCase);
        }
    }
}
