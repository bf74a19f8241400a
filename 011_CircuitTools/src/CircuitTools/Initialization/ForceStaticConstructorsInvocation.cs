namespace CircuitTools.Initialization
{
    /// <summary>
    /// Hidden strings of the wire path commands: each member stands for one text the code hides
    /// from a reader and gives a placeholder made from its own name, never the text.
    /// </summary>
    internal static class ForceStaticConstructorsInvocation
    {
        internal static string Construct_aUnCdsdgwcs() => "aUnCdsdgwcs";

        internal static string Construct_aUf48b0mvbPjv() => "aUf48b0mvbPjv";

        internal static string Construct_aUCdecdebmc() => "aUCdecdebmc";
    }
}
