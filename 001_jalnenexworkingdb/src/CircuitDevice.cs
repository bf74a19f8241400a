/*
 * Describes one device placed on a circuit in a drawing. Guid key properties sit next to virtual
 * navigation properties that resolve those keys to related rows. Properties marked NotMapped are
 * excluded from the database mapping, so they hold only in-memory values. The constructor gives
 * new instances usable defaults.
 */
using System;
using System.Collections.Generic;

namespace jalnenex.workingdb
{
    public class CircuitDevice
    {
        public CircuitDevice()
        {
            // Only OverrideLength and PrevLength get non-null defaults; OverideAddress,
            // BranchNoLocked and InPowerLoop start null.
            this.OverrideLength = new bool?(false);
            this.PrevLength = new Decimal?(Decimal.Zero);
            // Both collections start empty rather than null, so callers can add entries to a new
            // device without null checks.
            this.LockedAddresses = new List<LockedAddress>();
            this.PreviousSegmentsTables = new List<PreviousSegmentsTable>();
        }

        public Guid CircuitDeviceId { get; set; }

        public Guid DrawingId { get; set; }

        public string EntityHandle { get; set; }

        public Guid? DeviceTypeId { get; set; }

        public int Sequence { get; set; }

        public bool IsOrigin { get; set; }

        public bool IsEol { get; set; }

        public Guid CircuitId { get; set; }

        public Guid? LimitId { get; set; }

        public Guid? TypeId { get; set; }

        public Guid DeviceId { get; set; }

        public int MasterSequence { get; set; }

        public bool? OverrideLength { get; set; }

        public Decimal? PrevLength { get; set; }

        public bool? OverideAddress { get; set; }

        public string Address { get; set; }

        public int? BranchNo { get; set; }

        public Guid? BranchCircuitDeviceId { get; set; }

        public bool? BranchNoLocked { get; set; }

        public bool IsDeleted { get; set; }

        public bool IsPassthrough { get; set; }

        public Guid? PrevDeviceTypeId { get; set; }

        public bool IsFact { get; set; }

        public bool? InPowerLoop { get; set; }

        public virtual DeviceTable DeviceTable { get; set; }

        public virtual Circuit Circuit { get; set; }

        public virtual DeviceType DeviceType { get; set; }

        public virtual EntitiesTable EntitiesTable { get; set; }

        public virtual IList<LockedAddress> LockedAddresses { get; set; }

        public virtual IList<PreviousSegmentsTable> PreviousSegmentsTables { get; set; }

        public virtual VwCircuitDeviceData VwCircuitDeviceData { get; set; }

        /// <summary>
        /// Not persisted: BranchOrder, DisplayOrder and IsSwitch are lost when the device is
        /// reloaded and must be set again in memory.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public int? BranchOrder { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public int? DisplayOrder { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public bool IsSwitch { get; set; }

        /// <summary>
        /// Whether moving circuits may replace this device; no column holds it.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public ReplaceLimit LimitType { get; set; }
    }

    /// <summary>
    /// Replace limit of a circuit device: CannotReplace keeps its circuit off the move targets.
    /// </summary>
    public enum ReplaceLimit
    {
        /// <summary>
        /// None is the enum's zero value, so a new device's LimitType is None until code sets
        /// CannotReplace.
        /// </summary>
        None,
        CannotReplace
    }
}
