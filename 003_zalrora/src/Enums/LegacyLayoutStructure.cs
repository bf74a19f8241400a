/*
 * Three structure choices for the legacy layout, in a signed byte; none of them carries a
 * Description attribute.
 */
using System.ComponentModel;
using jalnenex.master.Extensions;

namespace zalrora.Enums;

[TypeConverter(typeof(EnumDescriptionTypeConverter))]
public enum LegacyLayoutStructure : sbyte
{
    Legacy = 0,
    Hierarchical = 1,
    Tree = 2,
}
