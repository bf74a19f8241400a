/*
 * Three ways to route edges, stored in a signed byte, with Orthogonal as the zero default.
 */
using System.ComponentModel;
using jalnenex.master.Extensions;

namespace zalrora.Enums;

[TypeConverter(typeof(EnumDescriptionTypeConverter))]
public enum EdgeRoutingStyle : sbyte
{
    [Description("Orthogonal")]
    Orthogonal = 0,
    /// <summary>
    /// Octilinear edges run at multiples of 45 degrees.
    /// </summary>
    [Description("Octilinear")]
    Octilinear = 1,
    [Description("Polyline")]
    Polyline = 2,
}
