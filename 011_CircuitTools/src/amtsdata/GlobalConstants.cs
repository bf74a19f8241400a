namespace amtsdata
{
    /// <summary>Prompts, log labels, object-type tags and the segment record key of the path commands.</summary>
    internal static class GlobalConstants
    {
        internal const string StrPressUntilDone = "Pick the path's start point, Enter when done";
        internal const string StrAbfragenTextPosition = "Select source";
        internal const string LogModule = "CircuitTools";
        internal const string LogModuleProject = "CircuitTools.Project";
        internal const string LogCategoryCommands = "Commands";
        internal const string PlineComponentSource = "PlineComponentSource";
        internal const string PlineComponentInfo = "PlineComponentInfo";

        /// <summary>
        /// Extension-dictionary key of a drawn path's segment record (XRecordSegmentInfo: the two
        /// end devices, the path's own handle and drawing).
        /// </summary>
        internal const string XREC_SEGMENTS = "XREC_SEGMENTS";
    }
}
