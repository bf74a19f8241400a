/*
 * Four layout types that differ in whether devices and origin devices are drawn once or repeated
 * per circuit; each Description holds the full choice text.
 */
using System.ComponentModel;
using jalnenex.master.Extensions;

namespace zalrora.Enums;

[TypeConverter(typeof(EnumDescriptionTypeConverter))]
public enum LayoutType : sbyte
{
    [Description("Non-Duplicating - All devices shown once")]
    NonDuplicating = 0,
    [Description("Legacy - Devices duplicated, all origin devices shown once")]
    Legacy = 1,
    [Description("Wirepath - Follows floor plan layout")]
    Wirepath = 2,
    /// <summary>
    /// Duplicating is the member behind the Simple Circuits text, and unlike Legacy it repeats
    /// origin devices too.
    /// </summary>
    [Description("Simple Circuits - Devices duplicated, including origins")]
    Duplicating = 3,
}
