using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace AlriMex.Bridge.Schema;

/// <summary>
/// Names the scratch databases an .atpx is loaded into, and tells whether one left by an earlier
/// run may be dropped. A name is mcp_{file}_{path hash}_{process id}_{session tag}: the path hash
/// keeps two files of one name apart, and the process id tells whose it is.
/// </summary>
public static class ScratchDatabase
{
    public const string Prefix = "mcp_";

    public enum Verdict { Keep, Drop }

    /// <summary>A short random tag, so two sessions of one process never share a name.</summary>
    public static string NewSessionTag() => Convert.ToHexString(RandomNumberGenerator.GetBytes(3)).ToLowerInvariant();

    public static string Name(string atpxPath, int processId, string sessionTag)
    {
        var stem = Regex.Replace(Path.GetFileNameWithoutExtension(atpxPath), "[^A-Za-z0-9]+", "_").Trim('_');
        if (stem.Length > 40) stem = stem[..40];
        var full = Path.GetFullPath(atpxPath).ToUpperInvariant();
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(full)))[..8].ToLowerInvariant();
        return $"{Prefix}{(stem.Length == 0 ? "project" : stem)}_{hash}_{processId}_{sessionTag}";
    }

    /// <summary>
    /// Drop a scratch database whose process is gone; keep this process's own, any whose owner
    /// still runs or cannot be told, and any name this class did not make.
    /// </summary>
    public static Verdict Decide(string name, DateTime createdAt, int currentProcessId, Func<int, ProcessState> probe)
    {
        var match = Owner.Match(name);
        if (!match.Success || !int.TryParse(match.Groups[1].Value, out var pid)) return Verdict.Keep;
        if (pid == currentProcessId) return Verdict.Keep;
        return probe(pid) switch
        {
            ProcessState.Gone => Verdict.Drop,
            // A process id reused by a process started after the database was made is not its owner.
            ProcessState.Running when ProcessProbe.StartedAfter(pid, createdAt) => Verdict.Drop,
            _ => Verdict.Keep,
        };
    }

    private static readonly Regex Owner = new(@"^mcp_\w*?_[0-9a-f]{8}_(\d+)_[0-9a-f]{6}$", RegexOptions.CultureInvariant);
}
