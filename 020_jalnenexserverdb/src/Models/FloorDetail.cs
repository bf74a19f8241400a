/*
 * Table-mapped entity recording a device's quantity on a floor under a named detail type, with
 * column names and keys set by attributes.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace jalnenex.serverdb.Models;

[Table("FLOOR_DETAIL")]
public partial class FloorDetail
{
    /// <summary>
    /// The four properties marked Key together identify a row, so one device may appear repeatedly
    /// on a floor under different detail types or collections.
    /// </summary>
    [Key]
    [Column("FLOOR_COLLECTION_ID")]
    public Guid FloorCollectionId { get; set; }

    [Key]
    [Column("DEVICE_ID")]
    public Guid DeviceId { get; set; }

    [Key]
    [Column("FLOOR_DETAIL_TYPE")]
    [StringLength(50)]
    public string FloorDetailType { get; set; } = null!;

    [Key]
    [Column("FLOOR_ID")]
    public Guid FloorId { get; set; }

    [Column("STABLE_ID")]
    public Guid? StableId { get; set; }

    [Column("DEVICE_QUANTITY")]
    public int? DeviceQuantity { get; set; }

    [Column("PROJECT_ID")]
    public Guid? ProjectId { get; set; }

    [ForeignKey("DeviceId")]
    [InverseProperty("FloorDetails")]
    public virtual DeviceTable Device { get; set; } = null!;

    [ForeignKey("FloorId")]
    [InverseProperty("FloorDetails")]
    public virtual Floor Floor { get; set; } = null!;
}
