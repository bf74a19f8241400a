using System;
using System.IO;

/// <summary>
/// The preview scripts' plain protocol: the check is the script behind a dry-run line, and
/// answers "OK" on its first line with the fingerprint after it; an apply answers "APPLIED" or
/// "PURGED" on its first line with its detail after it.
/// </summary>
internal static partial class ResourceStrings
{
    internal const string DryRunLine = "#dry-run";

    internal enum ApplyStatus
    {
        Failed = 0,
        Applied = 1,
        Purged = 2
    }

    /// <summary>Whether both paths name the same file, ignoring case.</summary>
    internal static bool SamePath(string first, string second)
    {
        if (string.IsNullOrWhiteSpace(first) || string.IsNullOrWhiteSpace(second)) return false;
        return string.Equals(Path.GetFullPath(first), Path.GetFullPath(second), StringComparison.OrdinalIgnoreCase);
    }

    internal static string BuildCheckScript(string script) => DryRunLine + "\n" + script;

    internal static string BuildApplyScript(string script) => script;

    internal static bool IsCheckOk(string checkResult) => string.Equals(FirstLine(checkResult), "OK", StringComparison.OrdinalIgnoreCase);

    /// <summary>An empty fingerprint matches any check.</summary>
    internal static bool MatchesFingerprint(string fingerprint, string checkResult)
        => string.IsNullOrEmpty(fingerprint) || string.Equals(Rest(checkResult), fingerprint.Trim(), StringComparison.Ordinal);

    /// <summary>The apply's status and detail; with no detail printed, the target stands for it.</summary>
    internal static (ApplyStatus, string) ParseResult(string applyResult, string target)
    {
        string first = FirstLine(applyResult);
        ApplyStatus status = string.Equals(first, "APPLIED", StringComparison.OrdinalIgnoreCase) ? ApplyStatus.Applied
            : string.Equals(first, "PURGED", StringComparison.OrdinalIgnoreCase) ? ApplyStatus.Purged
            : ApplyStatus.Failed;
        string detail = status == ApplyStatus.Failed ? (applyResult ?? string.Empty).Trim() : Rest(applyResult);
        return (status, detail.Length == 0 ? target : detail);
    }

    private static string FirstLine(string text)
    {
        text = (text ?? string.Empty).Trim();
        int end = text.IndexOf('\n');
        return (end < 0 ? text : text.Substring(0, end)).Trim();
    }

    private static string Rest(string text)
    {
        text = (text ?? string.Empty).Trim();
        int end = text.IndexOf('\n');
        return end < 0 ? string.Empty : text.Substring(end + 1).Trim();
    }
}
