using System.ComponentModel;
using jalnenex.master.Extensions;

namespace zalrora.Enums;

/// <summary>
/// Value 3 is skipped, so Wirepath is 4 and Summary is 5; casting 3 gives an unnamed value.
/// </summary>
[TypeConverter(typeof(EnumDescriptionTypeConverter))]
public enum LegacyLayoutType : sbyte
{
    [Description("A - Devices and panels shown once")]
    NonDuplicating = 0,
    [Description("B - Devices duplicated per circuit, panels shown once")]
    Legacy = 1,
    [Description("C - All circuits and panels duplicated")]
    Duplicating = 2,
    [Description("D - Devices follow floorplan wirepath layout")]
    Wirepath = 4,
    [Description("E - Devices are summarized by elevation with quantities shown")]
    Summary = 5,
    /// <summary>The riser drawn as a diagram alone: level-based layout, then floor bands.</summary>
    DiagramOnly = 6,
    /// <summary>The flowchart riser whose edges between levels take fixed left and right sides.</summary>
    Standard = 7,
}
