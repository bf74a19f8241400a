/*
 * Holds user-level application settings in one shared static instance, and most setters raise
 * PropertyChanged so bound views refresh. LoadCurrentSettings reads "application_settings.json"
 * through SettingsHelper and falls back to a fresh instance. It then runs Sanitize to reset or
 * clear unusable paths and only then replaces the shared instance. SaveCurrentSettings writes that
 * instance back under the same file name. The two folder getters create their directory when it is
 * read and swallow any failure. The static registry properties read install-related values on
 * every access and return null when a value is absent or is not a string.
 */
using System;
using System.ComponentModel;
using System.IO;
using zalrora.Enums;
using zalrora.Helpers;
using Microsoft.Win32;

namespace zalrora.Settings
{
    [Serializable]
    public partial class ApplicationSettings : INotifyPropertyChanged
    {
        /// <summary>
        /// Fallback project root under the user's Documents folder; Sanitize restores it when the
        /// stored path can't be used.
        /// </summary>
        private static readonly string DefaultProjectPath = System.IO.Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "ElrevanGeneral");
        /// <summary>
        /// Fallback template folder, nested under the same Documents root. It is also the fallback
        /// given to TemplatesFolderRepair.Repair.
        /// </summary>
        private static readonly string DefaultDrawingTemplateDirectory = System.IO.Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "ElrevanGeneral", "FireCad", "DrawingTemplates");
        private string _projectPath = DefaultProjectPath;
        private string _drawingTemplateDirectory = DefaultDrawingTemplateDirectory;
        private bool _autoDrawWirepathsPromptShown;
        private DevicePaletteTileSize _devicePaletteTileSize = DevicePaletteTileSize.Medium;
        // ON by default.
        private bool _assistantProgressOverlay = true;
        // Action-history rail is shown by default.
        private bool _assistantHistoryRailVisible = true;
        /// <summary>
        /// Starts non-null; the property getter rebuilds it as well if deserialization leaves the
        /// field null.
        /// </summary>
        private AssistantPreferences _assistantPreferences = new AssistantPreferences();
        // Local bridge is off by default.
        private bool _assistantLocalBridge = false;

        /// <summary>
        /// SaveCurrentSettings writes this object and LoadCurrentSettings replaces it. Code that
        /// kept the old reference, or subscribed to its PropertyChanged, stays attached to the
        /// pre-load object.
        /// </summary>
        public static ApplicationSettings CurrentApplicationSettingsInstance = new ApplicationSettings();

        public AssistantPreferences AssistantPreferences
        {
            // Lazily recreates the preferences when the field is null, so callers never receive
            // null.
            get { return _assistantPreferences ?? (_assistantPreferences = new AssistantPreferences()); }
            // A null assignment becomes a default instance. There is no equality guard, so the
            // change event fires even when the same reference is assigned again.
            set { _assistantPreferences = value ?? new AssistantPreferences(); NotifyPropertyChanged("AssistantPreferences"); }
        }

        /// <summary>When true, the assistant uses the local bridge. Off by default.</summary>
        public bool AssistantLocalBridge
        {
            get { return _assistantLocalBridge; }
            // Returns early when the value is unchanged, so PropertyChanged fires only on a real
            // change. The other boolean and enum setters follow the same pattern.
            set { if (_assistantLocalBridge == value) return; _assistantLocalBridge = value; NotifyPropertyChanged("AssistantLocalBridge"); }
        }

        public bool AssistantProgressOverlay
        {
            get { return _assistantProgressOverlay; }
            set { if (_assistantProgressOverlay == value) return; _assistantProgressOverlay = value; NotifyPropertyChanged("AssistantProgressOverlay"); }
        }

        public bool AssistantHistoryRailVisible
        {
            get { return _assistantHistoryRailVisible; }
            set { if (_assistantHistoryRailVisible == value) return; _assistantHistoryRailVisible = value; NotifyPropertyChanged("AssistantHistoryRailVisible"); }
        }

        public bool AutoDrawWirepathsPromptShown
        {
            get { return _autoDrawWirepathsPromptShown; }
            set { if (_autoDrawWirepathsPromptShown == value) return; _autoDrawWirepathsPromptShown = value; NotifyPropertyChanged("AutoDrawWirepathsPromptShown"); }
        }

        /// <summary>Device palette tile size.</summary>
        public DevicePaletteTileSize DevicePaletteTileSize
        {
            get { return _devicePaletteTileSize; }
            set { if (_devicePaletteTileSize == value) return; _devicePaletteTileSize = value; NotifyPropertyChanged("DevicePaletteTileSize"); }
        }

        /// <summary>
        /// Plain auto-property with no change notification.
        /// </summary>
        public string LastLicenseCode { get; set; }
        private string _lastProjectFolder;
        public string LastProjectFolder
        {
            get { return _lastProjectFolder; }
            // No equality guard, so every assignment raises PropertyChanged.
            set { _lastProjectFolder = value; NotifyPropertyChanged("LastProjectFolder"); }
        }

        public string ProjectPath
        {
            get
            {
                try
                {
                    // Reading the property creates the folder as a side effect. An invalid path or
                    // a permission error is swallowed and the stored path is returned anyway, so
                    // the returned path may not exist.
                    if (!Directory.Exists(_projectPath))
                    {
                        Directory.CreateDirectory(_projectPath);
                    }
                }
                catch
                {
                    //ignore if exception
                }

                return _projectPath;
            }

            set
            {
                // The value is stored as given; Sanitize is what later swaps an unusable path for
                // the default.
                _projectPath = value;
                NotifyPropertyChanged("ProjectPath");
            }
        }

        private string _settingsTemplatePath;
        public string SettingsTemplatePath
        {
            get { return _settingsTemplatePath; }
            // Unlike the neighbouring paths, this setter raises no PropertyChanged.
            set { _settingsTemplatePath = value; }
        }

        public string DrawingTemplateDirectory
        {
            get
            {
                try
                {
                    // Same create-on-read behaviour as ProjectPath: failures are ignored and the
                    // stored path is still returned.
                    if (!Directory.Exists(_drawingTemplateDirectory))
                    {
                        Directory.CreateDirectory(_drawingTemplateDirectory);
                    }
                }
                catch
                {
                    //ignore if exception
                }

                return _drawingTemplateDirectory;
            }
            set
            {
                _drawingTemplateDirectory = value;
                NotifyPropertyChanged("DrawingTemplateDirectory");
            }
        }

        private string _ixtaToCompanyName;
        /// <summary>
        /// Company name used for IxtaTo.
        /// </summary>
        public string IxtaToCompanyName
        {
            get { return _ixtaToCompanyName; }
            set { _ixtaToCompanyName = value; NotifyPropertyChanged("IxtaToCompanyName"); }
        }

        private string _ixtaToApiToken;
        /// <summary>
        /// API token for IxtaTo.
        /// </summary>
        public string IxtaToApiToken
        {
            get { return _ixtaToApiToken; }
            set { _ixtaToApiToken = value; NotifyPropertyChanged("IxtaToApiToken"); }
        }

        private bool? _isDarkMode;

        public bool IsDarkMode
        {
            get
            {
                // The first read asks ThemeOverride for the environment's theme and caches the
                // answer in the nullable field. Every later read returns the cached value.
                if (_isDarkMode == null)
                {
                    var isDark = ThemeOverride.IsDarkFromEnvironment();
                    _isDarkMode = isDark;
                    return isDark;
                }

                return _isDarkMode.Value;
            }
            set { } // No-op
        }

        /// <summary>
        /// Path to the Master Template Editor executable, read from Windows Registry.
        /// </summary>
        public static string MasterTemplateEditorExePath
        {
            get
            {
                // A per-user value under HKEY_CURRENT_USER. Registry.GetValue gives null when the
                // key or value is missing, and the cast gives null for non-string data.
                var path = Registry.GetValue(@"HKEY_CURRENT_USER\Software\AlraRen\Firecad", @"MasterTemplateEditorExe", null) as string;
                return path;
            }
        }

        /// <summary>
        /// Path to FireCAD installation folder, read from Windows Registry.
        /// </summary>
        public static string InstallPath
        {
            get
            {
                // A machine-wide value under HKEY_LOCAL_MACHINE, with the same null result when it
                // is missing. MenuPath and UpdateExePath read other values of the same key.
                var path = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Alraren\FireCAD", "INSTDIR", null) as string;
                return path;
            }
        }

        /// <summary>
        /// Path to FireCAD Start Menu folder, read from Windows Registry.
        /// </summary>
        public static string MenuPath
        {
            get
            {
                var path = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Alraren\FireCAD", "MENU_PATH", null) as string;
                return path;
            }
        }

        /// <summary>
        /// Path to FireCAD update program, read from Windows Registry.
        /// </summary>
        public static string UpdateExePath
        {
            get
            {
                var path = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Alraren\FireCAD", "UpdateExe", null) as string;
                return path;
            }
        }

        /// <summary>
        /// Event to handle property changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Sanitize paths before save or use.
        /// Ensures configured paths are usable (ProjectPath and DrawingTemplateDirectory exist, LastProjectFolder and SettingsTemplatePath still exist).
        /// </summary>
        public void Sanitize()
        {
            // allowCreate is true for the two folders that the getters create on demand. An
            // unusable project path falls back to DefaultProjectPath.
            if (!PathValidation.IsUsableDirectory(_projectPath, allowCreate: true))
            {
                _projectPath = DefaultProjectPath;
            }

            if (!PathValidation.IsUsableDirectory(_drawingTemplateDirectory, allowCreate: true))
            {
                _drawingTemplateDirectory = DefaultDrawingTemplateDirectory;
            }

            // Runs after the fallback check, so even a freshly reset default passes through
            // Repair, with the default also given as its fallback.
            _drawingTemplateDirectory = TemplatesFolderRepair.Repair(_drawingTemplateDirectory, DefaultDrawingTemplateDirectory);

            // Blank values are left as stored. Only a non-blank folder that is no longer usable is
            // cleared to null, and it is never created.
            if (!string.IsNullOrWhiteSpace(_lastProjectFolder) && !PathValidation.IsUsableDirectory(_lastProjectFolder))
            {
                _lastProjectFolder = null;
            }

            // A template file path that no longer resolves to a usable file is dropped to null
            // rather than replaced.
            if (!string.IsNullOrWhiteSpace(_settingsTemplatePath) && !PathValidation.IsUsableFile(_settingsTemplatePath))
            {
                _settingsTemplatePath = null;
            }
        }

        /// <summary>
        /// Save current application settings.
        /// </summary>
        public static void SaveCurrentSettings()
        {
            // Saves the shared instance rather than the caller's object, and does not call
            // Sanitize first.
            SettingsHelper.SaveFileToApplicationSettingsPath("application_settings.json", CurrentApplicationSettingsInstance);
        }

        /// <summary>
        /// Load the saved application settings into the shared instance; a missing or unreadable file keeps the defaults.
        /// </summary>
        public static void LoadCurrentSettings()
        {
            // Per the summary, a missing or unreadable file yields null, which is replaced by a
            // default instance. Sanitize then runs before publication, so the shared instance is
            // swapped in already sanitized.
            var settings = SettingsHelper.ReadFileFromApplicationSettingsPath<ApplicationSettings>("application_settings.json") ?? new ApplicationSettings();
            settings.Sanitize();
            CurrentApplicationSettingsInstance = settings;
        }

        private void NotifyPropertyChanged(string info)
        {
            // Guards against there being no subscribers, which is the case for instances that were
            // just deserialized.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }
    }
}
