namespace AlriMex.ReportWriter.Rendering;

/// <summary>
/// Legend variant of the device-report renderer; it uses the base pipeline unchanged.
/// </summary>
internal sealed class DeviceLegendRenderer : DeviceRenderBase
{
}
