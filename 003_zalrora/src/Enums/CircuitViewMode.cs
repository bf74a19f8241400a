/*
 * Names three circuit view choices in a signed byte, each tagged with a Description text that need
 * not match its member name.
 */
using System.ComponentModel;
using jalnenex.master.Extensions;

namespace zalrora.Enums;

[TypeConverter(typeof(EnumDescriptionTypeConverter))]
public enum CircuitViewMode : sbyte
{
    [Description("Grouped By Part No")]
    Grouped = 0,
    /// <summary>
    /// Extended is the member described as grouped by panel.
    /// </summary>
    [Description("Grouped By Panel")]
    Extended = 1,
    [Description("Compact (Flat List)")]
    Compact = 2,
}
