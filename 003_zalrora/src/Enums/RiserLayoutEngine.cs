/*
 * Chooses the riser layout engine, the custom flowchart or the direct hierarchical one, with
 * Flowchart as the zero default.
 */
using System.ComponentModel;
using jalnenex.master.Extensions;

namespace zalrora.Enums;

[TypeConverter(typeof(EnumDescriptionTypeConverter))]
public enum RiserLayoutEngine : sbyte
{
    [Description("Flowchart (Custom)")]
    Flowchart = 0,
    [Description("Hierarchical (Direct)")]
    DirectHierarchical = 1,
}
