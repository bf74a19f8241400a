using System.ComponentModel;
using jalnenex.master.Extensions;

namespace zalrora.Enums;

/// <summary>
/// Description texts are the labels shown for each value.
/// </summary>
[TypeConverter(typeof(EnumDescriptionTypeConverter))]
public enum AlignmentMode
{
    [Description("Center")]
    Center = 0,
    [Description("Origin")]
    Origin = 1,
    /// <summary>Center's name where a replacement's extents centre is put on the original's.</summary>
    [Description("Center")]
    EntityCenterToEntityCenter = Center,
    /// <summary>Center's name where atreplace_devices puts a replacement's extents centre on the original's.</summary>
    [Description("Center")]
    Current = Center,
}
