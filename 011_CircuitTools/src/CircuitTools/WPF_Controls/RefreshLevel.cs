namespace CircuitTools.WPF_Controls
{
    /// <summary>
    /// Controls what happens to precheck state after save / delete operations.
    /// </summary>
    public enum PrecheckRefreshAction
    {
        /// <summary>
        /// Leave precheck state exactly as it is. Nothing is done.
        /// </summary>
        None,

        /// <summary>
        /// Reload precheck state immediately (synchronous).
        /// </summary>
        Now,

        /// <summary>
        /// Defer reload until the AutoCAD engine is quiescent.
        /// Use after SendStringToExecute / COM interop / any CAD mutation.
        /// </summary>
        AfterTurn
    }

    /// <summary>
    /// Controls how much UI is refreshed after save / delete operations
    /// in InterConnectedXplorerControl (and any similar xplorer control).
    /// </summary>
    public enum RefreshLevel
    {
        /// <summary>Nothing refreshed, caller owns everything.</summary>
        None,

        /// <summary>Only refresh the ExpandableWiresPalette (cheap, no DB reload).</summary>
        Palette,

        /// <summary>Rebuild Labels tab only (labels tab + palette, no xplorer runs).</summary>
        Labels,

        /// <summary>Full reload - RunWiresPath + RunInterConnectedAll + labels + palette.</summary>
        Full
    }
}
