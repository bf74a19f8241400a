/*
 * Builds the rows of a circuit limits summary and the text of two circuit report footers. Each
 * GetBasicCircuitSummaryInfo overload takes a circuit plus one source of measured totals: a cached
 * summary, view rows, or per-device voltage rows. It appends CircuitLimitsSummaryItem rows to the
 * list of the summary passed by ref, either for length, current, wattage and per-device quantity
 * and unit-load limits, or for voltage drop and decibel loss. Unit loads per device come from
 * GetUnitLoads, which asks the cache helper for a sub-part table before the base device table. The
 * two Generate...SummaryText methods each open their own working-database context, read the
 * circuit, cable and options, and return multi-line text, showing a warning box first when the
 * start voltage is zero or the cable is missing.
 */
using jalnenex.workingdb;
using jalnenex.projectdb;
using jalnenex.Data;
using System;
using System.ComponentModel;
using System.Data;
using System.Windows;
using AlriMex.EntityCache.CircuitCalculations;
using AlriMex.Infrastructure.Database;
using System.Linq;
using zalrora.Helpers;
using zalrora.Settings;
using System.Collections.Generic;

namespace zalrora.Runtime
{
    /// <summary>
    /// The summary and text helpers are all static and keep no state on the instance; each summary
    /// method writes into a CircuitLimitsSummary owned by the caller.
    /// </summary>
    public class LiveDataHelper : INotifyPropertyChanged
    {


        public LiveDataHelper()
        {

        }

        #region Design-Time Properties

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region CircuitLimitsSummary Helper

        /// <summary>
        /// Returns unit loads for a device table, defaulting to 1 if not set or zero.
        /// </summary>
        public static double UnitLoadsOf(DeviceTable deviceTable)
        {
            // A null table, a null UnitLoads or a negative value all fail the is > 0 pattern and
            // give 1, so the result is always positive; for example 4 gives 4 and -2 gives 1.
            return (deviceTable?.UnitLoads is > 0) ? deviceTable.UnitLoads.Value : 1;
        }

        /// <summary>
        /// Resolves the unit loads of one device on a circuit. Each call site passes the device
        /// row's DeviceTypeId as the first argument. Both branches go through UnitLoadsOf, so the
        /// result is always positive.
        /// </summary>
        private static double GetUnitLoads(Guid? subpartId, Guid deviceId)
        {
            // The cache helper's answer alone decides the branch: a non-null table wins even when
            // its UnitLoads is unset, and then yields 1 rather than the base device's value.
            var effectiveDeviceTable = CacheHelper.GetEffectiveSubPartDeviceTable(subpartId);
            // Prefer subpart unit loads when defined, otherwise fall back to base device collection.
            return (effectiveDeviceTable != null)
                ? UnitLoadsOf(effectiveDeviceTable)
                : UnitLoadsOf(CacheHelper.GetDeviceTable(deviceId));
        }

        /// <summary>
        /// Builds the unit-load row for a per-device limit. The label is the limit type name
        /// followed by a localized unit-loads suffix, the capacity is UnitLoadLimit and the used
        /// value is the caller's summed unit loads. The threshold is taken from QuantityThreshhold
        /// and mapped to null when zero, the same as the quantity row.
        /// </summary>
        private static CircuitLimitsSummaryItem CreateCircuitLimitsSummaryItem(CircuitLimit limit, double totalUsed) => new()
        {
            LimitType = limit.LimitType.TypeName + Localizer.ReportPage_SpeakerTerminal_UnitLoads,
            Format = null,
            Unit = Localizer.ReportPage_SpeakerTerminal_UL,
            LimitCapacity = (double?)limit.UnitLoadLimit,
            TotalUsedCapacity = totalUsed,
            ThresholdPercentage = limit.QuantityThreshhold == 0 ? null : (double?)limit.QuantityThreshhold
        };

        /// <summary>
        /// Appends limit rows for a circuit using totals from a cached CircuitSummary and
        /// CircuitDevice rows. A null circuit adds nothing. Rows follow a fixed order: length
        /// always, then current and wattage when their flags allow, then the rows for each limit,
        /// with the quantity row before the unit-load row in this overload. A units value of 0
        /// selects metric labels; any other value selects feet.
        /// </summary>
        public static void GetBasicCircuitSummaryInfo(ref CircuitLimitsSummary circuitLimitsSummary, jalnenex.workingdb.Circuit? ckt, IEnumerable<CircuitDevice> circuitDeviceViews, CircuitSummary cacheSummary, int units)
        {
            if (ckt is not null)
            {
                #region Circuit Length Limits

                // A MaxCircuitLength of 0 means no limit and becomes a null capacity, and a null
                // cache summary leaves the used value null. The format has one '0' per decimal of
                // LengthPrecision, so precision 2 gives "0.00".
                var circuitLengthLimit = new CircuitLimitsSummaryItem
                {
                    IsLengthLimit = true,
                    LimitType = $"{Localizer.UI_TotalCircuitLength} [{(units == 0 ? Localizer.Metres : Localizer.Feet)}]",
                    Format = "0." + string.Concat(Enumerable.Repeat("0", SettingsHelper.CurrentProjectSettings.LengthPrecision)),
                    Unit = units == 0 ? Localizer.m : Localizer.ft,
                    LimitCapacity = (double?)(ckt.MaxCircuitLength == 0 ? null : ckt.MaxCircuitLength),
                    TotalUsedCapacity = (double?)cacheSummary?.TotalLength,
                    ThresholdPercentage = null
                };
                circuitLimitsSummary.CircuitLimitsSummaryItems.Add(circuitLengthLimit);

                #endregion

                #region Current Limit

                // The current row appears only when GenerateCircuitReport is set. A zero
                // CurrentLimit becomes a null capacity, while a zero CurrentThreshhold stays 0
                // rather than becoming null as quantity thresholds do.
                if (ckt.GenerateCircuitReport)
                {
                    var circuitCurrentThreshHoldLimit = new CircuitLimitsSummaryItem
                    {
                        LimitType = Localizer.ReportPage_CircuitTotalPower_TotalCurrent,
                        Format = "0." + string.Concat(Enumerable.Repeat("0", SettingsHelper.CurrentProjectSettings.CurrentPrecision)),
                        Unit = Localizer.A,
                        LimitCapacity = (ckt.CurrentLimit == decimal.Zero ? null : (double?)ckt.CurrentLimit),
                        TotalUsedCapacity = (double?)cacheSummary?.TotalRequiredCurrent,
                        ThresholdPercentage = (double?)ckt.CurrentThreshhold
                    };
                    circuitLimitsSummary.CircuitLimitsSummaryItems.Add(circuitCurrentThreshHoldLimit);
                }

                #endregion

                #region Wattage Limit

                // The flag is compared with true so that a null value counts as false and the
                // wattage row is skipped.
                if (ckt.IncludeInDecibelLossReport == true)
                {
                    var circuitWattageThreshHoldLimit = new CircuitLimitsSummaryItem
                    {
                        LimitType = Localizer.ReportPage_CircuitSummary_TotalWattage,
                        Format = "0." + string.Concat(Enumerable.Repeat("0", SettingsHelper.CurrentProjectSettings.WattsPrecision)),
                        Unit = Localizer.W,
                        LimitCapacity = (ckt.Watts == decimal.Zero ? null : (double?)ckt.Watts),
                        TotalUsedCapacity = (double?)cacheSummary?.TotalWatts,
                        ThresholdPercentage = (double?)ckt.WattThreshhold
                    };
                    circuitLimitsSummary.CircuitLimitsSummaryItems.Add(circuitWattageThreshHoldLimit);
                }

                #endregion

                #region Circuit Limits

                // Only limits with a positive unit-load or quantity cap produce rows; a limit with
                // both caps positive yields two rows.
                var circuitLimits = ckt.CircuitLimits.Where(x => x.UnitLoadLimit > 0 || x.QuantityLimit > 0);
                foreach (var limit in circuitLimits)
                {
                    double totalUsed = 0;
                    // Quantity used is the number of device rows whose DeviceId equals the limit's
                    // DeviceId, and with an empty sequence the guard leaves it at 0. For example,
                    // three matching devices give 3 even when their unit loads differ.
                    if(circuitDeviceViews.Any())
                    {
                        totalUsed = circuitDeviceViews.Where(x => x.DeviceId == limit.DeviceId).Count();
                    }

                    if (limit.QuantityLimit > 0)
                    {
                        var limitItem = new CircuitLimitsSummaryItem
                        {
                            LimitType = limit.LimitType.TypeName,
                            Format = null,
                            LimitCapacity = limit.QuantityLimit == 0 ? null : (double?)limit.QuantityLimit,
                            TotalUsedCapacity = totalUsed,
                            ThresholdPercentage = limit.QuantityThreshhold == 0 ? null : (double?)limit.QuantityThreshhold
                        };
                        circuitLimitsSummary.CircuitLimitsSummaryItems.Add(limitItem);
                    }
                    if (limit.UnitLoadLimit > 0)
                    {
                        // Unit-load use sums GetUnitLoads over the same matching devices. Three
                        // devices with unit loads of 2, 2 and unset give 2 + 2 + 1 = 5, while the
                        // quantity row for the same limit shows 3.
                        var totalUsedUL = circuitDeviceViews.Where(x => x.DeviceId == limit.DeviceId).Sum(x => GetUnitLoads(x.DeviceTypeId, x.DeviceId));
                        circuitLimitsSummary.CircuitLimitsSummaryItems.Add(CreateCircuitLimitsSummaryItem(limit, totalUsedUL));
                    }
                }

                #endregion
            }
        }

        /// <summary>
        /// Produces the same rows as the cached-summary overload, but the measured length, current
        /// and wattage come from the first VwCircuitData row. For each limit the unit-load row is
        /// added before the quantity row. Only the first element of circuitViews is read.
        /// </summary>
        public static void GetBasicCircuitSummaryInfo(ref CircuitLimitsSummary circuitLimitsSummary, jalnenex.workingdb.Circuit? ckt, IEnumerable<VwCircuitDeviceData> circuitDeviceViews, IEnumerable<VwCircuitData> circuitViews, int units)
        {
            if (ckt is not null)
            {
                // Without a view row all three measured totals stay null, but a row whose Dyn
                // value is null gives 0. Null therefore means no data and 0 means a measured zero.
                var circuitData = circuitViews.FirstOrDefault();
                #region Circuit Length Limits

                var circuitLengthLimit = new CircuitLimitsSummaryItem
                {
                    IsLengthLimit = true,
                    LimitType = Localizer.UI_TotalCircuitLength + (units == 0 ? $" [{Localizer.Metres}]" : $" [{Localizer.Feet}]"),
                    Format = "0." + string.Concat(Enumerable.Repeat("0", SettingsHelper.CurrentProjectSettings.LengthPrecision)),
                    Unit = units == 0 ? Localizer.m : Localizer.ft,
                    LimitCapacity = (double?)(ckt.MaxCircuitLength == 0 ? null : ckt.MaxCircuitLength),
                    TotalUsedCapacity = circuitData is null ? null : (double?)(circuitData.DynTotalLength ?? 0),
                    ThresholdPercentage = null
                };
                circuitLimitsSummary.CircuitLimitsSummaryItems.Add(circuitLengthLimit);

                #endregion

                #region Current Limit

                // In this overload the measured current is the first view row's
                // DynTotalRequiredCurrent.
                if (ckt.GenerateCircuitReport)
                {
                    var circuitCurrentThreshHoldLimit = new CircuitLimitsSummaryItem
                    {
                        LimitType = Localizer.ReportPage_CircuitTotalPower_TotalCurrent,
                        Format = "0." + string.Concat(Enumerable.Repeat("0", SettingsHelper.CurrentProjectSettings.CurrentPrecision)),
                        Unit = Localizer.A,
                        LimitCapacity = (ckt.CurrentLimit == decimal.Zero ? null : (double?)ckt.CurrentLimit),
                        TotalUsedCapacity = circuitData is null ? null : (double?)(circuitData.DynTotalRequiredCurrent ?? 0),
                        ThresholdPercentage = (double?)ckt.CurrentThreshhold
                    };
                    circuitLimitsSummary.CircuitLimitsSummaryItems.Add(circuitCurrentThreshHoldLimit);
                }

                #endregion

                #region Wattage Limit

                if (ckt.IncludeInDecibelLossReport == true)
                {
                    var circuitWattageThreshHoldLimit = new CircuitLimitsSummaryItem
                    {
                        LimitType = Localizer.ReportPage_CircuitSummary_TotalWattage,
                        Format = "0." + string.Concat(Enumerable.Repeat("0", SettingsHelper.CurrentProjectSettings.WattsPrecision)),
                        Unit = Localizer.W,
                        LimitCapacity = (ckt.Watts == decimal.Zero ? null : (double?)ckt.Watts),
                        TotalUsedCapacity = circuitData is null ? null : (double?)(circuitData.DynTotalWatts ?? 0),
                        ThresholdPercentage = (double?)ckt.WattThreshhold
                    };
                    circuitLimitsSummary.CircuitLimitsSummaryItems.Add(circuitWattageThreshHoldLimit);
                }

                #endregion

                #region Circuit Limits

                var circuitLimits = ckt.CircuitLimits.Where(x => x.UnitLoadLimit > 0 || x.QuantityLimit > 0);
                foreach (var limit in circuitLimits)
                {
                    double totalUsed = 0;
                    if (circuitDeviceViews.Any())
                    {
                        totalUsed = circuitDeviceViews.Where(x => x.DeviceId == limit.DeviceId).Count();
                    }

                    // Here the unit-load row precedes the quantity row for the same limit, so
                    // anything that relies on list position sees a different order than in the
                    // CircuitDevice overload.
                    if (limit.UnitLoadLimit > 0)
                    {
                        var totalUsedUL = circuitDeviceViews.Where(x => x.DeviceId == limit.DeviceId).Sum(x => GetUnitLoads(x.DeviceTypeId, x.DeviceId));
                        circuitLimitsSummary.CircuitLimitsSummaryItems.Add(CreateCircuitLimitsSummaryItem(limit, totalUsedUL));
                    }
                    if (limit.QuantityLimit > 0)
                    {
                        var limitItem = new CircuitLimitsSummaryItem
                        {
                            LimitType = limit.LimitType.TypeName,
                            Format = null,
                            LimitCapacity = limit.QuantityLimit == 0 ? null : (double?)limit.QuantityLimit,
                            TotalUsedCapacity = totalUsed,
                            ThresholdPercentage = limit.QuantityThreshhold == 0 ? null : (double?)limit.QuantityThreshhold
                        };
                        circuitLimitsSummary.CircuitLimitsSummaryItems.Add(limitItem);
                    }
                }

                #endregion
            }
        }

        /// <summary>
        /// Matches the CircuitDevice overload except that device rows are VwCircuitDeviceData and
        /// the unit-load row comes before the quantity row. Totals still come from the cached
        /// summary, and a null summary leaves the used values null.
        /// </summary>
        public static void GetBasicCircuitSummaryInfo(ref CircuitLimitsSummary circuitLimitsSummary, jalnenex.workingdb.Circuit? ckt, IEnumerable<VwCircuitDeviceData> circuitDeviceViews, CircuitSummary cacheSummary, int units)
        {
            if (ckt is not null)
            {
                #region Circuit Length Limits

                var circuitLengthLimit = new CircuitLimitsSummaryItem
                {
                    IsLengthLimit = true,
                    LimitType = Localizer.UI_TotalCircuitLength + (units == 0 ? $" [{Localizer.Metres}]" : $" [{Localizer.Feet}]"),
                    Format = "0." + string.Concat(Enumerable.Repeat("0", SettingsHelper.CurrentProjectSettings.LengthPrecision)),
                    Unit = units == 0 ? Localizer.m : Localizer.ft,
                    LimitCapacity = (double?)(ckt.MaxCircuitLength == 0 ? null : ckt.MaxCircuitLength),
                    TotalUsedCapacity = (double?)cacheSummary?.TotalLength,
                    ThresholdPercentage = null
                };
                circuitLimitsSummary.CircuitLimitsSummaryItems.Add(circuitLengthLimit);

                #endregion

                #region Current Limit

                if (ckt.GenerateCircuitReport)
                {
                    var circuitCurrentThreshHoldLimit = new CircuitLimitsSummaryItem
                    {
                        LimitType = Localizer.ReportPage_CircuitTotalPower_TotalCurrent,
                        Format = "0." + string.Concat(Enumerable.Repeat("0", SettingsHelper.CurrentProjectSettings.CurrentPrecision)),
                        Unit = Localizer.A,
                        LimitCapacity = (ckt.CurrentLimit == decimal.Zero ? null : (double?)ckt.CurrentLimit),
                        TotalUsedCapacity = (double?)cacheSummary?.TotalRequiredCurrent,
                        ThresholdPercentage = (double?)ckt.CurrentThreshhold
                    };
                    circuitLimitsSummary.CircuitLimitsSummaryItems.Add(circuitCurrentThreshHoldLimit);
                }

                #endregion

                #region Wattage Limit

                if (ckt.IncludeInDecibelLossReport == true)
                {
                    var circuitWattageThreshHoldLimit = new CircuitLimitsSummaryItem
                    {
                        LimitType = Localizer.ReportPage_CircuitSummary_TotalWattage,
                        Format = "0." + string.Concat(Enumerable.Repeat("0", SettingsHelper.CurrentProjectSettings.WattsPrecision)),
                        Unit = Localizer.W,
                        LimitCapacity = (ckt.Watts == decimal.Zero ? null : (double?)ckt.Watts),
                        TotalUsedCapacity = (double?)cacheSummary?.TotalWatts,
                        ThresholdPercentage = (double?)ckt.WattThreshhold
                    };
                    circuitLimitsSummary.CircuitLimitsSummaryItems.Add(circuitWattageThreshHoldLimit);
                }

                #endregion

                #region Circuit Limits

                var circuitLimits = ckt.CircuitLimits.Where(x => x.UnitLoadLimit > 0 || x.QuantityLimit > 0);
                foreach (var limit in circuitLimits)
                {
                    double totalUsed = 0;
                    if (circuitDeviceViews.Any())
                    {
                        totalUsed = circuitDeviceViews.Where(x => x.DeviceId == limit.DeviceId).Count();
                    }

                    if (limit.UnitLoadLimit > 0)
                    {
                        var totalUsedUL = circuitDeviceViews.Where(x => x.DeviceId == limit.DeviceId).Sum(x => GetUnitLoads(x.DeviceTypeId, x.DeviceId));
                        circuitLimitsSummary.CircuitLimitsSummaryItems.Add(CreateCircuitLimitsSummaryItem(limit, totalUsedUL));
                    }
                    if (limit.QuantityLimit > 0)
                    {
                        var limitItem = new CircuitLimitsSummaryItem
                        {
                            LimitType = limit.LimitType.TypeName,
                            Format = null,
                            LimitCapacity = limit.QuantityLimit == 0 ? null : (double?)limit.QuantityLimit,
                            TotalUsedCapacity = totalUsed,
                            ThresholdPercentage = limit.QuantityThreshhold == 0 ? null : (double?)limit.QuantityThreshhold
                        };
                        circuitLimitsSummary.CircuitLimitsSummaryItems.Add(limitItem);
                    }
                }

                #endregion
            }
        }

        /// <summary>
        /// Adds voltage-drop and decibel-loss rows from per-device voltage rows. The start voltage
        /// is read from the first row's DynStartVoltage. The end voltage is the minimum
        /// DynVoltageAtDevice across all rows, that is the device with the lowest voltage. A null
        /// circuit adds nothing.
        /// </summary>
        internal static void GetBasicCircuitSummaryInfo(ref CircuitLimitsSummary circuitLimitsSummary, jalnenex.workingdb.Circuit? ckt, IEnumerable<VwCircuitDeviceDataT5> circuitDeviceViews)
        {
            if (ckt is not null)
            {
                // The voltage-drop row is produced when either report flag is on. A circuit in the
                // decibel-loss report therefore gets both rows, with voltage drop first.
                if (ckt.GenerateCircuitReport || ckt.IncludeInDecibelLossReport == true)
                {
                    var circuitVoltageDropItem = new CircuitLimitsSummaryItem
                    {
                        LimitType = Localizer.VoltDrop,
                        Format = "0." + string.Concat(Enumerable.Repeat("0", SettingsHelper.CurrentProjectSettings.VoltagePrecision)),
                        Unit = Localizer.v,
                        IsVoltageLimit = true,
                        StartVoltage = (double?)(circuitDeviceViews?.FirstOrDefault()?.DynStartVoltage == null ? null : circuitDeviceViews?.FirstOrDefault()?.DynStartVoltage),
                        LimitCapacity = (ckt.MinVoltage == decimal.Zero ? null : (double?)ckt.MinVoltage),
                    };

                    // GetValueOrDefault treats a null start as 0, so a missing or zero start
                    // voltage is replaced by 0.00001 and the item never carries a zero start.
                    if (circuitVoltageDropItem.StartVoltage.GetValueOrDefault() == 0)
                    {
                        circuitVoltageDropItem.StartVoltage = 0.00001;
                    }

                    // EndVoltage is set only when there are device rows. Otherwise it keeps the
                    // item's initial value, and the used capacity below is computed from that.
                    if (circuitDeviceViews?.Any() == true)
                    {
                        circuitVoltageDropItem.EndVoltage = (double?)circuitDeviceViews.Min(x => x.DynVoltageAtDevice);
                    }

                    // Used capacity is the drop from the start to the lowest device voltage; for
                    // example a start of 70 and a minimum of 63 gives 7.
                    circuitVoltageDropItem.TotalUsedCapacity = circuitVoltageDropItem.StartVoltage - circuitVoltageDropItem.EndVoltage;
                    circuitVoltageDropItem.ThresholdPercentage = null;
                    circuitLimitsSummary.CircuitLimitsSummaryItems.Add(circuitVoltageDropItem);
                }

                if (ckt.IncludeInDecibelLossReport == true)
                {
                    // The decibel row has a fixed limit of 1.5 dB and is formatted with the
                    // CurrentPrecision setting.
                    var decibelLossItem = new CircuitLimitsSummaryItem
                    {
                        LimitType = Localizer.DecibelLoss,
                        Format = "0." + string.Concat(Enumerable.Repeat("0", SettingsHelper.CurrentProjectSettings.CurrentPrecision)),
                        Unit = Localizer.dB,
                        LimitCapacity = 1.5,
                    };

                    // Vs is floored to 0.00001 so that the ratio Vn / Vs below never divides by
                    // zero.
                    double Vs = (double)(circuitDeviceViews?.FirstOrDefault()?.DynStartVoltage ?? 0);

                    if (Vs == 0)
                    {
                        Vs = 0.00001;
                    }

                    // Vn starts equal to Vs, so an empty device list gives a ratio of 1 and a loss
                    // of 0 dB.
                    double Vn = Vs;

                    if (circuitDeviceViews?.Any() == true)
                    {
                        Vn = (double)circuitDeviceViews.Min(x => x.DynVoltageAtDevice);
                    }

                    // Loss is the absolute value of 20·log10(Vn / Vs). For example, Vs 70 and Vn
                    // 63 give a ratio of 0.9 and a log10 of about -0.0458. Times 20 that is about
                    // -0.915, so the loss is 0.915 dB.
                    double dB = Math.Abs(20 * Math.Log10(Vn / Vs));

                    // A negative ratio, such as one from a negative device voltage, makes Log10
                    // return NaN, which is stored as 99 so that the row still shows a value. A
                    // zero Vn gives an infinite value instead; that is not NaN and passes through
                    // unchanged.
                    if (double.IsNaN(dB))
                    {
                        dB = 99;
                    }

                    decibelLossItem.TotalUsedCapacity = dB;
                    decibelLossItem.ThresholdPercentage = null;
                    circuitLimitsSummary.CircuitLimitsSummaryItems.Add(decibelLossItem);
                }
            }
        }

        /// <summary>
        /// Derives start and end voltage from a cached summary. The start is StartVoltage, floored
        /// to 0.00001 when zero, and the end is that start minus TotalVoltageDrop. A start of 70
        /// with a drop of 5 returns (70, 65), and a start of 0 with a drop of 0 returns (0.00001,
        /// 0.00001). The summary must not be null, and the caller checks that first.
        /// </summary>
        private static (double startVoltage, double endVoltage) GetBasicCircuitSummaryInfo(CircuitSummary cacheSummary)
        {
            double startingVoltage = (double)cacheSummary.StartVoltage;
            if (startingVoltage == 0)
            {
                startingVoltage = 0.00001;
            }

            double endVoltage = (double)cacheSummary.TotalVoltageDrop;
            // The subtraction uses the already floored start, so a zero start with a drop of 2
            // yields an end voltage of -1.99999.
            endVoltage = startingVoltage - endVoltage;

            return (startingVoltage, endVoltage);
        }

        /// <summary>
        /// Adds voltage-drop and decibel-loss rows from a cached summary instead of device rows.
        /// Both the circuit and the summary must be non-null, or nothing is added.
        /// </summary>
        internal static void GetBasicCircuitSummaryInfo(ref CircuitLimitsSummary circuitLimitsSummary, jalnenex.workingdb.Circuit? ckt, CircuitSummary cacheSummary)
        {
            if (ckt is not null && cacheSummary is not null)
            {
                var info = GetBasicCircuitSummaryInfo(cacheSummary);

                double vss = info.startVoltage;
                double vn = info.endVoltage;

                if (ckt.GenerateCircuitReport || ckt.IncludeInDecibelLossReport == true)
                {
                    // Start, end and used values all come from the helper, so the used capacity
                    // equals TotalVoltageDrop unless the start was floored. A zero MinVoltage
                    // becomes a null capacity.
                    var circuitVoltageDropItem = new CircuitLimitsSummaryItem
                    {
                        LimitType = Localizer.VoltDrop,
                        Format = "0." + string.Concat(Enumerable.Repeat("0", SettingsHelper.CurrentProjectSettings.VoltagePrecision)),
                        Unit = Localizer.v,
                        IsVoltageLimit = true,
                        StartVoltage = vss,
                        EndVoltage = vn,
                        LimitCapacity = (ckt.MinVoltage == decimal.Zero ? null : (double?)ckt.MinVoltage),
                        TotalUsedCapacity = vss - vn,
                        ThresholdPercentage = null
                    };

                    circuitLimitsSummary.CircuitLimitsSummaryItems.Add(circuitVoltageDropItem);
                }

                if (ckt.IncludeInDecibelLossReport == true)
                {
                    var decibelLossItem = new CircuitLimitsSummaryItem
                    {
                        LimitType = Localizer.DecibelLoss,
                        Format = "0." + string.Concat(Enumerable.Repeat("0", SettingsHelper.CurrentProjectSettings.CurrentPrecision)),
                        Unit = Localizer.dB,
                        LimitCapacity = 1.5
                    };

                    // With a start of 70 and an end of 65 the ratio is about 0.9286 and its log10
                    // about -0.0322, so the loss is about 0.64 dB. When the drop exceeds the
                    // start, vn is negative, the logarithm is NaN and the loss is stored as 99.
                    double dB = Math.Abs(20 * Math.Log10(vn / vss));

                    if (double.IsNaN(dB))
                    {
                        dB = 99;
                    }

                    decibelLossItem.TotalUsedCapacity = dB;
                    decibelLossItem.ThresholdPercentage = null;
                    circuitLimitsSummary.CircuitLimitsSummaryItems.Add(decibelLossItem);
                }
            }
        }

        /// <summary>
        /// Builds the voltage-drop footer text for one circuit and cable. It opens its own
        /// working-database context and needs exactly one matching circuit and at least one options
        /// row. It returns four or five lines: available voltage, current and distance, drop and
        /// estimated voltage, wire info or an unavailable note, and an optional overage note.
        /// </summary>
        public static string GenerateVoltageDropReportSummaryText(Guid circuitId, Guid cableId, bool lumpSum, double totalCurrent, double totalDist, double totalVoltageDropFromPrevious, double? startVoltage)
        {
            var builder = new System.Text.StringBuilder();

            // The using declaration disposes the context when the method returns, and the long
            // timeout is applied before any query runs.
            using var dbContext = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(PathHelper.DefaultWorkingDatabaseName));

            DatabaseTimeoutConfig.SetContextTimeout(dbContext, TimeoutType.Long);

            // Single throws when no circuit, or more than one, has this id; a missing cable only
            // yields null and is handled below.
            var ckt = dbContext.Circuits.Single(x => x.CircuitId == circuitId);
            Cable? cable = dbContext.Cables.FirstOrDefault(x => x.CableId == cableId);

            // The warning is shown but the method carries on, so the caller still gets text. A
            // null start voltage does not match == 0 and shows no warning.
            if (startVoltage == 0 || cable is null)
            {
                WindowHelper.ShowMessageBox($"{(!string.IsNullOrEmpty(ckt.DynPanel) ? ckt.DynPanel.ToString() + "/" : string.Empty)}{ckt.CircuitName}{Localizer.MetersStandardLawMessage}", Localizer.Error, MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            var dropPercent = dbContext.Options.First().WireOveragePercent;
            // A null Units option falls back to Imperial.
            var units = dbContext.Options.First().Units ?? (int)CircuitUnits.Imperial;

            int unitSystem = 0;

            // Only Metric and MetricCustom map to metric. Every other value, including unknown
            // ones, maps to imperial, and this choice decides both the resistance scaling and the
            // m or ft label.
            switch (units)
            {
                case (int)CircuitUnits.Metric:
                    unitSystem = (int)CircuitUnits2.Metric;
                    break;
                case (int)CircuitUnits.Imperial:
                    unitSystem = (int)CircuitUnits2.Imperial;
                    break;
                case (int)CircuitUnits.Customary:
                    unitSystem = (int)CircuitUnits2.Imperial;
                    break;
                case (int)CircuitUnits.Custom:
                    unitSystem = (int)CircuitUnits2.Imperial;
                    break;
                case (int)CircuitUnits.MetricCustom:
                    unitSystem = (int)CircuitUnits2.Metric;
                    break;
                case (int)CircuitUnits.ImperialCustom:
                    unitSystem = (int)CircuitUnits2.Imperial;
                    break;
                case (int)CircuitUnits.CustomaryCustom:
                    unitSystem = (int)CircuitUnits2.Imperial;
                    break;
                default:
                    unitSystem = (int)CircuitUnits2.Imperial;
                    break;
            }

            double ohmsPerMTmp = 0;

            if (cable is not null)
            {
                // Resistance stays 0 when there is no cable or its ResistanceMft is not positive,
                // which makes the computed lump-sum drop 0.
                if (cable.ResistanceMft > 0)
                {
                    //calc ohms per m
                    if (unitSystem == (int)CircuitUnits2.Metric)
                    {
                        // In metric, the per-1000 value is scaled by 3.28084. For example, 10
                        // gives about 0.0328.
                        ohmsPerMTmp = ((double)cable.ResistanceMft / 1000) * 3.28084;
                    }
                    //calc ohms per ft
                    else
                    {
                        // ResistanceMft is divided by 1000 to get resistance per length unit. For
                        // example, 10 gives 0.01 in imperial.
                        ohmsPerMTmp = (double)cable.ResistanceMft / 1000;
                    }
                }
            }

            double? endVoltage = startVoltage;
            // The distance is doubled to count both the outgoing and the return conductor.
            double totalDistWithReturns = ((totalDist * 2));

            // The drop in volts is current times total resistance. For example, 2 A over 100 ft at
            // 0.01 per ft gives 200 × 0.01 = 2 ohms and a 4 V drop.
            double totalCurrentOhms = totalCurrent * (totalDistWithReturns * ohmsPerMTmp);

            // Lump-sum mode subtracts the computed drop; otherwise the caller's accumulated drop
            // is subtracted. A null start voltage leaves the end voltage null in both cases.
            if (lumpSum)
            {
                endVoltage = endVoltage - totalCurrentOhms;

            }
            else
            {
                endVoltage = endVoltage - totalVoltageDropFromPrevious;
            }

            // Each format is "0." padded with zeros to the setting, so a VoltagePrecision of 2
            // gives "0.00". The maximum-drop label prints MinVoltage.
            builder.AppendLine($"Available Voltage: {startVoltage.GetValueOrDefault().ToString("0.".PadRight(2 + SettingsHelper.CurrentProjectSettings.VoltagePrecision, '0'))}V / Maximum jalnenex.workingdb.Circuit Voltage Drop: {ckt.MinVoltage.GetValueOrDefault().ToString("0.".PadRight(2 + SettingsHelper.CurrentProjectSettings.VoltagePrecision, '0'))}V");
            builder.AppendLine($"Total in-rush current: {totalCurrent.ToString("0.".PadRight(2 + SettingsHelper.CurrentProjectSettings.CurrentPrecision, '0'))}A / Total distance: {totalDist.ToString("0.".PadRight(2 + SettingsHelper.CurrentProjectSettings.LengthPrecision, '0'))}{(unitSystem == (int)CircuitUnits2.Metric ? Localizer.m : Localizer.ft)}");
            // The exceeds and unacceptable notes are appended only when the end voltage is below
            // MinVoltage, with a null MinVoltage treated as 0; a null end voltage compares false
            // and adds neither. With a start of 24 and an end of 20 the line shows a 4 V drop and
            // a 20 V estimate.
            builder.AppendLine($"Voltage Drop: {((startVoltage ?? 0) - (endVoltage ?? 0)).ToString("0.".PadRight(2 + SettingsHelper.CurrentProjectSettings.VoltagePrecision, '0'))}V {(endVoltage < (double)ckt.MinVoltage.GetValueOrDefault() ? Localizer.exceeds_info_msg : string.Empty)} / Estimated Voltage: {(endVoltage ?? 0).ToString("0.".PadRight(2 + SettingsHelper.CurrentProjectSettings.VoltagePrecision, '0'))}V{(endVoltage < (double)ckt.MinVoltage.GetValueOrDefault() ? Localizer.unacceptable_info_msg : string.Empty)}");

            if (startVoltage == 0 || cable is null)
            {
                builder.AppendLine("Resistance Info Unavailable");
            }
            else
            {
                // The drop as a fraction of the start is printed times 100 with two decimals, so
                // 24 V falling to 20 V gives 0.1667 and prints 16.67%. The resistance is printed
                // with the CurrentPrecision setting.
                var perc = ((startVoltage - endVoltage) / startVoltage);

                builder.AppendLine($"Wire Info: {(perc * 100)?.ToString("0.".PadRight(2 + 2, '0'))}% @ 100% Lifetime using {cable.AWG} AWG cable wire (resistance {ohmsPerMTmp.ToString("0.".PadRight(2 + SettingsHelper.CurrentProjectSettings.CurrentPrecision, '0'))}");
            }

            // An overage setting of zero or less omits the overage line.
            if (dropPercent > decimal.Zero)
            {
                // The overage setting is printed as a percentage. For example, 15 prints as
                // 15.00.
                builder.AppendLine($"With, added ~{dropPercent.ToString("0.".PadRight(2 + 2, '0'))}% to cover 10% @ Lifetime volt drop for Amps and Ohms not factored");
            };

            string result = builder.ToString();

            return result;
        }

        /// <summary>
        /// Builds the speaker-schedule footer text with the same database setup, warning, unit
        /// mapping and overage line as the voltage-drop text. Watts, dB loss and power loss are
        /// supplied by the caller and only formatted here, and no resistance is computed.
        /// </summary>
        public static string GenerateSpeakerScheduleReportSummaryText(Guid circuitId, Guid cableId, double totalDist, double totalWatts, bool lumpSum, double? startVoltage, double dBLoss, double? totalPowerLoss)
        {
            var builder = new System.Text.StringBuilder();

            using var dbContext = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(PathHelper.DefaultWorkingDatabaseName));

            DatabaseTimeoutConfig.SetContextTimeout(dbContext, TimeoutType.Long);

            var ckt = dbContext.Circuits.Single(x => x.CircuitId == circuitId);
            Cable? cable = dbContext.Cables.FirstOrDefault(x => x.CableId == cableId);

            if (startVoltage == 0 || cable is null)
            {
                WindowHelper.ShowMessageBox($"{(!string.IsNullOrEmpty(ckt.DynPanel) ? ckt.DynPanel.ToString() + "/" : string.Empty)}{ckt.CircuitName}{Localizer.MetersStandardLawMessage}", Localizer.Error, MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            // Both option reads use First, so they take the same first options row.
            var dropPercent = dbContext.Options.First().WireOveragePercent;
            var units = dbContext.Options.First().Units ?? (int)CircuitUnits.Imperial;

            int unitSystem = 0;

            switch (units)
            {
                case (int)CircuitUnits.Metric:
                    unitSystem = (int)CircuitUnits2.Metric;
                    break;
                case (int)CircuitUnits.Imperial:
                    unitSystem = (int)CircuitUnits2.Imperial;
                    break;
                case (int)CircuitUnits.Customary:
                    unitSystem = (int)CircuitUnits2.Imperial;
                    break;
                case (int)CircuitUnits.Custom:
                    unitSystem = (int)CircuitUnits2.Imperial;
                    break;
                case (int)CircuitUnits.MetricCustom:
                    unitSystem = (int)CircuitUnits2.Metric;
                    break;
                case (int)CircuitUnits.ImperialCustom:
                    unitSystem = (int)CircuitUnits2.Imperial;
                    break;
                case (int)CircuitUnits.CustomaryCustom:
                    unitSystem = (int)CircuitUnits2.Imperial;
                    break;
                default:
                    unitSystem = (int)CircuitUnits2.Imperial;
                    break;
            }

            // A zero start or a missing cable replaces both wire lines with a single unavailable
            // note.
            if (startVoltage == 0 || cable is null)
            {
                builder.AppendLine("Resistance Info Unavailable");
            }
            else
            {
                // The figure printed before W is totalPowerLoss divided by the start voltage, with
                // a null power loss treated as 0; for example 3 over 70 prints 0.04.
                var perc = totalPowerLoss.GetValueOrDefault() / startVoltage.GetValueOrDefault();

                // The dB value is formatted with VoltagePrecision and the watts with
                // WattsPrecision.
                builder.AppendLine($"Wire Info: {startVoltage.GetValueOrDefault().ToString("0.".PadRight(2 + SettingsHelper.CurrentProjectSettings.VoltagePrecision, '0'))}V for {totalWatts.ToString("0.".PadRight(2 + SettingsHelper.CurrentProjectSettings.WattsPrecision, '0'))}W ({dBLoss.ToString("0.".PadRight(2 + SettingsHelper.CurrentProjectSettings.VoltagePrecision, '0'))}dB)");
                builder.AppendLine($"Using {perc.ToString("0.".PadRight(2 + 2, '0'))}W @ {totalDist.ToString("0.".PadRight(2 + SettingsHelper.CurrentProjectSettings.LengthPrecision, '0'))}{(unitSystem == (int)CircuitUnits2.Metric ? Localizer.m : Localizer.ft)} on {cable.AWG} AWG cable");
            }

            if (dropPercent > decimal.Zero)
            {
                builder.AppendLine($"With, added ~{dropPercent.ToString("0.".PadRight(2 + 2, '0'))}% to cover 10% @ Lifetime volt drop for Amps and Ohms not factored");
            };

            string result = builder.ToString();

            return result;
        }


        #endregion
    }
}
