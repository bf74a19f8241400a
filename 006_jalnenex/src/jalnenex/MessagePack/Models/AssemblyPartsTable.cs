/*
 * Row type for the AssemblyPartsTable table, held in ProjectFile under key 14. It shares three
 * field names with AssemblyConfiguration, but here NodeName is at key 3.
 */
using jalnenex.MessagePack.Attributes;
using MessagePack;

namespace jalnenex.MessagePack.Models
{
    [MessagePackObject]
    [TableName("AssemblyPartsTable")]
    public class AssemblyPartsTable
    {
        [Key(0)]
        public Guid AssemblyPartsTableId { get; set; }
        
        [Key(1)]
        public Guid AssemblyDeviceId { get; set; }
        
        [Key(2)]
        public Guid SubPartDeviceId { get; set; }
        
        [Key(3)]
        public string? NodeName { get; set; }
    }
}
