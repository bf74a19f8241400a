using MessagePack;
using jalnenex.MessagePack.Attributes;
using System;
using System.Data.Common;
using System.Net.NetworkInformation;

namespace jalnenex.MessagePack.Models
{
    ///<summary>
    ///<para>A class to map every node in a drawing to its parent in another drawing.</para>
    ///</summary>
    [MessagePackObject]
    [TableName("NodeMap")]

    public class NodeMap
    {
        ///<summary>
        ///<para>Gets or sets the DrawingId</para>
        ///</summary>
        [Key(0)]

        public Guid DrawingId { get; set; }
        ///<summary>
        ///<para>Gets or sets the EntityHandle</para>
        ///</summary>
        [Key(1)]

        public string EntityHandle { get; set; }
        ///<summary>
        ///<para>Gets or sets the Estimate</para>
        ///</summary>
        [Key(2)]

        public decimal Estimate { get; set; }
        ///<summary>
        ///<para>Gets or sets the PreviousDrawingId</para>
        ///</summary>
        [Key(3)]

        public Guid? PreviousDrawingId { get; set; }
        ///<summary>
        ///<para>Gets or sets the PreviousEntityHandle</para>
        ///</summary>
        [Key(4)]

        public string? PreviousEntityHandle { get; set; }
        ///<summary>
        ///<para>Gets or sets the NodeOrder</para>
        ///</summary>
        [Key(5)]

        public int? NodeOrder { get; set; }
        ///<summary>
        ///<para>Gets or sets the Done</para>
        ///</summary>
        [Key(6)]

        public bool Done { get; set; }
    }
}
