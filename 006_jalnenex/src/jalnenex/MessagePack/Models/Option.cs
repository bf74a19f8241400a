using MessagePack;
using jalnenex.MessagePack.Attributes;
using System.Data.Common;
using System.Net.NetworkInformation;

namespace jalnenex.MessagePack.Models
{
    ///<summary>
    ///<para><para>All project related options</para></para>
    ///</summary>
    [MessagePackObject]
    [TableName("Options")]

    public class Option
    {
        ///<summary>
        ///<para>Gets or sets the OptionId</para>
        ///</summary>
        [Key(0)]

        public int OptionId { get; set; }
        ///<summary>
        ///<para>Gets or sets the TextSize</para>
        ///</summary>
        [Key(1)]

        public decimal TextSize { get; set; }
        ///<summary>
        ///<para>Gets or sets the Font</para>
        ///</summary>
        [Key(2)]

        public string Font { get; set; }
        ///<summary>
        ///<para>Gets or sets the IsBold</para>
        ///</summary>
        [Key(3)]

        public bool IsBold { get; set; }
        ///<summary>
        ///<para>Gets or sets the IsNumeric</para>
        ///</summary>
        [Key(4)]

        public bool IsNumeric { get; set; }
        ///<summary>
        ///<para><para>Distance required after device. For wires without conduit to device. Used for estimate unless Calculate Wirefill is on.</para></para>
        ///</summary>
        [Key(5)]

        public decimal WireOveragePercent { get; set; }
        ///<summary>
        ///<para>Gets or sets the TableWidth</para>
        ///</summary>
        [Key(6)]

        public decimal TableWidth { get; set; }
        ///<summary>
        ///<para>Gets or sets the Units</para>
        ///</summary>
        [Key(7)]

        public int? Units { get; set; }
        ///<summary>
        ///<para>Gets or sets the CalculateWirefill</para>
        ///</summary>
        [Key(8)]

        public bool? CalculateWirefill { get; set; }
        ///<summary>
        ///<para>Gets or sets the Delimiter</para>
        ///</summary>
        [Key(9)]

        public string? Delimiter { get; set; }
        ///<summary>
        ///<para>Gets or sets the ShowWirepathLabelAtDevices</para>
        ///</summary>
        [Key(10)]

        public bool? ShowWirepathLabelAtDevices { get; set; }
        ///<summary>
        ///<para>Gets or sets the ShowPropertiesOnSingleLine</para>
        ///</summary>
        [Key(11)]

        public bool? ShowPropertiesOnSingleLine { get; set; }
        ///<summary>
        ///<para>Gets or sets the ShowQtyInWireLabel</para>
        ///</summary>
        [Key(12)]

        public bool? ShowQtyInWireLabel { get; set; }
        ///<summary>
        ///<para>Gets or sets the IgnoreWattsForCurrent</para>
        ///</summary>
        [Key(13)]

        public bool? IgnoreWattsForCurrent { get; set; }
    }
}
