using CircuitTools.WPF_Controls;
using jalnenex.SQL;
using jalnenex.projectdb;
using jalnenex.workingdb;
using jalnenex.master.Classes;
using Autodesk.AutoCAD.Runtime;
using SytaRa.DependencyInjection;
using AlriMex.EntityCache.Configuration;
using AlriMex.EntityCache.Extensions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Serilog.Events;
using CircuitTools.Data;
using CircuitTools.Licensing;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using Telerik.Windows.Automation.Peers;
using Telerik.Windows.Controls;
using AlriMex.Infrastructure.Database;
using SytaRa.Configuration;
using SytaRa.Licensing;
using SytaRa.Logging;
using SytaRa.RegistrySettings;
using BelveTix.DesignAssistant.Rules.Precheck;
using Exception = System.Exception;
using jalnenex.Data;

[assembly: CommandClass(typeof(CircuitTools.Initialization.Initialization))]
[assembly: CommandClass(typeof(CircuitTools.Initialization.Commands))]
namespace CircuitTools.Initialization
{
	/// <summary>
	/// @brief Main initialization class for the JALNENEX plugin. Handles all startup operations including feature registration, WPF controls, licensing, and database setup.
	/// </summary>
	public partial class Initialization : IExtensionApplication
	{
		// Configuration
		private static IConfiguration? _configuration;

		/// <summary>
		/// Program tier selected at startup (from the environment override or the assembly's Configuration metadata).
		/// </summary>
		private static string BinarySelectProgramTier = StringLookup.LookupString(735378137);
		private static string BinaryDeploymentLayout =  StringLookup.LookupString(735536327);
		private static string? _selectedTierKey;
		private static bool _hasSelectedTier;
		private static readonly ConcurrentDictionary<string, long> _exceptionCounts = new();

		/// <summary>Writes the startup header to the startup diagnostics log.</summary>
		static Initialization()
		{
			try
			{
				StartupDiagnostics.LogStartupHeader();
				StartupDiagnostics.Log("Initialization class constructor (Serilog not available)");
				StartupDiagnostics.Log("Initialization.cs static constructor - class is being loaded, logging to file...");
			}
			catch
			{
				// Ignore file logging errors - not critical for initialization
			}
		}

		/// <summary>
		/// @brief Constructor for Initialization class. Logs diagnostic information.
		/// </summary>
		public Initialization()
		{
			StartupDiagnostics.Log("Initialization constructor - loaded via AutoCAD IExtensionApplication");
			StartupDiagnostics.Log("Initialization constructor - no logging available yet (Serilog not configured), logging to file...");
		}

		/// <summary>
		/// @brief Gets the application configuration (IConfiguration).
		/// </summary>
		public static IConfiguration Configuration => _configuration ?? throw new InvalidOperationException("Configuration not initialized");

		/// <summary>
		/// @brief Initializes the JALNENEX plugin. Called by AutoCAD when the plugin is loaded.
		/// </summary>
		public void Initialize()
		{
			StartupDiagnostics.Log("[JALNENEX] Initialize() called - starting plugin initialization");
			try
			{
				ExecuteInitialization();
			}
			catch (Exception ex)
			{
				StartupDiagnostics.LogError("[JALNENEX] Initialization EXCEPTION", ex);
				try
				{
					zalrora.Helpers.WindowHelper.ShowMessageBox($"[JALNENEX] Initialization EXCEPTION: {ex.Message}\n{ex}", "JALNENEX Initialization errorr", MessageBoxButton.OK, MessageBoxImage.Error);
				}
				catch
				{
					MessageBox.Show($"[JALNENEX] Initialization EXCEPTION: {ex.Message}\n{ex}", "JALNENEX Initialization errorr", MessageBoxButton.OK, MessageBoxImage.Error);
				}
			}
		}
		/// <summary>
		/// @brief Executes all initialization steps in order, handling configuration, Serilog, services, licensing, database and palettes.
		/// </summary>
		private void ExecuteInitialization()
		{
			StartupDiagnostics.Log("[JALNENEX] ExecuteInitialization() started - Step 1: World init");
			
			// Step 0: Install the WPF-free ownership capability BEFORE any dialog/service asks for it.
			try
			{
				zalrora.Helpers.WindowHelper.InstallProgressDialogOwnerProvider();
				StartupDiagnostics.Log("[JALNENEX] ProgressDialogOwnerProvider installed");
			}
			catch (Exception winHelperEx)
			{
				StartupDiagnostics.LogError("[JALNENEX] ProgressDialogOwnerProvider install failed (non-fatal)", winHelperEx);
			}
			
			// Step 1: Resolve the program tier and build the configuration.
			try
			{
				StartupDiagnostics.Log("[JALNENEX] Step 1: Calling InitializeWorldDependencies()");
				InitializeWorldDependencies();
				StartupDiagnostics.Log("[JALNENEX] Step 1: InitializeWorldDependencies() completed");
			}
			catch (Exception ex)
			{
				StartupDiagnostics.LogError("[JALNENEX] Step 1 FAILED: InitializeWorldDependencies()", ex);
				zalrora.Helpers.WindowHelper.ShowMessageBox(ex.ToString());
			}

			// Step 2: Configure Serilog
			try
			{
				StartupDiagnostics.Log(StringLookup.LookupString(735379413));
				ConfigureLogging();
				StartupDiagnostics.Log(StringLookup.LookupString(735379215));
			}
			catch (Exception ex)
			{
				StartupDiagnostics.LogError(StringLookup.LookupString(735379296), ex);
				zalrora.Helpers.WindowHelper.ShowMessageBox(ex.ToString());
			}

			// Step 5: Commands setup
			try
			{
				StartupDiagnostics.Log("[JALNENEX] Step 5: Calling Commands.AddAutoCADCommands()");
				Commands.InitializeLogging();
				StartupDiagnostics.Log("[JALNENEX] Step 5: Commands.AddAutoCADCommands() completed");
			}
			catch (Exception ex)
			{
				StartupDiagnostics.LogError("[JALNENEX] Step 5 FAILED: Commands.AddAutoCADCommands()", ex);
			}

			// Step 6: Log the assistant host configuration
			try
			{
				StartupDiagnostics.Log(StringLookup.LookupString(735379155));
				LogDesignerAssistantHostConfiguration();
				StartupDiagnostics.Log(StringLookup.LookupString(735378954));
			}
			catch (Exception ex)
			{
				StartupDiagnostics.LogError(StringLookup.LookupString(735379040), ex);
			}

			// Step 6.5: Remove the legacy account file if present
			try
			{
				StartupDiagnostics.Log("[JALNENEX] Step 6.5: Calling LegacyAccountFile.DeleteIfPresent()");
				LegacyAccountFile.DeleteIfPresent(null);
				StartupDiagnostics.Log("[JALNENEX] Step 6.5: LegacyAccountFile.DeleteIfPresent() completed");
			}
			catch (Exception ex)
			{
				StartupDiagnostics.LogError("[JALNENEX] Step 6.5 FAILED: LegacyAccountFile.DeleteIfPresent()", ex);
			}

			// Configure ServiceLocator.
			try
			{
				StartupDiagnostics.Log("[JALNENEX] Step 7: Calling ServiceLocator.Initialize(Configuration)");

				ServiceLocator.Initialize(Configuration);
				StartupDiagnostics.Log(StringLookup.LookupString(735346872));

				// Initialize BelveTix ServiceLocator for Services project
				StartupDiagnostics.Log("[JALNENEX] Step 8: Calling BelveTix.ServiceLocator.Initialize(Configuration)");
				BelveTix.DependencyInjection.ServiceLocator.Initialize(Configuration);
				StartupDiagnostics.Log("[JALNENEX] Step 8: BelveTix.ServiceLocator.Initialize() completed");
				VoltageDropExceededRule.UsePointToPoint = () => false;
			}
			catch (Exception ex)
			{
				StartupDiagnostics.LogError("[JALNENEX] Stubbed exception while configuring ServiceLocator", ex);
				zalrora.Helpers.WindowHelper.ShowMessageBox(ex.ToString());
			}

			// Register services and the global cache interceptor.
			try
			{
				StartupDiagnostics.Log("[JALNENEX] Step 4: Calling RegisterFeatures()");
				RegisterFeatures();
				StartupDiagnostics.Log("[JALNENEX] Step 4: RegisterFeatures() completed");
			}
			catch (Exception ex)
			{
				StartupDiagnostics.LogError("[JALNENEX] Step 4 FAILED: RegisterFeatures()", ex);
				Log.Error(ex, StringLookup.LookupString(735347514), ex.Message);
				zalrora.Helpers.WindowHelper.ShowMessageBox(ex.ToString());
			}

			// Hook assembly resolution and unhandled exception logging.
			try
			{
				StartupDiagnostics.Log("[JALNENEX] Step 3: Calling InitializeWpfHelpers()");
				InitializeWpfHelpers();
				StartupDiagnostics.Log("[JALNENEX] Step 3: InitializeWpfHelpers() completed");
			}
			catch (Exception ex)
			{
				StartupDiagnostics.LogError("[JALNENEX] Step 3 FAILED: InitializeWpfHelpers()", ex);
				Log.Error(ex, StringLookup.LookupString(735347444), ex.Message);
				zalrora.Helpers.WindowHelper.ShowMessageBox(ex.ToString());
			}

			// Telerik licensing
			try
			{
				StartupDiagnostics.Log(StringLookup.LookupString(735347249));
				InitializeTelerikLicensing();
				StartupDiagnostics.Log(StringLookup.LookupString(735347297));
			}
			catch (Exception ex)
			{
				StartupDiagnostics.LogError(StringLookup.LookupString(735347280), ex);
				Log.Error(ex, StringLookup.LookupString(735348098), ex.Message);
				zalrora.Helpers.WindowHelper.ShowMessageBox(ex.ToString());
			}

			// UI helpers and theme
			try
			{
				StartupDiagnostics.Log(StringLookup.LookupString(735348170));
				InitializeUIHelpers();
				StartupDiagnostics.Log(StringLookup.LookupString(735348007));
			}
			catch (Exception ex)
			{
				StartupDiagnostics.LogError(StringLookup.LookupString(735347987), ex);
				Log.Error(ex, StringLookup.LookupString(735348042), ex.Message);
				zalrora.Helpers.WindowHelper.ShowMessageBox(ex.ToString());
			}

			// UI Automation
			try
			{
				StartupDiagnostics.Log(StringLookup.LookupString(735347901));
				DisableWpfAutomation();
				StartupDiagnostics.Log(StringLookup.LookupString(735347943));
			}
			catch (Exception ex)
			{
				StartupDiagnostics.LogError(StringLookup.LookupString(735347752), ex);
				Log.Error(ex, StringLookup.LookupString(735347740), ex.Message);
				zalrora.Helpers.WindowHelper.ShowMessageBox(ex.ToString());
			}

			// Entity Framework extensions
			try
			{
				StartupDiagnostics.Log(StringLookup.LookupString(735347806));
				InitializeEntityFrameworkExtensions();
				StartupDiagnostics.Log(StringLookup.LookupString(735348613));
			}
			catch (Exception ex)
			{
				StartupDiagnostics.LogError(StringLookup.LookupString(735348675), ex);
				Log.Error(ex, StringLookup.LookupString(735348532), ex.Message);
				zalrora.Helpers.WindowHelper.ShowMessageBox(ex.ToString());
			}

			// Application settings
			try
			{
				StartupDiagnostics.Log(StringLookup.LookupString(735348605));
				LoadApplicationSettings();
				StartupDiagnostics.Log(StringLookup.LookupString(735348387));
			}
			catch (Exception ex)
			{
				StartupDiagnostics.LogError(StringLookup.LookupString(735348368), ex);
				Log.Error(ex, StringLookup.LookupString(735348416), ex.Message);
				zalrora.Helpers.WindowHelper.ShowMessageBox(ex.ToString());
			}

			// License validation
			try
			{
				StartupDiagnostics.Log(StringLookup.LookupString(735348239));
				ValidateLicense();
				StartupDiagnostics.Log(StringLookup.LookupString(735348325));
			}
			catch (Exception ex)
			{
				StartupDiagnostics.LogError(StringLookup.LookupString(735348306), ex);
				Log.Error(ex, StringLookup.LookupString(735349130), ex.Message);
				zalrora.Helpers.WindowHelper.ShowMessageBox(ex.ToString());
			}

			// Step 10: Check for application updates
			try
			{
				StartupDiagnostics.Log("[JALNENEX] Step 10: Checking for application updates...");
				CheckForApplicationUpdates();
				StartupDiagnostics.Log("[JALNENEX] Step 10: Update check completed");
			}
			catch (Exception ex)
			{
				StartupDiagnostics.LogError("[JALNENEX] Step 10 FAILED: Application update check", ex);
				ErrorLogger.LogException(ex, string.Empty, StringLookup.LookupString(735349094), StringLookup.LookupString(735377491), 316);
			}

			// Step 12: Create or show palette with default startup docking (on first autoload)
			try
			{
				StartupDiagnostics.Log("[JALNENEX] Step 12: Calling CreateOrShowPaletteWithStartupDockingFix()");
				CreateOrShowPaletteWithStartupDockingFix();
				StartupDiagnostics.Log("[JALNENEX] Step 12: CreateOrShowPaletteWithStartupDockingFix() completed");
			}
			catch (Exception ex)
			{
				StartupDiagnostics.LogError("[JALNENEX] Step 12 FAILED: CreateOrShowPaletteWithStartupDockingFix()", ex);
				Log.Error(ex, StringLookup.LookupString(735348949), ex.Message);
				zalrora.Helpers.WindowHelper.ShowMessageBox(ex.ToString());
			}

			// Step 13: Show sheet manager palette (after main palette)
			try
			{
				StartupDiagnostics.Log("[JALNENEX] Step 13: Calling ShowSheetManagerPalette()");
				RibbonHelpers.ShowSheetManagerPalette();
				StartupDiagnostics.Log("[JALNENEX] Step 13: ShowSheetManagerPalette() completed");
			}
			catch (Exception ex)
			{
				StartupDiagnostics.LogError("[JALNENEX] Step 13 FAILED: ShowSheetManagerPalette()", ex);
				ErrorLogger.LogException(ex, StringLookup.LookupString(735349550), StringLookup.LookupString(735349094), StringLookup.LookupString(735377491), 345);
			}

			// Initialize preferences and unit settings
			try
			{
				StartupDiagnostics.Log(StringLookup.LookupString(735349506));
				InitializeSettings();
				StartupDiagnostics.Log(StringLookup.LookupString(735349623));
			}
			catch (Exception ex)
			{
				StartupDiagnostics.LogError(StringLookup.LookupString(735349435), ex);
				Log.Error(ex, StringLookup.LookupString(735349482), ex.Message);
				zalrora.Helpers.WindowHelper.ShowMessageBox(ex.ToString());
			}

			// Step 14: Show news window at startup as background notification
			try
			{
				StartupDiagnostics.Log("[JALNENEX] Step 14: Calling ShowNewsAtStartup()");
				ShowNewsAtStartup();
				StartupDiagnostics.Log("[JALNENEX] Step 14: ShowNewsAtStartup() completed");
			}
			catch (Exception ex)
			{
				StartupDiagnostics.LogError("[JALNENEX] Step 14 FAILED: ShowNewsAtStartup()", ex);
				Log.Error(ex, "[JALNENEX] Error showing news at startup: {Message}", ex.Message);
			}

			StartupDiagnostics.Log("[JALNENEX] Initialization completed successfully (Pure C# Transaction implementation)");
		}

		/// <summary>
		/// @brief Configures Serilog logging for all JALNENEX applications.
		/// Reads sinks from configuration and enriches events with application, process and OS details.
		/// </summary>
		private void ConfigureLogging()
		{
			string initialUser = StringLookup.LookupString(735350073);
			string appName = Assembly.GetCallingAssembly().GetName().Name;
			string appVersion = Assembly.GetCallingAssembly().GetName().Version?.ToString() ?? StringLookup.LookupString(735350027);
			string processName = Process.GetCurrentProcess().ProcessName;
			string fileVersion = Process.GetCurrentProcess().MainModule?.FileVersionInfo?.FileVersion ?? StringLookup.LookupString(735350027);
			string osVersion = Environment.OSVersion.VersionString;

			LoggerConfiguration loggerConfiguration = new LoggerConfiguration()
				.ReadFrom.Configuration(BuildConfigurationWithEnvironment(Configuration))
				.Enrich.FromLogContext()
				.Enrich.WithMachineName()
				.Enrich.WithThreadId()
				.Enrich.WithProperty(StringLookup.LookupString(735350021), initialUser, false)
				.Enrich.WithProperty(StringLookup.LookupString(735350036), appVersion, false)
				.Enrich.WithProperty(StringLookup.LookupString(735350143), appName, false)
				.Enrich.WithProperty(StringLookup.LookupString(735350093), fileVersion, false)
				.Enrich.WithProperty(StringLookup.LookupString(735350103), processName, false)
				.Enrich.WithProperty(StringLookup.LookupString(735349924), osVersion, false);

			Log.Logger = loggerConfiguration.CreateLogger();

			Log.Information(
				"[Serilog] environment={Environment}, deploymentLayout={DeploymentLayout}",
				GetEnvironmentName(),
				BinaryDeploymentLayout);
		}

		/// <summary>
		/// Remaps the selected tier section into an in-memory configuration; returns the configuration
		/// unchanged when it has no matching tier child.
		/// </summary>
		internal static Microsoft.Extensions.Configuration.IConfiguration BuildConfigurationWithEnvironment(
			Microsoft.Extensions.Configuration.IConfiguration configuration)
		{
			var embeddedTierSection = configuration.GetSection(StringLookup.LookupString(735349804)).GetChildren()
				.FirstOrDefault(section => section.Key.Equals(_selectedTierKey, StringComparison.OrdinalIgnoreCase));
			if (embeddedTierSection == null)
			{
				// Flat/test configurations may already be canonical and have no embedded tier child.
				return configuration;
			}

			var values = configuration.AsEnumerable()
				.Where(kvp => !string.Equals(kvp.Key, "Configuration", StringComparison.OrdinalIgnoreCase))
				.ToDictionary(kvp => kvp.Key, kvp => kvp.Value, StringComparer.OrdinalIgnoreCase);

			var userId = StringLookup.LookupString(735349814);
			if (string.IsNullOrEmpty(userId))
			{
				var keysToRemove = values.Keys
					.Where(key => key.EndsWith(StringLookup.LookupString(735349871), StringComparison.OrdinalIgnoreCase))
					.ToList();
				foreach (var key in keysToRemove)
				{
					values.Remove(key);
				}
			}
			else
			{
				values[embeddedTierSection.Path + StringLookup.LookupString(735349871)] = userId;
			}

			return new ConfigurationBuilder()
				.AddInMemoryCollection(values)
				.Build();
		}

		/// <summary>Tier name logged at startup.</summary>
		internal static string GetEnvironmentName() => BinarySelectProgramTier;

		private static void SetEnvironmentName(string environmentName)
		{
			BinarySelectProgramTier = environmentName;
		}

		/// <summary>
		/// Resolves the program tier from the environment override or the assembly's Configuration metadata,
		/// recording its source in <see cref="BinaryDeploymentLayout"/>.
		/// </summary>
		private static string ResolveProgramTier()
		{
			string? environmentTier = Environment.GetEnvironmentVariable(StringLookup.LookupString(735349884));
			if (!string.IsNullOrWhiteSpace(environmentTier))
			{
				BinaryDeploymentLayout = StringLookup.LookupString(735349884);
				return environmentTier.Trim().ToLowerInvariant();
			}

			string? embeddedTier = Assembly.GetExecutingAssembly().GetCustomAttributes<AssemblyMetadataAttribute>()
				.FirstOrDefault(attribute => attribute.Key == "Configuration")?.Value;
			if (!string.IsNullOrWhiteSpace(embeddedTier))
			{
				BinaryDeploymentLayout = StringLookup.LookupString(735349850);
				return embeddedTier.Trim().ToLowerInvariant();
			}

			BinaryDeploymentLayout = StringLookup.LookupString(735536327);
			return StringLookup.LookupString(735378137);
		}

		/// <summary>
		/// Resolves the program tier and builds the application configuration from the base settings file
		/// and the tier settings file, falling back when the tier file is missing.
		/// </summary>
		private static void InitializeWorldDependencies()
		{
			string selectedTier = ResolveProgramTier();
			string _programTier = selectedTier;

			string binDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
			if (!File.Exists(Path.Combine(binDir, StringLookup.LookupString(735349846) + selectedTier + StringLookup.LookupString(735472165))))
			{
				BinaryDeploymentLayout = BinaryDeploymentLayout + StringLookup.LookupString(735350715) + selectedTier + StringLookup.LookupString(735350659);
				selectedTier = StringLookup.LookupString(735378137);
			}

			if (!File.Exists(Path.Combine(binDir, StringLookup.LookupString(735349846) + selectedTier + StringLookup.LookupString(735472165))))
			{
				BinaryDeploymentLayout += StringLookup.LookupString(735350679);
				selectedTier = StringLookup.LookupString(735350750);
			}

			var aggregateConfigurationBuilder = new Microsoft.Extensions.Configuration.ConfigurationBuilder()
				.SetBasePath(binDir)
				.AddJsonFile(StringLookup.LookupString(735350571), optional: false);
			if (selectedTier != StringLookup.LookupString(735350750))
			{
				aggregateConfigurationBuilder.AddJsonFile(StringLookup.LookupString(735349846) + selectedTier + StringLookup.LookupString(735472165), optional: false);
			}

			_configuration = aggregateConfigurationBuilder.Build();
			SetEnvironmentName(selectedTier);
			_selectedTierKey = _programTier;
			_hasSelectedTier = true;
			ConfigureAiFeatureLicensing();
		}

		/// <summary>
		/// Configures the API environment and logs the Assistant host targets, applying developer
		/// environment overrides and the registry override when present.
		/// </summary>
		private static void LogDesignerAssistantHostConfiguration()
		{
			const bool isDebug =
#if DEBUG
				true;
#else
				false;
#endif

			Microsoft.Extensions.Configuration.IConfiguration? configuration = _configuration;
			string? identityBase = configuration?[StringLookup.LookupString(735350588)];
			string? developerBase = DeveloperEnvironmentOverride.Apply(Environment.GetEnvironmentVariable(StringLookup.LookupString(735350556)), isDebug);
			string? developerProxyBase = DeveloperEnvironmentOverride.Apply(Environment.GetEnvironmentVariable(StringLookup.LookupString(735350602)), isDebug);
			AlriMexApiSettings.ConfigureEnvironment(isDebug, ApiHostEnvironmentLogic.EnvironmentForApi(_selectedTierKey, _hasSelectedTier), developerBase, identityBase);
			ApiHostEnvironmentLogic.Result processApi = AlriMexApiSettings.ResolveForBuild();
			string? processIdentity = null;
			string? processProxy = null;
			try
			{
				string proxyUrl = AssistantProxyUrl.Resolve(configuration?[StringLookup.LookupString(735350445)], configuration?[StringLookup.LookupString(735350410)]);
				bool useOverride = string.Equals(configuration?[StringLookup.LookupString(735350508)], StringLookup.LookupString(735535533), StringComparison.OrdinalIgnoreCase);
				AssistantEnvironmentOverride.Result overrideResult = AssistantEnvironmentOverride.Resolve(
					DesignerIdentityLogic.NormalizeBaseUrl(identityBase),
					proxyUrl,
					AssistantEnvironmentOverride.ReadValueFromRegistry(out bool _),
					useOverride);
				processIdentity = string.IsNullOrWhiteSpace(developerBase) ? overrideResult.IdentityBaseUrl : developerBase;
				processProxy = string.IsNullOrWhiteSpace(developerProxyBase) ? overrideResult.ProxyBaseUrl : developerProxyBase;
			}
			catch (Exception ex)
			{
				Log.Warning(ex, StringLookup.LookupString(735350517));
			}

			Log.Information(StringLookup.LookupString(735350278), ApiHostEnvironmentLogic.StartupLine(
				isDebug,
				GetEnvironmentName(),
				processApi,
				processIdentity,
				processProxy));
			// The assistant signs in and reaches its service at the addresses worked out above.
			AssistantIdentity.Configure(processIdentity, true, string.Empty, LicenseStatusHelper.GetLicenseCode);
			AssistantEngineHost.ProxyUrl = processProxy;
		}

		/// <summary>
		/// Provides the AI-feature license ceiling from configuration. Falls back to
		/// the consumer's compiled default when absent.
		/// </summary>
		private static void ConfigureAiFeatureLicensing()
		{
			var section = _configuration?.GetSection(StringLookup.LookupString(735350378));
			string? raw = section == null ? null : section[StringLookup.LookupString(735350394)];
			SytaRa.Licensing.AiFeatureLicense.Configure(ParseOptionalDouble(raw));
		}

		/// <summary>
		/// Parses a number with an invariant culture; returns null when it cannot be parsed.
		/// </summary>
		internal static double? ParseOptionalDouble(string? raw)
		{
			return double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double limit)
				? limit
				: null;
		}

		/// <summary>
		/// Wires assembly resolution and AppDomain / dispatcher unhandled exception logging.
		/// </summary>
		private void InitializeWpfHelpers()
		{
			StartupDiagnostics.Log("[JALNENEX] InitializeWpfHelpers() entered - creating WPF Application early...");
			AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
			AppDomain.CurrentDomain.UnhandledException += (_, args) =>
			{
				if (args.ExceptionObject is Exception ex)
				{
					LogWithAggregation(ex, "AppDomain unhandled");
				}
			};

			Dispatcher dispatcher = System.Windows.Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
			dispatcher.UnhandledException += (_, args) =>
			{
				LogWithAggregation(args.Exception, "Dispatcher unhandled");
			};
			// Also wire the application dispatcher when it differs from the current one.
			if (System.Windows.Application.Current != null && System.Windows.Application.Current.Dispatcher != dispatcher)
			{
				System.Windows.Application.Current.Dispatcher.UnhandledException += (_, args) =>
				{
					LogWithAggregation(args.Exception, "Host dispatcher unhandled");
				};
			}
		}

		/// <summary>
		/// Logs with deduplication to prevent flooding with repeated exceptions.
		/// </summary>
		private static void LogWithAggregation(Exception ex, string context)
		{
			// Create signature from type, message and throwing method.
			string signature = $"{ex.GetType().FullName}|{ex.Message}|{ex.TargetSite?.DeclaringType?.FullName}|{ex.TargetSite?.Name}";
			long count = _exceptionCounts.AddOrUpdate(signature, 1, (key, oldValue) => oldValue + 1);

			// Log first 3 occurrences, then at every power of ten
			if (count <= 3)
			{
				Log.Error(ex, StringLookup.LookupString(735350351) + (count == 3 ? " (suppressing further identical exceptions)" : string.Empty), context, ex.Message);
				return;
			}

			for (long threshold = 10; threshold <= count; threshold *= 10)
			{
				if (threshold == count)
				{
					Log.Error(StringLookup.LookupString(735351244), context, ex.Message, count);
					return;
				}
			}
		}

		/// <summary>
		/// Initializes UI helpers and the Telerik theme.
		/// </summary>
		private void InitializeUIHelpers()
		{
			global::jalnenex.master.Classes.ThemeHelper.EnsureApplicationExists();
			StyleManager.ApplicationTheme = new GreenTheme();
		}

		/// <summary>
		/// Initializes Telerik licensing. Required for Telerik components to function.
		/// </summary>
		private void InitializeTelerikLicensing()
		{
			var evidenceAttribute = typeof(Initialization).Assembly.GetCustomAttribute<Telerik.Licensing.EvidenceAttribute>();
			string key = evidenceAttribute?.Value;
			if (string.IsNullOrEmpty(key))
			{
				// Use default/bundled key if no attribute found
				key = StringLookup.LookupString(735351137);
			}

			if (!string.IsNullOrEmpty(key))
			{
				try
				{
					Telerik.Licensing.TelerikLicensing.Register(key);
				}
				catch (Exception ex)
				{
					// Ignore registration errors at startup.
					Log.Warning(ex, StringLookup.LookupString(735351531));
				}
			}

			// Validate license status and log the outcome
			try
			{
				var licenseStatus = Telerik.Licensing.TelerikLicensing.License(typeof(Telerik.Windows.Controls.RadWindow).Assembly);
				if (licenseStatus.IsLicenseValid)
				{
					Log.Information("[JALNENEX] Telerik UI license valid: {Type} expires {Expiration}", licenseStatus.LicenseType, licenseStatus.Expiration);
				}
				else if (string.IsNullOrEmpty(key))
				{
					Log.Warning(StringLookup.LookupString(735351398));
				}
				else
				{
					Log.Warning("[JALNENEX] Telerik UI license not valid (watermark mode): {Type} expires {Expiration}", licenseStatus.LicenseType, licenseStatus.Expiration);
				}
			}
			catch (Exception ex)
			{
				Log.Warning(ex, StringLookup.LookupString(735351899));
			}
		}

		/// <summary>
		/// Disables Telerik UI Automation.
		/// </summary>
		private void DisableWpfAutomation()
		{
			AutomationManager.AutomationMode = AutomationMode.Disabled;
		}

		/// <summary>
		/// Initializes Entity Framework extensions with license key.
		/// </summary>
		private void InitializeEntityFrameworkExtensions()
		{
			Z.EntityFramework.Extensions.LicenseManager.AddLicense(StringLookup.LookupString(735352708), StringLookup.LookupString(735352802));
		}

		/// <summary>
		/// Loads JALNENEX application settings from configuration.
		/// </summary>
		private void LoadApplicationSettings()
		{
			zalrora.Settings.ApplicationSettings.LoadCurrentSettings();
		}

		/// <summary>
		/// Validates the JALNENEX license.
		/// If the license is invalid or expired, shows activation window.
		/// On an unexpected error, logs it and terminates the process.
		/// </summary>
		private void ValidateLicense()
		{
			try
			{
				StartupDiagnostics.Log("[JALNENEX] Initializing license status helper...");
				// Ensure license helper is initialized
				bool initResult = LicenseStatusHelper.EnsureInitialized();
				StartupDiagnostics.Log("[JALNENEX] License helper initialized: " + (initResult ? "SUCCESS" : "FAILED"));
				if (!initResult && LicenseStatusHelper.InitializationException != null)
				{
					StartupDiagnostics.Log("[JALNENEX] License initialization error: " + LicenseStatusHelper.InitializationException.Message);
				}

				StartupDiagnostics.Log("[JALNENEX] Validating license...");
				// Check if license is valid using V2 validation
				bool licenseValid = LicenseStatusHelper.ValidateLicenseV2(true);

				if (!licenseValid)
				{
					StartupDiagnostics.Log("[JALNENEX] License validation failed - showing activation window");
					// Show activation window
					ShowActivationWindow();
				}
				else
				{
					Log.Information("[JALNENEX] License validation succeeded");
				}

				try
				{
					string email = LicenseStatusHelper.ClientLicense?.CurrentLicense()?.Owner()?.Email ?? StringLookup.LookupString(735350027);
					Log.Logger = Log.Logger.ForContext(StringLookup.LookupString(735350021), email, false);
					StartupDiagnostics.Log(StringLookup.LookupString(735352551) + email);
				}
				catch (Exception logEx)
				{
					StartupDiagnostics.Log(StringLookup.LookupString(735352530) + logEx.Message);
				}
			}
			catch (Exception ex)
			{
				StartupDiagnostics.Log("[JALNENEX] License validation EXCEPTION: " + ex.GetType().Name + " - " + ex.Message);
				ShowExceptionMessage(ex);
			}
		}

		/// <summary>
		/// Shows the activation window and retries validation until successful.
		/// If the user cancels the retry, shuts down the application.
		/// </summary>
		private void ShowActivationWindow()
		{
			do
			{
				var activationWindow = new Licensing.ActivationWindow();
				activationWindow.ShowDialog();
			} while (!LicenseStatusHelper.ValidateLicenseV2(false) && ShowRetryActivationNotification());
		}

		/// <summary>
		/// Shows notification asking user if they want to retry activation.
		/// @return True if user wants to retry; false after shutting down when the user cancels.
		/// </summary>
		private bool ShowRetryActivationNotification()
		{
			MessageBoxResult result = zalrora.Helpers.WindowHelper.ShowMessageBox(
				StringLookup.LookupString(735517071),
				StringLookup.LookupString(735516944),
				MessageBoxButton.OKCancel,
				MessageBoxImage.Error,
				MessageBoxResult.OK);

			if (result == MessageBoxResult.Cancel)
			{
				ShutdownWithLicenseError();
				return false;
			}

			return true;
		}

		/// <summary>
		/// Shuts down the application due to license error.
		/// Shows message and terminates the process.
		/// </summary>
		private void ShutdownWithLicenseError()
		{
			zalrora.Helpers.WindowHelper.ShowMessageBox(
				StringLookup.LookupString(735352441),
				StringLookup.LookupString(735516944),
				MessageBoxButton.OK,
				MessageBoxImage.Error);

			Process.GetCurrentProcess().Kill();
		}

		/// <summary>
		/// Logs the exception, shows a license error message and terminates the process.
		/// </summary>
		private void ShowExceptionMessage(Exception ex)
		{
			ErrorLogger.LogException(ex, string.Empty, StringLookup.LookupString(735353252), StringLookup.LookupString(735377491), 768);
			zalrora.Helpers.WindowHelper.ShowMessageBox(
				StringLookup.LookupString(735352441),
				StringLookup.LookupString(735516944),
				MessageBoxButton.OK,
				MessageBoxImage.Error);

			Process.GetCurrentProcess().Kill();
		}

		/// <summary>
		/// Checks for application updates by launching the updater if one is installed.
		/// </summary>
		private void CheckForApplicationUpdates()
		{
			// Locate an installed updater.
			string? martinCostelloUpdaterPath = UpdaterLocator.Resolve(out IReadOnlyList<string> checkedLocations);
			if (martinCostelloUpdaterPath is null)
			{
				Log.Warning("Updater not found in any known location: registry path '{RegistryKey}', tried {CheckedLocations}",
					UpdaterLocator.RegistryKey, checkedLocations);
				return;
			}
			LaunchUpdaterProcess(martinCostelloUpdaterPath);
		}

		/// <summary>
		/// Launches the updater process to check for available updates.
		/// </summary>
		private void LaunchUpdaterProcess(string martinCostelloUpdaterPath)
		{
			// Command line argument to trigger update check
			string commandLineArguments = StringLookup.LookupString(735353140);

			// Configure process start info
			var processStartInfo = new ProcessStartInfo(martinCostelloUpdaterPath)
			{
				Arguments = commandLineArguments,
				UseShellExecute = true
			};

			// Start the updater process
			var updaterProcess = new Process { StartInfo = processStartInfo };
			updaterProcess.Start();
		}

		/// <summary>
		/// Initializes the preferences and the unit settings.
		/// </summary>
		private void InitializeSettings()
		{
			global::ProjectDocumentHandler.InitializePreferences();
			global::ProjectDocumentHandler.InitializeUnitSettings();
		}

		/// <summary>
		/// Shows the main palette, schedules the startup palette placement and initializes the working database.
		/// </summary>
		private void CreateOrShowPaletteWithStartupDockingFix()
		{
			PalleteHelper.CreateOrShowPalette(0);
			RegisterStartupPalettePlacement();
			InitializeWorkingDatabase();
		}

		/// <summary>
		/// Registers a one-time idle handler that applies the startup palette placement when required.
		/// </summary>
		private void RegisterStartupPalettePlacement()
		{
			int placementVersion;
			try
			{
				placementVersion = SytaRa.RegistrySettings.RegistrySettings.PalettePlacementVersion;
			}
			catch (Exception ex)
			{
				ErrorLogger.LogException(ex, StringLookup.LookupString(735353094), StringLookup.LookupString(735377522), StringLookup.LookupString(735377491), 881);
				return;
			}

			bool managesOwnPlacement = PalleteHelper.ManagesOwnPlacement;
			bool shouldRegisterPlacement = managesOwnPlacement ? placementVersion < 2 : placementVersion == 0;
			if (!managesOwnPlacement && !shouldRegisterPlacement)
			{
				return;
			}

			EventHandler? idleHandler = null;
			idleHandler = (sender, args) => OnStartupPaletteIdle(idleHandler, shouldRegisterPlacement, managesOwnPlacement);
			Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += idleHandler;
			StartupDiagnostics.Log(StringLookup.LookupString(735353207));
		}

		/// <summary>
		/// Validates the working database, applies the context timeout and cleans up orphaned database engines.
		/// </summary>
		private void InitializeWorkingDatabase()
		{
			WorkingDbDataSourceHelper.ValidateWorkingDatabase(false);
			using (var workingContext = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(PathHelper.DefaultWorkingDatabaseName)))
			{
				DatabaseTimeoutConfig.SetContextTimeout(workingContext, TimeoutType.Interactive);
			}

			DataSourceHelper.CleanupOrphanedDbEngines(GetDataRecoveryMode());
		}

		/// <summary>
		/// Gets the recovery mode for data recovery operations.
		/// </summary>
		internal static DataRecoveryMode GetDataRecoveryMode()
		{
			return DataRecoveryMode.None;
		}

		/// <summary>
		/// @brief Configures ServiceLocator services and registers the global cache interceptor.
		/// </summary>
		private void RegisterFeatures()
		{
			StartupDiagnostics.Log("[JALNENEX] RegisterFeatures() called");
			Log.Information("[JALNENEX] RegisterFeatures() second Serilog entry");
			StartupDiagnostics.Log("[JALNENEX] About to call ServiceLocator.ConfigureServices()");

			ServiceLocator.ConfigureServices(services =>
			{
				StartupDiagnostics.Log("[JALNENEX] ConfigureServices lambda invoked");
			});

			StartupDiagnostics.Log("[JALNENEX] ServiceLocator.ConfigureServices() completed");
			StartupDiagnostics.Log("[JALNENEX] Registering global cache interceptor...");
			CacheInterceptorProvider.RegisterGlobalInterceptor();
			StartupDiagnostics.Log("[JALNENEX] Global cache interceptor registered successfully");
			Log.Information("[JALNENEX] FireCAD Critical Path Logger Test - If this appears, the qualify service is ready for debugging");
			Log.Information("[JALNENEX] FireCAD License Debug Logger Test - If this appears, the license validation service is ready for debugging");
			Log.Information("[JALNENEX] FireCAD License Validation Debug Logger Test - If this appears, the license validation service is ready for debugging");
			Log.Information("[JALNENEX] Verification Success Debug Logger Test - If this appears, the verification service is ready for debugging");
			Log.Information("[JALNENEX] AILicensing Debug Logger Test - If this appears, the AI service is ready for debugging");
			Log.Information("[JALNENEX] AIFlowGraph Debug Logger Test - If this appears, the AI service is ready for debugging");
			StartupDiagnostics.Log(StringLookup.LookupString(735354331));
		}

		/// <summary>
		/// @brief Event handler that resolves assemblies that the runtime cannot find on its own.
		/// Looks in loaded assemblies, the plugin folder, the application folder and, for framework assemblies, the runtime directory.
		/// </summary>
		private Assembly? OnAssemblyResolve(object sender, ResolveEventArgs args)
		{
			try
			{
				string assName = args.Name.Split(',')[0] + StringLookup.LookupString(735354119);
				var appDir = AppDomain.CurrentDomain.BaseDirectory;
				var edgeBin = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
				var assembly = SytaRa.Utils.LoadedAssemblyMatch.Find(
					AppDomain.CurrentDomain.GetAssemblies(),
					args.Name,
					new[] { string.IsNullOrEmpty(edgeBin) ? string.Empty : Path.Combine(edgeBin, assName), Path.Combine(appDir ?? string.Empty, assName) });

				if (assembly != null)
				{
					Log.Information("[JALNENEX] Resolved assembly from loaded assemblies: {AssemblyName} from {Location}",
						args.Name, string.IsNullOrEmpty(assembly.Location) ? StringLookup.LookupString(735354030) : assembly.Location);
					return assembly;
				}

				// Check if file exists and load it with LoadFile.
				if (!string.IsNullOrEmpty(edgeBin))
				{
					var edgeBinPath = Path.Combine(edgeBin, assName);
					if (File.Exists(edgeBinPath))
					{
						return Assembly.LoadFile(edgeBinPath);
					}
				}

				var appDirPath = Path.Combine(appDir ?? string.Empty, assName);
				if (File.Exists(appDirPath))
				{
					return Assembly.LoadFile(appDirPath);
				}

				// Framework assemblies: fall back to a candidate in the runtime directory.
				var requestedAssemblyName = new AssemblyName(args.Name);
				if (SytaRa.Utils.FrameworkAssemblyProbe.IsFrameworkAssembly(requestedAssemblyName))
				{
					var runtimeDir = RuntimeEnvironment.GetRuntimeDirectory();
					var fallbackPath = SytaRa.Utils.FrameworkAssemblyProbe.FindCandidate(
						assName, runtimeDir, Environment.Version.Major);

					Log.Warning("[JALNENEX] Framework assembly {AssemblyName} not loadable from standard paths (AppDomain={BaseDir}, RuntimeEnv={RuntimeDir}, Requesting={Requesting}). Falling back to runtime directory: {FallbackPath}",
						args.Name, RuntimeInformation.FrameworkDescription, runtimeDir, args.RequestingAssembly?.FullName ?? "<unknown>", fallbackPath ?? "<none>");

					// Never substitute an assembly older than the requested version.
					var requestedVersion = requestedAssemblyName.Version;
					if (fallbackPath != null
						&& requestedVersion != null
						&& AssemblyName.GetAssemblyName(fallbackPath).Version < requestedVersion)
					{
						Log.Warning(StringLookup.LookupString(735353957), fallbackPath, requestedVersion);
						fallbackPath = null;
					}

					if (fallbackPath != null)
					{
						var fallbackAssembly = Assembly.LoadFile(fallbackPath);
						Log.Warning("[JALNENEX] Loaded framework assembly {AssemblyName} from runtime directory: {FallbackPath}",
							args.Name, fallbackAssembly.Location);
						return fallbackAssembly;
					}
				}
			}
			catch (Exception ex)
			{
				Log.Error(ex, "[JALNENEX] Assembly resolution failed for {AssemblyName}: {Message}", args.Name, ex.Message);
			}

			return null;
		}

		/// <summary>
		/// @brief Shows news notifications at startup when enabled in configuration.
		/// </summary>
		private async void ShowNewsAtStartup()
		{
			try
			{
				// Check if auto-show is enabled in configuration (default is true)
				bool autoShowNews = Microsoft.Extensions.Configuration.ConfigurationBinder.GetValue<bool>(_configuration, StringLookup.LookupString(735378384), true);
				if (!autoShowNews)
				{
					Log.Debug(StringLookup.LookupString(735378239));
					return;
				}

				var newsService = global::SytaRa.DependencyInjection.ServiceLocator.GetService<SytaRa.Services.IFireCADNewsService>();
				if (newsService == null)
				{
					Log.Warning(StringLookup.LookupString(735378104));
					return;
				}

				// Set window creation and stacking reset factories
				newsService.SetNewsWindowFactory(NewsWindowFactory.CreateNewsWindow);
				newsService.SetStackingResetDelegate(NewsWindowFactory.ResetStackingPosition);

				// Get stacking offset from configuration
				int stackingOffset = Microsoft.Extensions.Configuration.ConfigurationBinder.GetValue<int>(_configuration, StringLookup.LookupString(735378284), 3);

				// Show news notifications
				await newsService.ShowNewsNotificationsAsync(stackingOffset);
				Log.Information(StringLookup.LookupString(735378248));
			}
			catch (Exception ex)
			{
				// Log error but don't throw - news is not critical for plugin functionality
				Log.Error(ex, StringLookup.LookupString(735378079));
			}
		}

		public void Terminate()
		{
			try
			{
				AssistantEngineHost.Shutdown();
			}
			catch (System.Exception ex)
			{
				Serilog.Log.Warning(ex, StringLookup.LookupString(735354657), ex.Message);
			}

			try
			{
				BelveTix.DependencyInjection.ServiceLocator.Dispose();
			}
			catch (Exception ex)
			{
				Log.Error(ex, StringLookup.LookupString(735354733), ex.Message);
				throw;
			}

			// Release floating license.
			try
			{
				var license = LicenseStatusHelper.ClientLicense?.CurrentLicense();
				if (license != null && license.IsFloating())
				{
					license.Release(false);
				}
			}
			catch (Exception ex)
			{
				Log.Error(ex, StringLookup.LookupString(735354718), ex.Message);
				throw;
			}

			MartinCostello.SqlLocalDb.SqlLocalDbApi sqlLocalDbApi = new MartinCostello.SqlLocalDb.SqlLocalDbApi();
			try
			{
				zalrora.Settings.ApplicationSettings.SaveCurrentSettings();

				// Stop the JALNENEX LocalDB instance on plugin unload
				sqlLocalDbApi.StopInstance(PathHelper.LocalInstanceName, MartinCostello.SqlLocalDb.StopInstanceOptions.KillProcess, TimeSpan.FromSeconds(10));
				sqlLocalDbApi.DeleteInstance(PathHelper.LocalInstanceName, true);

				File.Delete(PathHelper.WorkingProjectDataFolder + StringLookup.LookupString(735354504) + PathHelper.DefaultWorkingDatabaseName);
				File.Delete(PathHelper.WorkingProjectDataFolder + StringLookup.LookupString(735354504) + PathHelper.DefaultWorkingDatabaseLogName);
			}
			catch (Exception ex)
			{
				Log.Error(ex, StringLookup.LookupString(735354496), ex.Message);
			}
			finally
			{
				sqlLocalDbApi?.Dispose();
			}

			Log.Information(StringLookup.LookupString(735354612));
			Log.CloseAndFlush();
		}
	}
}
