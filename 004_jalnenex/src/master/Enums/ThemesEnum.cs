/*
 * Seven themes numbered consecutively from 0 to 6, each carrying its human-readable name in a
 * Description attribute; the default value 0 is GreenLight.
 */
using System.ComponentModel;

namespace jalnenex.master.Enums
{
    public enum ThemesEnum
    {
        [Description("Green Light")]
        GreenLight = 0,

        [Description("Green Dark")]
        GreenDark = 1,

        [Description("Office 2016")]
        Office2016 = 2,

        [Description("Expression Dark")]
        ExpressionDark = 3,

        [Description("Expression Blue")]
        ExpressionBlue = 4,

        [Description("Expression Light")]
        ExpressionLight = 5,

        [Description("Vista")]
        Vista = 6
    }
}
