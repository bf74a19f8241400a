/*
 * Defines which riser selections a reset covers and what the reset yields. Parts are bit flags
 * combined by the caller; Reset copies each field from current unless its flag is set, in which
 * case it takes the value from Defaults. Explain gives a text for a single flag.
 */
namespace zalrora.UI;

/// <summary>
/// Pure rules used by the Risers reset control. The Riser Settings tab is
/// authoritative; circuit-grid columns reset/apply that same value.
/// </summary>
public static class RiserResetRules
{
    [Flags]
    public enum Parts
    {
        None = 0,
        RiserSettings = 1 << 0,
        Wrap = 1 << 1,
        DrawLeft = 1 << 2,
        Priority = 1 << 3,
        Typical = 1 << 4
    }

    public readonly record struct Selections(
        bool Wrap,
        int? WrapDeviceQty,
        bool DrawLeft,
        int Priority,
        bool Typical);

    public const int DefaultWrapDeviceQty = 20;
    /// <summary>
    /// Covers every grid column flag but not RiserSettings.
    /// </summary>
    public const Parts CircuitSelections = Parts.Wrap | Parts.DrawLeft | Parts.Priority | Parts.Typical;
    public const Parts Ticked = Parts.RiserSettings;

    public static readonly Selections Defaults = new(
        Wrap: false,
        WrapDeviceQty: DefaultWrapDeviceQty,
        DrawLeft: false,
        Priority: 0,
        Typical: false);

    /// <summary>
    /// The Wrap flag resets both Wrap and WrapDeviceQty (to 20); RiserSettings changes no field
    /// here, so Reset(x, Ticked) returns x's values unchanged.
    /// </summary>
    public static Selections Reset(Selections current, Parts reset) => new(
        Wrap: (reset & Parts.Wrap) != 0 ? Defaults.Wrap : current.Wrap,
        WrapDeviceQty: (reset & Parts.Wrap) != 0 ? Defaults.WrapDeviceQty : current.WrapDeviceQty,
        DrawLeft: (reset & Parts.DrawLeft) != 0 ? Defaults.DrawLeft : current.DrawLeft,
        Priority: (reset & Parts.Priority) != 0 ? Defaults.Priority : current.Priority,
        Typical: (reset & Parts.Typical) != 0 ? Defaults.Typical : current.Typical);

    /// <summary>
    /// Matches exact values only, so None and combined flags return an empty string.
    /// </summary>
    public static string Explain(Parts part) => part switch
    {
        Parts.RiserSettings =>
            "Riser Settings tab: authoritative on-run terminator, automatic wrap, wrap quantity, draw-left, priority, and typical selections.",
        Parts.Wrap => $"Wrap: no; wrap quantity {DefaultWrapDeviceQty}.",
        Parts.DrawLeft => "Draw-left: no.",
        Parts.Priority => "Priority: no priority.",
        Parts.Typical => "Typical: no typical selection.",
        _ => string.Empty
    };
}
