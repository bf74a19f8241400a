/*
 * Works out which API host the app talks to, for release and debug builds. ConfigureEnvironment
 * stores the debug-build flag and environment inputs under EnvironmentLock. Until it is called,
 * IsDebugBuild is false and only the registry path is used. In release, each ApiUrl read reads the
 * machine and user api_host registry values again through ResolveApiUrl. In debug, ResolveDebug
 * resolves once from the stored inputs plus both registry values and caches the result until the
 * next ConfigureEnvironment. Both paths share one flag, so the ignored-HKCU warning is logged at
 * most once per process.
 */
using SytaRa.RegistrySettings;
using LicenseSpring;
using Serilog;
using System.Threading;

namespace SytaRa.Configuration
{
    [Serializable]
    public partial class AlriMexApiSettings
    {
        private const bool CompiledDebug = false;
        /// <summary>
        /// Zero until some path logs the ignored-HKCU warning, then one. Interlocked.Exchange makes
        /// sure only the first caller to flip it logs.
        /// </summary>
        private static int _warnedUserValue;
        private static AlriMexApiSettings? _instance;
        public static AlriMexApiSettings Instance => _instance ??= new AlriMexApiSettings();

        /// <summary>
        /// Null until ConfigureEnvironment runs, and IsDebugBuild treats null as false.
        /// </summary>
        private static bool? _isDebugBuild;
        public static bool IsDebugBuild => _isDebugBuild == true;

        private static string? _settingsEnvironment;
        private static string? _identityOverride;
        private static string? _channelIdentityBaseUrl;
        private static ApiHostEnvironmentLogic.Result? _debugResult;

        public static void ConfigureEnvironment(
            bool isDebugBuild,
            string? settingsEnvironment,
            string? identityOverride,
            string? channelIdentityBaseUrl)
        {
            lock (EnvironmentLock)
            {
                _isDebugBuild = isDebugBuild;
                _settingsEnvironment = settingsEnvironment;
                _identityOverride = identityOverride;
                _channelIdentityBaseUrl = channelIdentityBaseUrl;
                // Drops the cached debug result so the next ResolveDebug resolves again with the
                // new inputs.
                _debugResult = null;
            }
        }

        /// <summary>
        /// In release, the result is built directly from the registry lookup with Source.Registry
        /// and fixed false and null for its other fields. Nothing is cached, so every call reads
        /// the registry.
        /// </summary>
        public static ApiHostEnvironmentLogic.Result ResolveForBuild() =>
            IsDebugBuild
                ? ResolveDebug()
                : new ApiHostEnvironmentLogic.Result(GetApiUrl(), ApiHostEnvironmentLogic.Source.Registry, false, null);

        private static ApiHostEnvironmentLogic.Result ResolveDebug()
        {
            lock (EnvironmentLock)
            {
                // Returns the cached result, so the note below is logged only on the first
                // resolution after each ConfigureEnvironment.
                if (_debugResult != null)
                {
                    return _debugResult;
                }

                var keyPath = RegistrySettings.RegistrySettings.AppCompanyProductRegistryPath;
                var result = ApiHostEnvironmentLogic.Resolve(
                    true,
                    _settingsEnvironment,
                    _identityOverride,
                    _channelIdentityBaseUrl,
                    SafeRead(() => Registry.ReadFromLocalMachine(keyPath)?.GetValue("api_host")?.ToString()),
                    SafeRead(() => Registry.ReadFromCurrentUser(keyPath)?.GetValue("api_host")?.ToString()));
                // Shares the once-only flag with ResolveApiUrl, so a warning already logged on
                // either path suppresses it here.
                var shouldWarn = result.IgnoredUserValue && Interlocked.Exchange(ref _warnedUserValue, 1) == 0;
                if (shouldWarn)
                {
                    Log.Warning("[SytaRa/AlriMexApiSettings.ResolveApiUrl]: ignored unsigned HKCU api_host; set HKLM api_host to override production");
                }

                if (result.Note != null)
                {
                    Log.Information("[SytaRa/AlriMexApiSettings.ResolveDebug]: {Note}; api host {Host} from {Source}",
                        result.Note,
                        AssistantEnvironmentOverride.HostForLog(result.Url),
                        ApiHostEnvironmentLogic.SourceName(result.From));
                }

                // Cached under the same lock that ConfigureEnvironment uses to clear it, so a
                // reset can't be overwritten by a resolution that started with old inputs.
                _debugResult = result;
                return result;
            }
        }

        private static string? _apiUrl = null;

        public static string ApiUrl
        {
            // An explicitly set value wins over any resolution. Setting null brings back the debug
            // or registry lookup.
            get => _apiUrl ?? (IsDebugBuild ? ResolveDebug().Url : GetApiUrl());
            set => _apiUrl = value;
        }

        /// <summary>
        /// Release builds always allow upload. Debug builds leave the decision to
        /// ApiHostEnvironmentLogic, based on the resolved debug URL.
        /// </summary>
        public static bool AnalyticsUploadAllowed =>
            !IsDebugBuild ||
            ApiHostEnvironmentLogic.AnalyticsUploadAllowed(true, ResolveDebug().Url);


        private static readonly object EnvironmentLock = new();

        private static string GetApiUrl()
        {
            var keyPath = RegistrySettings.RegistrySettings.AppCompanyProductRegistryPath;
            var apiUrl = ResolveApiUrl(
                () => Registry.ReadFromLocalMachine(keyPath)?.GetValue("api_host")?.ToString(),
                () => Registry.ReadFromCurrentUser(keyPath)?.GetValue("api_host")?.ToString());
            return apiUrl;
        }

        /// <summary>
        /// Resolves the production host from HKLM-first registry logic.
        /// </summary>
        public static string ResolveApiUrl(Func<string?> readMachine, Func<string?> readUser)
        {
            // Both registry values are read before ApiHostRegistryLogic decides between them,
            // machine value first.
            string? machineValue = SafeRead(readMachine);
            string? userValue = SafeRead(readUser);
            var apiUrl = ApiHostRegistryLogic.Resolve(machineValue, userValue, out var ignoredUserValue);
            // Warns only when the user value was actually ignored, and only the first time in the
            // process.
            var shouldWarn = ignoredUserValue && Interlocked.Exchange(ref _warnedUserValue, 1) == 0;
            if (shouldWarn)
            {
                Log.Warning("[SytaRa/AlriMexApiSettings.ResolveApiUrl]: ignored unsigned HKCU api_host; set HKLM api_host to override production");
            }

            return apiUrl;
        }
    }
}
