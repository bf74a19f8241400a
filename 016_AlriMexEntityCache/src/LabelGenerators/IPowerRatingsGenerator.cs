namespace AlriMex.EntityCache.LabelGenerators;

using AlriMex.EntityCache.Core;
using AlriMex.EntityCache.Diagnostics;

#region Interfaces

/// <summary>
/// Generator for power calculation ratings (standby/required current, watts).
/// Based on FDB functions:
/// - spWorking_fdbGetRequiredCurrent (power_ppal.sp, line 194)
/// - spWorking_fdbGetRequiredWatts (power_ppal.sp, line 177)
/// </summary>
public interface IPowerRatingsGenerator
{
    /// <summary>
    /// Gets all power ratings for a circuit device.
    /// </summary>
    /// <param name="circuitDeviceId">The circuit device ID</param>
    /// <returns>Power ratings result containing all calculated values</returns>
    PowerRatingsResult GetPowerRatings(Guid circuitDeviceId);

    /// <summary>
    /// Gets the standby current for a circuit device.
    /// Based on: spWorking_fdbGetRequiredCurrent (power_ppal.sp, line 194)
    /// </summary>
    /// <param name="circuitDeviceId">The circuit device ID</param>
    /// <returns>Standby current in amps</returns>
    decimal GetStandbyCurrent(Guid circuitDeviceId);

    /// <summary>
    /// Gets the required (alarm) current for a circuit device.
    /// Based on: spWorking_fdbGetRequiredCurrent (power_ppal.sp, line 194)
    /// </summary>
    /// <param name="circuitDeviceId">The circuit device ID</param>
    /// <returns>Required current in amps</returns>
    decimal GetRequiredCurrent(Guid circuitDeviceId);

    /// <summary>
    /// Gets the required watts for a circuit device.
    /// Based on: spWorking_fdbGetRequiredWatts (power_ppal.sp, line 177)
    /// </summary>
    /// <param name="circuitDeviceId">The circuit device ID</param>
    /// <returns>Required watts</returns>
    decimal GetRequiredWatts(Guid circuitDeviceId);

    /// <summary>
    /// Gets the length of the lead-in wire from the previous device.
    /// Based on: spWorking_fdbGetLengthFromPrevious (power_ppal.sp, line 69)
    /// </summary>
    /// <param name="circuitDeviceId">The circuit device ID</param>
    /// <returns>Wire length from previous device in meters</returns>
    decimal GetLengthFromPrevious(Guid circuitDeviceId);

    /// <summary>
    /// Gets power ratings for multiple circuit devices.
    /// </summary>
    /// <param name="circuitDeviceIds">The circuit device IDs</param>
    /// <returns>Dictionary mapping device IDs to their ratings</returns>
    Dictionary<Guid, PowerRatingsResult> GetPowerRatings(IEnumerable<Guid> circuitDeviceIds);

    /// <summary>
    /// Invalidates cached ratings for a circuit device.
    /// </summary>
    void InvalidateRatings(Guid circuitDeviceId);

    /// <summary>
    /// Invalidates all cached ratings.
    /// </summary>
    void InvalidateAll();
}
#endregion
