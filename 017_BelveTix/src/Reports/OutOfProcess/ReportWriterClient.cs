/*
 * Renders a report by running a separate writer process once per call and exchanging JSON files
 * with it. Render writes the request into a fresh temporary folder and gets a launcher from
 * CreateStartInfo. It runs the process while draining its output, then reads the response file or
 * builds a failure response, and always deletes the folder afterwards. The only shared state is
 * the read-only plug-in directory.
 */
using System.Diagnostics;
using AlriMex.ReportContract.Protocol;

namespace BelveTix.Reports.OutOfProcess
{
    /// <summary>
    /// Runs the report writer program once per request: the request is written to a file, the
    /// writer is started with <c>--request &lt;file&gt; --response &lt;file&gt;</c>, and its response
    /// file is read back. The writer is looked up in the <see cref="ReportWireProtocol.WriterDirectoryName"/>
    /// folder beside the plug-in, then beside the plug-in itself.
    /// </summary>
    public sealed class ReportWriterClient : IReportWriterClient
    {
        /// <summary>
        /// Falls back to the application base directory when no folder can be taken from the
        /// assembly location.
        /// </summary>
        private readonly string _pluginDirectory =
            Path.GetDirectoryName(typeof(ReportWriterClient).Assembly.Location) ?? AppContext.BaseDirectory;

        public RenderResponse Render(RenderRequest request, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A new, uniquely named folder for each call keeps concurrent renders from overwriting
            // each other's request.json and response.json.
            string workDirectory = Directory.CreateTempSubdirectory("AlriMexReportWriter").FullName;
            string requestPath = Path.Combine(workDirectory, "request.json");
            string responsePath = Path.Combine(workDirectory, "response.json");
            try
            {
                File.WriteAllText(requestPath, ReportJson.Serialize(request));

                ProcessStartInfo startInfo = CreateStartInfo();
                startInfo.ArgumentList.Add("--request");
                startInfo.ArgumentList.Add(requestPath);
                startInfo.ArgumentList.Add("--response");
                startInfo.ArgumentList.Add(responsePath);
                startInfo.UseShellExecute = false;
                startInfo.CreateNoWindow = true;
                startInfo.RedirectStandardOutput = true;
                // Redirecting both streams requires UseShellExecute to be false, which is set
                // above.
                startInfo.RedirectStandardError = true;

                using Process process = Process.Start(startInfo)
                    ?? throw new InvalidOperationException("The report writer could not be started.");
                // Both reads start before the wait. A writer that fills a pipe nobody is reading
                // blocks and never exits, so the wait would hang.
                Task<string> errorText = process.StandardError.ReadToEndAsync();
                Task<string> outputText = process.StandardOutput.ReadToEndAsync();
                try
                {
                    process.WaitForExitAsync(cancellationToken).GetAwaiter().GetResult();
                }
                catch (OperationCanceledException)
                {
                    // Any InvalidOperationException from Kill is ignored, so the caller still
                    // receives the OperationCanceledException.
                    try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
                    throw;
                }
                // Standard output is drained and discarded; only standard error goes into the
                // failure detail.
                outputText.GetAwaiter().GetResult();
                string stderr = errorText.GetAwaiter().GetResult();

                // Exit codes 0 and 1 leave a response file; 2 (bad arguments) and a crash leave none.
                if (File.Exists(responsePath))
                {
                    RenderResponse? response = ReportJson.Deserialize<RenderResponse>(File.ReadAllText(responsePath));
                    if (response != null)
                        return response;
                }

                // Reached when the writer left no file, or a file that deserializes to null. For
                // example, exit code 2 gives "The report writer exited with code 2 and wrote no
                // response." with stderr as the detail.
                return new RenderResponse
                {
                    Success = false,
                    ErrorMessage = $"The report writer exited with code {process.ExitCode} and wrote no response.",
                    ErrorDetail = stderr
                };
            }
            finally
            {
                // Runs on success, failure and cancellation. Only IOException is swallowed, so a
                // locked file leaves the folder behind instead of replacing the render result.
                try { Directory.Delete(workDirectory, recursive: true); } catch (IOException) { }
            }
        }

        private ProcessStartInfo CreateStartInfo()
        {
            foreach (string directory in new[] { Path.Combine(_pluginDirectory, ReportWireProtocol.WriterDirectoryName), _pluginDirectory })
            {
                string executable = Path.Combine(directory, ReportWireProtocol.WriterExecutableName);
                // The native executable is used only on Windows. On other systems, or when it is
                // missing, the same name with a .dll extension is tried through the dotnet host,
                // so "Writer.exe" would become "Writer.dll".
                if (OperatingSystem.IsWindows() && File.Exists(executable))
                    return new ProcessStartInfo(executable);

                string assembly = Path.ChangeExtension(executable, ".dll");
                if (File.Exists(assembly))
                {
                    var startInfo = new ProcessStartInfo("dotnet");
                    startInfo.ArgumentList.Add(assembly);
                    return startInfo;
                }
            }

            throw new FileNotFoundException(
                $"The report writer {ReportWireProtocol.WriterExecutableName} was not found in '{_pluginDirectory}'.");
        }
    }
}
