/*
 * Two riser wrapping choices in a signed byte; the member named Clean is the one described as Left
 * to Right.
 */
using System.ComponentModel;
using jalnenex.master.Extensions;

namespace zalrora.Enums;

[TypeConverter(typeof(EnumDescriptionTypeConverter))]
public enum RiserWrappingStyle : sbyte
{
    [Description("Left to Right")]
    Clean = 0,
    [Description("Serpentine")]
    Serpentine = 1,
}
