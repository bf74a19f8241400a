namespace zalrora.Settings;

/// <summary>Starting values of a new project's label delimiter and component layers.</summary>
public static class Defaults
{
    public const string DefaultDelimiter = "-";
    public const string PolylineLayer = "FA-WIREPATH";
    public const string DefaultReportLayer = "FA-REPORT";
    public const string RiserLayerDefaultLayer = "FA-RISER";
    public const string DefaultWireLabelLayer = "FA-WIRE-LABEL";
}
