/*
 * Where tap spurs sit relative to the run: in line, below, or alternating below and above, with
 * InLine as the zero default.
 */
using System.ComponentModel;
using jalnenex.master.Extensions;

namespace zalrora.Enums;

[TypeConverter(typeof(EnumDescriptionTypeConverter))]
public enum RiserTapSpurStyle : sbyte
{
    [Description("In Line With The Run")]
    InLine = 0,
    [Description("Below The Run")]
    Below = 1,
    [Description("Alternate Below And Above")]
    Alternate = 2,
}
