using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AlriMex.Assistant.Contract;
using AlriMex.Assistant.Engine;
using Autodesk.AutoCAD.ApplicationServices.Core;
using BelveTix.DesignAssistant.Services;
using CircuitTools.Commands.Resources;
using CircuitTools.Project;
using CircuitTools.WPF_Controls;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using SytaRa.Assistant.History;
using SytaRa.Licensing;
using zalrora.UI;

namespace CircuitTools
{
	/// <summary>
	/// Hosts the design assistant: starts its engine (which starts the in-process MCP tools) with
	/// the plug-in's host tools, keeps the conversation history of the open project, and routes
	/// project changes and the palette title to the assistant palette.
	/// </summary>
	internal static class AssistantEngineHost
	{
		private static readonly SemaphoreSlim EngineGate = new SemaphoreSlim(1, 1);
		private static readonly ProjectScopeCache Scopes = new ProjectScopeCache();
		private static IAssistantEngine _engine;
		private static string _routedProject;

		/// <summary>The assistant service's address the start worked out (sign-in and proxy).</summary>
		internal static string ProxyUrl { get; set; }

		/// <summary>The conversation history of the open project.</summary>
		internal static HistoryService Turns { get; } = new HistoryService(new LocalConversationStore(), CurrentScope);

		private static ProjectScope CurrentScope()
		{
			string path = zalrora.Runtime.Project.LocalProjectFilePath;
			return Scopes.Get(path, p => new ProjectScope(ConversationHistoryLogic.ProjectKey(null, p), Path.GetFileNameWithoutExtension(p)));
		}

		/// <summary>The hooks the chat page calls: the engine, the history, the project name and the account.</summary>
		internal static AssistantPaletteHooks ReadStoredFlavorPreference()
		{
			_routedProject = zalrora.Runtime.Project.LocalProjectFilePath;
			return new AssistantPaletteHooks
			{
				EngineProvider = GetEngineAsync,
				History = Turns,
				ProjectName = ReadStoredProjectName,
				Account = AssistantIdentity.ViewAsync,
				SignIn = (cancellationToken, browserOpened) => AssistantIdentity.SignInAsync(LicenseStatusHelper.GetLicenseCode(), cancellationToken, browserOpened),
				AcceptTerms = AssistantIdentity.AcceptTermsAsync,
				SignOut = AssistantIdentity.SignOutAsync,
				FeedbackAvailable = () => AssistantIdentity.IsSignedIn,
			};
		}

		/// <summary>The open project's name, or an empty string when none is open.</summary>
		internal static string ReadStoredProjectName()
		{
			return zalrora.Runtime.Project.CurrentProjectName ?? string.Empty;
		}

		/// <summary>Starts the engine once, with the plug-in's host tools and the open project.</summary>
		private static async Task<IAssistantEngine> GetEngineAsync(CancellationToken cancellationToken)
		{
			await EngineGate.WaitAsync(cancellationToken).ConfigureAwait(false);
			try
			{
				if (_engine != null)
					return _engine;
				// Only a feature the licence has been checked for is handed on; without it the
				// tools' own licence gate checks the key.
				bool aiReview = LicenseStatusHelper.ValidateAiReviewFeatureExpiration();
				var engine = new AnthropicMessageEngine();
				var dispatcher = System.Windows.Application.Current.Dispatcher;
				await engine.StartAsync(new AssistantEngineOptions
				{
					ApiKey = AssistantOwnKey.Load().Key,
					AssistantBaseUrl = ProxyUrl,
					CredentialProvider = AssistantIdentity.AccessTokenAsync,
					LicenseKey = LicenseStatusHelper.GetLicenseCode(),
					HostLicenseFeature = aiReview ? LicenseStatusHelper.AiReviewFeature : null,
					ProjectConnectionString = ProjectConnectionString(),
					HostTools = AssistantSheetTools.EnumerateHostTools().Select(tool => OnCadThread(tool, dispatcher)).ToList(),
					// The engine's log, the host tools it leaves out included, goes to the plug-in's; the levels share their numbers.
					LogSink = (level, category, message, exception) => Log.Write((Serilog.Events.LogEventLevel)level, exception, "{Category}: {Message}", category, message),
				}, cancellationToken).ConfigureAwait(false);
				_engine = engine;
				return engine;
			}
			finally
			{
				EngineGate.Release();
			}
		}

		/// <summary>The host tool with each call run on the CAD UI dispatcher, where the CAD API may be used.</summary>
		private static AssistantHostTool OnCadThread(AssistantHostTool tool, System.Windows.Threading.Dispatcher dispatcher) => new()
		{
			Name = tool.Name,
			Description = tool.Description,
			InputSchema = tool.InputSchema,
			InvokeAsync = (args, cancellationToken) => dispatcher.InvokeAsync(() => tool.InvokeAsync(args, cancellationToken),
				System.Windows.Threading.DispatcherPriority.Normal, cancellationToken).Task.Unwrap(),
		};

		private static string ProjectConnectionString()
		{
			if (zalrora.Runtime.Project.LocalProjectFilePath == null)
				return null;
			using var model = new jalnenex.workingdb.WorkingDbModel(jalnenex.projectdb.WorkingDataHelper.CreateWorkingConnectionOptions(AlriMex.Infrastructure.Database.PathHelper.DefaultWorkingDatabaseName));
			return Microsoft.EntityFrameworkCore.RelationalDatabaseFacadeExtensions.GetConnectionString(model.Database);
		}

		/// <summary>The Design Assistant counts as visible only while the palette and its page are shown.</summary>
		internal static bool DesignAssistantVisibleNow(bool paletteVisible, bool precheckVisible)
		{
			return paletteVisible && precheckVisible;
		}

		/// <summary>Titles the assistant palette after the drawer's page while the Design Assistant is shown.</summary>
		internal static void ApplyPaletteTitle(bool designAssistantVisible)
		{
			var paletteSet = PalleteHelper.AssistantPaletteSet;
			if (paletteSet == null)
				return;
			string drawerTitle = PalleteHelper.AssistantDrawer?.PaletteTitle;
			paletteSet.Name = designAssistantVisible && !string.IsNullOrWhiteSpace(drawerTitle)
				? drawerTitle
				: CommandString.FireCAD_AI_Assistant;
		}

		/// <summary>Titles the assistant palette from its current state.</summary>
		internal static void RefreshAssistantTitle()
		{
			var drawer = PalleteHelper.AssistantDrawer;
			var paletteSet = PalleteHelper.AssistantPaletteSet;
			if (drawer == null || paletteSet == null)
				return;
			ApplyPaletteTitle(DesignAssistantVisibleNow(paletteSet.Visible, drawer.Precheck != null && drawer.PrecheckVisible));
		}

		/// <summary>Tells the assistant that a project switch begins.</summary>
		internal static void BeginProjectSwitch(string projectName)
		{
			PalleteHelper.OnAssistantProjectLoading(projectName);
		}

		/// <summary>Ends a project switch: the assistant follows the project now open.</summary>
		internal static void EndProjectSwitch()
		{
			RouteProjectChange();
		}

		/// <summary>Starts a new conversation (once a running turn ends) when another project is open and shows its name on the drawer.</summary>
		internal static void RouteProjectChange()
		{
			string project = zalrora.Runtime.Project.LocalProjectFilePath;
			if (!string.Equals(Interlocked.Exchange(ref _routedProject, project), project, StringComparison.OrdinalIgnoreCase)
				&& PalleteHelper.AssistantDrawer is { } drawer)
				drawer.Dispatcher.BeginInvoke(new Action(drawer.RequestNewConversation));
			PalleteHelper.OnAssistantProjectChanged(ReadStoredProjectName());
			RefreshAssistantTitle();
		}

		/// <summary>Registers the active drawing in the open project's working set.</summary>
		internal static void ImportDrawingToWorkingSet()
		{
			var document = Application.DocumentManager.MdiActiveDocument;
			if (document != null && ProjectHelper.LocalProjectFilePath != null)
				ProjectHelper.RegisterDocumentDrawing(document, false);
		}

		/// <summary>Null when the design checks are loaded for a review; otherwise a message for the user.</summary>
		internal static string TryLoadPrechecksAndDynamicDefinitesForReview()
		{
			try
			{
				using var scope = BelveTix.DependencyInjection.ServiceLocator.ServiceProvider.CreateScope();
				var service = scope.ServiceProvider.GetRequiredService<IDesignAssistantService>();
				return service.GetRuleCounts().TryGetValue("Precheck", out int count) && count > 0
					? null
					: "No design checks are available for this project.";
			}
			catch (Exception ex)
			{
				Log.Warning(ex, "Design checks could not be loaded");
				return "The design checks could not be loaded: " + ex.Message;
			}
		}

		/// <summary>Shows a message from the plug-in on the command line.</summary>
		internal static void Notify(string message)
		{
			Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage("\n" + message);
		}

		/// <summary>Stops the engine and its in-process tools.</summary>
		internal static void Shutdown()
		{
			var engine = Interlocked.Exchange(ref _engine, null);
			engine?.DisposeAsync().AsTask().GetAwaiter().GetResult();
		}
	}
}
