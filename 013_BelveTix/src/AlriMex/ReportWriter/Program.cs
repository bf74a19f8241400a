/*
 * Runs a command-line render step. It reads the `--request` and `--response` paths from the
 * arguments, loads the JSON request, checks that its wire schema version matches, applies the
 * requested culture, hands the request to `RenderDispatcher.Execute`, and writes the JSON
 * response. Once the arguments are accepted, any exception still produces a response file with
 * `Success` false when possible. The exit code mirrors the outcome: 0 for success, 1 for failure,
 * and 2 when the arguments are unusable.
 */
using System.Globalization;

using AlriMex.ReportContract.Protocol;

using AlriMex.ReportWriter.Rendering;

namespace AlriMex.ReportWriter;

static class Program
{
    /// <summary>
    /// With exit code 2 no response file is written, because the argument failure returns before
    /// the second try block; with 1 a failure response may exist.
    /// </summary>
    private const int ExitSuccess = 0;
    private const int ExitFailure = 1;
    private const int ExitBadInvocation = 2;
    /// <summary>
    /// Each request's `SchemaVersion` must equal this value exactly, otherwise rendering never
    /// starts.
    /// </summary>
    private const int WireSchemaVersion = 1;

    static int Main(string[] args)
    {
        string? requestPath = null;
        string? responsePath = null;
        try
        {
            (requestPath, responsePath) = ParseArgs(args);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"AlriMex.ReportWriter: {ex.Message}");
            return ExitBadInvocation;
        }

        try
        {
            // Reading happens inside the second try, so an unreadable file or bad JSON still
            // yields a failure response file.
            string json = File.ReadAllText(requestPath);
            var request = ReportJson.Deserialize<RenderRequest>(json)
                ?? throw new InvalidOperationException("Request file deserialized to null.");

            if (request.SchemaVersion != WireSchemaVersion)
            {
                // Thrown into the catch below, so the mismatch message reaches the caller through
                // the response file as well as stderr.
                throw new InvalidOperationException(
                    $"Wire schema mismatch: request is version {request.SchemaVersion}, " +
                    $"this writer speaks version {WireSchemaVersion}. " +
                    "The add-in and AlriMex.ReportWriter.exe are from different builds.");
            }

            // Applied before dispatch so number and text formatting during rendering follows the
            // requested culture.
            ApplyCulture(request.CultureName);

            RenderResponse response = RenderDispatcher.Execute(request);
            WriteResponse(responsePath, response);
            // The response is written even when rendering reports failure; the exit code then
            // becomes 1.
            return response.Success ? ExitSuccess : ExitFailure;
        }
        catch (Exception ex)
        {
            // The failure response is attempted first; stderr then gets the full exception,
            // including the stack trace.
            TryWriteFailureResponse(responsePath, ex);
            Console.Error.WriteLine($"AlriMex.ReportWriter: {ex}");
            return ExitFailure;
        }
    }

    /// <summary>
    /// Null or whitespace keeps the process default. Otherwise both the defaults for new threads
    /// and the current thread's cultures are set, so any threads created later also format the same
    /// way.
    /// </summary>
    private static void ApplyCulture(string? cultureName)
    {
        if (string.IsNullOrWhiteSpace(cultureName)) return;
        try
        {
            var culture = CultureInfo.GetCultureInfo(cultureName);
            CultureInfo.DefaultThreadCurrentCulture = culture;
            CultureInfo.DefaultThreadCurrentUICulture = culture;
            Thread.CurrentThread.CurrentCulture = culture;
            Thread.CurrentThread.CurrentUICulture = culture;
        }
        catch (CultureNotFoundException)
        {
            // An unavailable/invalid culture name falls back to the default.
            Console.Error.WriteLine(
                $"AlriMex.ReportWriter: culture '{cultureName}' is not available; using the default.");
        }
    }

    private static (string requestPath, string responsePath) ParseArgs(string[] args)
    {
        string? requestPath = null;
        string? responsePath = null;

        // Stops one before the end so `args[i + 1]` always exists. A trailing flag with no value
        // is ignored, unknown tokens are skipped, and a repeated flag keeps the last value.
        // Example: `["--request","a.json","--response","b.json"]` sets request at i=0 and response
        // at i=2.
        for (int i = 0; i < args.Length - 1; i++)
        {
            switch (args[i])
            {
                case "--request":
                    requestPath = args[i + 1];
                    break;
                case "--response":
                    responsePath = args[i + 1];
                    break;
            }
        }

        if (string.IsNullOrWhiteSpace(requestPath) || string.IsNullOrWhiteSpace(responsePath))
            throw new ArgumentException("Usage: --request <path> --response <path>");

        // Only the request file must exist; the response file's directory is created when writing.
        if (!File.Exists(requestPath))
            throw new FileNotFoundException($"Request file not found: {requestPath}");

        return (requestPath, responsePath);
    }

    /// <summary>
    /// Writes via a temp file and a rename, so a crash mid-write doesn't leave a truncated
    /// response file behind.
    /// </summary>
    private static void WriteResponse(string responsePath, RenderResponse response)
    {
        string json = ReportJson.Serialize(response);
        string? directory = Path.GetDirectoryName(responsePath);
        // `GetDirectoryName` yields an empty string for a bare file name, in which case the
        // current directory is used and nothing is created.
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);

        // For a target of `out.json`, the text first goes to `out.json.partial` in the same
        // folder.
        string tempPath = responsePath + ".partial";
        File.WriteAllText(tempPath, json);
        // `overwrite: true` lets a response left from an earlier run be replaced.
        File.Move(tempPath, responsePath, overwrite: true);
    }

    private static void TryWriteFailureResponse(string? responsePath, Exception ex)
    {
        // Without a path there is nowhere to write, so only the exit code and stderr report the
        // failure.
        if (string.IsNullOrWhiteSpace(responsePath)) return;
        try
        {
            // `ErrorMessage` carries the short message, while `ErrorDetail` carries the full
            // `ToString` text with the stack trace.
            WriteResponse(responsePath, new RenderResponse
            {
                Success = false,
                ErrorMessage = ex.Message,
                ErrorDetail = ex.ToString(),
            });
        }
        catch
        {
            // The non-zero exit code and stderr output remain the failure signal.
        }
    }
}
