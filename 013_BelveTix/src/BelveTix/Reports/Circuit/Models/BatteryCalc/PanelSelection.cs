/*
 * Identifies one panel by drawing id and entity handle; the parameterless constructor leaves the
 * id as `Guid.Empty` and the handle empty.
 */
namespace BelveTix.Reports.Circuit.Models.BatteryCalc;

public class PanelSelection
{
    public PanelSelection()
    {
    }

    public PanelSelection(Guid drawingId, string entityHandle)
    {
        DrawingId = drawingId;
        EntityHandle = entityHandle;
    }

    public Guid DrawingId { get; set; }

    public string EntityHandle { get; set; } = string.Empty;
}
