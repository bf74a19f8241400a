using System.ComponentModel;
using jalnenex.master.Extensions;

namespace zalrora.Enums;

/// <summary>
/// None is zero, so an unset mode applies no rotation.
/// </summary>
[TypeConverter(typeof(EnumDescriptionTypeConverter))]
public enum RotationMode
{
    [Description("None")]
    None = 0,
    [Description("Block")]
    Block = 1,
    [Description("Dynamic Property")]
    DynamicProperty = 2,
    /// <summary>None's name where atreplace_devices places a replacement at zero rotation instead of the replaced text's.</summary>
    [Description("None")]
    Current = None,
}
