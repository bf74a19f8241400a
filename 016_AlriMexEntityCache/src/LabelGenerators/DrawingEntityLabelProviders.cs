namespace AlriMex.EntityCache.LabelGenerators;

using AlriMex.EntityCache.CircuitCalculations;
using AlriMex.EntityCache.Core;
using AlriMex.EntityCache.Diagnostics;

#region Interfaces

/// <summary>
/// Provider for device labels associated with drawing entities.
/// Combines device address with device name for display.
/// 
/// For notification appliances, also combines physical panel device IDs with device name
/// for display when no circuit device is associated.
/// </summary>
public interface IDeviceLabelProvider
{
    /// <summary>
    /// Generates the combined device label (address + name) for a drawing entity.
    /// For notification appliances without circuit devices, combines physical panel device IDs with name.
    /// </summary>
    /// <param name="drawingId">The drawing ID</param>
    /// <param name="entityHandle">The entity handle</param>
    /// <returns>Combined device label data, or empty data if no device/circuit device association</returns>
    DeviceLabelData GenerateDeviceLabels(Guid drawingId, string entityHandle);

    /// <summary>
    /// Invalidates cached device labels for a drawing entity.
    /// Called when DeviceName changes, DevicePhysicalPanelDevice changes (for notification appliances), 
    /// or DrawingEntity.CircuitDeviceId is updated.
    /// </summary>
    /// <param name="drawingId">The drawing ID</param>
    /// <param name="entityHandle">The entity handle</param>
    void InvalidateDeviceLabels(Guid drawingId, string entityHandle);

    /// <summary>
    /// Invalidates all device label cached data.
    /// Called when DeviceName changes, DevicePhysicalPanelDevice changes (for notification appliances), 
    /// or DrawingEntity.CircuitDeviceId is updated.
    /// </summary>
    void InvalidateAll();
}

/// <summary>
/// Provider for device validation data associated with drawing entities.
/// Contains physical device ID, valid circuit device IDs, and port information.
/// </summary>
public interface IDeviceValidationProvider
{
    /// <summary>
    /// Gets device validation data for a specific drawing entity.
    /// </summary>
    /// <param name="drawingId">The drawing ID</param>
    /// <param name="entityHandle">The entity handle</param>
    /// <returns>Device validation data, or empty data if no valid circuit device association</returns>
    DeviceValidationData GetDeviceValidation(Guid drawingId, string entityHandle);

    /// <summary>
    /// Gets all device validation data for entities in a drawing.
    /// This is the primary method for RULE_NO_CIRCUIT_DEVICE_SELECTED validation.
    /// </summary>
    /// <param name="drawingId">The drawing ID</param>
    /// <returns>List of all device validation data for entities with valid circuit device associations</returns>
    List<DeviceValidationData> GetAllDeviceValidations(Guid drawingId);

    /// <summary>
    /// Gets entities that have available input connections (can accept input wires).
    /// Used for RULE_WIRE_TOO_MANY_INPUTS validation.
    /// </summary>
    /// <param name="drawingId">The drawing ID</param>
    /// <returns>List of entities that have available input connections</returns>
    List<DeviceValidationData> GetEntitiesWithAvailableInputs(Guid drawingId);

    /// <summary>
    /// Gets entities that have no input connection.
    /// Used for RULE_NO_WIRE_TO_INPUT validation.
    /// </summary>
    /// <param name="drawingId">The drawing ID</param>
    /// <returns>List of entities that have no input connection</returns>
    List<DeviceValidationData> GetEntitiesWithNoInput(Guid drawingId);
}
#endregion
