/*
 * Seven label corner choices in a signed byte: None at zero, then the top row left to right, then
 * the bottom row.
 */
using System.ComponentModel;
using jalnenex.master.Extensions;

namespace zalrora.Enums;

[TypeConverter(typeof(EnumDescriptionTypeConverter))]
public enum RiserLabelCorner : sbyte
{
    /// <summary>
    /// Zero is kept for no label here, so each corner's value is one higher than in
    /// RiserLabelPosition: TopLeft is 1 while AboveLeft is 0.
    /// </summary>
    [Description("None")]
    None = 0,
    [Description("Top Left")]
    TopLeft = 1,
    [Description("Top Center")]
    TopCenter = 2,
    [Description("Top Right")]
    TopRight = 3,
    [Description("Bottom Left")]
    BottomLeft = 4,
    [Description("Bottom Center")]
    BottomCenter = 5,
    [Description("Bottom Right")]
    BottomRight = 6,
}
