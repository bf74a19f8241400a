/*
 * Links a device to a circuit template group by their ids, with its own row id. MessagePack writes
 * it as a three-element array in Key order.
 */
using System;
using MessagePack;
using jalnenex.MessagePack.Attributes;

namespace jalnenex.MessagePack.Models;

/// <summary> Maps to table CircuitTemplateDevices in belvetix </summary>
[MessagePackObject(false)]
[TableName("CircuitTemplateDevices")]
public class CircuitTemplateDevice
{
    [Key(0)]
    public Guid CircuitTemplateDeviceId { get; set; }

    [Key(1)]
    public Guid DeviceId { get; set; }
    
    [Key(2)]
    public Guid CircuitTemplateGroupId { get; set; }
}
