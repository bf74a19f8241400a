/*
 * Default circuit line settings as constants; being const, their values are copied into each
 * assembly that reads them when it is compiled.
 */
namespace zalrora.Helpers.CircuitLines;

public static class CircuitLinesDefaults
{
    public const bool Enabled = false;
    public const string BoundaryLayers = "FA-BOUNDARY-BLDG";
    public const string KeepOutLayers = "FA-BOUNDARY";
    public const string ObstacleLayers = "";
    /// <summary>
    /// Style is a plain int rather than CircuitLineStyle; 0 matches Orthogonal.
    /// </summary>
    public const int Style = 0;
    public const bool KeepInSync = false;
    public const bool UseDrawingOrthoPolar = true;
    public const double DeviceClearance = 1d;
    public const double WireSpacing = 0d;
}
