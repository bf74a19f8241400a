/*
 * Holds the fixed texts of the point-to-point summary rule: its id, name and description, detail
 * keys, status values, error message fragments, a file name and method names for error context,
 * and two format patterns. FmtCircuitCntMismatch is the only member that builds text at run time;
 * everything else is a constant.
 */
namespace BelveTix.DesignAssistant.Rules.Precheck.Report;

/// <summary>
/// Texts and detail keys of the point-to-point summary rule.
/// </summary>
internal static class Strings
{
    public const string DetailAge = "Detail age";
    public const string DetailCanGenerate = "Detail can generate";
    public const string DetailCanRefresh = "Detail can refresh";
    public const string DetailCircuitCount = "Detail circuit count";
    public const string DetailFingerprintStatus = "Detail fingerprint status";
    public const string DetailFingerprintType = "Detail fingerprint type";
    public const string DetailFoundCircuits = "Detail found circuits";
    public const string DetailNewHash = "Detail new hash";
    public const string DetailNotApplicable = "Detail not applicable";
    public const string DetailObject = "Detail object";
    public const string DetailOldHash = "Detail old hash";
    public const string DetailRowCount = "Detail row count";
    public const string DetailSavedAt = "Detail saved at";
    public const string DetailStatus = "Detail status";
    public const string ErrNotImplemented = "Err not implemented";
    public const string ErrOptionsDeserializeNull = "Err options deserialize null";
    public const string FileValidationtsx = "PointToPointSummaryRule.cs";
    /// <summary>
    /// Interpolates both counts in the order given, so (12, 15) returns "circuit count changed from
    /// 12 to 15"; equal or negative counts are printed exactly as passed.
    /// </summary>
    public static string FmtCircuitCntMismatch(int savedCircuitCount, int actualCircuitCount) =>
        $"circuit count changed from {savedCircuitCount} to {actualCircuitCount}";
    public const string FmtComparePointToPointFallback = "Point-to-point fingerprint comparison failed";
    public const string FmtFingerprintError = "Fingerprint error: ";
    public const string FmtNoFingerprintInfo = "Fmt no fingerprint info";
    public const string FmtNoQueryOptions = "Fmt no query options";
    /// <summary>
    /// Composite format string with a single {0} slot, so string.Format(FmtNoReportTable, 3) gives
    /// "No point-to-point summary table found for 3 circuits".
    /// </summary>
    public const string FmtNoReportTable = "No point-to-point summary table found for {0} circuits";
    public const string FmtOptionsParseError = "Fmt options parse error";
    /// <summary>
    /// Holds the same value as FpTypePointToPoint below, but the two are separate constants and can
    /// drift apart if only one is edited.
    /// </summary>
    public const string FmtPointToPointPrefix = "PointToPoint";
    public const string FmtPpSummaryMismatch = "Point-to-point summary is out of date: ";
    public const string FmtRefreshPointToPointSuffix = ". Regenerate the point-to-point summary.";
    /// <summary>
    /// Date-time pattern with a 24-hour clock and zero-padded fields, so a time of 2:05:09 PM
    /// renders as "14:05:09" after the date part.
    /// </summary>
    public const string FmtSavedAtDate = "yyyy-MM-dd HH:mm:ss";
    public const string FmtUnknown = "Unknown";
    public const string FmtValidatePointToPointFallback = " validation failed";
    /// <summary>
    /// Combined with FmtValidationErrorSeparator and FnValidateAsync, it would read "Validation
    /// error in ValidateAsync: " followed by the error text.
    /// </summary>
    public const string FmtValidationError = "Validation error in ";
    public const string FmtValidationErrorSeparator = ": ";
    public const string FnCompareFingerprints = "CompareFingerprints";
    public const string FnValidateAsync = "ValidateAsync";
    public const string FpTypePointToPoint = "PointToPoint";
    public const string ObjCircuits = "Obj circuits";
    public const string ResNoCircuitsFound = "Res no circuits found";
    public const string RulePointToPointSummaryDescription = "Validates that the point-to-point summary report is current";
    public const string RulePointToPointSummaryId = "POINT_TO_POINT_SUMMARY_VALIDATION";
    public const string RulePointToPointSummaryName = "Point-to-point summary validation";
    public const string StatusNoData = "Status no data";
    public const string StatusNoFingerprint = "Status no fingerprint";
    public const string ValFingerprintMatch = "Val fingerprint match";
    public const string ValSuffixTable = "Val suffix table";
    /// <summary>
    /// Lower case, unlike bool.TrueString ("True"), so an ordinal comparison with bool.ToString()
    /// output does not match it.
    /// </summary>
    public const string ValTrue = "true";
    public const string ValUnknownReason = "Val unknown reason";
}
