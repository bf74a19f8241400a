/*
 * Names four compass directions a block can face; each Description holds the display text.
 */
using System.ComponentModel;

namespace jalnenex.master.Enums
{
    public enum BlockOrientationTypeEnum
    {
        [Description("North")]
        North = 0,

        [Description("South")]
        South = 1,

        [Description("East")]
        East = 2,

        [Description("West")]
        West = 3
    }
}
