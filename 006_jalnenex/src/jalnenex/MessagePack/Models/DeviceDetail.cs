/*
 * Keeps one file attached to a device: its name, title, extension and full contents as bytes.
 * Serialized as a six-element MessagePack array in Key order, with DeviceId nullable and DetailId
 * required.
 */
using System;
using MessagePack;
using jalnenex.MessagePack.Attributes;

namespace jalnenex.MessagePack.Models;

/// <summary> Maps to table DeviceDetails in belvetix </summary>
[MessagePackObject(false)]
[TableName("DeviceDetails")]
public class DeviceDetail
{
    [Key(0)]
    public Guid? DeviceId { get; set; }

    [Key(1)]
    public Guid DetailId { get; set; }

    [Key(2)]
    public string FileName { get; set; }

    [Key(3)]
    public string Title { get; set; }

    [Key(4)]
    public byte[] FileBytes { get; set; }

    [Key(5)]
    public string FileExtension { get; set; }
}
