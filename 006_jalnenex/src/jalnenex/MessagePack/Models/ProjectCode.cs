using MessagePack;
using jalnenex.MessagePack.Attributes;
using System;
using System.Data.Common;
using System.Net.NetworkInformation;

namespace jalnenex.MessagePack.Models
{
    ///<summary>
    ///<para>ProjectCodes (revision history table)</para>
    ///</summary>
    [MessagePackObject]
    [TableName("ProjectCodes")]

    public class ProjectCode
    {
        /// <summary>
        /// The integer keys fix each property's slot in the MessagePack array, so data written
        /// earlier is read by position. Changing or reusing a key number shifts values into the
        /// wrong properties; new properties need fresh, higher keys. ProjectCodeId is slot 0, and
        /// IsAutoAdded with IsRemovedByUser let a row stay in the history after removal.
        /// </summary>
        [Key(0)]

        public Guid ProjectCodeId { get; set; }
        ///<summary>
        ///<para>Gets or sets the ProjectId</para>
        ///</summary>
        [Key(1)]

        public Guid? ProjectId { get; set; }
        ///<summary>
        ///<para>Gets or sets the Category</para>
        ///</summary>
        [Key(2)]

        public string Category { get; set; }
        ///<summary>
        ///<para>Gets or sets the Document</para>
        ///</summary>
        [Key(3)]

        public string Document { get; set; }
        ///<summary>
        ///<para>Gets or sets the Edition</para>
        ///</summary>
        [Key(4)]

        public string Edition { get; set; }
        ///<summary>
        ///<para>Gets or sets the IsAutoAdded</para>
        ///</summary>
        [Key(5)]

        public bool IsAutoAdded { get; set; }
        ///<summary>
        ///<para>Gets or sets the IsRemovedByUser</para>
        ///</summary>
        [Key(6)]

        public bool IsRemovedByUser { get; set; }
        ///<summary>
        ///<para>Gets or sets the SortOrder</para>
        ///</summary>
        [Key(7)]

        public int SortOrder { get; set; }
    }
}
