/*
 * Holds the fixed strings of the battery capacity rule as compile-time constants: the rule
 * identifier, title and description, detail and repair-check keys, message fragments and numeric
 * format patterns. Nothing here is computed at run time. The fragments carry their own leading and
 * trailing spaces and punctuation, so code that joins them must not add spacing of its own.
 */
namespace BelveTix.DesignAssistant.Rules.Precheck;

/// <summary>
/// Texts, detail keys and number formats of the battery capacity rule.
/// </summary>
internal static class FireCadkeys
{
    public const string BatteryCalcCapacityBase = "Battery calc capacity base";
    public const string BatteryCalcCapacityLargest = "Battery calc capacity largest";
    /// <summary>
    /// Begins with a space, so appending it straight after a formatted number gives text such as
    /// "12.5 Ah".
    /// </summary>
    public const string BatteryCalcCapacityUnit = " Ah";
    public const string BatteryCalcCheckOptions = "Battery calc check options";
    public const string BatteryCalcCurrentAlarm = "Battery calc current alarm";
    public const string BatteryCalcCurrentStandby = "Battery calc current standby";
    public const string BatteryCalcPanelList = "Battery calc panel list";
    public const string BatteryCalcRecommendedBattery = "Battery calc recommended battery";
    public const string BatteryCalcStatus = "Battery calc status";
    /// <summary>
    /// Starts with a full stop and a space, so it follows a preceding fragment directly and cannot
    /// open a message on its own.
    /// </summary>
    public const string BatteryCapacityExceededActionNote = ". Add a battery cabinet or lower the load.";
    public const string BatteryCapacityExceededActionNote2 = " needs ";
    /// <summary>
    /// Holds the same text as BatteryCalcCapacityUnit and the other Ah suffixes but is a separate
    /// constant, so editing one leaves the others unchanged.
    /// </summary>
    public const string BatteryCapacityExceededActionNote3 = " Ah";
    public const string BatteryCapacityExceededActionNote4 = ", more than the largest battery of ";
    /// <summary>
    /// A .NET custom numeric format with one decimal place and at least one integer digit, so 12.34
    /// formats as "12.3" and 0.5 as "0.5".
    /// </summary>
    public const string BatteryCapacityExceededBatteryFormat = "0.0";
    public const string BatteryCapacityExceededCapacityFormat = "0.0";
    /// <summary>
    /// Three fixed decimal places, so 0.1234 formats as "0.123" and 2 as "2.000".
    /// </summary>
    public const string BatteryCapacityExceededCurrentFormat = "0.000";
    public const string BatteryCapacityExceededExceptionPrefix = "Battery capacity exceeded exception prefix";
    public const string BatteryCapacityExceededLargestSuffix = " Ah";
    public const string BatteryCapacityExceededNoPanelsNote = "Battery capacity exceeded no panels note";
    public const string BatteryCapacityExceededPanelErrorPrefix = "Battery capacity exceeded panel error prefix";
    /// <summary>
    /// Colon and space between a panel and its error text; after BatteryCapacityExceededPanelPrefix
    /// and a panel name "P1" it would read "Panel P1: " before the message.
    /// </summary>
    public const string BatteryCapacityExceededPanelErrorSeparator = ": ";
    public const string BatteryCapacityExceededPanelPrefix = "Panel ";
    public const string BatteryCapacityExceededRecommendedPrefix = "Recommended battery: ";
    public const string BatteryCapacityExceededRequiredPrefix = " Ah for a required ";
    public const string BatteryCapacityExceededSuccessNote = "Battery capacity exceeded success note";
    public const string BatteryCapacityExceededSuccessPrefix = "Battery capacity exceeded success prefix";
    public const string BatteryCapacityExceededSuccessSuffix = " Ah";
    public const string BatteryCapacityExceededSummaryOneBattery = "Battery capacity exceeded summary one battery";
    public const string BatteryCapacityExceededSummaryOnePanel = "Battery capacity exceeded summary one panel";
    public const string BatteryCapacityExceededSummarySeparator = "; ";
    public const string BatteryCapacitySizeSeparator = ", ";
    public const string RepairCheckErrorTypeKey = "Repair check error type key";
    public const string RepairCheckNoteKey = "Repair check note key";
    public const string RepairCheckPanelKey = "Repair check panel key";
    public const string RepairCheckPanelsChecked = "Repair check panels checked";
    public const string RepairCheckPanelsFailed = "Repair check panels failed";
    public const string RepairCheckScopeKey = "Repair check scope key";
    public const string RepairCheckScopePanel = "Panel";
    public const string RepairCheckStackTraceKey = "Repair check stack trace key";
    /// <summary>
    /// Rule identifier in upper snake case, kept apart from the readable text in
    /// RuleBatteryCapacityExceededTitle.
    /// </summary>
    public const string RuleBatteryCapacityExceeded = "BATTERY_CAPACITY_EXCEEDED";
    public const string RuleBatteryCapacityExceededActionNote5 = "Rule battery capacity exceeded action note5";
    public const string RuleBatteryCapacityExceededDesc = "Checks that each panel's required battery capacity fits the largest battery available for it";
    public const string RuleBatteryCapacityExceededNoListFix = "Rule battery capacity exceeded no list fix";
    public const string RuleBatteryCapacityExceededNoListSuffix = "Rule battery capacity exceeded no list suffix";
    public const string RuleBatteryCapacityExceededNoPanels = "Rule battery capacity exceeded no panels";
    public const string RuleBatteryCapacityExceededNoSourcePrefix = "Rule battery capacity exceeded no source prefix";
    public const string RuleBatteryCapacityExceededTitle = "Battery capacity exceeded";
    /// <summary>
    /// Carries its own leading underscore; appended to RuleBatteryCapacityExceeded it would give
    /// "BATTERY_CAPACITY_EXCEEDED_SUMMARY".
    /// </summary>
    public const string RuleCheckSummarySuffix = "_SUMMARY";
}
