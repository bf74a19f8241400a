namespace jalnenex.Initialization
{
    // Decides how the boot path heals the OEM partial menu. When the prompt menu tab is absent, the partial is loaded
    // if the ribbon is present. When the tab is present, the partial is reloaded if another FireCAD menu is still
    // referenced or the installed build is newer. Otherwise nothing is done.
    internal static class OemMenuHeal
    {
        /// <summary>
        /// Ribbon presence only matters while the tab is absent; once the tab is present the other
        /// two flags decide between Reload and Nothing.
        /// </summary>
        internal static OemMenuHealAction Decide(bool tabPresent, bool ribbonPresent, bool otherFireCadMenuReferenced, bool newVersion)
        {
            if (!tabPresent)
            {
                return ribbonPresent ? OemMenuHealAction.Load : OemMenuHealAction.LeaveAlone;
            }

            // LeaveAlone and Nothing are separate results, so a caller can tell an absent tab from
            // a present one that needs no work.
            return otherFireCadMenuReferenced || newVersion ? OemMenuHealAction.Reload : OemMenuHealAction.Nothing;
        }
    }
}
