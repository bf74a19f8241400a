/*
 * Serializable template group record carrying a name, an id, a selection flag and two free-text
 * fields, stored by MessagePack as a positional array.
 */
using jalnenex.MessagePack.Attributes;

namespace jalnenex.MessagePack.Models
{
    [TableName("DeviceTypeTemplateGroups")]
    [global::MessagePack.MessagePackObject(false)]
    public class DeviceTypeTemplateGroup
    {
        public DeviceTypeTemplateGroup() { }

        [global::MessagePack.Key(0)] public string TemplateName { get; set; }
        [global::MessagePack.Key(1)] public System.Guid DeviceTypeTemplateGroupId { get; set; }
        /// <summary>
        /// New instances start with true; a value read for key 2 during deserialization replaces
        /// it.
        /// </summary>
        [global::MessagePack.Key(2)] public bool SingleSelectionOnly { get; set; } = true;
        [global::MessagePack.Key(3)] public string SelectionGroup { get; set; }
        [global::MessagePack.Key(4)] public string PartsList { get; set; }

    }
}
