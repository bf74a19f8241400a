/*
 * Holds one row of per-device circuit data read through Entity Framework Core: identifiers and
 * sequence flags, plus a set of nullable stored values prefixed Dyn. Four more values are not
 * stored on the row. Each of their getters asks CacheHelper for a figure keyed by CircuitDeviceId,
 * so it reflects whatever the cache holds at the moment of reading. Two computed properties derive
 * a decibel loss and a drop ratio from the stored device voltage and the drop from the previous
 * device, and they count a missing value as zero.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace jalnenex.workingdb
{
    public class VwCircuitDeviceDataT5
    {
        public System.Guid DrawingId { get; set; }

        /// <summary>
        /// null! only silences the nullable warning, so a row built by hand holds a null handle
        /// until it is set.
        /// </summary>
        public string EntityHandle { get; set; } = null!;

        public System.Guid CircuitDeviceId { get; set; }

        public System.Guid? DeviceTypeId { get; set; }

        public int Sequence { get; set; }

        public bool IsOrigin { get; set; }

        public bool IsEol { get; set; }

        public System.Guid CircuitId { get; set; }

        public System.Guid? LimitId { get; set; }

        public System.Guid? TypeId { get; set; }

        public System.Guid DeviceId { get; set; }

        public int MasterSequence { get; set; }

        public bool? OverrideLength { get; set; }

        public decimal? PrevLength { get; set; }

        public bool? OverideAddress { get; set; }

        public string? Address { get; set; }

        public int? BranchNo { get; set; }

        public System.Guid? BranchCircuitDeviceId { get; set; }

        public decimal? DynNominalCircuitVoltage { get; set; }
        public string? DynWattString { get; set; }
        public string? DynCandelaString { get; set; }
        public string? DynDecibelString { get; set; }
        public string? DynManufacturer { get; set; }
        public string? DynPartNo { get; set; }
        public string? DynDescription { get; set; }
        public int? DynAddressQty { get; set; }
        public bool? DynExcludeFromReport { get; set; }
        public bool? DynExcludeFromRiser { get; set; }
        public string? DynLocationString { get; set; }
        public string? DynBuildingString { get; set; }
        public string? DynFloorString { get; set; }
        public bool? DynIsExisting { get; set; }
        public bool? DynApplySubAddressing { get; set; }
        /// <summary>
        /// Unlike the other Dyn fields, these two are non-nullable ints, so they always hold a
        /// number, 0 by default.
        /// </summary>
        public int DynHasWirepathFromPrevious { get; set; }
        public int DynHasWirepathToNext { get; set; }
        public decimal? DynWattsAtDevice { get; set; }
        public decimal? DynStandbyCurrentAtDevice { get; set; }
        public decimal? DynRequiredCurrentAtDevice { get; set; }
        public decimal? DynResistanceFromPrevious { get; set; }
        public decimal? DynVoltageDropFromPrevious { get; set; }
        public decimal? DynTotalVoltageDrop { get; set; }
        public decimal? DynStartVoltage { get; set; }
        public decimal? DynVoltageAtDevice { get; set; }

        /// <summary>
        /// NotMapped keeps EF Core from expecting a column for this property, and the value is
        /// fetched from CacheHelper on every read rather than stored with the row.
        /// </summary>
        [NotMapped]
        public decimal? DynRequiredCurrent => CacheHelper.GetRequiredCurrent(CircuitDeviceId);

        [NotMapped]
        public decimal? DynRequiredWatts => CacheHelper.GetRequiredWatts(CircuitDeviceId);

        [NotMapped]
        public decimal? DynStandbyCurrent => CacheHelper.GetStandbyCurrent(CircuitDeviceId);

        [NotMapped]
        public decimal? DynLengthFromPrevious => CacheHelper.GetLengthFromPrevious(CircuitDeviceId);

        /// <summary>
        /// Upstream voltage is taken as the device voltage plus the drop, and the loss is 20·log10
        /// of device over upstream. For example, 21.6 V after a 2.4 V drop gives 20·log10(21.6/24)
        /// ≈ -0.92 dB. A zero sum gives null, but a zero device voltage with a nonzero drop reaches
        /// Math.Log10(0), which is negative infinity.
        /// </summary>
        public double? DynDbLossAtDevice => (DynVoltageAtDevice.GetValueOrDefault() + DynVoltageDropFromPrevious.GetValueOrDefault()) == 0 ? (double?)null
                                        : 20.0 * Math.Log10((double)(DynVoltageAtDevice.GetValueOrDefault() / (DynVoltageAtDevice.GetValueOrDefault() + DynVoltageDropFromPrevious.GetValueOrDefault())));

        /// <summary>
        /// The ratio of the drop from previous to upstream voltage, a fraction not scaled to 100:
        /// 2.4 V dropped from 24 V gives 0.1. Null under the same zero-sum rule as the loss above.
        /// </summary>
        public double? DynVoltageDropFromPreviousPercent => (DynVoltageAtDevice.GetValueOrDefault() + DynVoltageDropFromPrevious.GetValueOrDefault()) == 0 ? (double?)null
                                        : (double)(DynVoltageDropFromPrevious.GetValueOrDefault() / (DynVoltageAtDevice.GetValueOrDefault() + DynVoltageDropFromPrevious.GetValueOrDefault()));

    }
}
