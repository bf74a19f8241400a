namespace SytaRa.Configuration;

public static partial class ApiHostEnvironmentLogic
{
    // Names of the sources in the startup log line.
    private const string EnvNameRegistry = "registry";
    private const string EnvNameSettings = "settings";
    private const string EnvNameLocal = "local";
    private const string EnvNameDevHost = "dev-host";
    private const string EnvNameDeveloper = "developer";

    // Notes logged when staging has no machine api_host.
    private const string StagingRemoteNote = "staging without a machine api_host uses the signed-in channel host";
    private const string StagingDevHostNote = "staging without a machine api_host or an HTTPS channel host uses the developer default";
}
