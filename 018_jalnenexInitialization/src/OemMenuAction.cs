namespace jalnenex.Initialization
{
    // What OemMenuDecision.Decide tells the boot path to do with the OEM menu.
    internal enum OemMenuAction
    {
        AlreadyLoaded,
        RepairMenu,
        LeaveAlone,
    }
}
