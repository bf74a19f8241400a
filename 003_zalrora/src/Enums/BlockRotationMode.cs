using System.ComponentModel;
using jalnenex.master.Extensions;

namespace zalrora.Enums;

/// <summary>
/// Auto is zero and so is the default value.
/// </summary>
[TypeConverter(typeof(EnumDescriptionTypeConverter))]
public enum BlockRotationMode
{
    [Description("Auto")]
    Auto = 0,
    [Description("None")]
    None = 1,
}
