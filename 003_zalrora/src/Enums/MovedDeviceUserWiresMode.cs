/*
 * Holds what happens to user wires when their device moves: ask, reroute, move the wire ends, or
 * leave them.
 */
using System.ComponentModel;
using jalnenex.master.Extensions;

namespace zalrora.Enums;

[TypeConverter(typeof(EnumDescriptionTypeConverter))]
public enum MovedDeviceUserWiresMode
{
    [Description("Ask each time")]
    Ask = 0,
    /// <summary>
    /// MovedWireAction uses the same names with values one lower, so a cast between the two does
    /// not carry the choice: Reroute is 1 here and 0 there.
    /// </summary>
    [Description("Always reroute")]
    Reroute = 1,
    [Description("Always move the ends")]
    MoveEnds = 2,
    [Description("Always leave them")]
    Leave = 3,
}
