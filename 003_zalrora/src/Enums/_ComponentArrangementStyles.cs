/*
 * Packs an arrangement style and modifier bits into one signed byte: the low five bits hold a
 * style number from 0 to 13, and the bits above hold modifiers.
 */
using System;
using System.ComponentModel;
using jalnenex.master.Extensions;

namespace zalrora.Enums;

[TypeConverter(typeof(EnumDescriptionTypeConverter))]
[Flags]
public enum _ComponentArrangementStyles : sbyte
{
    None = 0,
    /// <summary>
    /// Style numbers count up rather than take separate bits, so SingleColumn (3) equals Rows |
    /// SingleRow and HasFlag(Rows) is true for it.
    /// </summary>
    Rows = 1,
    SingleRow = 2,
    SingleColumn = 3,
    PackedRectangle = 4,
    PackedCompactRectangle = 5,
    PackedCircle = 6,
    PackedCompactCircle = 7,
    MultiRows = 8,
    MultiRowsCompact = 9,
    MultiRowsHeightConstraint = 10,
    MultiRowsHeightConstraintCompact = 11,
    MultiRowsWidthConstraint = 12,
    MultiRowsWidthConstraintCompact = 13,
    /// <summary>
    /// Mask recovers the style: MultiRows | ModifierNoOverlap is 72, and 72 &amp; 31 gives 8,
    /// MultiRows.
    /// </summary>
    Mask = 31,
    ModifierAsIs = 32,
    /// <summary>
    /// 64 is the highest bit a signed byte holds as a positive value, so no further modifier bit
    /// fits.
    /// </summary>
    ModifierNoOverlap = 64,
}
