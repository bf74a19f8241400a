namespace CircuitTools.Initialization;

/// <summary>
/// The sign-in check a command makes before it runs: the plug-in's licence check, which stays in
/// force (the command name is the caller's label for the check).
/// </summary>
public static class JalnenexLogin
{
    public static bool LoginCheck(string commandName) => Commands.EnsureLicensed();
}
