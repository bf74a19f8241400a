namespace zalrora.UI
{
    /// <summary>
    /// Gating and wording for the one-time Auto Draw Wirepaths prompt.
    /// </summary>
    public static class AutoDrawWirepathsPromptLogic
    {
        public const string Title = "Auto Draw Wirepaths";

        public const string Message =
            "New in this version: FireCAD can draw each circuit's wirepaths for you as you "
            + "connect devices, inside the building outline and around devices, and keep them "
            + "up to date when you move things. Wires you draw yourself are left alone. Turn it "
            + "on for this project?";

        public const string Footer =
            "You can turn it on or off at any time with the Auto Draw Wirepaths switch in the "
            + "Project Circuits palette, or in Options > Auto Draw Wirepaths.";

        public const string TurnOnButton = "Turn It On";
        public const string NotNowButton = "Not Now";

        /// <summary>
        /// The guard: only when not shown before, for an open project with Auto Draw Wirepaths
        /// currently off, and not for automation or assistant callers.
        /// </summary>
        public static bool ShouldShow(bool alreadyShown, bool projectOpen, bool autoDrawOn, bool automation, bool assistant)
        {
            // All five conditions must hold. For example, an open project with auto draw off still
            // gets no prompt if it was already shown once.
            return !alreadyShown
                && projectOpen
                && !autoDrawOn
                && !automation
                && !assistant;
        }

        /// <summary>
        /// Whether a script is in progress, read from bit 0x4 of the command-active flags.
        /// </summary>
        public static bool IsScriptRunning(int cmdActive)
        {
            // Only bit 0x4 is tested, so other flags make no difference. Example: 5 gives true and
            // 3 gives false.
            return (cmdActive & 0x4) != 0;
        }
    }
}
