/*
 * Reads translated strings from the zalrora.Localizer resources. Each property returns the entry
 * whose key is the property's own name.
 */
using System.Globalization;
using System.Resources;
using System.Runtime.CompilerServices;

namespace zalrora;

/// <summary>
/// Readable texts of the circuit summaries and reports (Localizer.resx), by key.
/// </summary>
internal static class Localizer
{
    private static readonly ResourceManager Manager = new("zalrora.Localizer", typeof(Localizer).Assembly);

    /// <summary>
    /// CallerMemberName makes the key the name of the calling property, so renaming a property
    /// changes the key it reads. The UI culture is read on every call, and a missing entry returns
    /// the key itself instead of null.
    /// </summary>
    private static string Get([CallerMemberName] string key = "") => Manager.GetString(key, CultureInfo.CurrentUICulture) ?? key;

    /// <summary>
    /// Nothing is cached, so each property read does a fresh resource lookup.
    /// </summary>
    public static string A => Get();
    public static string DecibelLoss => Get();
    public static string Error => Get();
    public static string Feet => Get();
    public static string MetersStandardLawMessage => Get();
    public static string Metres => Get();
    public static string ReportPage_CircuitSummary_TotalWattage => Get();
    public static string ReportPage_CircuitTotalPower_TotalCurrent => Get();
    public static string ReportPage_SpeakerTerminal_UL => Get();
    public static string ReportPage_SpeakerTerminal_UnitLoads => Get();
    public static string UI_TotalCircuitLength => Get();
    public static string VoltDrop => Get();
    public static string W => Get();
    public static string dB => Get();
    public static string exceeds_info_msg => Get();
    public static string ft => Get();
    public static string m => Get();
    public static string unacceptable_info_msg => Get();
    public static string v => Get();
}
