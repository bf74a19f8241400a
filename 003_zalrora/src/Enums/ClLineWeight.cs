/*
 * Lists the line weights a user can pick: the three negative members take the weight from
 * elsewhere (default, block or layer), and every other member's value is its width in hundredths
 * of a millimetre, which its Description spells out.
 */
using System.ComponentModel;
using jalnenex.master.Extensions;

namespace zalrora.Enums;

[TypeConverter(typeof(EnumDescriptionTypeConverter))]
public enum ClLineWeight
{
    /// <summary>
    /// The negative values are not widths, so they sort below every real width and must not be read
    /// as millimetres.
    /// </summary>
    [Description("Default")]
    ByLineWeightDefault = -3,
    [Description("By Block")]
    ByBlock = -2,
    [Description("By Layer")]
    ByLayer = -1,
    /// <summary>
    /// From here on the value is the width in hundredths of a millimetre: LineWeight053 is 53,
    /// which reads as 0.53 mm.
    /// </summary>
    [Description("0.00 mm")]
    LineWeight000 = 0,
    /// <summary>
    /// The steps are uneven (5, 9, 13, 15 and so on), so casting an arbitrary int such as 10 gives
    /// an unnamed value with no Description.
    /// </summary>
    [Description("0.05 mm")]
    LineWeight005 = 5,
    [Description("0.09 mm")]
    LineWeight009 = 9,
    [Description("0.13 mm")]
    LineWeight013 = 13,
    [Description("0.15 mm")]
    LineWeight015 = 15,
    [Description("0.18 mm")]
    LineWeight018 = 18,
    [Description("0.20 mm")]
    LineWeight020 = 20,
    [Description("0.25 mm")]
    LineWeight025 = 25,
    [Description("0.30 mm")]
    LineWeight030 = 30,
    [Description("0.35 mm")]
    LineWeight035 = 35,
    [Description("0.40 mm")]
    LineWeight040 = 40,
    [Description("0.50 mm")]
    LineWeight050 = 50,
    [Description("0.53 mm")]
    LineWeight053 = 53,
    [Description("0.60 mm")]
    LineWeight060 = 60,
    [Description("0.70 mm")]
    LineWeight070 = 70,
    [Description("0.80 mm")]
    LineWeight080 = 80,
    [Description("0.90 mm")]
    LineWeight090 = 90,
    [Description("1.00 mm")]
    LineWeight100 = 100,
    [Description("1.06 mm")]
    LineWeight106 = 106,
    [Description("1.20 mm")]
    LineWeight120 = 120,
    [Description("1.40 mm")]
    LineWeight140 = 140,
    [Description("1.58 mm")]
    LineWeight158 = 158,
    [Description("2.00 mm")]
    LineWeight200 = 200,
    [Description("2.11 mm")]
    LineWeight211 = 211,
}
