/*
 * Row type for the AssemblyConfiguration table, written as a six-element MessagePack array by key;
 * ProjectFile holds these rows under key 34.
 */
using jalnenex.MessagePack.Attributes;
using MessagePack;

namespace jalnenex.MessagePack.Models
{
    [MessagePackObject]
    [TableName("AssemblyConfiguration")]
    public class AssemblyConfiguration
    {
        [Key(0)]
        public Guid AssemblyConfigurationId { get; set; }

        [Key(1)]
        public Guid AssemblyDeviceId { get; set; }

        [Key(2)]
        public Guid SubPartDeviceId { get; set; }

        [Key(3)]
        public Guid DrawingId { get; set; }

        /// <summary>
        /// Keys 4 and 5 are nullable strings, unlike the Guid keys before them, so they can hold
        /// null.
        /// </summary>
        [Key(4)]
        public string? EntityHandle { get; set; }

        [Key(5)]
        public string? NodeName { get; set; }
    }
}
