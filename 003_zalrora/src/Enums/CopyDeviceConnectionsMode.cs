/*
 * Holds whether device connections are copied: ask each time, always or never, with Ask as the
 * zero default.
 */
using System.ComponentModel;
using jalnenex.master.Extensions;

namespace zalrora.Enums;

[TypeConverter(typeof(EnumDescriptionTypeConverter))]
public enum CopyDeviceConnectionsMode
{
    [Description("Ask each time")]
    Ask = 0,
    [Description("Always copy")]
    Always = 1,
    [Description("Never copy")]
    Never = 2,
}
