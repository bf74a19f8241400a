/*
 * Declares MessagePack records for segment, segment-type, system, template, template-device,
 * template-file and voltage-type rows, each tagged with a table name. Every property carries an
 * integer Key, so MessagePack writes each object as an array whose slot order follows the key
 * numbers. These classes hold data only and have no behaviour.
 */
using MessagePack;
using jalnenex.MessagePack.Attributes;
#nullable disable
namespace jalnenex.MessagePack.Models;
[MessagePackObject]
[TableName("SegmentTable")]
public class SegmentTable
{
    /// <summary>
    /// Keys here run without gaps from 0 to 25. A key is an array slot, so changing or reusing a
    /// number shifts how data that was already saved is read back. A new property should take the
    /// next unused key.
    /// </summary>
    [Key(0)]
    public Guid SegmentId { get; set; }

    [Key(1)]
    public Guid DrawingId { get; set; }

    [Key(2)]
    public string? EntityHandle { get; set; }

    /// <summary>
    /// IsMissing, IsErased and IsVirtual start as false on a new instance, while the other nullable
    /// flags below start as null.
    /// </summary>
    [Key(3)]
    public bool? IsMissing { get; set; } = false;

    [Key(4)]
    public bool? IsErased { get; set; } = false;

    [Key(5)]
    public bool? IsVirtual { get; set; } = false;

    [Key(6)]
    public string? EntityHandle1 { get; set; }

    [Key(7)]
    public string? EntityHandle2 { get; set; }

    [Key(8)]
    public Guid? DrawingId1 { get; set; }

    [Key(9)]
    public Guid? DrawingId2 { get; set; }

    [Key(10)]
    public bool? HideLabel { get; set; }
    [Key(11)]
    public Guid? LabelId { get; set; }

    [Key(12)]
    public decimal? Length { get; set; }

    [Key(13)]
    public decimal? StartPointX { get; set; }

    [Key(14)]
    public decimal? StartPointY { get; set; }

    [Key(15)]
    public decimal? EndPointX { get; set; }

    [Key(16)]
    public decimal? EndPointY { get; set; }

    [Key(17)]
    public string? Label { get; set; }

    [Key(18)]
    public Guid? ConduitId { get; set; }

    [Key(19)]
    public bool? ShowFill { get; set; }

    [Key(20)]
    public bool? ShowWireFill { get; set; }

    [Key(21)]
    public bool? ShowConductorCount { get; set; }

    [Key(22)]
    public bool? ShowLength { get; set; }

    [Key(23)]
    public bool? IsLocked { get; set; }

    [Key(24)]
    public bool? ShowConduitId { get; set; }

    [Key(25)]
    public string? LabelOverride { get; set; }
}

[MessagePackObject]
[TableName("SegmentTypes")]
public class SegmentType
{
    [Key(0)]
    public Guid? DrawingId { get; set; }

    [Key(1)]
    public string? EntityHandle { get; set; }

    [Key(2)]
    public Guid? AllowedTypeId { get; set; }

    /// <summary>
    /// SegmentTypeId is the only non-nullable Guid in this class and sits at key 3. The key
    /// numbers, not the order of declaration, fix each value's place in the array.
    /// </summary>
    [Key(3)]
    public Guid SegmentTypeId { get; set; }
    [Key(4)]
    public Guid? SegmentId { get; set; }
}

[MessagePackObject]
[TableName("SystemsTable")]
public class SystemsTable
{
    [Key(0)]
    public long SystemId { get; set; }

    [Key(1)]
    public string SystemName { get; set; }
}

[MessagePackObject]
[TableName("Templates")]
public class Template
{
    [Key(0)]
    public Guid TemplateId { get; set; }

    [Key(1)]
    public string TemplateName { get; set; }
}

[MessagePackObject]
[TableName("TemplateDevices")]
public class TemplateDevice
{
    [Key(0)]
    public Guid TemplateDeviceId { get; set; }

    [Key(1)]
    public Guid DeviceId { get; set; }

    [Key(2)]
    public Guid TemplateId { get; set; }
}

[MessagePackObject]
[TableName("TemplateFiles")]
public class TemplateFile
{
    [Key(0)]
    public Guid TemplateFileId { get; set; }

    [Key(1)]
    public Guid TemplateId { get; set; }

    [Key(2)]
    public string? FileName { get; set; }

    /// <summary>
    /// FileBytes holds the raw file content inline, so it is written as a MessagePack binary value
    /// inside the record.
    /// </summary>
    [Key(3)]
    public byte[]? FileBytes { get; set; }

    [Key(4)]
    public string? FileExtension { get; set; }

    [Key(5)]
    public string? SubDirectoryName { get; set; }
}

[MessagePackObject]
[TableName("VoltageTypes")]
public class VoltageType
{
    [Key(0)]
    public int? VoltageTypeId { get; set; }

    [ColumnName("VoltageType")]
    [Key(1)]
    public string? VoltageType1 { get; set; }
    [Key(2)]
    public Guid VoltageTypeGuid { get; set; }
}
