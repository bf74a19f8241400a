namespace BelveTix.Reports.Circuit;

/// <summary>
/// Battery-calc values of the current project. The host sets <see cref="Provider"/> to hand on
/// its project settings; <see cref="Instance"/> reads the values it holds by name.
/// </summary>
public sealed class BatteryCalcProjectSettings
{
    public double StandbyHours { get; init; } = 24;
    public int AlarmMinutes { get; init; } = 5;
    public double DeratingFactor { get; init; } = 1.25;
    public double SpareCapacityPercent { get; init; }

    /// <summary>Source of the current project settings (null: defaults).</summary>
    public static Func<object?>? Provider { get; set; }

    /// <summary>The battery-calc values of the current project.</summary>
    public static BatteryCalcProjectSettings Instance
    {
        get
        {
            dynamic? source = Provider?.Invoke();
            if (source is null) return new BatteryCalcProjectSettings();
            return new BatteryCalcProjectSettings
            {
                AlarmMinutes = (int)source.BatteryCalcAlarmMinutes,
                DeratingFactor = (double)source.DeratingFactor,
                SpareCapacityPercent = (double)source.BatterySpareCapacityPercent,
            };
        }
    }

    public static BatteryCalcProjectSettings Current => Instance;
}
