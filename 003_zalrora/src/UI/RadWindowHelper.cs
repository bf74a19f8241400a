/*
 * Builds the add-in's dialogs. Each factory creates a new RadWindow, sets its size, header,
 * placement and title-bar buttons, builds one content control, hands it the window and any inputs,
 * and returns the window without showing it, so the caller chooses how to open it. The news
 * factory differs: it wraps its control in a plain, borderless, transparent WPF Window placed near
 * the bottom-right of the work area. That window closes from its buttons or from an optional
 * timer. No state is kept between calls, so every call yields fresh window and control objects.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;
using Telerik.Windows.Controls;

namespace zalrora.UI
{
    /// <summary>
    /// Holds no fields and only static factories, so calls do not affect one another and may run in
    /// any order on the UI thread.
    /// </summary>
    public class RadWindowHelper
    {
        #region Project sheet selection

        /// <summary>
        /// The device collection goes to the control through SetViewSource, while showCardsOnly is
        /// fixed at construction and cannot be changed on a returned window through this helper.
        /// </summary>
        public static RadWindow CreateProjectPartSelectionWindow(ObservableCollection<jalnenex.workingdb.DeviceTable> deviceViewSource, bool showCardsOnly)
        {
            RadWindow mainWindow = new RadWindow();
            // Every factory calls ResetTheme straight after construction, before any size, header
            // or content is applied.
            mainWindow.ResetTheme();
            mainWindow.Header = @"Project Sheet";

            // Unlike most windows here, this one has an explicit 800 by 600 size set after its
            // content, plus a resize grip.
            mainWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            mainWindow.ResizeMode = ResizeMode.CanResizeWithGrip;
            mainWindow.IsTopmost = true;
            mainWindow.HideMinimizeButton = true;

            ProjectPartSelectionControl content = new ProjectPartSelectionControl(showCardsOnly);
            // The control gets a reference to its hosting window before its data source is
            // assigned.
            content.Host = mainWindow;
            content.SetViewSource(deviceViewSource);
            // The icon template is read from the content control's own resources, so the control
            // must exist before this line; the indexer result is cast straight to DataTemplate.
            mainWindow.IconTemplate = (DataTemplate)content.Resources["projectIcon"];
            mainWindow.Content = content;
            mainWindow.Width = 800;
            mainWindow.Height = 600;

            return mainWindow;
        }
        #endregion

        #region Input circuit selection

        /// <summary>
        /// The handle list and drawing GUID are passed through as given; this factory neither
        /// validates nor filters them.
        /// </summary>
        public static RadWindow CreateInputCircuitSelectionWindow(List<string> handles, Guid activeDocumentGuid)
        {
            RadWindow mainWindow = new RadWindow();
            mainWindow.ResetTheme();
            mainWindow.Width = 900;
            mainWindow.Height = 600;
            mainWindow.Header = @"Choose your data source";

            mainWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // ResizeMode is left at the RadWindow default here, unlike the factories that set
            // CanResizeWithGrip.
            mainWindow.IsTopmost = true;
            mainWindow.HideMinimizeButton = true;

            InputCircuitSelection content = new InputCircuitSelection();
            content.Host = mainWindow;
            content.SelectedDevices = handles;
            content.DwgGuid = activeDocumentGuid;
            mainWindow.Content = content;

            return mainWindow;
        }

        #endregion

        #region Device properties

        /// <summary>
        /// Same inputs as the input-circuit dialog, plus a flag telling the control whether to
        /// populate its values from the selection.
        /// </summary>
        public static RadWindow CreateDevicePropertiesWindow(List<string> handles, Guid activeDocumentGuid, bool populateValuesFromSelection)
        {
            RadWindow mainWindow = new RadWindow();
            mainWindow.ResetTheme();
            mainWindow.Width = 600;
            mainWindow.Height = 600;
            mainWindow.Header = @"Device Properties";

            mainWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            mainWindow.IsTopmost = true;
            mainWindow.HideMinimizeButton = true;

            DeviceProperties content = new DeviceProperties();
            content.Host = mainWindow;
            content.SelectedDevices = handles;
            content.DwgGuid = activeDocumentGuid;
            content.PopulateValuesFromSelection = populateValuesFromSelection;
            mainWindow.Content = content;

            return mainWindow;
        }

        #endregion

        #region Assembly editor

        /// <summary>
        /// Takes a single entity handle rather than a list, and sets both identifiers on the editor
        /// before it becomes the window content.
        /// </summary>
        public static RadWindow CreateAssemblyEditorWindow(string entityHandle, Guid activeDocumentGuid)
        {
            RadWindow mainWindow = new RadWindow();
            mainWindow.ResetTheme();
            mainWindow.Width = 900;
            mainWindow.Height = 600;
            mainWindow.Header = @"Assembly Editor";

            mainWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            mainWindow.IsTopmost = true;
            mainWindow.HideMinimizeButton = true;

            AssemblyEditor content = new AssemblyEditor();
            content.Host = mainWindow;
            content.CurrentDrawingId = activeDocumentGuid;
            content.CurrentEntityHandle = entityHandle;
            mainWindow.Content = content;

            return mainWindow;
        }

        #endregion

        #region Relocate circuit

        /// <summary>
        /// Takes no inputs; the control gets only its host window, and maximize is hidden while
        /// resizing by grip stays allowed.
        /// </summary>
        public static RadWindow CreateRelocateCircuitWindow()
        {
            RadWindow mainWindow = new RadWindow();
            mainWindow.ResetTheme();
            mainWindow.Width = 800;
            mainWindow.Height = 600;
            mainWindow.Header = @"Relocate circuit";

            mainWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            mainWindow.ResizeMode = ResizeMode.CanResizeWithGrip;
            mainWindow.HideMaximizeButton = true;
            mainWindow.IsTopmost = true;
            mainWindow.HideMinimizeButton = true;

            MoveCircuits content = new MoveCircuits();
            content.Host = mainWindow;
            mainWindow.Content = content;

            return mainWindow;
        }
        #endregion

        #region Select Circuits

        /// <summary>
        /// The report type is the only input and is stored on the control as its filter.
        /// </summary>
        public static RadWindow CreateSelectCircuitsWindow(SelectCircuits.ReportType reportType)
        {
            RadWindow mainWindow = new RadWindow();
            mainWindow.ResetTheme();
            mainWindow.Width = 1000;
            mainWindow.Height = 700;
            mainWindow.Header = @"Select Circuits";

            mainWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            mainWindow.ResizeMode = ResizeMode.CanResizeWithGrip;
            mainWindow.HideMaximizeButton = true;
            mainWindow.IsTopmost = true;
            mainWindow.HideMinimizeButton = true;

            SelectCircuits content = new SelectCircuits();
            content.Host = mainWindow;
            content.ReportTypeFilter = reportType;
            mainWindow.Content = content;

            return mainWindow;
        }

        #endregion

        #region Project Circuits Editor

        /// <summary>
        /// Uses one of the largest sizes here, 1200 by 700, and sets HideMaximizeButton to false
        /// explicitly so it can be maximized.
        /// </summary>
        public static RadWindow CreateProjectCircuitsEditorWindow()
        {
            RadWindow mainWindow = new RadWindow();
            mainWindow.ResetTheme();
            mainWindow.Width = 1200;
            mainWindow.Height = 700;
            mainWindow.Header = @"Project Circuits";

            mainWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            mainWindow.ResizeMode = ResizeMode.CanResizeWithGrip;
            mainWindow.HideMaximizeButton = false;
            mainWindow.IsTopmost = true;
            mainWindow.HideMinimizeButton = true;

            ProjectCircuitsEditor content = new ProjectCircuitsEditor();
            content.Host = mainWindow;
            mainWindow.Content = content;

            return mainWindow;
        }

        /// <summary>
        /// Same chrome as the project circuits editor but 100 units wider, 1300 by 700.
        /// </summary>
        public static RadWindow CreateRiserCircuitSettingsEditorWindow()
        {
            RadWindow mainWindow = new RadWindow();
            mainWindow.ResetTheme();
            mainWindow.Width = 1300;
            mainWindow.Height = 700;
            mainWindow.Header = @"Riser Circuit Settings Editor";

            mainWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            mainWindow.ResizeMode = ResizeMode.CanResizeWithGrip;
            mainWindow.HideMaximizeButton = false;
            mainWindow.IsTopmost = true;
            mainWindow.HideMinimizeButton = true;

            CircuitRiserSettingsEditor content = new CircuitRiserSettingsEditor();
            content.Host = mainWindow;
            mainWindow.Content = content;

            return mainWindow;
        }
        #endregion
        #region Devices


        /// <summary>
        /// Takes no inputs; the window is resizable by grip and keeps its maximize button at the
        /// default.
        /// </summary>
        public static RadWindow CreateDeviceSelectionWindow()
        {
            RadWindow mainWindow = new RadWindow();
            mainWindow.ResetTheme();
            mainWindow.Width = 850;
            mainWindow.Height = 600;
            mainWindow.Header = @"Device selection";

            mainWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            mainWindow.ResizeMode = ResizeMode.CanResizeWithGrip;
            mainWindow.IsTopmost = true;
            mainWindow.HideMinimizeButton = true;

            DeviceSelection content = new DeviceSelection();
            content.Host = mainWindow;
            mainWindow.Content = content;

            return mainWindow;
        }
        #endregion

        #region Conduit Selection

        /// <summary>
        /// Carries the same header and 900 by 600 size as the input-circuit dialog, but its content
        /// gets no handles or drawing GUID.
        /// </summary>
        public static RadWindow CreateConduitSelectionWindow()
        {
            RadWindow mainWindow = new RadWindow();
            mainWindow.ResetTheme();
            mainWindow.Width = 900;
            mainWindow.Height = 600;
            mainWindow.Header = @"Choose your data source";

            mainWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            mainWindow.IsTopmost = true;
            mainWindow.HideMinimizeButton = true;

            ConduitSelection content = new ConduitSelection();
            content.Host = mainWindow;
            mainWindow.Content = content;

            return mainWindow;
        }

        #endregion

        #region Wirepath circuit filter

        /// <summary>
        /// This factory and the next one share size, chrome and inputs; only the header text and
        /// the content control type differ.
        /// </summary>
        public static RadWindow CreateWirepathFilterWindow(List<Guid> segmentIds, Guid currentDrawingId)
        {
            RadWindow mainWindow = new RadWindow();
            mainWindow.ResetTheme();
            mainWindow.Width = 400;
            mainWindow.Height = 500;
            mainWindow.Header = @"Circuit visibility on wirepaths";

            mainWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            mainWindow.IsTopmost = true;
            mainWindow.HideMinimizeButton = true;

            WirepathFilters content = new WirepathFilters();
            content.Host = mainWindow;
            content.SelectedSegmentIds = segmentIds;
            content.SelectedDrawingId = currentDrawingId;
            mainWindow.Content = content;

            return mainWindow;
        }

        /// <summary>
        /// Same segment list and drawing id wiring as the previous factory, feeding a different
        /// control.
        /// </summary>
        public static RadWindow CreateWirepathCircuitFilterWindow(List<Guid> segmentIds, Guid currentDrawingId)
        {
            RadWindow mainWindow = new RadWindow();
            mainWindow.ResetTheme();
            mainWindow.Width = 400;
            mainWindow.Height = 500;
            mainWindow.Header = @"Circuits";

            mainWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            mainWindow.IsTopmost = true;
            mainWindow.HideMinimizeButton = true;

            WirepathCircuitFilter content = new WirepathCircuitFilter();
            content.Host = mainWindow;
            content.SelectedSegmentIds = segmentIds;
            content.SelectedDrawingId = currentDrawingId;
            mainWindow.Content = content;

            return mainWindow;
        }
        #endregion

        #region Format device labels

        /// <summary>
        /// Minimum sizes stop the grip from shrinking the window below 540 by 420, while its
        /// initial size is 620 by 500.
        /// </summary>
        public static RadWindow CreateFormatDeviceLabelsWindow(
            List<string> handles,
            Guid activeDocumentGuid)
        {
            RadWindow mainWindow = new RadWindow();
            mainWindow.ResetTheme();
            mainWindow.Width = 620;
            mainWindow.Height = 500;
            mainWindow.MinWidth = 540;
            mainWindow.MinHeight = 420;
            mainWindow.Header = @"Format device labels";

            mainWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            mainWindow.ResizeMode = ResizeMode.CanResizeWithGrip;
            mainWindow.IsTopmost = true;
            mainWindow.HideMinimizeButton = true;

            FormatDeviceLabels content = new FormatDeviceLabels();
            content.Host = mainWindow;
            content.SelectedDevices = handles;
            content.DwgGuid = activeDocumentGuid;
            mainWindow.Content = content;

            return mainWindow;
        }
        #endregion

        #region Format wirepath labels

        /// <summary>
        /// Needs only the drawing GUID; no handle list is passed to the control.
        /// </summary>
        public static RadWindow CreateFormatWirepathLabelsWindow(
            Guid activeDocumentGuid)
        {
            RadWindow mainWindow = new RadWindow();
            mainWindow.ResetTheme();
            mainWindow.Width = 500;
            mainWindow.Height = 520;
            mainWindow.MinWidth = 440;
            mainWindow.MinHeight = 440;
            mainWindow.Header = @"Format wirepath labels";

            mainWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            mainWindow.ResizeMode = ResizeMode.CanResizeWithGrip;
            mainWindow.IsTopmost = true;
            mainWindow.HideMinimizeButton = true;

            FormatWirepathLabels content = new FormatWirepathLabels();
            content.Host = mainWindow;
            content.DwgGuid = activeDocumentGuid;
            mainWindow.Content = content;

            return mainWindow;
        }
        #endregion

        #region Override Segment Label

        /// <summary>
        /// Returns the created control through the out parameter as well as the window, so the
        /// caller keeps a typed reference to the control alongside the window it gets back.
        /// </summary>
        public static RadWindow CreateOverrideSegmentLabelWindow(
            int segmentCount,
            string calculated,
            string currentOverride,
            bool overridesDiffer,
            Func<string, string> preview,
            out OverrideSegmentLabel control)
        {
            RadWindow mainWindow = new RadWindow();
            mainWindow.ResetTheme();
            mainWindow.Width = 520;
            mainWindow.Height = 560;
            mainWindow.MinWidth = 440;
            mainWindow.MinHeight = 460;
            mainWindow.Header = @"Override label";

            mainWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            mainWindow.ResizeMode = ResizeMode.CanResizeWithGrip;
            mainWindow.IsTopmost = true;
            mainWindow.HideMinimizeButton = true;

            // The constructor receives the four values first, then the initializer sets Host and
            // the preview function, so neither is available during construction.
            control = new OverrideSegmentLabel(
                segmentCount, calculated, currentOverride, overridesDiffer)
            {
                Host = mainWindow,
                Preview = preview,
            };
            mainWindow.Content = control;

            return mainWindow;
        }
        #endregion

        #region Riser Options

        /// <summary>
        /// This factory and the next build the same window; they differ only in whether the
        /// control's IsRiserBySelection flag is set.
        /// </summary>
        public static RadWindow CreateRiserOptionsWindow()
        {
            RadWindow mainWindow = new RadWindow();
            mainWindow.ResetTheme();
            mainWindow.Width = 1300;
            mainWindow.Height = 720;
            mainWindow.Header = @"Riser options";

            mainWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            mainWindow.ResizeMode = ResizeMode.CanResizeWithGrip;
            mainWindow.HideMaximizeButton = false;
            mainWindow.IsTopmost = true;
            mainWindow.HideMinimizeButton = true;

            RiserOptions content = new RiserOptions();
            content.Host = mainWindow;
            mainWindow.Content = content;

            return mainWindow;
        }

        public static RadWindow CreateRiserBySelectionOptionsWindow()
        {
            RadWindow mainWindow = new RadWindow();
            mainWindow.ResetTheme();
            mainWindow.Width = 1300;
            mainWindow.Height = 720;
            mainWindow.Header = @"Riser options";

            mainWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            mainWindow.ResizeMode = ResizeMode.CanResizeWithGrip;
            mainWindow.HideMaximizeButton = false;
            mainWindow.IsTopmost = true;
            mainWindow.HideMinimizeButton = true;

            RiserOptions content = new RiserOptions();
            content.Host = mainWindow;
            // Set after construction and before the control becomes the window content.
            content.IsRiserBySelection = true;
            mainWindow.Content = content;

            return mainWindow;
        }

        #endregion
        #region News Notifications

        /// <summary>
        /// Unlike the other factories, returns a plain WPF Window so it can be borderless,
        /// transparent and sized to its content. It stays out of the taskbar and above other
        /// windows.
        /// </summary>
        public static Window CreateNewsNotificationWindow(
           string title,
           string message,
           string? iconUrl = null,
           string? actionUrl = null,
           string actionButtonText = "Learn More",
           int? displayDurationSeconds = null)
        {
            Window bgWindow = new Window
            {
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                WindowStartupLocation = WindowStartupLocation.Manual,
                ResizeMode = ResizeMode.NoResize,
                Topmost = true,
                ShowInTaskbar = false,
                SizeToContent = SizeToContent.WidthAndHeight
            };

            var newsWindow = new NewsNotificationWindow();
            newsWindow.SetNewsContent(title, message, iconUrl, actionUrl, actionButtonText);

            bgWindow.Content = newsWindow;

            // Force layout
            newsWindow.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            newsWindow.Arrange(new Rect(newsWindow.DesiredSize));
            newsWindow.UpdateLayout();

            // Bottom-right positioning
            var sw = SystemParameters.WorkArea;
            // Keeps a 20-unit margin from the work area edges; for example, a work area right edge
            // of 1920 and a desired width of 360 give Left = 1920 - 360 - 20 = 1540.
            bgWindow.Left = sw.Right - newsWindow.DesiredSize.Width - 20;
            bgWindow.Top = sw.Bottom - newsWindow.DesiredSize.Height - 20;

            // Event wiring
            newsWindow.ActionClicked += (_, __) =>  bgWindow.Close();
            newsWindow.CloseClicked += (_, __) =>  bgWindow.Close();
          
            // Auto-close
            if (displayDurationSeconds.HasValue && displayDurationSeconds.Value > 0)
            {
                var timer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(displayDurationSeconds.Value)
                };
                timer.Tick += (_, __) =>
                {
                    // The timer is stopped before closing, so a DispatcherTimer that would
                    // otherwise repeat each interval fires only once.
                    timer.Stop();
                    bgWindow.Close();
                };
                timer.Start();
            }

            // Returned unshown; the caller must call Show for the timer's countdown to have a
            // visible window to close.
            return bgWindow;
        }

        
        #endregion
    }
}
