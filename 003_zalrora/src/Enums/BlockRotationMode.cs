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
    /// <summary>Auto's name where a replacement keeps the original's rotation.</summary>
    [Description("Auto")]
    SameAsOriginal = Auto,
    /// <summary>None's name where a replacement is set to no rotation.</summary>
    [Description("None")]
    SetToZero = None,
}
