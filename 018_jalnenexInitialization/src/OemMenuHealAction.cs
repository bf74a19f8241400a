namespace jalnenex.Initialization
{
    // What OemMenuHeal.Decide tells the boot path to do with the OEM partial menu.
    internal enum OemMenuHealAction
    {
        Load,
        LeaveAlone,
        Reload,
        Nothing,
    }
}
