/*
 * Three actions for wires of a moved device, with Reroute at zero, one lower than the matching
 * MovedDeviceUserWiresMode members.
 */
namespace zalrora.Helpers.CircuitLines;

public enum MovedWireAction
{
    Reroute = 0,
    MoveEnds = 1,
    Leave = 2,
}
