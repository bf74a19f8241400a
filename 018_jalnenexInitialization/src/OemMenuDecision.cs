namespace jalnenex.Initialization
{
    // The state signal is the FireCAD ribbon tab OR the FireCAD menu group. When neither is known to be present and
    // the menu group state is unknown, the ribbon's presence decides whether the menu is repaired.
    internal static class OemMenuDecision
    {
        /// <summary>
        /// Tab presence outranks the group state, so a true tab gives AlreadyLoaded even when
        /// menuGroupLoaded is false.
        /// </summary>
        internal static OemMenuAction Decide(bool? menuGroupLoaded, bool ribbonTabPresent, bool ribbonPresent)
        {
            if (ribbonTabPresent)
            {
                return OemMenuAction.AlreadyLoaded;
            }

            if (menuGroupLoaded == true)
            {
                return OemMenuAction.AlreadyLoaded;
            }

            if (menuGroupLoaded == false)
            {
                return OemMenuAction.RepairMenu;
            }

            // Reached only when the group state is null; false never falls through to the ribbon
            // check.
            return ribbonPresent ? OemMenuAction.RepairMenu : OemMenuAction.LeaveAlone;
        }
    }
}
