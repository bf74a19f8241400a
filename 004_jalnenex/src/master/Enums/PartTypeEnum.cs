/*
 * Four kinds of part, each carrying a Display name and a Description that says where the part may
 * be placed and whether it has circuits. Modules and assemblies go on the drawing, while cards and
 * hardware are added inside an assembly.
 */
using System.ComponentModel.DataAnnotations;


namespace jalnenex.master.Enums
{
    public enum PartTypeEnum
    {
        [System.ComponentModel.DataAnnotations.Display(Name = "Module", ShortName = "Module")]
        [System.ComponentModel.Description("A peripheral device can be placed on the drawing, and may have input or output circuits.")]
        Module = 0,

        [Display(Name = "Assembly", ShortName = "Assembly")]
        [System.ComponentModel.Description("An assembly of components may be placed on the drawing. The internal cards and hardware of an assembly can be configured using the assembly editor, each of which may have input or output circuits.")]
        Assembly = 1,

        [Display(Name = "Card", ShortName = "Card")]
        [System.ComponentModel.Description("A card can be added to an assembly, and may have input or output circuits.")]
        Card = 2,

        /// <summary>
        /// Hardware lists Description before Display; looking up either attribute by its type is
        /// unaffected by this order.
        /// </summary>
        [System.ComponentModel.Description("Hardware can be added to an assembly. No circuits are assigned to this type.")]

        [Display(Name = "Hardware", ShortName = "Hardware")]
        Hardware = 3
    }
}
