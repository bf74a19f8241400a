namespace SytaRa.AsyncTasks.Utils;

public static class ServiceEndpoint
{
    /// <summary>
    /// This field is never read, but initializing it runs the DirProvider static constructor and
    /// creates the NewsItem job folder.
    /// </summary>
    private static readonly string _envVariableName = DirProvider.JobDataDir("NewsItem");
    private static readonly string _varName = "FIRECAD_MANAGER_URL";
    /// <summary>
    /// Remembers whether Publish fell back to the user scope, so GetEndpointUrl reads the scope
    /// that was written.
    /// </summary>
    private static bool _isUser = false;

    private static string _getEnvVariableName() => _varName;

    private static bool _getIsUser() => _isUser;
    private static void _setIsUser(bool value) => _isUser = value;

    /// <summary>
    /// Writing a machine-wide variable usually needs elevated rights, so a failure falls back to
    /// the current user's scope.
    /// </summary>
    public static void Publish(string endpointUrl)
    {
        try
        {
            Environment.SetEnvironmentVariable(_getEnvVariableName(), endpointUrl, EnvironmentVariableTarget.Machine);
        }
        catch
        {
            _setIsUser(true);
            Environment.SetEnvironmentVariable(_getEnvVariableName(), endpointUrl, EnvironmentVariableTarget.User);
        }
    }

    /// <summary>
    /// Clears the value in the scope that Publish wrote, and any failure is ignored.
    /// </summary>
    public static void Clear()
    {
        try
        {
            Environment.SetEnvironmentVariable(_getEnvVariableName(), string.Empty, (_getIsUser() ? EnvironmentVariableTarget.User : EnvironmentVariableTarget.Machine));
        }
        catch
        {
        }
    }

    public static string? GetEndpointUrl()
    {
        // Before any Publish in this process the flag is false, so the machine scope is read first, then the user scope.
        string? endpoint = Environment.GetEnvironmentVariable(_getEnvVariableName(), (_getIsUser() ? EnvironmentVariableTarget.User : EnvironmentVariableTarget.Machine));
        if (string.IsNullOrEmpty(endpoint) && !_getIsUser())
            endpoint = Environment.GetEnvironmentVariable(_getEnvVariableName(), EnvironmentVariableTarget.User);

        return endpoint;
    }


}
