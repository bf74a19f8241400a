/*
 * Seven label positions in a signed byte: six fixed spots above or below, left to right, then
 * Distributed.
 */
using System.ComponentModel;
using jalnenex.master.Extensions;

namespace zalrora.Enums;

[TypeConverter(typeof(EnumDescriptionTypeConverter))]
public enum RiserLabelPosition : sbyte
{
    /// <summary>
    /// Member names say Above and Below while the Descriptions say Top and Bottom.
    /// </summary>
    [Description("Top Left")]
    AboveLeft = 0,
    [Description("Top Center")]
    AboveCenter = 1,
    [Description("Top Right")]
    AboveRight = 2,
    [Description("Bottom Left")]
    BelowLeft = 3,
    [Description("Bottom Center")]
    BelowCenter = 4,
    [Description("Bottom Right")]
    BelowRight = 5,
    [Description("Distributed")]
    Distributed = 6,
}
