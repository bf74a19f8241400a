/*
 * Eight drawing unit choices with Undefined at zero; FeetAndInches is the only mixed unit.
 */
using System.ComponentModel;
using jalnenex.master.Extensions;

namespace zalrora.Enums;

[TypeConverter(typeof(EnumDescriptionTypeConverter))]
public enum UnitsValueEnum
{
    Undefined = 0,
    Inches = 1,
    Feet = 2,
    Miles = 3,
    Millimeters = 4,
    Centimeters = 5,
    Meters = 6,
    FeetAndInches = 7,
}
