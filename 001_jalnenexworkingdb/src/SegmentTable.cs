/*
 * Defines a drawing segment row: stored columns describe its handles, endpoints, length, label and
 * display switches, while the [NotMapped] Dyn properties compute values on demand. Each Dyn getter
 * passes SegmentId to a CacheHelper method and returns that cache's current answer, so nothing
 * computed here is stored with the row. The stored and cached values feed the read-only alias
 * properties at the end of the class. Child collections for labels, previous segments, types and
 * circuits hang off the segment through virtual navigation lists.
 */
namespace jalnenex.workingdb
{
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
    
public class SegmentTable
{
    /// <summary>
    /// The three flags start as false rather than null, and every child list starts empty. This
    /// lets code test the flags and add children to a new segment without null checks.
    /// </summary>
    public SegmentTable()
    {
        this.IsMissing = false;
        this.IsErased = false;
        this.IsVirtual = false;
        this.LabelTables = new List<LabelTable>();
        this.PreviousSegmentsTables = new List<PreviousSegmentsTable>();
        this.SegmentTypes = new List<SegmentType>();
        this.SegmentCircuits = new List<SegmentCircuits>();
    }

    /// <summary>
    /// NotMapped keeps these values out of the table's columns. Each read is a fresh cache lookup
    /// by SegmentId, so two reads can differ if the cache changes between them.
    /// </summary>
    [NotMapped]
    public decimal? DynConduitFillPercentage
    {
        get => CacheHelper.GetConduitFillPercentage(SegmentId);
    }
    [NotMapped]
    public string DynCableIdQty
    {
        get => CacheHelper.GetCableIdQty(SegmentId);
    }
    [NotMapped]
    public string DynSegmentLabel
    {
        get => CacheHelper.GetSegmentLabel(SegmentId);
    }
    [NotMapped]
    public string DynCalculatedSegmentLabel
    {
        get => CacheHelper.GetCalculatedSegmentLabel(SegmentId);
    }
    [NotMapped]
    public string DynLineTypeLabel
    {
        get => CacheHelper.GetLineTypeLabel(SegmentId);
    }
    /// <summary>
    /// Always reads as null and discards any assigned value. It keeps no state, unlike the
    /// cache-backed properties around it.
    /// </summary>
    [NotMapped]
    public bool? DynUpdateLabel
    {
        get => null;
        set { }
    }
    [NotMapped]
    public int? DynConduitId
    {
        get => CacheHelper.GetConduitIdFromCache(SegmentId);
    }
    [NotMapped]
    public decimal? DynRequiredCableArea
    {
        get => CacheHelper.GetRequiredCableArea(SegmentId);
    }
    [NotMapped]
    public string DynConduitLabel
    {
        get => CacheHelper.GetConduitLabel(SegmentId);
    }
    [NotMapped]
    public decimal? DynConductorCount
    {
        get => CacheHelper.GetConductorCount(SegmentId);
    }
    [NotMapped]
    public decimal? DynAllowedCableArea
    {
        get => CacheHelper.GetAllowedCableArea(SegmentId);
    }
    /// <summary>
    /// The alias properties read this value, converting it to double? for the conduit's total area.
    /// A null result passes through as null.
    /// </summary>
    [NotMapped]
    public decimal? DynTotalCableArea
    {
        get => CacheHelper.GetTotalCableArea(SegmentId);
    }
    [NotMapped]
    public int? SegmentIndex { get => null; }

    /// <summary>
    /// This is the key handed to every CacheHelper lookup above. A segment whose SegmentId is still
    /// the default Guid asks the cache about that value.
    /// </summary>
    public System.Guid SegmentId { get; set; }
    public System.Guid DrawingId { get; set; }
    public string EntityHandle { get; set; }
    /// <summary>
    /// These three flags are nullable in storage, but the constructor sets them to false on new
    /// instances.
    /// </summary>
    public Nullable<bool> IsMissing { get; set; }
    public Nullable<bool> IsErased { get; set; }
    public Nullable<bool> IsVirtual { get; set; }
    /// <summary>
    /// Paired with DrawingId1 and DrawingId2 below; EndKey returns EntityHandle2.
    /// </summary>
    public string EntityHandle1 { get; set; }
    public string EntityHandle2 { get; set; }
    public Nullable<System.Guid> DrawingId1 { get; set; }
    public Nullable<System.Guid> DrawingId2 { get; set; }
    public Nullable<bool> HideLabel { get; set; }
    public Nullable<System.Guid> LabelId { get; set; }
    public Nullable<decimal> Length { get; set; }
    public Nullable<decimal> StartPointX { get; set; }
    public Nullable<decimal> StartPointY { get; set; }
    public Nullable<decimal> EndPointX { get; set; }
    public Nullable<decimal> EndPointY { get; set; }
    public string Label { get; set; }
    /// <summary>
    /// PrimaryCable returns null exactly when this is null. Otherwise it copies this value into the
    /// conduit it builds.
    /// </summary>
    public Nullable<System.Guid> ConduitId { get; set; }
    public Nullable<bool> ShowFill { get; set; }
    public Nullable<bool> ShowWireFill { get; set; }
    public Nullable<bool> ShowConductorCount { get; set; }
    public Nullable<bool> ShowLength { get; set; }
    public Nullable<bool> IsLocked { get; set; }
    public Nullable<bool> ShowConduitId { get; set; }
    public string LabelOverride { get; set; }

    /// <summary>
    /// Virtual navigation lists, created empty in the constructor, hold rows whose SegmentId points
    /// back to this segment.
    /// </summary>
    public virtual IList<LabelTable> LabelTables { get; set; }
    public virtual IList<PreviousSegmentsTable> PreviousSegmentsTables { get; set; }
    public virtual IList<SegmentType> SegmentTypes { get; set; }
    public virtual IList<SegmentCircuits> SegmentCircuits { get; set; }

    /// <summary>The segment's own drawing handle, under the name the segment pairings match on.</summary>
    [NotMapped]
    public string Key => EntityHandle;
    /// <summary>The handle of the entity at the segment's far end.</summary>
    [NotMapped]
    public string EndKey => EntityHandle2;
    /// <summary>The segment's drawing handle, as the circuit pair commands read it.</summary>
    [NotMapped]
    public string DwgHandle => EntityHandle;
    /// <summary>The cable area the segment carries (the segment cache's total cable area).</summary>
    [NotMapped]
    public decimal? LoadedHeadway => DynTotalCableArea;
    /// <summary>
    /// The conduit the segment's cables run in, with the cable area it allows as its total area;
    /// null when the segment has no conduit.
    /// </summary>
    [NotMapped]
    public ConduitTable PrimaryCable => ConduitId == null ? null : new ConduitTable { ConduitId = ConduitId.Value, DynTotalArea = (double?)DynAllowedCableArea };
    /// <summary>The conduit, when the segment's cables are also counted (cable id and quantity); else null.</summary>
    [NotMapped]
    public ConduitTable PrimaryCableInMultiple => string.IsNullOrEmpty(DynCableIdQty) ? null : PrimaryCable;
}
}
