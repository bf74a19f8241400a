using MessagePack;
using jalnenex.MessagePack.Attributes;
using System;
using System.Data.Common;
using System.Net.NetworkInformation;

namespace jalnenex.MessagePack.Models
{
    ///<summary>
    ///<para>Product Lines table</para>
    ///</summary>
    [MessagePackObject]
    [TableName("ProductLines")]

    public class ProductLine
    {
        ///<summary>
        ///<para>Gets or sets the ProductLineId</para>
        ///</summary>
        [Key(0)]

        public int? ProductLineId { get; set; }
        ///<summary>
        ///<para>Gets or sets the ProductLineName</para>
        ///</summary>
        [Key(1)]

        public string ProductLineName { get; set; }
        ///<summary>
        ///<para>Gets or sets the ProductLineGuid</para>
        ///</summary>
        [Key(2)]

        public Guid ProductLineGuid { get; set; }
    }
}
