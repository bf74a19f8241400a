namespace BelveTix.Data.Interfaces;

/// <summary>
///     Stores the link between a device and its AutoCAD entity
/// </summary>
public class CircuitDeviceEntityInfo
{
    /// <summary>
    ///     Drawing that contains this entity
    /// </summary>
    public Guid DrawingId { get; set; }

    /// <summary>
    ///     AutoCAD entity handle (unique identifier in drawing)
    /// </summary>
    public string EntityHandle { get; set; } = string.Empty;

    /// <summary>
    ///     ID of the device from the frontend
    /// </summary>
    public Guid DeviceId { get; set; }
}
