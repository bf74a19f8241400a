namespace AlriMex.EntityCache.LabelGenerators;

using AlriMex.EntityCache.Core;
using AlriMex.EntityCache.Diagnostics;

#region Interfaces

/// <summary>
/// Generator for wire/conduit labels in notification appliance circuits.
/// 
/// CIRCUIT HIERARCHY:
/// 
/// PointType → Circuit → [Devices/Points]
///                    → [Junction Points]
/// 
/// WIRE/CONDUIT ASSIGNMENT RULES:
/// 
/// 1. Devices only get labels when the PointType is in WirepathLabelModels
/// 2. Each device/junction point gets at most ONE lead-in wire label
/// 3. The label comes from: the device's first_wire_out OR the junction point's wire_out
/// 4. Circuits can't have junction points until they use an output circuit port
/// 5. One circuit has at most one end with an open port
/// </summary>
public interface IWirePathLabelGenerator : ILabelGenerator<Guid>
{
    /// <summary>
    /// Generates the wirepath label for a circuit (e.g., "3 Wire Circuit #1").
    /// </summary>
    /// <param name="circuitId">The circuit ID</param>
    /// <returns>The circuit wirepath label, or empty string if not applicable</returns>
    string GenerateWirePathLabel(Guid circuitId);

    /// <summary>
    /// Generates the lead-in wire label for a device (wire coming from the previous device/junction point).
    /// Returns empty if:
    /// - The device's PointType is not in WirepathLabelModels
    /// - The device has no first_wire_out assigned
    /// 
    /// Note: This uses first_wire_out only (NOT the Wire table) because there is at most one
    /// lead-in wire per device, and first_wire_out is more immediate than a database query.
    /// </summary>
    /// <param name="circuitDeviceId">The circuit device ID</param>
    /// <returns>The device lead-in wire label, or empty string if not applicable</returns>
    string GenerateWireLabelFromPrevious(Guid circuitDeviceId);

    /// <summary>
    /// Generates the lead-out wire label for a device (wire going to the next device/junction point).
    /// Returns empty if:
    /// - The device's PointType is not in WirepathLabelModels
    /// - The device has no next_wire assigned
    /// 
    /// Note: This uses next_wire only (NOT the Wire table) because there is at most one
    /// lead-out wire per device, and next_wire is more immediate than a database query.
    /// </summary>
    /// <param name="circuitDeviceId">The circuit device ID</param>
    /// <returns>The device lead-out wire label, or empty string if not applicable</returns>
    string GenerateWireLabelToNext(Guid circuitDeviceId);
}
#endregion
