/*
 * Holds one circuit limit for display and derives from it the used share, the limit checks, a
 * caption and the bullet-graph measures. Callers set the stored values through the properties, and
 * each setter raises PropertyChanged only when the value differs. LimitCapacity and
 * TotalUsedCapacity also announce their formatted text. The computed members recalculate from the
 * stored values on every read. A voltage limit treats LimitCapacity as the lowest acceptable end
 * voltage, while other limits treat it as a ceiling on used capacity.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using zalrora.Settings;

namespace zalrora.Runtime;

public class CircuitLimitsSummaryItem : INotifyPropertyChanged
{
    private string? _limitType;
    private double? _limitCapacity;
    private double? _thresholdPercentage;
    private double? _totalUsedCapacity;
    private string? _format;
    private bool _isVoltageLimit;
    private double? _startVoltage;
    private string? _unit;
    private double? _endVoltage;
    private bool _isLengthLimit;

    public string? LimitType
    {
        get => _limitType;
        set
        {
            if (value == _limitType) return;
            _limitType = value;
            OnPropertyChanged();
        }
    }

    public string? Format
    {
        get => _format;
        set
        {
            if (value == _format) return;
            _format = value;
            OnPropertyChanged();
        }
    }

    public double? LimitCapacity
    {
        get => _limitCapacity;
        set
        {
            if (value.Equals(_limitCapacity)) return;
            _limitCapacity = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(LimitCapacityFormatted));
        }
    }

    /// <summary>
    /// Format is a .NET numeric format string, and Unit is appended with no space; a null Format
    /// gives general formatting and a null Unit appends nothing.
    /// </summary>
    public string? LimitCapacityFormatted => LimitCapacity.HasValue ? LimitCapacity.Value.ToString(Format) + Unit : null;

    public double? ThresholdPercentage
    {
        get => _thresholdPercentage;
        set
        {
            if (value.Equals(_thresholdPercentage)) return;
            _thresholdPercentage = value;
            OnPropertyChanged();
        }
    }

    public double? TotalUsedCapacity
    {
        get => _totalUsedCapacity;
        set
        {
            if (value.Equals(_totalUsedCapacity)) return;
            _totalUsedCapacity = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(TotalUsedCapacityFormatted));
        }
    }

    public string? TotalUsedCapacityFormatted =>
        TotalUsedCapacity.HasValue ? TotalUsedCapacity.Value.ToString(Format) + Unit : null;

    public double? StartVoltage
    {
        // Zero, NaN and null all read back as null, since NaN fails both comparisons, so the
        // voltage ratios below never divide by zero.
        get => _startVoltage is < 0 or > 0 ? _startVoltage : null;
        set
        {
            if (value.Equals(_startVoltage)) return;
            _startVoltage = value;
            OnPropertyChanged();
        }
    }

    public double? EndVoltage
    {
        get => _endVoltage;
        set
        {
            if (Nullable.Equals(value, _endVoltage)) return;
            _endVoltage = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// The precision comes from the current project settings at the moment of reading: with
    /// VoltagePrecision 2 the pattern is "0.00", so 12.346 shows as "12.35 V" with the culture's
    /// decimal separator.
    /// </summary>
    public string EndVoltageFormatted =>
        EndVoltage.HasValue
            ? EndVoltage.Value.ToString(
                  "0." + string.Concat(Enumerable.Repeat("0", SettingsHelper.CurrentProjectSettings.VoltagePrecision))) +
              " V"
            : null;

    public string StartVoltageFormatted =>
        StartVoltage.HasValue
            ? StartVoltage.Value.ToString(
                  "0." + string.Concat(Enumerable.Repeat("0", SettingsHelper.CurrentProjectSettings.VoltagePrecision))) +
              " V"
            : null;

    /// <summary>
    /// Null when LimitCapacity is null, zero or NaN. For a voltage limit it is the fractional drop:
    /// start 120 and end 114 give 6/120 = 0.05, and it is null if either voltage reads null.
    /// Otherwise it is used over limit, so 80/100 = 0.8.
    /// </summary>
    public double? TotalUsedPercentage =>
        LimitCapacity is < 0 or > 0
            ? IsVoltageLimit ? StartVoltage is (> 0 or < 0) ? (StartVoltage - EndVoltage) / StartVoltage : null :
              TotalUsedCapacity / LimitCapacity : null;

    /// <summary>
    /// This is a lifted comparison, so it is false when either side is null; the threshold is a
    /// fraction like the percentage, so 0.85 against 0.8 is true.
    /// </summary>
    public bool ExceedsThresholdPercentage => TotalUsedPercentage > ThresholdPercentage;

    /// <summary>
    /// A voltage limit is breached when the end voltage falls below it, so limit 110 and end 108
    /// give true; other limits are breached when usage rises above them. Null operands make the
    /// comparison false.
    /// </summary>
    public bool ExceedsLimit => LimitCapacity is (> 0 or < 0) && (IsVoltageLimit
        ? EndVoltage < LimitCapacity
        : TotalUsedCapacity > LimitCapacity);

    public bool IsLengthLimit
    {
        get => _isLengthLimit;
        set
        {
            if (value == _isLengthLimit) return;
            _isLengthLimit = value;
            OnPropertyChanged();
        }
    }

    public bool IsVoltageLimit
    {
        get => _isVoltageLimit;
        set
        {
            if (value == _isVoltageLimit) return;
            _isVoltageLimit = value;
            OnPropertyChanged();
        }
    }

    public string? Unit
    {
        get => _unit;
        set
        {
            if (value == _unit) return;
            _unit = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Fixed opaque band colours for the graph, which turn transparent when there is no usable
    /// limit.
    /// </summary>
    public System.Windows.Media.Color Q1BrushColor => LimitCapacity is not (null or 0)
        ? System.Windows.Media.Color.FromArgb(255, 24, 160, 94)
        : System.Windows.Media.Colors.Transparent;

    public System.Windows.Media.Color Q2BrushColor => LimitCapacity is not (null or 0)
        ? System.Windows.Media.Color.FromArgb(255, 255, 206, 68)
        : System.Windows.Media.Colors.Transparent;

    public System.Windows.Media.Color Q3BrushColor => LimitCapacity is not (null or 0)
        ? System.Windows.Media.Color.FromArgb(255, 221, 81, 69)
        : System.Windows.Media.Colors.Transparent;

    /// <summary>
    /// Null parts concatenate as empty text, and a missing percentage prints as zero in P1 format.
    /// The non-voltage caption leaves out the limit and the percentage when LimitCapacity is null
    /// or zero.
    /// </summary>
    public string GraphTotalUsedCapacity =>
        string.Concat(
            IsVoltageLimit
                ?
                [
                    "Starting Voltage ", StartVoltageFormatted, ". Ending Voltage ", EndVoltageFormatted,
                    ". Total Voltage Loss ", TotalUsedCapacityFormatted, " (",
                    TotalUsedPercentage.GetValueOrDefault().ToString("P1"),
                    ")"
                ]
                :
                [
                    "Limit ", LimitCapacity is not (null or 0) ? LimitCapacityFormatted + ". " : string.Empty,
                    "Used ", TotalUsedCapacityFormatted,
                    LimitCapacity is not (null or 0) ? " (" + TotalUsedPercentage.GetValueOrDefault().ToString("P1") + ")" : string.Empty
                ]);
    
    /// <summary>
    /// This is the first band edge: the allowed drop (start minus limit) for a voltage limit, or
    /// the limit itself otherwise, scaled by ThresholdPercentage unless that is null or zero. Start
    /// 120, limit 110 and threshold 0.8 give 8; limit 100 with 0.8 gives 80.
    /// </summary>
    public double? Q1 => IsVoltageLimit ? ThresholdPercentage is null or 0 ? StartVoltage - LimitCapacity : (StartVoltage - LimitCapacity) * ThresholdPercentage : ThresholdPercentage is null or 0 ? LimitCapacity : LimitCapacity * ThresholdPercentage;
    /// <summary>
    /// The unscaled allowed drop or the full limit, marking the band beyond Q1.
    /// </summary>
    public double? Q2 => IsVoltageLimit ? StartVoltage - LimitCapacity : LimitCapacity;
    /// <summary>
    /// Used capacity, plotted against the two band edges.
    /// </summary>
    public double? Q3 => TotalUsedCapacity;
    
    /// <summary>
    /// Same value as Q1, exposed under the bullet-graph name.
    /// </summary>
    public double? FeaturedMeasure => IsVoltageLimit ? ThresholdPercentage is null or 0 ? StartVoltage - LimitCapacity : (StartVoltage - LimitCapacity) * ThresholdPercentage : ThresholdPercentage is null or 0 ? LimitCapacity : LimitCapacity * ThresholdPercentage;

    /// <summary>
    /// Same value as Q2.
    /// </summary>
    public double? ProjectedValue => IsVoltageLimit ? StartVoltage - LimitCapacity : LimitCapacity;

    /// <summary>
    /// Same value as Q3.
    /// </summary>
    public double? ComparativeMeasure => TotalUsedCapacity;

    public bool HideBulletGraph
    {
        get
        {
            // Without a nonzero limit the bands and colours carry nothing to draw.
            if (LimitCapacity == null || LimitCapacity == 0) return true;

            var q1 = Q1 ?? 0;
            var q2 = Q2 ?? 0;
            var q3 = Q3 ?? 0;

            var min = Math.Min(Math.Min(q1, q2), q3);
            var max = Math.Max(Math.Max(q1, q2), q3);

            // Hidden when all three measures, with nulls taken as 0, are equal, because max <= min
            // holds only then; 0, 0, 0 hides the graph, while 80, 100, 50 shows it.
            return max <= min;
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        // CallerMemberName fills in the calling setter's name, so the bare calls in setters report
        // their own property.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
