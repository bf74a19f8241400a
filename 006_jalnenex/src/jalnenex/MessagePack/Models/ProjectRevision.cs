/*
 * Records one revision entry for a project as a MessagePack array keyed 0 to 6, tagged with the
 * ProjectRevisions table name.
 */
using MessagePack;
using System;
using jalnenex.MessagePack.Attributes;
namespace jalnenex.MessagePack.Models;

[MessagePackObject]
[TableName("ProjectRevisions")]
public class ProjectRevision
{
    [Key(0)]
    public Guid ProjectRevisionId { get; set; }
    [Key(1)]
    public Guid? ProjectId { get; set; }
    [Key(2)]
    public string RevisionNumber { get; set; }
    [Key(3)]
    public DateTime RevisionDate { get; set; }
    [Key(4)]
    public string Description { get; set; }
    [Key(5)]
    public string IssuedBy { get; set; }
    /// <summary>
    /// SortOrder and RevisionNumber are independent values; nothing here links them or checks for
    /// duplicates.
    /// </summary>
    [Key(6)]
    public int SortOrder { get; set; }
}
