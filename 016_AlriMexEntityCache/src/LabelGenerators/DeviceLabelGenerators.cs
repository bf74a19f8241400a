namespace AlriMex.EntityCache.LabelGenerators;

using AlriMex.EntityCache.Core;
using AlriMex.EntityCache.Diagnostics;
using Microsoft.Extensions.Logging;

#region Interfaces

/// <summary>
/// Generator for custom property labels (DeviceProperties).
/// </summary>
public interface ICustomPropertyLabelGenerator
{
    /// <summary>
    /// Generates the formatted custom properties string for a circuit device.
    /// Uses the default delimiter (", ") and includes all properties.
    /// </summary>
    /// <param name="deviceId">The ID of the circuit device</param>
    /// <returns>Formatted string of custom properties joined by delimiter</returns>
    string GenerateCustomPropertiesString(Guid deviceId);

    /// <summary>
    /// Generates the formatted custom properties string for a circuit device with a custom delimiter.
    /// </summary>
    /// <param name="deviceId">The ID of the circuit device</param>
    /// <param name="delimiter">The delimiter to use between properties</param>
    /// <returns>Formatted string of custom properties joined by delimiter</returns>
    string GenerateCustomPropertiesString(Guid deviceId, string delimiter);

    /// <summary>
    /// Invalidates custom property cached data for a circuit device.
    /// Called when CircuitDeviceCustomPropertyController, CustomProperties, CustomPropertyCircuitPointTypes, or DeviceProperties change.
    /// </summary>
    /// <param name="deviceId">The ID of the circuit device</param>
    void InvalidateCustomProperties(Guid deviceId);
}

/// <summary>
/// Generator for device address labels.
/// </summary>
public interface IDeviceAddressLabelGenerator : ILabelGenerator<Guid>
{
    /// <summary>
    /// Generates the full address label for a circuit device.
    /// </summary>
    /// <param name="circuitDeviceId">The circuit device ID</param>
    /// <returns>The device address label</returns>
    string GenerateDeviceAddressLabel(Guid circuitDeviceId);

    /// <summary>
    /// Generates the core address label for a circuit device.
    /// </summary>
    /// <param name="circuitDeviceId">The circuit device ID</param>
    /// <returns>The core address label</returns>
    string GenerateCoreAddressLabel(Guid circuitDeviceId);
}
#endregion
