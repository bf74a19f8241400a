/*
 * Creates and shows the plugin's three AutoCAD palette sets on demand: the project explorer (tree,
 * devices and circuits tabs), the property grid, and the assistant sidebar. Each set is built
 * once, kept in a static property, and only activated and shown on later calls. While it is built,
 * EventsHelper events are wired to handlers that queue AutoCAD commands, edit the working
 * database, or select and zoom to drawing entities. The assistant drawer's pages are attached or
 * hidden by license checks, and its project notifications are marshalled onto the drawer's
 * dispatcher. The explorer palette's dock side and width, or its floating rectangle, is restored
 * from a semicolon string in the registry and written back at exit. The explorer must exist before
 * any placement is applied, since apply, read and save all do nothing or fail while AcPalletSet is
 * null.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using CircuitTools.Data;
using jalnenex.Dialogs;
using CircuitTools.Project;
using CircuitTools.Commands.Resources;
using jalnenex.workingdb;
using zalrora.UI;
using zalrora.UI.Events;
using zalrora.Helpers;
using Autodesk.AutoCAD.DatabaseServices;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Windows;
using Microsoft.EntityFrameworkCore;
using SytaRa.RegistrySettings;
using SytaRa.Logging;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using jalnenex.Data;

namespace CircuitTools.WPF_Controls
    {
    internal partial class PalleteHelper
        {
        /// <summary>
        /// The explorer palette set, created by CreateOrShowPalette. The Placement region reads,
        /// applies and saves the layout of this set only, and returns null or Failed while it is
        /// null.
        /// </summary>
        internal static PaletteSet AcPalletSet { get; set; }
        /// <summary>
        /// Built on the first CreateOrShowPropertyGridPalette call, which also supplies the grid
        /// control. Later calls reuse the set, so any propertiesGrid argument passed after the
        /// first call is not added.
        /// </summary>
        internal static PaletteSet PropertyGridPaletteSet { get; set; }
        /// <summary>Hosts the assistant sidebar on its own palette.</summary>
        internal static PaletteSet AssistantPaletteSet { get; set; }
        /// <summary>The sidebar drawer shell (Chat and Design Assistant pages).</summary>
        public static AssistantDrawerControl AssistantDrawer { get; private set; }
        /// <summary>The Chat page of the drawer, or null while no drawer exists.</summary>
        internal static AssistantChatControl AssistantControl
            {
            // Null-conditional, so callers get null rather than an exception before
            // EnsureAssistantDrawer has run.
            get { return AssistantDrawer?.Chat; }
            }
        /// <summary>The Design Assistant page of the drawer, or null while none is attached.</summary>
        internal static DesignAssistantControl DesignAssistantControl
            {
            // This can be null even when a drawer exists, until AttachPrecheckIfLicensed creates
            // the page under a valid license.
            get { return AssistantDrawer?.Precheck; }
            }
        /// <summary>
        /// Ensures the (single) assistant palette set exists with the drawer hosted and its
        /// project event wired. Idempotent.
        /// </summary>
        private static AssistantDrawerControl EnsureAssistantDrawer()
            {
            // Both properties are assigned together near the end of this method, so after a
            // successful build they are both set. A build that throws leaves them null, and the
            // next call starts over.
            if (AssistantPaletteSet != null && AssistantDrawer != null)
                return AssistantDrawer;

            // The palette set's identity GUID is parsed from a resource string. new Guid throws
            // FormatException if that string is not in GUID format.
            var paletteSet = new PaletteSet(Commands.Resources.CommandString.FireCAD_AI_Assistant,
                new Guid(Commands.Resources.CommandString.FireCAD_AI_Assistant_ID));
            //Settings like the color scheme, Permit to display the scroll bars
            paletteSet.Style = PaletteSetStyles.ShowPropertiesMenu |
                PaletteSetStyles.ShowCloseButton | PaletteSetStyles.ShowAutoHideButton;
            paletteSet.DockEnabled = DockSides.Left | DockSides.Right;
            // Minimum docked or floating size in pixels: 320 wide and 360 high.
            paletteSet.MinimumSize = new System.Drawing.Size(320, 360);

            // The chat page starts with the stored flavor preference. The drawer then receives the
            // stored project name and the existing turns before the palette is shown, so the first
            // display is already populated.
            AssistantChatControl assistant = new AssistantChatControl(
                AssistantEngineHost.ReadStoredFlavorPreference());
            var drawer = new AssistantDrawerControl(assistant);
            drawer.SetProjectName(AssistantEngineHost.ReadStoredProjectName());
            drawer.LoadHistory(AssistantEngineHost.Turns);

            // Recomputes the palette title from two things: whether the palette set is visible and
            // whether the Design Assistant page is showing. Both event handlers below call it, so
            // the title follows page toggles as well as palette show and hide.
            void ApplyAssistantTitle()
                {
                // Precheck is null when no page has been attached, for example without a license.
                // The short-circuit avoids reading PrecheckVisible for a missing page.
                bool precheckVisible = drawer.Precheck != null && drawer.PrecheckVisible;
                AssistantEngineHost.ApplyPaletteTitle(
                    AssistantEngineHost.DesignAssistantVisibleNow(paletteSet.Visible, precheckVisible));
                }

            // The drawer reports page switches that change the title.
            drawer.PaletteTitleChanged += (_, __) => ApplyAssistantTitle();
            // The palette reports show, hide and similar state changes.
            paletteSet.StateChanged += (s, e) => ApplyAssistantTitle();
            // The drawer is the only visual in this palette set.
            paletteSet.AddVisual(Commands.Resources.CommandString.FireCAD_AI_Assistant,
                drawer);
            paletteSet.RecalculateDockSiteLayout();
            // The statics are set only after the palette is fully built, so other members never
            // see a half-configured drawer.
            AssistantPaletteSet = paletteSet;
            AssistantDrawer = drawer;

            // Sets the title once right away instead of waiting for either event above.
            AssistantEngineHost.RefreshAssistantTitle();

            // Removing the handler before adding it keeps exactly one subscription, even if the
            // drawer is rebuilt later.
            EventsHelper.ProjectStatusChangeEvent -= OnProjectStatusChangeForAssistant;
            EventsHelper.ProjectStatusChangeEvent += OnProjectStatusChangeForAssistant;
            return AssistantDrawer;
            }

        /// <summary>Routes the project status change to the assistant.</summary>
        private static void OnProjectStatusChangeForAssistant(string projectPath)
            {
            // Exceptions are logged here and not rethrown. A throwing handler would otherwise
            // propagate into the code that raised ProjectStatusChangeEvent and skip any
            // subscribers after this one.
            try
                {
                AssistantEngineHost.RouteProjectChange();
                }
            catch (Exception ex)
                {
                ErrorLogger.LogException(ex, "PalleteHelper", "OnProjectStatusChangeForAssistant",
                    "ExceptionHandling.IncidentLoggedError");
                }
            }

        /// <summary>Routes an already-resolved project name to the drawer on the UI thread.</summary>
        internal static void OnAssistantProjectChanged(string name)
            {
            // Takes a local copy so the null check and the queued lambda both use the same drawer
            // instance.
            var drawer = AssistantDrawer;
            if (drawer == null)
                return;
            // On the UI thread, the drawer is updated synchronously. From any other thread,
            // BeginInvoke queues the call and returns at once, so the caller continues before the
            // drawer has changed.
            if (drawer.Dispatcher.CheckAccess())
                drawer.OnProjectChanged(name);
            else
                drawer.Dispatcher.BeginInvoke(() => drawer.OnProjectChanged(name));
            }

        /// <summary>Notifies the drawer that a project switch begins, on the UI thread.</summary>
        internal static void OnAssistantProjectLoading(string projectName)
            {
            // Uses the same pattern as OnAssistantProjectChanged. When no drawer has been built
            // yet, the notification is dropped rather than stored.
            var drawer = AssistantDrawer;
            if (drawer == null)
                return;
            if (drawer.Dispatcher.CheckAccess())
                drawer.OnProjectLoading(projectName);
            else
                drawer.Dispatcher.BeginInvoke(() => drawer.OnProjectLoading(projectName));
            }

        /// <summary>Attaches the Design Assistant page to the drawer when the AI review feature is
        /// licensed; otherwise hides the page and returns null.</summary>
        private static DesignAssistantControl AttachPrecheckIfLicensed(
            AssistantDrawerControl drawer, string drawingName)
            {
            // When the AI review feature check fails, any existing page is hidden and null is
            // returned. Callers treat null as "Design Assistant disabled".
            if (!SytaRa.Licensing.LicenseStatusHelper.ValidateAiReviewFeatureExpiration())
                {
                drawer.HidePrecheck();
                return null;
                }

            // The page is created once per drawer. Later calls reuse it and update the drawing
            // name only when a non-null name is passed, so a null name keeps the previous one.
            if (drawer.Precheck == null)
                {
                var precheck = new zalrora.UI.DesignAssistantControl(drawingName);
                drawer.AttachPrecheck(precheck);
                }
            else if (drawingName != null)
                {
                drawer.Precheck.UpdateDrawingName(drawingName);
                }

            return drawer.Precheck;
            }

        /// <summary>Shows the Chat page when the AI feature is licensed. Returns
        /// whether the Chat page was presented; otherwise hides it.</summary>
        private static bool ShowConversationIfLicensed(AssistantDrawerControl drawer)
            {
            // The check runs with forceRefresh false and asks for a user message when the feature
            // is not licensed.
            bool licensed = SytaRa.Licensing.AiFeatureLicense.GetStatus(
                forceRefresh: false, showUserMessage: true).Licensed;
            if (licensed)
                {
                // Licensed: the Chat page is shown and true is returned.
                drawer.ShowConversation();
                return licensed;
                }

            // Not licensed: the Chat page is hidden and false is returned.
            drawer.HideConversation();
            return licensed;
            }

        internal static void CreateOrShowAssistantPalette()
            {
            // This is read before EnsureAssistantDrawer, because that call assigns
            // AssistantDrawer. The Design Assistant page is auto-attached only when this call
            // builds the drawer. On later reopenings the pages stay as the user left them.
            bool firstCreation = AssistantDrawer == null;
            AssistantDrawerControl drawer = EnsureAssistantDrawer();
            // Here the Chat page is shown without a license check.
            // CreateOrShowDesignAssistantPalette checks the license first.
            drawer.ShowConversation();
            if (firstCreation && AttachPrecheckIfLicensed(drawer, ActiveDrawingName()) != null)
                {
                // Passes false, whereas the Design Assistant entry point passes true before it
                // starts validation.
                drawer.ShowPrecheck(false);
                }
            // The palette is made visible last, so it appears with its pages already configured.
            AssistantPaletteSet.Visible = true;
            }

        /// <summary>
        /// Opens the sidebar with the Design Assistant page shown and starts its initial validation.
        /// </summary>
        internal static void CreateOrShowDesignAssistantPalette(string drawingName)
            {
            AssistantDrawerControl drawer = EnsureAssistantDrawer();

            // The Chat page and the Design Assistant page are gated by two separate license
            // checks, so either page can be visible without the other.
            if (!ShowConversationIfLicensed(drawer))
                Serilog.Log.Information("Design Assistant: Chat page hidden (feature license not active)");

            // Passing the drawing name updates an existing page, or creates the page with that
            // name.
            DesignAssistantControl precheck = AttachPrecheckIfLicensed(drawer, drawingName);
            if (precheck == null)
                {
                Serilog.Log.Warning("Design Assistant: No available license. Design Assistant disabled");
                // The palette is still shown when the Design Assistant is disabled, so the user
                // sees the drawer rather than nothing.
                AssistantPaletteSet.Visible = true;
                }
            else
                {
                drawer.ShowPrecheck(true);
                // Show first, then drive validation.
                AssistantPaletteSet.Visible = true;
                precheck.TriggerInitialValidationIfNeeded();
                }
            }

        /// <summary>True while the assistant chat page has work in flight.</summary>
        internal static bool AssistantChatBusy => AssistantControl?.IsBusy == true;
        /// <summary>
        /// Runs the requested Pre-check refresh now or after the assistant turn settles.
        /// </summary>
        internal static void Apply(PrecheckRefreshAction action)
            {
            // Now refreshes immediately through the Design Assistant page, and does nothing when
            // no page exists. AfterTurn defers the refresh. Any other action value falls through
            // and does nothing.
            switch (action)
                {
                case PrecheckRefreshAction.Now:
                    DesignAssistantControl?.ScheduleRefreshCommand();
                    break;
                case PrecheckRefreshAction.AfterTurn:
                    QueuePrecheckRefreshAfterTurn();
                    break;
                }
            }

        /// <summary>
        /// Queues a pre-check rescan to run once the assistant chat page is idle.
        /// Coalesced: at most one queued callback.
        /// </summary>
        internal static void QueuePrecheckRefreshAfterTurn()
            {
            // Without a chat control the request is dropped, not queued. When a callback is
            // already pending, this request merges into it.
            var control = AssistantControl;
            if (control == null || _precheckRefreshQueued)
                return;

            // The flag is set before subscribing. Later calls therefore return at the guard above
            // until something resets it, which keeps the BusyChanged handler subscribed at most
            // once.
            _precheckRefreshQueued = true;
            Serilog.Log.Information(
                "Design Pre-check refresh: Deferring until the assistant turn settles");
            control.BusyChanged += OnAssistantBusyChangedForRescan;
            }

        /// <summary>
        /// Always true. ApplyFirstRunPlacement writes its proposal to the registry only while this
        /// is true.
        /// </summary>
        internal static bool ManagesOwnPlacement => true;

        private static string ActiveDrawingName()
            {
            // Null when no document is active.
            string fileName = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager
                .MdiActiveDocument?.Name;
            // Keeps only the file name: "…\Plans\A.dwg" gives "A.dwg". A null or empty document
            // name gives null, which AttachPrecheckIfLicensed then treats as "keep the current
            // name".
            return string.IsNullOrEmpty(fileName) ? null : System.IO.Path.GetFileName(fileName);
            }

        internal static void CreateOrShowPropertyGridPalette(int index,
            PropertiesGrid propertiesGrid)
            {
            // On the first call the set is created, the refresh handler is wired, and the grid is
            // added as its only visual.
            if (PropertyGridPaletteSet == null)
                {
                PropertyGridPaletteSet = new PaletteSet(Commands.Resources.CommandString.FireCAD_Properties,
                    new Guid(Commands.Resources.CommandString.Properties_ID));
                //Settings like the color scheme, Permit to display the scroll bars
                PropertyGridPaletteSet.Style = PaletteSetStyles.ShowPropertiesMenu |
                                               PaletteSetStyles.ShowCloseButton | PaletteSetStyles.ShowAutoHideButton;
                PropertyGridPaletteSet.DockEnabled = DockSides.Left | DockSides.Right;

                // Removing the handler before adding it keeps one subscription to the refresh
                // event.
                EventsHelper.RefreshPropertyGridEvent -= EventsHelper_RefreshPropertyGridEvent;
                EventsHelper.RefreshPropertyGridEvent += EventsHelper_RefreshPropertyGridEvent;

                PropertyGridPaletteSet.AddVisual(Commands.Resources.CommandString.FireCAD_Properties, propertiesGrid);
                PropertyGridPaletteSet.RecalculateDockSiteLayout();
                // Marks the property palette as the active one. The explorer's PaletteActivated
                // handler writes the same status, so the last writer wins.
                PalleteStatus.ActivePalette = CommandString.FireCAD_Properties;
                }

            // An index outside the set's palette count is ignored, and the set opens on its
            // current tab.
            if (PropertyGridPaletteSet.Count > index)
                {
                PropertyGridPaletteSet.Activate(index);
                }

            PropertyGridPaletteSet.Visible = true;
            }
        private static void EventsHelper_RefreshPropertyGridEvent(bool updateLabels)
            {
            // With no active document, nothing happens, whatever the value of updateLabels.
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc != null)
                {
                // When updateLabels is true, labels are refreshed in-process under a progress
                // dialog. When it is false, the refresh-properties command is queued to the active
                // document.
                if (updateLabels)
                    {
                    // The dialog has a single step: the maximum is 1 and Value is bumped after
                    // RefreshLabelsTask returns. The dialog is disposed when the using block ends.
                    using (var frm = new JalnenexProgressDialog())
                        {
                        frm.Show();
                        frm.Maximum = 1;
                        frm.Line1 = frm.Line1 = JalnenexMessageStrings.RefreshingLabels;
                        LayoutCache.RefreshLabelsTask(false, frm, false, false);
                        frm.Value += 1;
                        }

                    // Raised after the labels are refreshed, so controls that listen for this
                    // event reload their data.
                    EventsHelper.RaiseControlUpdateRequiredEvent();
                    }
                else
                    {
                    //Property grid must be refreshed
                    doc.SendStringToExecute(CommandString.CMD_REFRESH_PROPERTIES_WINDOW, true, false, true);
                    }
                }
            }

        internal static string SelectedDocument { get; set; }

        /// <summary>
        /// Set by QueuePrecheckRefreshAfterTurn. While it is true, further after-turn refresh
        /// requests are dropped.
        /// </summary>
        private static bool _precheckRefreshQueued;   // UI-thread state only

        internal static void CreateOrShowPalette(int index)
            {
            // The first call builds the explorer set and wires every explorer event. Later calls
            // only switch tabs and show the set.
            if (AcPalletSet == null)
                {
                AcPalletSet = new PaletteSet(Commands.Resources.CommandString.FireCAD_Explorer,
                    new Guid(Commands.Resources.CommandString.FireCAD_Project_Explorer_ID));
                //Settings like the color scheme, Permit to display the scroll bars
                AcPalletSet.Style = PaletteSetStyles.ShowPropertiesMenu |
                                    PaletteSetStyles.ShowCloseButton | PaletteSetStyles.ShowAutoHideButton;
                AcPalletSet.DockEnabled = DockSides.Left | DockSides.Right;

                // Each event uses the remove-then-add pattern, so rebuilding the set still leaves
                // a single subscription per handler.
                EventsHelper.AddDrawingClickEvent -= EventsHelper_AddDrawingClickEvent;
                EventsHelper.AddDrawingClickEvent += EventsHelper_AddDrawingClickEvent;

                EventsHelper.CloseProjectClickEvent -= EventsHelper_CloseProjectClickEvent;
                EventsHelper.CloseProjectClickEvent += EventsHelper_CloseProjectClickEvent;

                EventsHelper.CreateProjectClickEvent -= EventsHelper_CreateProjectClickEvent;
                EventsHelper.CreateProjectClickEvent += EventsHelper_CreateProjectClickEvent;

                EventsHelper.OpenProjectClickEvent -= EventsHelper_OpenProjectClickEvent;
                EventsHelper.OpenProjectClickEvent += EventsHelper_OpenProjectClickEvent;

                EventsHelper.RemoveDrawingClickEvent -= EventsHelper_RemoveDrawingClickEvent;
                EventsHelper.RemoveDrawingClickEvent += EventsHelper_RemoveDrawingClickEvent;

                EventsHelper.SaveProjectClickEvent -= EventsHelper_SaveProjectClickEvent;
                EventsHelper.SaveProjectClickEvent += EventsHelper_SaveProjectClickEvent;

                EventsHelper.UpdateProjectClickEvent -= EventsHelper_UpdateProjectClickEvent;
                EventsHelper.UpdateProjectClickEvent += EventsHelper_UpdateProjectClickEvent;

                EventsHelper.EditProjectPropertiesClickEvent -=
                    EventsHelper_EditProjectPropertiesClickEvent;
                EventsHelper.EditProjectPropertiesClickEvent +=
                    EventsHelper_EditProjectPropertiesClickEvent;

                EventsHelper.ProjectTreeDoubleClickEvent -= EventsHelper_ProjectTreeDoubleClickEvent;
                EventsHelper.ProjectTreeDoubleClickEvent += EventsHelper_ProjectTreeDoubleClickEvent;

                EventsHelper.SelectClickEvent -= EventsHelperOnSelectClickEvent;
                EventsHelper.SelectClickEvent += EventsHelperOnSelectClickEvent;

                EventsHelper.ZoomToClickEvent -= EventsHelper_ZoomToClickEvent;
                EventsHelper.ZoomToClickEvent += EventsHelper_ZoomToClickEvent;

                EventsHelper.DisconnectClickEvent -= EventsHelper_DisconnectClickEvent;
                EventsHelper.DisconnectClickEvent += EventsHelper_DisconnectClickEvent;

                EventsHelper.RefreshDeviceLabelsRequiredEvent +=
                    EventsHelperOnRefreshDeviceLabelsRequiredEvent;

                EventsHelper.SendStringToExecuteEvent -= EventsHelperOnSendStringToExecuteEvent;
                EventsHelper.SendStringToExecuteEvent += EventsHelperOnSendStringToExecuteEvent;

                EventsHelper.WriteMessageEvent -= EventsHelper_WriteMessageEvent;
                EventsHelper.WriteMessageEvent += EventsHelper_WriteMessageEvent;

                EventsHelper.SelectCurrentCircuitPathEvent -= EventsHelper_SelectCurrentCircuitPathEvent;
                EventsHelper.SelectCurrentCircuitPathEvent += EventsHelper_SelectCurrentCircuitPathEvent;

                // The three controls are added in this order, so the index passed to Activate
                // means 0 for the tree, 1 for Devices and 2 for Circuits.
                ProjectTree projectTree = new ProjectTree();
                ProjectDevicesControl projectDevices = new ProjectDevicesControl();
                ProjectCircuitsPalette projectCircuits = new ProjectCircuitsPalette();

                AcPalletSet.AddVisual(CommandString.FireCAD_Explorer, projectTree);
                AcPalletSet.AddVisual("Devices", projectDevices);
                AcPalletSet.AddVisual("Circuits", projectCircuits);
                AcPalletSet.RecalculateDockSiteLayout();
                // Records which tab is active whenever the user switches tabs.
                AcPalletSet.PaletteActivated += AcPalletSet_PaletteActivated;
                PalleteStatus.ActivePalette = CommandString.FireCAD_Explorer;
                }

            // An out-of-range index is ignored here in the same way as for the property grid.
            if (AcPalletSet.Count > index)
                {
                AcPalletSet.Activate(index);
                }
            AcPalletSet.Visible = true;
            }
        
        #region Placement

        /// <summary>
        /// Win32 flag values for MonitorFromRect. "Nearest" always returns some monitor, while
        /// "null" returns zero when the rectangle touches no monitor.
        /// </summary>
        private const uint MONITOR_DEFAULTTONEAREST = 2;
        private const uint MONITOR_DEFAULTTONULL = 0;

        /// <summary>
        /// Fills the outer window rectangle in screen coordinates.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hWnd, out WindowRect lpRect);

        /// <summary>
        /// Positions and sizes a top-level window in screen coordinates.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool MoveWindow(IntPtr hWnd, int x, int y, int width, int height,
            bool repaint);

        /// <summary>
        /// True when the window is minimized.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool IsIconic(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool InvalidateRect(IntPtr hWnd, IntPtr lpRect, bool bErase);

        [DllImport("user32.dll")]
        private static extern bool UpdateWindow(IntPtr hWnd);

        /// <summary>
        /// Returns the monitor that a rectangle lies on, chosen according to the flag.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr MonitorFromRect(ref WindowRect rect, uint flags);

        /// <summary>
        /// Requires CbSize to be set to the struct size before the call.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool GetMonitorInfoW(IntPtr monitor, ref MonitorInfo info);

        /// <summary>Minimum palette width accepted for a placement reading.</summary>
        internal const int MinimumPaletteWidth = 120;
        /// <summary>
        /// The height minimum is checked only for floating readings and floating placements. Docked
        /// placements check width only.
        /// </summary>
        internal const int MinimumPaletteHeight = 60;

        /// <summary>
        /// Placement this session proposed or restored.
        /// </summary>
        private static string _intended;

        /// <summary>
        /// The placement observed right after this session last applied one. The save persists the
        /// intended value only when the current reading still equals this.
        /// </summary>
        private static string _appliedObservation;

        /// <summary>
        /// Base width of the first-show placement. ClampWidthToFrame limits it to 45% of the main window.
        /// </summary>
        internal const int DefaultPaletteWidth = 700;

        /// <summary>
        /// Recorded placement format version.
        /// </summary>
        internal const int PlacementVersion = 2;

        /// <summary>Set when the stored palette placement could not be read.</summary>
        private static bool _storedPlacementUnreadable;

        /// <summary>
        /// Applies the first-run placement and, once applied, proposes it as the stored placement.
        /// </summary>
        internal static void ApplyFirstRunPlacement()
            {
            // The leading field is the format version and equals PlacementVersion. The second
            // field is the token that ApplyPlacement maps to a left dock. For example, a 1200 px
            // frame bounds the width to 540, giving "2;2;540". A 2000 px frame gives a bound of
            // 900, so 700 stays and the result is "2;2;700".
            string placement = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "2;2;{0}", ClampWidthToFrame(DefaultPaletteWidth));
            // When the placement is not applied (NoRecord or Failed), nothing is recorded or
            // proposed.
            if (ApplyPlacement(placement) != PlacementResult.Applied)
                return;
            if (_intended != null)
                return; // already proposed in this session; never overwrite
            // This is recorded before the registry write, so a failed write still leaves the
            // session's intended value set for SavePlacement.
            _intended = placement;
            if (!ManagesOwnPlacement)
                return;

            // TryRestorePlacement sets this flag when reading the stored value threw. The registry
            // value is then left alone instead of being overwritten by the first-run proposal.
            if (_storedPlacementUnreadable)
                {
                Serilog.Log.Warning(
                    "Palette placement: stored value unreadable, backup already stamped; proposal deferred");
                return;
                }

            try
                {
                RegistrySettings.PalettePlacement = placement;
                Serilog.Log.Information("Palette placement: first-run value proposed ({Placement})", placement);
                }
            catch (Exception ex)
                {
                ErrorLogger.LogException(ex, "PalleteHelper", "ApplyFirstRunPlacement",
                    "ExceptionHandling.IncidentLoggedError");
                }
            }

        /// <summary>Dock-side token, or null when not a docked placement.</summary>
        private static string SideOf(string placement)
            {
            // Returns the side token of a three-field docked string. For example, "2;16384;640"
            // gives "16384", while "2;100;50;700;500" (five fields) or a wrong version gives null.
            if (placement == null)
                return null;
            var fields = placement.Split(';');
            return fields.Length == 3 && fields[0] == PlacementVersion.ToString()
                && (fields[1] == "2" || fields[1] == "16384") ? fields[1] : null;
            }

        /// <summary>
        /// Reads back the palette's actual placement in the recorded format, or null when the live value
        /// cannot or should not be persisted.
        /// </summary>
        private static string ReadCurrentPlacement()
            {
            // Every null return means "do not persist". SavePlacement then keeps the existing
            // registry value.
            if (AcPalletSet == null)
                return null;

            // The live width is checked against the minimum for both docked and floating palettes.
            if (AcPalletSet.Size.Width < MinimumPaletteWidth)
                {
                Serilog.Log.Warning(
                    "Palette placement: reading rejected, live width {Width} is below the minimum reading",
                    AcPalletSet.Size.Width);
                return null;
                }

            // Floating branch. If the main frame cannot be obtained or is minimized, the palette's
            // on-screen position cannot be validated, so the reading is rejected.
            if (AcPalletSet.Dock == DockSides.None)
                {
                IntPtr frame = TryGetFrameHandle();
                if (frame == IntPtr.Zero || IsIconic(frame))
                    {
                    Serilog.Log.Warning(
                        "Palette placement: reading rejected, floating palette's visibility could not be validated (frame unavailable/minimized)");
                    return null;
                    }

                WindowRect bounds;
                if (!GetWindowRect(AcPalletSet.Handle, out bounds))
                    {
                    Serilog.Log.Warning(
                        "Palette placement: reading rejected, outer window rectangle could not be established");
                    return null;
                    }

                // The outer size comes from the window rectangle: Left 100 and Right 800 give a
                // width of 700.
                int width = bounds.Right - bounds.Left;
                int height = bounds.Bottom - bounds.Top;
                if (width < MinimumPaletteWidth || height < MinimumPaletteHeight)
                    {
                    Serilog.Log.Warning(
                        "Palette placement: reading rejected, outer window {Width}x{Height} is below the recorded minimum {MinWidth}x{MinHeight}",
                        width, height, MinimumPaletteWidth, MinimumPaletteHeight);
                    return null;
                    }

                // With the null flag, a rectangle that touches no monitor returns zero, so an
                // off-screen floating position is never recorded.
                if (MonitorFromRect(ref bounds, MONITOR_DEFAULTTONULL) == IntPtr.Zero)
                    {
                    Serilog.Log.Warning(
                        "Palette placement: reading rejected, outer window at {X},{Y} {Width}x{Height} is off all monitors",
                        bounds.Left, bounds.Top, width, height);
                    return null;
                    }

                // Floating format is version;x;y;width;height, for example "2;100;50;700;500".
                return string.Format(System.Globalization.CultureInfo.InvariantCulture, "2;{0};{1};{2};{3}",
                    bounds.Left, bounds.Top, width, height);
                }

            // Docked branch: the side comes from comparing window midpoints, and the width comes
            // from the palette set's Size.
            string side = ReadDockedSide();
            if (side == null)
                return null;

            // Docked format is version;side;width, for example "2;16384;640".
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "2;{0};{1}",
                side, AcPalletSet.Size.Width);
            }

        /// <summary>Applies a stored placement: docked side and width, or a floating rectangle.</summary>
        private static PlacementResult ApplyPlacement(string placement)
            {
            if (AcPalletSet == null)
                {
                Serilog.Log.Warning("Palette placement: apply skipped, palette host is unavailable");
                return PlacementResult.Failed;
                }
            try
                {
                Serilog.Log.Information(
                    "Palette placement: apply placement {Placement}, current dock {Dock}, size {Width}x{Height}",
                    placement, AcPalletSet.Dock, AcPalletSet.Size.Width, AcPalletSet.Size.Height);
                // A null placement becomes a single empty field, matches neither branch, and ends
                // as NoRecord.
                string[] fields = (placement ?? "").Split(';');
                bool placed = false;
                // A docked string needs exactly three fields, the current version, one of the two
                // side tokens, and an integer width of at least MinimumPaletteWidth. Anything else
                // leaves placed false.
                if (fields.Length == 3 && fields[0] == PlacementVersion.ToString())
                    {
                    if (fields[1] == "2" || fields[1] == "16384")
                        {
                        if (int.TryParse(fields[2], System.Globalization.NumberStyles.Integer,
                                System.Globalization.CultureInfo.InvariantCulture, out int width)
                            && width >= MinimumPaletteWidth)
                            {
                            // "16384" maps to Right, and any other accepted token ("2") maps to
                            // Left.
                            DockSides side = fields[1] == "16384" ? DockSides.Right : DockSides.Left;
                            // The width is set both before and after the Dock assignment, so the
                            // final size uses the stored width even if the dock change altered it.
                            // The current height is kept each time.
                            AcPalletSet.Size = new System.Drawing.Size(width, AcPalletSet.Size.Height);
                            AcPalletSet.Dock = side;
                            AcPalletSet.Size = new System.Drawing.Size(width,
                                AcPalletSet.Size.Height);
                            placed = true;
                            }
                        }
                    }

                // A floating string needs five integer fields with the current version, width at
                // least 120 and height at least 60.
                if (fields.Length == 5 && fields[0] == PlacementVersion.ToString()
                    && int.TryParse(fields[1], System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out int x)
                    && int.TryParse(fields[2], System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out int y)
                    && int.TryParse(fields[3], System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out int w)
                    && int.TryParse(fields[4], System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out int h)
                    && w >= MinimumPaletteWidth && h >= MinimumPaletteHeight)
                    {
                    // Shrinks and shifts the rectangle onto the nearest work area. This fails only
                    // when no monitor information is available, and then the placement is rejected
                    // as Failed.
                    if (!TryFitToMonitor(ref x, ref y, ref w, ref h))
                        {
                        Serilog.Log.Warning(
                            "Palette placement: floating placement {Placement} rejected, does not fit any available monitor",
                            placement);
                        return PlacementResult.Failed;
                        }

                    // The palette is undocked first, so MoveWindow positions a floating window.
                    AcPalletSet.Dock = DockSides.None;
                    if (!MoveWindow(AcPalletSet.Handle, x, y, w, h, true))
                        {
                        Serilog.Log.Warning(
                            "Palette placement: floating placement {Placement} rejected, outer MoveWindow failed",
                            placement);
                        return PlacementResult.Failed;
                        }

                    placed = true;
                    }

                // Unknown formats, other versions, non-numeric fields or sizes below the minimums
                // end here. NoRecord tells TryRestorePlacement to drop the stored value as the
                // session's intent without changing the registry.
                if (!placed)
                    {
                    Serilog.Log.Warning("Palette placement: unrecognized placement {Placement}, retained",
                        placement);
                    return PlacementResult.NoRecord;
                    }

                // The palette is shown before the read-back, so ReadCurrentPlacement measures the
                // visible window.
                AcPalletSet.Visible = true;
                // This can be null when the read-back is rejected. SavePlacement then skips saving
                // for the rest of the session.
                _appliedObservation = ReadCurrentPlacement();
                Serilog.Log.Information(
                    "Palette placement: applied placement {Placement}, observed {Observed}",
                    placement, _appliedObservation ?? "(none)");
                return PlacementResult.Applied;
                }
            catch (Exception ex)
                {
                ErrorLogger.LogException(ex, "PalleteHelper", "ApplyPlacement",
                    "ExceptionHandling.IncidentLoggedError");
                return PlacementResult.Failed;
                }
            }

        /// <summary>
        /// Persists the actual placement on normal AutoCAD exit.
        /// </summary>
        internal static void SavePlacement()
            {
            if (AcPalletSet == null)
                return;

            // If this session neither restored nor proposed a placement, whatever the registry
            // holds is kept.
            if (_intended == null && _appliedObservation == null)
                {
                Serilog.Log.Information("Palette placement: save skipped, nothing applied or proposed");
                return;
            }

            try
                {
                // The exit-time reading is compared with what was observed right after apply.
                string observation = ReadCurrentPlacement();
                if (observation == null)
                    return; // transient unavailable reading: never overwrite the surviving record

                // A placement was intended, but its read-back after apply was rejected, so there
                // is no baseline to compare against.
                if (_appliedObservation == null)
                    {
                    Serilog.Log.Information(
                        "Palette placement: save skipped, settled observation not applied by this session");
                    return;
                    }

                // Example: the intent is "2;2;700" and the host settled at "2;2;690" after apply.
                // If the exit reading is still "2;2;690", it is unchanged, and "2;2;700" is saved
                // again. If the user moved the palette to "2;16384;500", the reading differs and
                // that observation is saved.
                bool unchanged = observation == _appliedObservation;
                string placement = unchanged && _intended != null ? _intended : observation;
                if (unchanged)
                    {
                    // Checked only when the palette is unchanged. If the registry now holds a
                    // different non-empty value than the intent, another writer changed it after
                    // apply, and that value is kept.
                    string live = RegistrySettings.PalettePlacement;
                    if (!string.IsNullOrWhiteSpace(live) && live != _intended)
                        {
                        Serilog.Log.Information(
                            "Palette placement: save skipped, external value {Value} changed since apply",
                            live);
                        return; // a concurrent writer owns the record; do not overwrite it
                        }
                    }

                // Both fields are updated after the write, so a second save in the same session
                // compares against what was just written.
                RegistrySettings.PalettePlacement = placement;
                _intended = placement;
                _appliedObservation = observation;
                if (placement != observation)
                    Serilog.Log.Information(
                        "Palette placement: saved intended placement {Intended}, settled as observed {Observed}",
                        placement,
                        observation);
                else
                    Serilog.Log.Information("Palette placement: saved placement {Placement}", placement);
                }
            catch (Exception ex)
                {
                // Must never block AutoCAD exit.
                ErrorLogger.LogException(ex, "FcadCancelSave", "PersistPaletteProperties",
                    "ExceptionHandling.IncidentLoggedError");
                }
            }

        /// <summary>
        /// Reads the docked side from the palette's horizontal middle relative to the main window's
        /// middle. Returns null when either rectangle is unavailable or the main window is minimized.
        /// </summary>
        private static string ReadDockedSide()
            {
            try
                {
                // The palette's outer rectangle is in screen coordinates.
                if (!GetWindowRect(AcPalletSet.Handle, out WindowRect palette))
                    {
                    Serilog.Log.Warning(
                        "Palette placement: dock-side reading rejected, palette rectangle could not be obtained");
                    return null;
                    }

                // AutoCAD's main window supplies the reference rectangle for the side decision.
                IntPtr appFrame = Application.MainWindow.Handle;
                if (appFrame == IntPtr.Zero || !GetWindowRect(appFrame, out WindowRect frame))
                    {
                    Serilog.Log.Warning(
                        "Palette placement: dock-side reading rejected, MainWindow rectangle unavailable");
                    return null;
                    }

                // A minimized frame's rectangle does not show where the palette is docked, so the
                // reading is rejected.
                if (IsIconic(appFrame))
                    {
                    Serilog.Log.Warning(
                        "Palette placement: dock-side reading rejected, MainWindow is minimized");
                    return null;
                    }

                // Midpoint example: a palette from 0 to 400 has its middle at 200, and a frame
                // from 0 to 1920 has its middle at 960, so 200 < 960 gives "2" (left). A palette
                // from 1520 to 1920 has its middle at 1720 and gives "16384".
                int paletteMid = palette.Left + (palette.Right - palette.Left) / 2;
                int frameMid = frame.Left + (frame.Right - frame.Left) / 2;
                return paletteMid < frameMid ? "2" : "16384";
                }
            catch (Exception ex)
                {
                ErrorLogger.LogException(ex, "PalleteHelper", "ReadDockedSide",
                    "ExceptionHandling.IncidentLoggedError");
                return null;
                }
            }

        /// <summary>
        /// Fits a rectangle onto the work area of the nearest monitor. Returns false only when
        /// no monitor or work area is available.
        /// </summary>
        private static bool TryFitToMonitor(ref int x, ref int y, ref int width, ref int height)
            {
            // The inputs are turned into a Win32 rectangle with exclusive right and bottom edges.
            var rect = new WindowRect { Left = x, Top = y, Right = x + width, Bottom = y + height };
            IntPtr monitor = MonitorFromRect(ref rect, MONITOR_DEFAULTTONEAREST);
            if (monitor == IntPtr.Zero)
                return false;

            // CbSize must hold the struct size, or GetMonitorInfoW fails.
            var info = new MonitorInfo { CbSize = Marshal.SizeOf<MonitorInfo>() };
            if (!GetMonitorInfoW(monitor, ref info))
                return false;

            // The work area leaves out areas such as the taskbar, so the palette is fitted inside
            // the usable space.
            WindowRect work = info.WorkBounds;
            int monitorWidth = work.Right - work.Left;
            int monitorHeight = work.Bottom - work.Top;
            if (monitorWidth <= 0 || monitorHeight <= 0)
                return false;

            // Each dimension is first reduced to the work area, so the position fix below can
            // always fit the rectangle inside it.
            if (width > monitorWidth)
                width = monitorWidth;
            if (height > monitorHeight)
                height = monitorHeight;

            // Example: with a work area of 0,0–1920,1040 and a window at x 1800, y 100, size
            // 700×500, the right edge 2500 passes 1920, so x becomes 1220. An over-wide 2500 px
            // window is first reduced to 1920, and then x becomes 0.
            if (x < work.Left)
                x = work.Left;
            if (y < work.Top)
                y = work.Top;
            if (x + width > work.Right)
                x = work.Right - width;
            if (y + height > work.Bottom)
                y = work.Bottom - height;

            return true;
            }

        /// <summary>
        /// Handle of AutoCAD's main frame, or IntPtr.Zero when the lookup throws.
        /// </summary>
        private static IntPtr TryGetFrameHandle()
            {
            try
                {
                // MainWindow access can throw, for example during startup or shutdown. Here that
                // is logged and reported as a zero handle.
                return Application.MainWindow.Handle;
                }
            catch (Exception ex)
                {
                ErrorLogger.LogException(ex, "PalleteHelper", "TryGetFrameHandle",
                    "ExceptionHandling.IncidentLoggedError");
                return IntPtr.Zero;
                }
            }

        /// <summary>
        /// Current main-frame rectangle, or false if the frame is unavailable.
        /// </summary>
        private static bool TryGetFrameBounds(out WindowRect frame)
            {
            // Zeroed first, so callers that ignore the false result see an empty rectangle.
            frame = default;
            try
                {
                IntPtr appFrame = Application.MainWindow.Handle;
                // A zero handle returns false without calling GetWindowRect.
                return appFrame != IntPtr.Zero && GetWindowRect(appFrame, out frame);
                }
            catch (Exception ex)
                {
                ErrorLogger.LogException(ex, "PalleteHelper", "TryGetFrameBounds",
                    "ExceptionHandling.IncidentLoggedError");
                return false;
                }
            }

        /// <summary>Limits the width to 45% of the main-frame width; the width is returned unchanged
        /// when the frame is unavailable or that bound is not above the minimum.</summary>
        private static int ClampWidthToFrame(int width)
            {
            // Without frame bounds, the default width is used unchanged.
            if (!TryGetFrameBounds(out var frame))
                return width;

            int frameWidth = frame.Right - frame.Left;
            if (frameWidth <= 0)
                return width;

            // 45% truncated: a 1200 px frame gives 540, and a 1000 px frame gives 450. When the
            // bound is 120 or less, for example a 260 px frame giving 117, the width is returned
            // unchanged instead of going below the minimum.
            int bound = (int)(frameWidth * 0.45);
            if (bound <= MinimumPaletteWidth || width <= bound)
                return width;

            return bound;
            }

        /// <summary>
        /// Restores the stored placement. Returns true when it was applied.
        /// </summary>
        internal static bool TryRestorePlacement()
            {
            try
                {
                // An empty or whitespace value means there is nothing to restore, and _intended is
                // not touched.
                string stored = RegistrySettings.PalettePlacement;
                if (string.IsNullOrWhiteSpace(stored))
                    return false;
                // Set before applying, so a later ApplyFirstRunPlacement in this session sees an
                // intent and does not propose its own. NoRecord clears it so an unrecognized
                // stored value never drives a save. Failed keeps it.
                _intended = stored;
                PlacementResult result = ApplyPlacement(stored);
                if (result == PlacementResult.NoRecord)
                    _intended = null;
                return result == PlacementResult.Applied;
                }
            catch (Exception ex)
                {
                // ApplyPlacement catches its own exceptions, so this path is reached mainly when
                // reading the stored value throws. The flag then stops ApplyFirstRunPlacement from
                // writing over that value.
                _storedPlacementUnreadable = true;
                ErrorLogger.LogException(ex, "PalleteHelper", "RestoreAndApplyPlacement",
                    "ExceptionHandling.IncidentLoggedError");
                return false;
                }
            }

        /// <summary>
        /// Mirrors the Win32 MONITORINFO layout. Field order and sizes must stay as they are for
        /// the marshalled call to fill it correctly.
        /// </summary>
        private struct MonitorInfo
            {
            public int CbSize;
            public WindowRect MonitorBounds;
            public WindowRect WorkBounds;
            public uint Flags;
            }

        /// <summary>
        /// Mirrors the Win32 RECT: screen coordinates, with Right and Bottom one past the last
        /// pixel.
        /// </summary>
        private struct WindowRect
            {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
            }

        #endregion 

        #region Gimmick

        /// <summary>
        /// Refreshes labels for the one circuit passed in. The progress dialog exists only for that
        /// call and is disposed right after.
        /// </summary>
        private static void EventsHelperOnRefreshDeviceLabelsRequiredEvent(Guid circuitid)
            {
            using (JalnenexProgressDialog frmProgress = new JalnenexProgressDialog())
                {
                LayoutCache.RefreshLabelCommandsShared(new List<Guid>() { circuitid }, null,
                    frmProgress);
                }
            }

        private static void EventsHelper_SelectCurrentCircuitPathEvent()
            {
            // The whole selection is handed to CircuitTools2.
            CircuitTools2.SelectCurrentCircuitPath();
            }

        private static void EventsHelper_WriteMessageEvent(string message)
            {
            // When no document is active, the message is dropped.
            Document doc = Application.DocumentManager?.MdiActiveDocument;
            if (doc != null) doc.Editor.WriteMessage(message);
            }

        private static void EventsHelperOnSendStringToExecuteEvent(string command, bool activate,
            bool wrapupinactivedoc, bool echocommand)
            {
            // The command and its flags are forwarded to the active document unchanged. Nothing
            // happens when there is no document.
            Document doc = Application.DocumentManager?.MdiActiveDocument;
            if (doc != null) doc.SendStringToExecute(command, activate, wrapupinactivedoc, echocommand);
            }

        private static void EventsHelper_DisconnectClickEvent(List<Guid> circuitDeviceIds)
            {
            // The device ID list is passed through unchanged.
            CircuitTools2.DisconnectCircuits(circuitDeviceIds);
            }

        private static void EventsHelper_ZoomToClickEvent(List<DeviceSelectionClass> deviceSelection)
            {
            // Only devices in the drawing that is open now (DrawingId equal to
            // LayoutCache.CurrentId) are collected. Others are skipped without notice.
            ObjectIdCollection oids = new ObjectIdCollection();
            foreach (var device in deviceSelection)
                {
                if (device == null) continue;
                if (device.DrawingId != LayoutCache.CurrentId) continue;
                Document doc = Application.DocumentManager.MdiActiveDocument;
                if (doc != null)
                    {
                    // Each handle lookup runs under its own document lock. The handle string is
                    // parsed as hex, so "2A3F" becomes 10815. Erased objects are skipped.
                    using (doc.LockDocument())
                        {
                        if (doc.Database.TryGetObjectId(new Handle(
                                long.Parse(device.EntityHandle,
                                    System.Globalization.NumberStyles.HexNumber)),
                            out ObjectId oid) && !oid.IsErased)
                            oids.Add(oid);
                        }
                    }
                }

            try
                {
                // Zoom errors are swallowed, so a failed zoom leaves the palette usable.
                if (oids.Count > 0) BelveTix.AutocadDrawing.Helpers.ZoomHelper.ZoomToObjectIdCollection(oids, true);
                }
            catch
                {
                }
            }

        private static void EventsHelperOnSelectClickEvent(List<DeviceSelectionClass> deviceSelection)
            {
            // Read once. When it is null, no IDs are collected, so the doc.Editor calls below run
            // only with a non-null document.
            Document doc = Application.DocumentManager.MdiActiveDocument;
            var oids = new ObjectIdCollection();
            foreach (var device in deviceSelection)
                {
                if (device == null) continue;
                if (device.DrawingId != LayoutCache.CurrentId) continue;
                if (doc != null && doc.Database.TryGetObjectId(new Handle(long.Parse(device.EntityHandle,
                    System.Globalization.NumberStyles.HexNumber)), out ObjectId oid) && !oid.IsErased)
                    oids.Add(oid);
                }

            if (oids.Count > 0)
                {
                try
                    {
                    List<ObjectId> idList = new List<ObjectId>();
                    foreach (ObjectId oid in oids)
                        {
                        idList.Add(oid);
                        }

                    // The pickfirst set is cleared before the new IDs are set, so the selection
                    // afterwards is exactly these devices.
                    doc.Editor.SetImpliedSelection(Array.Empty<ObjectId>());
                    doc.Editor.SetImpliedSelection(idList.ToArray());
                    // Zooms to the selected devices. Like the lookups above, selection and zoom
                    // errors are swallowed.
                    BelveTix.AutocadDrawing.Helpers.ZoomHelper.ZoomToObjectIdCollection(oids, false);
                    }
                catch
                    {
                    }
                }
            }

        private static void EventsHelper_ProjectTreeDoubleClickEvent(Guid DrawingId, string EntityHandle)
            {
            try
                {
                // An empty drawing ID skips the database lookup, but an entity handle is still
                // zoomed to below.
                if (DrawingId != Guid.Empty)
                    {
                    using (WorkingDbModel workingData =
                           new WorkingDbModel(jalnenex.projectdb.WorkingDataHelper
                               .CreateWorkingConnectionOptions(
                                   AlriMex.Infrastructure.Database.PathHelper.DefaultWorkingDatabaseName)))
                        {
                        // Applies the query timeout to this short-lived context before the lookup.
                        DatabaseTimeoutConfig.SetContextTimeout(workingData, TimeoutType.Query);

                        var drawingRecord = workingData.Drawings
                            .FirstOrDefault(d => d.DrawingId == DrawingId);

                        if (drawingRecord != null)
                            {
                            string path = drawingRecord.Path;
                            // Stored paths may be relative to the project folder. For example,
                            // "Plans\A.dwg" is combined with the folder and normalized by
                            // GetFullPath.
                            if (!System.IO.Path.IsPathRooted(path))
                                {
                                string projectFolder = zalrora.Runtime.Project.CurrentProjectFolder;
                                path = System.IO.Path.Combine(projectFolder, path);
                                path = System.IO.Path.GetFullPath(path);
                                }

                            // If the file is missing, no reference is added and no message is
                            // shown.
                            if (!string.IsNullOrEmpty(path) && System.IO.File.Exists(path))
                                {
                                DeviceDataService.AddFireCADArchivReferenceToCurrentProsa(path);
                                }
                            }
                        }
                    }

                if (EntityHandle != null)
                    {
                    ObjectIdCollection oids = new ObjectIdCollection();
                    // The entity is looked up only when the double-clicked drawing is the current
                    // one. Otherwise only the reference step above applies.
                    if (DrawingId == LayoutCache.CurrentId)
                        {
                        Document doc = Application.DocumentManager.MdiActiveDocument;
                        if (doc != null)
                            {
                            using (doc.LockDocument())
                                {
                                if (doc.Database.TryGetObjectId(new Handle(
                                        long.Parse(EntityHandle,
                                            System.Globalization.NumberStyles.HexNumber)),
                                    out ObjectId oid) && !oid.IsErased)
                                    oids.Add(oid);
                                }
                            }
                        }

                    try
                        {
                        if (oids.Count > 0) BelveTix.AutocadDrawing.Helpers.ZoomHelper.ZoomToObjectIdCollection(oids, true);
                        }
                    catch
                        {
                        // Zoom failures should not break the form
                        }
                    }
                }
            catch (Exception ex)
                {
                // Database or parse errors are logged so the double-click never propagates an
                // exception back to the tree.
                ErrorLogger.LogException(ex, string.Empty,
                    "EventsHelper_ProjectTreeDoubleClickEvent",
                    "ExceptionHandling.IncidentLoggedError");
                }
            }

        private static void EventsHelper_UpdateProjectClickEvent()
            {
            // With no documents open, a new document is created first so the queued commands have
            // a target. The edit, open, create and close handlers below follow the same pattern.
            if (Application.DocumentManager.Count == 0)
                {
                Application.DocumentManager.AppContextNewDocument(CommandString.FireCAD_Project_Database);
                }

            // The prefix command is queued before the actual command, and the two run in that
            // order.
            Application.DocumentManager.MdiActiveDocument.SendStringToExecute(CommandString.CMD_PREFIX, true, false, true);
            Application.DocumentManager.MdiActiveDocument.SendStringToExecute(CommandString.CMD_PROJECT_UPDATE_DATABASE, true,
                                                                              false, true);
            }

        private static void EventsHelper_EditProjectPropertiesClickEvent()
            {
            if (Application.DocumentManager.Count == 0)
                {
                Application.DocumentManager.AppContextNewDocument(CommandString.FireCAD_Project_Database);
                }
            
            Application.DocumentManager.MdiActiveDocument?.SendStringToExecute(CommandString.CMD_PREFIX, true, false, true);

            Application.DocumentManager.MdiActiveDocument?.SendStringToExecute(CommandString.CMD_PROJECT_PROPERTIES, true, false,
                                                                               true);
            }

        private static void EventsHelper_SaveProjectClickEvent()
            {
            // Save comes first, then the dashboard. After that, the refresh policy decides from
            // the setting, palette visibility, page visibility and chat busy state whether the
            // Design Assistant rescan runs now, after the current turn, or not at all.
            ProjectHelper.SaveProject();

            ProjectDocumentHandler.ApplyProjectDashboard();

            bool refreshOnSave = zalrora.Settings.SettingsHelper.CurrentProjectSettings
                .AutoRefreshDesignAssistantOnSave;
            bool precheckActive = DesignAssistantControl != null && AssistantDrawer != null
                && AssistantDrawer.PrecheckVisible;
            Apply(PrecheckRefreshPolicy.RefreshActionAfterSave(refreshOnSave, AssistantPaletteSet != null
                && AssistantPaletteSet.Visible, precheckActive,
                AssistantChatBusy));
            }

        private static void EventsHelper_RemoveDrawingClickEvent(Guid drawingId)
            {
            // An empty ID is ignored without opening the database.
            if (drawingId == Guid.Empty)
                {
                return;
                }

            using (WorkingDbModel workingData =
                   new WorkingDbModel(jalnenex.projectdb.WorkingDataHelper.CreateWorkingConnectionOptions(
                       AlriMex.Infrastructure.Database.PathHelper.DefaultWorkingDatabaseName)))
                {
                DatabaseTimeoutConfig.SetContextTimeout(workingData, TimeoutType.Query);

                // Loads all drawings into the context's Local view, which is also read again at
                // the end.
                workingData.Drawings.Load();
                var drawing = workingData.Drawings.FirstOrDefault(d => d.DrawingId == drawingId);

                if (drawing == null)
                    return;

                // If any circuit devices reference this drawing, the user must confirm. Only Yes
                // deletes the data and the drawing. Any other answer leaves both, and SaveChanges
                // then has nothing from this method to write.
                var count = workingData.CircuitDevices.Any(cd => cd.DrawingId == drawing.DrawingId);
                if (count == true)
                    {
                    var result = WindowHelper.ShowMessageBox(
                        string.Format(JalnenexMessageStrings.Drawing_and_data_will_be_removed_from_project, drawing.Path),
                        JalnenexMessageStrings.File_drawing_is_not_empty,
                        MessageBoxButton.YesNo, MessageBoxImage.Information);
                    switch (result)
                        {
                        case MessageBoxResult.OK:
                            break;
                        case MessageBoxResult.Cancel:
                            break;
                        case MessageBoxResult.Yes:
                            DatabaseOperationsHelper.DeleteAllDrawingData(workingData, drawing.DrawingId);
                            workingData.Drawings.Remove(drawing);

                            CacheInvalidationHelper.InvalidateCacheAfterUpdateEverything(workingData);
                            break;
                        default:
                            break;
                        }
                    }
                else
                    {
                    // A drawing without circuit devices is removed without asking.
                    DatabaseOperationsHelper.DeleteAllDrawingData(workingData, drawing.DrawingId);
                    workingData.Drawings.Remove(drawing);
                    CacheInvalidationHelper.InvalidateCacheAfterUpdateEverything(workingData);
                    }

                // Saves the changes. The reload then refreshes Local so the label check receives
                // the IDs of the drawings that remain.
                workingData.SaveChanges();
                workingData.Drawings.Load();
                LayoutCache.CheckConnectionLabelsAcrossAllDrawings(
                    workingData.Drawings.Local.Select(dr => dr.DrawingId).ToList());
                }

            // Raised after the context has been disposed, so listeners reload from the saved
            // state.
            EventsHelper.RaiseControlUpdateRequiredEvent();
            }

        private static void EventsHelper_OpenProjectClickEvent()
            {
            if (Application.DocumentManager.Count == 0)
                {
                Application.DocumentManager.AppContextNewDocument(CommandString.FireCAD_Project_Database);
                }
            
            Application.DocumentManager.MdiActiveDocument?.SendStringToExecute(CommandString.CMD_PREFIX, true, false, true);
            Application.DocumentManager.MdiActiveDocument?.SendStringToExecute(CommandString.CMD_PROJECT_OPEN, true, false, true);
            }

        private static void EventsHelper_CreateProjectClickEvent()
            {
            if (Application.DocumentManager.Count == 0)
                {
                Application.DocumentManager.AppContextNewDocument(CommandString.FireCAD_Project_Database);
                }

            Application.DocumentManager.MdiActiveDocument?.SendStringToExecute(CommandString.CMD_PREFIX, true, false, true);
            Application.DocumentManager.MdiActiveDocument?.SendStringToExecute(CommandString.CMD_PROJECT_CREATE, true, false, true);
            }

        private static void EventsHelper_CloseProjectClickEvent()
            {
            if (Application.DocumentManager.Count == 0)
                {
                Application.DocumentManager.AppContextNewDocument(CommandString.FireCAD_Project_Database);
                }

            Application.DocumentManager.MdiActiveDocument?.SendStringToExecute(CommandString.CMD_PREFIX, true, false, true);
            Application.DocumentManager.MdiActiveDocument?.SendStringToExecute(CommandString.CMD_PROJECT_CLOSE, true, false, true);
            }

        private static void EventsHelper_AddDrawingClickEvent()
            {
            // The whole flow runs in ProjectHelper.AddDrawings.
            ProjectHelper.AddDrawings();
            }

        private static void AcPalletSet_StateChanged(object sender, PaletteSetStateEventArgs e)
            {
            }

        private static void AcPalletSet_PaletteActivated(object sender, PaletteActivatedEventArgs e)
            {
            // Stores the name of the activated tab. The property palette writes the same status
            // when it is created.
            PalleteStatus.ActivePalette = e.Activated.Name;
            // Switching tabs closes any open drop-down on the circuits tab.
            ProjectCircuitsPalette.Instance.CloseCircuitDropDown();
            }
        
        #endregion Gimmick
        }
    }
