/*
 * Runs a two-step dialog that gathers what a new project needs: its name, folder and server
 * connection, the selected templates, devices and drawings, and then its properties.
 * UpdateVisibility shows one step at a time. ValidateCurrentStep gates Next, and gates Create
 * unless validation is skipped. Create ends with DialogResult = true only when the server is
 * connected, something is selected and no files would clash in the project folder. Drawings are
 * scanned on a background task and cached in _availableDrawings until a folder change marks them
 * dirty. Templates and devices are picked in popups whose check state lives on the items' own
 * IsSelected flags.
 */
using zalrora.Helpers;
using zalrora.Settings;
using jalnenex.master.Controls;
using jalnenex.serverdb.Data;
using jalnenex.serverdb.Models;
using jalnenex.workingdb;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows.Media;
using Microsoft.Win32;
using jalnenex.master;
using ProjectInfo = jalnenex.workingdb.ProjectInfo;
using Template = jalnenex.serverdb.Models.Template;
using DeviceTable = jalnenex.serverdb.Models.DeviceTable;

namespace zalrora.UI;

/// <summary>
/// Interaction logic for ProjectCreationWizard.xaml
/// </summary>
public partial class ProjectCreationWizard : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Bindable backing store for the project output folder. It starts as an empty string until the
    /// Loaded handler copies the saved value from the application settings.
    /// </summary>
    public static readonly DependencyProperty ProjectPathProperty = DependencyProperty.Register("ProjectPath", typeof(string), typeof(ProjectCreationWizard), new PropertyMetadata(string.Empty));
    /// <summary>
    /// Path of the .ini settings template. An empty value means no template, and the Create handler
    /// then skips the settings-file conflict check.
    /// </summary>
    public static readonly DependencyProperty SettingsTemplatePathProperty = DependencyProperty.Register("SettingsTemplatePath", typeof(string), typeof(ProjectCreationWizard), new PropertyMetadata(string.Empty));
    /// <summary>
    /// Folder scanned for .dwg drawing templates. It must be read on the UI thread, so
    /// LoadAvailableDrawingsAsync copies it to a local before starting its background scan.
    /// </summary>
    public static readonly DependencyProperty DrawingsTemplateDirectoryProperty = DependencyProperty.Register("DrawingsTemplateDirectory", typeof(string), typeof(ProjectCreationWizard), new PropertyMetadata(string.Empty));
    /// <summary>
    /// Set only by ConnectToServerAsync. ValidateFormattedSql and the Create handler read it, and
    /// the step 1 check fails while it is false.
    /// </summary>
    public static readonly DependencyProperty ServerConnectedProperty = DependencyProperty.Register("ServerConnected", typeof(bool), typeof(ProjectCreationWizard), new PropertyMetadata(false));

    /// <summary>
    /// Computed once and shared by every instance. ValidateProjectFileName reports each of these
    /// characters that appears in the typed name.
    /// </summary>
    private static readonly char[] InvalidFileNameChars = Path.GetInvalidFileNameChars();

    /// <summary>
    /// Current wizard page. Only the values 1 and 2 are used, and UpdateVisibility turns this value
    /// into panel and button visibility.
    /// </summary>
    private int _currentStep = 1;
    /// <summary>
    /// Set by ButtonCreate_OnClick so that ButtonCreate_Click skips step validation. This class
    /// never clears it, so later Create clicks skip validation too.
    /// </summary>
    private bool _skipValidation = false;
    /// <summary>
    /// Debounce timer for the template filter box. Each keystroke restarts it, and the filter is
    /// applied only after 250 ms pass with no typing.
    /// </summary>
    private readonly DispatcherTimer _filterTimer;
    /// <summary>
    /// Debounce timer for the device part-number filter. It works the same way as the template
    /// filter timer.
    /// </summary>
    private readonly DispatcherTimer _deviceFilterTimer;
    /// <summary>
    /// When true, the next LoadAvailableDrawingsAsync rescans the folder instead of reusing
    /// _availableDrawings. It is set after the folder changes or is opened in the shell.
    /// </summary>
    private bool _drawingsDirty;
    /// <summary>
    /// Folder of the last drawings picked through the file dialog. The next file dialog opens there
    /// in preference to the template directory.
    /// </summary>
    private string _lastDrawingsFolderPath;
    /// <summary>
    /// Cache of scanned drawing items, null until the first load completes. Its IsSelected flags
    /// are re-synced from SelectedDrawingPaths on every load.
    /// </summary>
    private List<DrawingTemplateItem> _availableDrawings;
    public ObservableCollection<Template> TemplatesCollection { get; set; } = new ObservableCollection<Template>();
    public CollectionViewSource TemplatesViewSource { get; set; } = new CollectionViewSource();
    public ObservableCollection<DeviceTable> DevicesCollection = new ObservableCollection<DeviceTable>();
    public CollectionViewSource DevicesViewSource { get; set; } = new CollectionViewSource();
    /// <summary>
    /// Full paths of the drawings chosen for the project. Most handlers replace this list with a
    /// new one, but ClearSelectedDrawings removes an entry in place.
    /// </summary>
    public List<string> SelectedDrawingPaths = new List<string>();

    /// <summary>
    /// Each drawing scan takes a token from Begin. The scan's result is dropped if IsCurrent no
    /// longer accepts that token when the background work returns.
    /// </summary>
    private readonly LatestLoadGate _drawingsLoadGate = new();

    public event PropertyChangedEventHandler? PropertyChanged;

    public string ProjectPath
    {
        get => (string)this.GetValue(ProjectCreationWizard.ProjectPathProperty);
        set => this.SetValue(ProjectCreationWizard.ProjectPathProperty, value);
    }

    public string SettingsTemplatePath
    {
        get => (string)this.GetValue(ProjectCreationWizard.SettingsTemplatePathProperty);
        set => this.SetValue(ProjectCreationWizard.SettingsTemplatePathProperty, value);
    }

    public string DrawingsTemplateDirectory
    {
        get => (string)this.GetValue(ProjectCreationWizard.DrawingsTemplateDirectoryProperty);
        set => this.SetValue(ProjectCreationWizard.DrawingsTemplateDirectoryProperty, value);
    }

    public bool ServerConnected
    {
        get => (bool)this.GetValue(ProjectCreationWizard.ServerConnectedProperty);
        set => this.SetValue(ProjectCreationWizard.ServerConnectedProperty, value);
    }

    /// <summary>
    /// Not cached: each read asks the properties control for its current rows.
    /// </summary>
    public List<ProjectCodeRow> CodeRows => ProjectPropertiesCtrl.GetCodeRows();

    public static readonly DependencyProperty ProjectInfoProperty = DependencyProperty.Register(nameof(ProjectInfo), typeof(ProjectInfo), typeof(ProjectCreationWizard), new PropertyMetadata(null));

    public ProjectInfo ProjectInfo
    {
        get => (ProjectInfo)this.GetValue(ProjectCreationWizard.ProjectInfoProperty);
        set => this.SetValue(ProjectCreationWizard.ProjectInfoProperty, value);
    }

    public bool IsReadOnly { get; set; }

    /// <summary>
    /// UpdateVisibility runs right after InitializeComponent, so the window first appears on step
    /// 1. Settings, server state and a fresh ProjectInfo arrive later, in the Loaded handler.
    /// </summary>
    public ProjectCreationWizard()
    {
        this.InitializeComponent();
        this.SourceInitialized += this.OnSourceInitialized;
        this.DataContext = this;
        this.UpdateVisibility();
        this.Loaded += this.JALNENEXWizard_Loaded;
        this.Unloaded += this.JALNENEXWizard_Unloaded;
        this._filterTimer = new DispatcherTimer()
        {
            Interval = TimeSpan.FromMilliseconds(250.0)
        };
        // Stopping the timer inside its own Tick makes it fire once per burst of typing. For
        // example, three keystrokes 100 ms apart give a single ApplyFilter call 250 ms after the
        // last one.
        this._filterTimer.Tick += (s, e) =>
        {
            this._filterTimer.Stop();
            this.ApplyFilter(this.txtFilter.Text);
        };
        this._deviceFilterTimer = new DispatcherTimer()
        {
            Interval = TimeSpan.FromMilliseconds(250.0)
        };
        this._deviceFilterTimer.Tick += (s, e) =>
        {
            this._deviceFilterTimer.Stop();
            this.ApplyDeviceFilter(this.txtDeviceFilter.Text);
        };
    }

    /// <summary>
    /// Copies the three paths back into the in-memory settings instance and disposes the properties
    /// control. Nothing here writes the settings to disk.
    /// </summary>
    private void JALNENEXWizard_Unloaded(object sender, RoutedEventArgs e)
    {
        this.SaveJALNENEXWizardSettings();
        this.ProjectPropertiesCtrl.Dispose();
    }

    /// <summary>
    /// Each Loaded creates a new ProjectInfo with a new GUID and the current local time. The server
    /// connection starts without waiting for it to finish, so ServerConnected can still be false
    /// just after load.
    /// </summary>
    private void JALNENEXWizard_Loaded(object sender, RoutedEventArgs e)
    {
        this.LoadJALNENEXWizardSettings();
        this.ConnectOnLoad();
        this.ProjectInfo = new ProjectInfo()
        {
            ProjectId = Guid.NewGuid(),
            ProjectCreatedDate = DateTime.Now
        };
        // Sets DataContext again after ProjectInfo is replaced, so bindings see the new object.
        this.DataContext = this;
    }

    /// <summary>
    /// Fire-and-forget wrapper that tries the stored server without showing the connection dialog.
    /// Any exception is swallowed, and the failure shows only through the disconnected icon and
    /// validation state.
    /// </summary>
    private async void ConnectOnLoad()
    {
        try
        {
            await this.ConnectToServerAsync(false);
        }
        catch (Exception)
        {
        }
    }

    private void OnSourceInitialized(object sender, EventArgs e)
    {
        // Called once the native window handle exists, which the minimize-disabling helper appears
        // to need.
        WindowHelper.DisableMinimize(this);
    }

    private void LoadJALNENEXWizardSettings()
    {
        this.ProjectPath = ApplicationSettings.CurrentApplicationSettingsInstance.ProjectPath;
        this.SettingsTemplatePath = ApplicationSettings.CurrentApplicationSettingsInstance.SettingsTemplatePath;
        this.DrawingsTemplateDirectory = ApplicationSettings.CurrentApplicationSettingsInstance.DrawingTemplateDirectory;
    }

    private void SaveJALNENEXWizardSettings()
    {
        ApplicationSettings.CurrentApplicationSettingsInstance.ProjectPath = this.ProjectPath;
        ApplicationSettings.CurrentApplicationSettingsInstance.SettingsTemplatePath = this.SettingsTemplatePath;
        ApplicationSettings.CurrentApplicationSettingsInstance.DrawingTemplateDirectory = this.DrawingsTemplateDirectory;
    }

    /// <summary>
    /// Single place that maps _currentStep to the UI. Back shows only after step 1, Next only
    /// before step 2, and the two skip buttons and Create only on step 2.
    /// </summary>
    private void UpdateVisibility()
    {
        this.panelProjectDetails.Visibility = this._currentStep == 1 ? Visibility.Visible : Visibility.Collapsed;
        this.panelPropertiesAndTemplates.Visibility = this._currentStep == 2 ? Visibility.Visible : Visibility.Collapsed;
        this.buttonBack.Visibility = this._currentStep > 1 ? Visibility.Visible : Visibility.Collapsed;
        this.buttonNext.Visibility = this._currentStep < 2 ? Visibility.Visible : Visibility.Collapsed;
        this.buttonSkipProperties.Visibility = this._currentStep == 2 ? Visibility.Visible : Visibility.Collapsed;
        this.buttonSkip.Visibility = this._currentStep == 2 ? Visibility.Visible : Visibility.Collapsed;
        this.buttonCreateProject.Visibility = this._currentStep == 2 ? Visibility.Visible : Visibility.Collapsed;
        // The total step count is fixed at 2. On step 2 this reads "Step 2 of 2 - Properties &
        // Templates".
        this.TextBlockStep.Text = $"Step {this._currentStep} of {2} - {(this._currentStep == 1 ? "Project Details" : "Properties & Templates")}";
    }

    private void ButtonPrevious_Click(object sender, RoutedEventArgs e)
    {
        // Already on the first step: there is nothing to go back to.
        if (this._currentStep <= 1)
            return;
        --this._currentStep;
        this.UpdateVisibility();
    }

    /// <summary>
    /// After optional validation, this checks the connection and the selections, then collects
    /// every file in ProjectPath that creating the project would overwrite. If any exist, it lists
    /// them and returns to step 1. Otherwise it closes the dialog with a true result.
    /// </summary>
    private void ButtonCreate_Click(object sender, RoutedEventArgs e)
    {
        List<string> ConflictList;
        if (!this._skipValidation && !this.ValidateCurrentStep(this._currentStep))
            return;
        try
        {
            if (!this.ServerConnected)
            {
                WindowHelper.ShowMessageBox("Server not connected", "Project Creation", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }
            List<Guid> guidList = new List<Guid>();
            foreach (Template collection in this.TemplatesCollection.Where<Template>(x => x.IsSelected))
                guidList.Add(collection.TemplateId);
            // Stops only when neither a template nor a device is selected. Either kind alone is
            // enough to continue, whatever the message text says.
            if (!this.TemplatesCollection.Any<Template>(x => x.IsSelected) && !this.DevicesCollection.Any<DeviceTable>(x => x.IsSelected))
            {
                WindowHelper.ShowMessageBox("Please select at least one PCB format and one component!", "Project Creation", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
            else
            {
                ConflictList = new List<string>();
                // The project file itself is named after ProjectInfo.ProjectName with a .dwgx
                // extension, so an existing file with that name counts as a conflict.
                string existingProject = Path.Combine(this.ProjectPath, this.ProjectInfo.ProjectName + ".dwgx");
                if (File.Exists(existingProject))
                    ConflictList.Add(this.ProjectInfo.ProjectName + ".dwgx");
                // Destination names are compared ignoring case, matching Windows file names. If
                // two selected sources map to the same destination name, creation is refused
                // outright rather than reported as a conflict.
                HashSet<string> seenDestinations = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (string selectedDrawingPath in this.SelectedDrawingPaths)
                {
                    // The destination name depends on the source path, the full selection and the
                    // project name, so it must be computed against the whole SelectedDrawingPaths
                    // list.
                    string destinationName = ProjectDrawingFiles.DestinationFileName(selectedDrawingPath, this.SelectedDrawingPaths, this.ProjectInfo.ProjectName);
                    if (!seenDestinations.Add(destinationName))
                    {
                        WindowHelper.ShowMessageBox("Selected drawings map multiple files to '" + destinationName + "'. Rename one of the source files before continuing.", "Project Creation", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        return;
                    }
                    string projectDrawingPath = Path.Combine(this.ProjectPath, destinationName);
                    // A drawing that already sits at its own destination path is not a conflict.
                    // GetFullPath normalises both paths and the comparison ignores case, so the
                    // same file spelled differently still matches.
                    if (File.Exists(projectDrawingPath) && !string.Equals(Path.GetFullPath(selectedDrawingPath), Path.GetFullPath(projectDrawingPath), StringComparison.OrdinalIgnoreCase))
                        ConflictList.Add(destinationName);
                }
                // The component settings file is only written when a template is set and exists,
                // so only then can an existing copy clash.
                if (!string.IsNullOrEmpty(this.SettingsTemplatePath) && File.Exists(this.SettingsTemplatePath))
                {
                    string existingSettings = Path.Combine(this.ProjectPath, ComponentSettingFile.FileName);
                    if (File.Exists(existingSettings))
                        ConflictList.Add(ComponentSettingFile.FileName);
                }
                if (ConflictList.Count > 0)
                {
                    // Shows at most 10 names. For example, 13 conflicts list the first 10, then "…
                    // and 3 more".
                    string names = string.Join(Environment.NewLine + "  • ", ConflictList.Take<string>(10));
                    if (ConflictList.Count > 10)
                        names += $"{Environment.NewLine}  • … and {ConflictList.Count - 10} more";
                    WindowHelper.ShowMessageBox("The following files already exist in the project folder:" + Environment.NewLine + "  • " + names + Environment.NewLine + Environment.NewLine + "Continuing may overwrite them.", "Project Creation", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK);
                    // Returns the user to step 1 and focuses the project folder, so they can pick
                    // another folder. DialogResult is left unset, so the window stays open.
                    this._currentStep = 1;
                    this.UpdateVisibility();
                    this.txtProjectPath.Focus();
                }
                else
                    this.DialogResult = new bool?(true);
            }
        }
        catch (Exception ex)
        {
            WindowHelper.ShowMessageBox("Caught an exception: " + ex.Message, "Project Creation", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK);
        }
    }

    /// <summary>
    /// Path for the Create button that skips step validation. The server, selection and conflict
    /// checks in ButtonCreate_Click still run.
    /// </summary>
    private void ButtonCreate_OnClick(object sender, RoutedEventArgs e)
    {
        this._skipValidation = true;
        this.ButtonCreate_Click(sender, e);
    }

    private void ButtonNext_Click(object sender, RoutedEventArgs e)
    {
        // Runs the current step's checks first. A failure leaves the step unchanged, and step 2
        // never advances further.
        if (!this.ValidateCurrentStep(this._currentStep) || this._currentStep >= 2)
            return;
        ++this._currentStep;
        this.UpdateVisibility();
    }

    /// <summary>
    /// Runs every check for the step rather than stopping at the first failure, so each field's
    /// error marker is refreshed in one pass. target keeps the first failing control, which is
    /// scrolled into view. Any step other than 1 or 2 is valid.
    /// </summary>
    private bool ValidateCurrentStep(int step)
    {
        bool isValid = true;
        FrameworkElement target = null;
        if (step == 1)
        {
            if (!this.ValidateProjectFileName())
            {
                isValid = false;
                if (target == null)
                    target = this.txtProjectName;
            }
            if (!this.ValidateFormattedSql(this.txtServerConnection, this.buttonConnectServerValidation))
            {
                isValid = false;
                if (target == null)
                    target = this.txtServerConnection;
            }
            if (!this.ValidateSelectedResources(this.selectedResourcesValidation))
            {
                isValid = false;
                if (target == null)
                    target = this.borderSelectedResourcesValidation;
            }
        }
        else if (step == 2)
        {
            // Step 2 requires all seven project property text boxes of the properties control to
            // hold non-whitespace text.
            if (!this.ValidateControl(this.ProjectPropertiesCtrl.txtProjectCode, this.ProjectPropertiesCtrl.txtProjectCodeValidation))
            {
                isValid = false;
                if (target == null)
                    target = this.ProjectPropertiesCtrl.txtProjectCode;
            }
            if (!this.ValidateControl(this.ProjectPropertiesCtrl.txtVariant, this.ProjectPropertiesCtrl.txtVariantValidation))
            {
                isValid = false;
                if (target == null)
                    target = this.ProjectPropertiesCtrl.txtVariant;
            }
            if (!this.ValidateControl(this.ProjectPropertiesCtrl.txtRevision, this.ProjectPropertiesCtrl.txtRevisionValidation))
            {
                isValid = false;
                if (target == null)
                    target = this.ProjectPropertiesCtrl.txtRevision;
            }
            if (!this.ValidateControl(this.ProjectPropertiesCtrl.txtCreator, this.ProjectPropertiesCtrl.txtCreatorValidation))
            {
                isValid = false;
                if (target == null)
                    target = this.ProjectPropertiesCtrl.txtCreator;
            }
            if (!this.ValidateControl(this.ProjectPropertiesCtrl.txtClient, this.ProjectPropertiesCtrl.txtClientValidation))
            {
                isValid = false;
                if (target == null)
                    target = this.ProjectPropertiesCtrl.txtClient;
            }
            if (!this.ValidateControl(this.ProjectPropertiesCtrl.txtProduct, this.ProjectPropertiesCtrl.txtProductValidation))
            {
                isValid = false;
                if (target == null)
                    target = this.ProjectPropertiesCtrl.txtProduct;
            }
            if (!this.ValidateControl(this.ProjectPropertiesCtrl.txtLocation, this.ProjectPropertiesCtrl.txtLocationValidation))
            {
                isValid = false;
                if (target == null)
                    target = this.ProjectPropertiesCtrl.txtLocation;
            }
        }
        if (target != null)
            target.BringIntoView();
        return isValid;
    }

    /// <summary>
    /// A box passes when it holds anything other than whitespace. The paired message and the red or
    /// normal border brush are updated either way, so a fixed field clears its error.
    /// </summary>
    private bool ValidateControl(TextBox textBox, TextBlock validationTextBlock)
    {
        bool ok = !string.IsNullOrWhiteSpace(textBox.Text);
        validationTextBlock.Visibility = ok ? Visibility.Collapsed : Visibility.Visible;
        textBox.BorderBrush = !ok ? (SolidColorBrush)this.FindResource("SharedBrush_ErrorRed") : (SolidColorBrush)this.FindResource("SharedBrush_Border");
        return ok;
    }

    /// <summary>
    /// The checks run in order: empty, then forbidden characters, then length. Only the first
    /// failure's message is shown. For example, "A:B" fails on the character check and lists the
    /// ':' found.
    /// </summary>
    private bool ValidateProjectFileName()
    {
        // Coalescing to empty keeps the character scan and length check away from a null Text.
        string text = this.txtProjectName.Text ?? string.Empty;
        // Walks the forbidden set, not the name, so each forbidden character is listed once, in
        // the order of that set, however often it appears.
        List<char> invalid = InvalidFileNameChars.Where(text.Contains).ToList();
        bool ok;
        if (string.IsNullOrWhiteSpace(text))
        {
            this.txtProjectNameValidation.Text = "Project name can not be empty.";
            ok = false;
        }
        else if (invalid.Count > 0)
        {
            this.txtProjectNameValidation.Text = "Project name can not contain: " + string.Join<char>(" ", invalid);
            ok = false;
        }
        else if (text.Length > ProjectRevisionLog.MaxProjectNameLength)
        {
            this.txtProjectNameValidation.Text = string.Format("Project name is too long ({0} of 100 characters allowed).", text.Length);
            ok = false;
        }
        else
            ok = true;
        this.txtProjectNameValidation.Visibility = ok ? Visibility.Collapsed : Visibility.Visible;
        this.txtProjectName.BorderBrush = !ok ? (SolidColorBrush)this.FindResource("SharedBrush_ErrorRed") : (SolidColorBrush)this.FindResource("SharedBrush_Border");
        return ok;
    }

    /// <summary>
    /// Passes when at least one template or one device is checked. It marks the shared selection
    /// border rather than an individual list.
    /// </summary>
    private bool ValidateSelectedResources(TextBlock validationTextBlock)
    {
        bool ok = this.TemplatesCollection.Any<Template>(x => x.IsSelected) || this.DevicesCollection.Any<DeviceTable>(x => x.IsSelected);
        validationTextBlock.Visibility = ok ? Visibility.Collapsed : Visibility.Visible;
        this.borderSelectedResourcesValidation.BorderBrush = !ok ? (SolidColorBrush)this.FindResource("SharedBrush_ErrorRed") : (SolidColorBrush)this.FindResource("SharedBrush_Border");
        return ok;
    }

    /// <summary>
    /// Despite taking the server text box, this reflects only ServerConnected. The box's contents
    /// are not examined.
    /// </summary>
    private bool ValidateFormattedSql(TextBox textBox, TextBlock validationTextBlock)
    {
        bool ok = this.ServerConnected;
        validationTextBlock.Visibility = ok ? Visibility.Collapsed : Visibility.Visible;
        textBox.BorderBrush = !ok ? (SolidColorBrush)this.FindResource("SharedBrush_ErrorRed") : (SolidColorBrush)this.FindResource("SharedBrush_Border");
        return ok;
    }

    private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => this.DragMove();

    private void ButtonClose_Click(object sender, RoutedEventArgs e) => this.Close();

    private void ButtonCancel_Click(object sender, RoutedEventArgs e) => this.Close();

    /// <summary>
    /// Opens a folder picker for the project folder. It starts in the current path only when
    /// PathValidation accepts it, and cancel or an empty result keeps ProjectPath unchanged.
    /// </summary>
    private void ButtonBrowseProjectPath_Click(object sender, RoutedEventArgs e)
    {
        OpenFolderDialog openFolderDialog = new OpenFolderDialog();
        openFolderDialog.Title = "Select Project Folder";
        openFolderDialog.Multiselect = false;
        OpenFolderDialog dialog = openFolderDialog;
        if (PathValidation.IsUsableDirectory(this.ProjectPath, false))
            dialog.InitialDirectory = this.ProjectPath;
        if (!dialog.ShowDialog(this).GetValueOrDefault() || string.IsNullOrEmpty(dialog.FolderName))
            return;
        this.ProjectPath = dialog.FolderName;
    }

    /// <summary>
    /// Only .ini files are offered. Cancelling leaves the existing template path in place.
    /// </summary>
    private void ButtonBrowseSettingsTemplate_Click(object sender, RoutedEventArgs e)
    {
        OpenFileDialog openFileDialog = new OpenFileDialog();
        openFileDialog.Filter = "Settings Files|*.ini";
        OpenFileDialog openFileDialog1 = openFileDialog;
        if (!openFileDialog1.ShowDialog().GetValueOrDefault())
            return;
        this.SettingsTemplatePath = openFileDialog1.FileName;
    }

    private void ButtonClearSettingsTemplate_Click(object sender, RoutedEventArgs e) => this.SettingsTemplatePath = string.Empty;

    /// <summary>
    /// Adds the picked .dwg files to the selection. Union drops only exact duplicate strings, so
    /// the same path typed with different casing can appear twice.
    /// </summary>
    private void ButtonBrowseDrawings_Click(object sender, RoutedEventArgs e)
    {
        OpenFileDialog openFileDialog = new OpenFileDialog();
        openFileDialog.InitialDirectory = this._lastDrawingsFolderPath ?? this.DrawingsTemplateDirectory;
        openFileDialog.Filter = "Drawing Files|*.dwg";
        openFileDialog.Multiselect = true;
        if (!openFileDialog.ShowDialog().GetValueOrDefault())
            return;
        // All picked files share one folder, so the first file name is enough to remember where
        // the next dialog should open.
        this._lastDrawingsFolderPath = Path.GetDirectoryName(openFileDialog.FileName);
        this.SelectedDrawingPaths = this.SelectedDrawingPaths.Union<string>(openFileDialog.FileNames).ToList<string>();
        this.UpdateSelectedDrawings();
    }

    /// <summary>
    /// Shows the drawing picker popup first, so its loading status text is visible while the scan
    /// runs.
    /// </summary>
    private async void ButtonSelectDrawingsItemContextMenu_OnClick(object sender, RoutedEventArgs e)
    {
        this.DrawingsSelectToolTip.Visibility = Visibility.Visible;
        await this.LoadAvailableDrawingsAsync();
    }

    /// <summary>
    /// Switches the drawing template folder and rescans it. A folder holding .dwgx project files is
    /// rejected. The new folder is saved to the settings and written out at once, unlike the other
    /// paths, which are only copied back on Unloaded.
    /// </summary>
    private async void ButtonSelectDrawings_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            OpenFolderDialog openFolderDialog = new OpenFolderDialog();
            openFolderDialog.Title = "Select Project Folder";
            openFolderDialog.Multiselect = false;
            OpenFolderDialog dialog = openFolderDialog;
            if (PathValidation.IsUsableDirectory(this.DrawingsTemplateDirectory, false))
                dialog.InitialDirectory = this.DrawingsTemplateDirectory;
            if (!dialog.ShowDialog(this).GetValueOrDefault() || string.IsNullOrEmpty(dialog.FolderName))
                return;
            if (TemplatesFolderRepair.IsProjectFolder(dialog.FolderName))
            {
                WindowHelper.ShowMessageBox("The selected folder contains AutoCAD project files (.dwgx) rather than PCB format drawings.", "Project Wizard", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }
            this.DrawingsTemplateDirectory = dialog.FolderName;
            ApplicationSettings.CurrentApplicationSettingsInstance.DrawingTemplateDirectory = dialog.FolderName;
            ApplicationSettings.SaveCurrentSettings();
            this._drawingsDirty = true;
            await this.LoadAvailableDrawingsAsync();
        }
        catch (Exception ex)
        {
            WindowHelper.ShowMessageBox("Select drawing folder failed: " + ex.Message, "Project Wizard", MessageBoxButton.OK, MessageBoxImage.Exclamation);
        }
    }

    /// <summary>
    /// Rescans only when nothing is cached or the cache is dirty. The scan lists top-level .dwg
    /// files and loads a 512-size thumbnail for each on a worker thread. A result that is no longer
    /// current when the scan returns is discarded, and a newer load updates the UI instead.
    /// </summary>
    private async Task LoadAvailableDrawingsAsync()
    {
        this.UpdateDrawingsPath();
        if (this._availableDrawings == null || this._drawingsDirty)
        {
            this._drawingsDirty = false;
            this.ShowDrawingsStatus("Loading drawings…");
            // Captured on the UI thread because the dependency property cannot be read inside
            // Task.Run.
            string currentFolder = this.DrawingsTemplateDirectory;
            int token = this._drawingsLoadGate.Begin();
            List<DrawingTemplateItem> availableDrawings = await Task.Run<List<DrawingTemplateItem>>(() =>
            {
                // A blank or missing folder yields an empty list, which later shows the "No
                // drawings found" status.
                if (string.IsNullOrWhiteSpace(currentFolder) || !Directory.Exists(currentFolder))
                    return new List<DrawingTemplateItem>();
                string[] files = Directory.GetFiles(currentFolder, "*.dwg", SearchOption.TopDirectoryOnly);
                return (files != null ? files.Select<string, DrawingTemplateItem>(path =>
                {
                    DrawingTemplateItem drawingTemplateItem = new DrawingTemplateItem();
                    drawingTemplateItem.Path = path;
                    drawingTemplateItem.Name = Path.GetFileName(path);
                    drawingTemplateItem.Thumbnail = DrawingThumbnailService.LoadThumbnail(path, 512);
                    return drawingTemplateItem;
                }).ToList<DrawingTemplateItem>() : null) ?? new List<DrawingTemplateItem>();
            });
            // Another load began while this one ran, so this result is stale and is not applied.
            if (!this._drawingsLoadGate.IsCurrent(token))
                return;
            this._availableDrawings = availableDrawings;
        }
        // Re-syncs check marks from SelectedDrawingPaths ignoring case, so drawings added through
        // the file dialog show as checked.
        foreach (DrawingTemplateItem availableDrawing in this._availableDrawings)
            availableDrawing.IsSelected = this.SelectedDrawingPaths.Contains<string>(availableDrawing.Path, StringComparer.OrdinalIgnoreCase);
        // Clearing ItemsSource first makes the menu rebuild its items even when the same cached
        // list is assigned again.
        this.DrawingsTemplateItemContextMenu.ItemsSource = null;
        this.DrawingsTemplateItemContextMenu.ItemsSource = (System.Collections.IEnumerable) this._availableDrawings;
        this.ShowDrawingsStatus(this._availableDrawings.Count == 0 ? "No drawings found in the selected folder." : null);
        // Previews the first checked drawing, else the first drawing. An empty list passes null,
        // which clears the preview.
        this.SetPreview(this._availableDrawings.FirstOrDefault<DrawingTemplateItem>(d => d.IsSelected) ?? this._availableDrawings.FirstOrDefault<DrawingTemplateItem>());
    }

    private void UpdateDrawingsPath()
    {
        this.viewBoxFolderPath.Text = this.DrawingsTemplateDirectory ?? string.Empty;
        this.viewBoxFolderPath.ToolTip = this.DrawingsTemplateDirectory;
    }

    /// <summary>
    /// Optionally lets the user edit the connection first, then tests the stored current server. On
    /// success it marks the wizard connected and takes IsReadOnly from the test result. Any
    /// exception marks it disconnected instead. ConnectCurrentServerAsync runs on both paths, and
    /// the validation marker is refreshed at the end either way.
    /// </summary>
    private async Task ConnectToServerAsync(bool showConnectionDialog)
    {
        if (showConnectionDialog)
        {
            SQLConnectionControl connectionControl = new SQLConnectionControl();
            connectionControl.ShowDialog();
        }
        // The null checks allow this to run even if the busy indicator element is not available
        // yet.
        if (this.BusyIndicator != null)
            this.BusyIndicator.IsBusy = true;
        try
        {
            PreviousServer result = ServerDataHelper.ConnectionWindowSettingsInstance.GetCurrentServer;
            this.IsReadOnly = await ServerDataHelper.TestCurrentServerConnectionAsync(result);
            this.ServerConnected = true;
            this.ImageConnected.Visibility = Visibility.Visible;
            this.ImageDisconnected.Visibility = Visibility.Collapsed;
            await this.ConnectCurrentServerAsync();
            // Shows the connected target as "server | database".
            this.txtServerConnection.Text = result.ServerName + " | " + result.DatabaseName;
        }
        catch (Exception)
        {
            this.ServerConnected = false;
            this.ImageConnected.Visibility = Visibility.Collapsed;
            this.ImageDisconnected.Visibility = Visibility.Visible;
            await this.ConnectCurrentServerAsync();
            this.txtServerConnection.Text = "Browse Server";
        }
        finally
        {
            if (this.BusyIndicator != null)
                this.BusyIndicator.IsBusy = false;
        }
        // Runs after finally, so the error marker under the server box matches the new
        // ServerConnected value.
        this.ValidateFormattedSql(this.txtServerConnection, this.buttonConnectServerValidation);
    }

    /// <summary>
    /// Exceptions from the dialog path are swallowed, as in ConnectOnLoad. The UI state set by
    /// ConnectToServerAsync is all that remains.
    /// </summary>
    private async void ButtonConnectServer_OnClick(object sender, RoutedEventArgs e)
    {
        try
        {
            await this.ConnectToServerAsync(true);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// A null item clears the image and the name. The "no preview" text appears only for a real
    /// item whose thumbnail failed to load, not for the empty case.
    /// </summary>
    private void SetPreview(DrawingTemplateItem item)
    {
        this.ImagePreviewDrawing.Source = item?.Thumbnail;
        this.TextBlockFileName.Text = item?.Name ?? string.Empty;
        this.TextBlockNoPreview.Visibility = item != null && item.Thumbnail == null ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// A null message hides the status line. Any other string, including empty, shows it.
    /// </summary>
    private void ShowDrawingsStatus(string message)
    {
        this.TextBlockDrawingsStatus.Text = message ?? string.Empty;
        this.TextBlockDrawingsStatus.Visibility = message == null ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Hovering a drawing row previews it. Senders that are not list items bound to a drawing are
    /// ignored.
    /// </summary>
    private void DrawingsItem_MouseEnter(object sender, MouseEventArgs e)
    {
        if (!(sender is ListBoxItem listBoxItem) || !(listBoxItem.DataContext is DrawingTemplateItem dataContext))
            return;
        this.SetPreview(dataContext);
    }

    private void DrawingsTemplateItemContextMenu_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (e.AddedItems.Count <= 0)
            return;
        // With several items added at once, the last one is previewed.
        this.SetPreview(e.AddedItems[e.AddedItems.Count - 1] as DrawingTemplateItem);
    }

    /// <summary>
    /// Merges the popup's check marks into the selection. Paths outside the scanned folder are
    /// kept, and those inside it are replaced by the currently checked items. For example, with
    /// [old\a.dwg, F\b.dwg] selected and folder F holding b and c with only c checked, the result
    /// is [old\a.dwg, F\c.dwg].
    /// </summary>
    private void ButtonSelectDrawingsItemContextMenu_Click(object sender, RoutedEventArgs e)
    {
        List<string> currentlyAvailable = this._availableDrawings?.Select<DrawingTemplateItem, string>(d => d.Path).ToList<string>() ?? new List<string>();
        this.SelectedDrawingPaths = this.SelectedDrawingPaths.Where<string>(path => !currentlyAvailable.Contains<string>(path, StringComparer.OrdinalIgnoreCase)).Concat<string>(this._availableDrawings?.Where<DrawingTemplateItem>(d => d.IsSelected).Select<DrawingTemplateItem, string>(d => d.Path) ?? Enumerable.Empty<string>()).ToList<string>();
        this.UpdateSelectedDrawings();
        this.DrawingsSelectToolTip.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Closes the drawing popup without applying changes. Check marks made in it stay on the cached
    /// items until the next load re-syncs them.
    /// </summary>
    private void ButtonClearDrawingsItemContextMenu_Click(object sender, RoutedEventArgs e) => this.DrawingsSelectToolTip.Visibility = Visibility.Collapsed;

    /// <summary>
    /// Creates the template folder if it is missing and opens it in the shell. The cache is marked
    /// dirty so that files added there appear on the next load.
    /// </summary>
    private void ButtonBrowseDrawingsDirectory_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            string currentFolder = this.DrawingsTemplateDirectory;
            if (string.IsNullOrWhiteSpace(currentFolder))
                return;
            Directory.CreateDirectory(currentFolder);
            System.Diagnostics.Process.Start(new ProcessStartInfo(currentFolder){ UseShellExecute = true });
            this._drawingsDirty = true;
        }
        catch (Exception ex)
        {
            WindowHelper.ShowMessageBox("Open drawing folder failed: " + ex.Message, "Project Wizard", MessageBoxButton.OK, MessageBoxImage.Exclamation);
        }
    }

    public class ProjectTemplate
    {
        public Guid Id { get; set; }

        public string Name { get; set; }
    }

    public class Device
    {
        public Guid Id { get; set; }

        public string Name { get; set; }
    }

    /// <summary>
    /// Restarting the timer on each keystroke postpones filtering until typing pauses for 250 ms.
    /// </summary>
    private void txtFilter_TextChanged(object? sender, TextChangedEventArgs e)
    {
        this._filterTimer.Stop();
        this._filterTimer.Start();
    }

    private void ApplyFilter(string text)
    {
        // A blank filter becomes a null predicate, which shows every item. Otherwise an item
        // passes when its TemplateName contains the text, ignoring case.
        Predicate<object> predicate = string.IsNullOrWhiteSpace(text) ? null : new Predicate<object>(item => ((Template) item).TemplateName.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0);
        ICollectionView view = this.TemplatesViewSource.View;
        // The view does not exist until the view source has a source collection, so filtering
        // before then does nothing.
        if (view == null)
            return;
        view.Filter = predicate;
        view.Refresh();
    }

    private void ApplyDeviceFilter(string text)
    {
        // Same scheme as ApplyFilter, but it matches text inside PartNo.
        Predicate<object> predicate = string.IsNullOrWhiteSpace(text) ? null : new Predicate<object>(item => ((DeviceTable) item).PartNo.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0);
        ICollectionView view = this.DevicesViewSource.View;
        if (view == null)
            return;
        view.Filter = predicate;
        view.Refresh();
    }

    private void txtDeviceFilter_TextChanged(object sender, TextChangedEventArgs e)
    {
        this._deviceFilterTimer.Stop();
        this._deviceFilterTimer.Start();
    }

    /// <summary>
    /// Validates on every keystroke, so the name error shows and clears while the user types.
    /// </summary>
    private void txtProjectName_TextChanged(object sender, TextChangedEventArgs e) => this.ValidateProjectFileName();

    /// <summary>
    /// Rebuilds the chip row before opening, so it matches the current check state of the devices.
    /// </summary>
    private void ButtonSelectDevices_Click(object sender, RoutedEventArgs e)
    {
        this.UpdateDevicesPopupSelection();
        this.DevicesPopup.Visibility = Visibility.Visible;
    }

    private void ButtonSelectTemplates_Click(object sender, RoutedEventArgs e)
    {
        this.UpdateTemplatesPopupSelection();
        this.TemplatesPopup.Visibility = Visibility.Visible;
    }

    private void ButtonCancelDevices_Click(object sender, RoutedEventArgs e) => this.DevicesPopup.Visibility = Visibility.Collapsed;

    /// <summary>
    /// Only Apply copies the popup's choices into the main selected-devices panel. Cancel just
    /// hides the popup, and the items stay checked.
    /// </summary>
    private void ButtonApplyDevices_Click(object sender, RoutedEventArgs e)
    {
        this.UpdateSelectedDevices();
        this.DevicesPopup.Visibility = Visibility.Collapsed;
    }

    private void ButtonCancelTemplates_Click(object sender, RoutedEventArgs e) => this.TemplatesPopup.Visibility = Visibility.Collapsed;

    private void ButtonApplyTemplates_Click(object sender, RoutedEventArgs e)
    {
        this.UpdateSelectedTemplateItemContextMenu();
        this.TemplatesPopup.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Each checkbox toggle rebuilds the popup's chip row right away.
    /// </summary>
    private void DeviceCheckBox_Changed(object sender, RoutedEventArgs e) => this.UpdateDevicesPopupSelection();

    private void TemplateCheckBox_Changed(object sender, RoutedEventArgs e) => this.UpdateTemplatesPopupSelection();

    /// <summary>
    /// One chip per checked device, labelled with its PartNo and tagged with its DeviceId. The
    /// scroller is hidden when no device is checked.
    /// </summary>
    private void UpdateDevicesPopupSelection()
    {
        this.SelectedDevicesPopupPanel.Children.Clear();
        foreach (DeviceTable device in this.DevicesCollection.Where<DeviceTable>(x => x.IsSelected))
            this.SelectedDevicesPopupPanel.Children.Add(this.NewSelectionChip(device.DeviceId.ToString(), device.PartNo, "DevicesPopup"));
        this.ScrollViewerSelectedDevices.Visibility = this.SelectedDevicesPopupPanel.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void UpdateTemplatesPopupSelection()
    {
        this.SelectedTemplatesPopupPanel.Children.Clear();
        foreach (Template template in this.TemplatesCollection.Where<Template>(x => x.IsSelected))
            this.SelectedTemplatesPopupPanel.Children.Add(this.NewSelectionChip(template.TemplateId.ToString(), template.TemplateName, "TemplatesPopup"));
        this.ScrollViewerSelectedTemplates.Visibility = this.SelectedTemplatesPopupPanel.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Builds a rounded label with a remove button. The item id rides in the button's Tag, and kind
    /// picks the device or template remove handler. Any other kind leaves the button without a
    /// handler.
    /// </summary>
    private Border NewSelectionChip(string itemId, string text, string kind)
    {
        Border border = new Border()
        {
            Background = (Brush)new BrushConverter().ConvertFromString("#FFE8EAED"),
            CornerRadius = new CornerRadius(12.0),
            Padding = new Thickness(8.0, 4.0, 8.0, 4.0),
            Margin = new Thickness(2.0)
        };
        StackPanel stackPanel = new StackPanel()
        {
            Orientation = Orientation.Horizontal
        };
        stackPanel.Children.Add(new TextBlock()
        {
            Text = text,
            FontSize = 12.0,
            VerticalAlignment = VerticalAlignment.Center
        });
        Button button = new Button();
        button.Content = "✕";
        button.FontSize = 12.0;
        button.FontWeight = FontWeights.Bold;
        button.Foreground = (Brush)new BrushConverter().ConvertFromString("#FF44474C");
        button.Background = Brushes.Transparent;
        button.BorderThickness = new Thickness(0.0);
        button.Cursor = Cursors.Hand;
        button.Margin = new Thickness(4.0, 0.0, 0.0, 0.0);
        button.Tag = itemId;
        button.Padding = new Thickness(0.0);
        if (kind == "DevicesPopup")
            button.Click += new RoutedEventHandler(this.RemoveDeviceChip_Click);
        else if (kind == "TemplatesPopup")
            button.Click += new RoutedEventHandler(this.RemoveTemplateChip_Click);
        stackPanel.Children.Add(button);
        border.Child = stackPanel;
        return border;
    }

    /// <summary>
    /// Reads the DeviceId back from the Tag and unchecks that device. The view is refreshed so the
    /// popup's checkboxes follow, and the chip row is rebuilt. The main panel changes only on
    /// Apply.
    /// </summary>
    private void RemoveDeviceChip_Click(object sender, RoutedEventArgs e)
    {
        Button button = (Button)sender;
        Guid result;
        // A Tag that does not parse as a GUID is ignored.
        if (!Guid.TryParse(button.Tag.ToString(), out result))
            return;
        DeviceTable first = this.DevicesCollection.FirstOrDefault<DeviceTable>(d => d.DeviceId == result);
        if (first != null)
            first.IsSelected = false;
        this.DevicesViewSource.View?.Refresh();
        this.UpdateDevicesPopupSelection();
    }

    /// <summary>
    /// Template counterpart of RemoveDeviceChip_Click. It unchecks by TemplateId, refreshes the
    /// list and rebuilds the popup chips.
    /// </summary>
    private void RemoveTemplateChip_Click(object sender, RoutedEventArgs e)
    {
        Button button = (Button)sender;
        Guid result;
        if (!Guid.TryParse(button.Tag.ToString(), out result))
            return;
        Template first = this.TemplatesCollection.FirstOrDefault<Template>(t => t.TemplateId == result);
        if (first != null)
            first.IsSelected = false;
        this.TemplatesViewSource.View?.Refresh();
        this.UpdateTemplatesPopupSelection();
    }

    /// <summary>
    /// Rebuilds the main panel of selected templates from their IsSelected flags, then rechecks the
    /// at-least-one-selection rule so its marker follows the change.
    /// </summary>
    private void UpdateSelectedTemplateItemContextMenu()
    {
        this.SelectedTemplatesPanel.Children.Clear();
        foreach (Template collection in this.TemplatesCollection.Where<Template>(x => x.IsSelected))
            this.SelectedTemplatesPanel.Children.Add(this.NewWrapPanel(collection.TemplateId.ToString(), collection.TemplateName, collection.TemplateName, "FormattedUI"));
        this.ValidateSelectedResources(this.selectedResourcesValidation);
    }

    /// <summary>
    /// Builds a removable tag for the main panels. The handler string picks what the remove button
    /// clears: "UnformattedUI" a device, "FormattedUI" a template, "SelectedDrawings" a drawing
    /// path. The id or path is stored in Tag.
    /// </summary>
    private Border NewWrapPanel(string panelId, string text, string toolTip, string clickEventHandler)
    {
        Border border = new Border()
        {
            Style = (Style)this.FindResource("WrapPanelStyle"),
            ToolTip = toolTip
        };
        StackPanel stackPanel = new StackPanel()
        {
            Orientation = Orientation.Horizontal
        };
        TextBlock textBlock = new TextBlock()
        {
            Text = text,
            VerticalAlignment = VerticalAlignment.Center
        };
        Button button = new Button();
        button.Content = "✕";
        button.FontWeight = FontWeights.Bold;
        button.Foreground = (SolidColorBrush)new BrushConverter().ConvertFromString("#FF44474C");
        button.Background = Brushes.Transparent;
        button.BorderThickness = new Thickness(0.0);
        button.Cursor = Cursors.Hand;
        button.Margin = new Thickness(8.0, 0.0, 0.0, 0.0);
        button.Tag = panelId;
        Button target = button;
        if (clickEventHandler == "UnformattedUI")
            target.Click += new RoutedEventHandler(this.ClearSelectedTemplateItemUnformatted);
        if (clickEventHandler == "FormattedUI")
            target.Click += new RoutedEventHandler(this.ClearSelectedTemplateItemFormatted);
        if (clickEventHandler == "SelectedDrawings")
            target.Click += new RoutedEventHandler(this.ClearSelectedDrawings);
        stackPanel.Children.Add(textBlock);
        stackPanel.Children.Add(target);
        border.Child = stackPanel;
        return border;
    }

    /// <summary>
    /// Unchecks the template whose TemplateId is in the button's Tag, then rebuilds the template
    /// panel.
    /// </summary>
    private void ClearSelectedTemplateItemFormatted(object sender, RoutedEventArgs e)
    {
        Button button = (Button)sender;
        Guid result;
        if (!Guid.TryParse(button.Tag.ToString(), out result))
            return;
        Template first = this.TemplatesCollection.FirstOrDefault<Template>(t => t.TemplateId == result);
        if (first != null)
            first.IsSelected = false;
        this.UpdateSelectedTemplateItemContextMenu();
    }

    /// <summary>
    /// Despite its name, this clears a device: it unchecks the DeviceId from the Tag and rebuilds
    /// the devices panel.
    /// </summary>
    private void ClearSelectedTemplateItemUnformatted(object sender, RoutedEventArgs e)
    {
        Button button = (Button)sender;
        Guid result;
        if (!Guid.TryParse(button.Tag.ToString(), out result))
            return;
        DeviceTable first = this.DevicesCollection.FirstOrDefault<DeviceTable>(d => d.DeviceId == result);
        if (first != null)
            first.IsSelected = false;
        this.UpdateSelectedDevices();
    }

    private void ClearSelectedDrawings(object sender, RoutedEventArgs e)
    {
        Button button = (Button)sender;
        // The Tag holds the full path. List.Remove drops the first exact, case-sensitive match, if
        // there is one.
        this.SelectedDrawingPaths.Remove(button.Tag.ToString());
        this.UpdateSelectedDrawings();
    }

    /// <summary>
    /// One tag per selected path, showing the file name with the full path as tooltip and Tag.
    /// </summary>
    private void UpdateSelectedDrawings()
    {
        this.SelectedDrawingsStackPanel.Children.Clear();
        foreach (string selectedDrawingPath in this.SelectedDrawingPaths)
        {
            string fileName = Path.GetFileName(selectedDrawingPath);
            this.SelectedDrawingsStackPanel.Children.Add(this.NewWrapPanel(selectedDrawingPath, fileName, selectedDrawingPath, "SelectedDrawings"));
        }
    }

    /// <summary>
    /// The tooltip is the manufacturer name and the description. A device without a manufacturer
    /// gets a tooltip that starts with a space. The selection rule is then rechecked.
    /// </summary>
    private void UpdateSelectedDevices()
    {
        this.SelectedDevicesPanel.Children.Clear();
        foreach (DeviceTable collection in this.DevicesCollection.Where<DeviceTable>(x => x.IsSelected))
            this.SelectedDevicesPanel.Children.Add(this.NewWrapPanel(collection.DeviceId.ToString(), collection.PartNo, collection.Manufacturer?.ManufacturerName + " " + collection.Description, "UnformattedUI"));
        this.ValidateSelectedResources(this.selectedResourcesValidation);
    }
}
