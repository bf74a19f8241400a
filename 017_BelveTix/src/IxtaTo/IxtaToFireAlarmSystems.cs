/*
 * Pairs a building id and device type string with a sequence of system entries.
 */
namespace BelveTix.IxtaTo;

public record IxtaToFireAlarmSystems(
    int BuildingId,
    string DeviceType,
    IEnumerable<IxtaToFireAlarmSystem> Devices);
