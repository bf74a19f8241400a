using zalrora.Enums;

internal sealed class LayoutDefaults
{
    /// <summary>
    /// Static, so these defaults are shared by every instance and every layout in the process.
    /// </summary>
    private static bool enabled = false;
    private static double fontSize = 12d;
    private static double offset = 0d;
    private static double padding = 3d;
    private static ClLineWeight lineWeight = ClLineWeight.LineWeight030;
    private static double spacing = 6d;
}
