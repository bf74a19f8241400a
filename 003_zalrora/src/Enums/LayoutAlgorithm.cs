/*
 * Picks one of three layout algorithms in a signed byte; Tree is the zero default, and Orthogonal
 * is 1 here but 0 in EdgeRoutingStyle.
 */
using System.ComponentModel;
using jalnenex.master.Extensions;

namespace zalrora.Enums;

[TypeConverter(typeof(EnumDescriptionTypeConverter))]
public enum LayoutAlgorithm : sbyte
{
    [Description("Tree")]
    Tree = 0,
    [Description("Orthogonal")]
    Orthogonal = 1,
    [Description("Hierarchical")]
    Hierarchical = 2,
}
