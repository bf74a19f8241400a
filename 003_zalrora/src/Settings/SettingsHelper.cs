/*
 * Loads and saves application and project settings. JSON helpers read and write any type, either
 * under the per-user application-data folder or at a given path. XML methods handle
 * ProjectSettings in the current project folder, in a per-user default copy or in a chosen file,
 * and EstimateSettings in the application-data folder. Project loads fall back from the project
 * file to the default copy and then to a new instance, and every ProjectSettings read passes
 * through Migrate before it is returned. Assigning CurrentProjectSettings pushes its label options
 * into static EntityCache settings and registers a provider for battery calculation reports.
 * Failures are logged and then swallowed, returned as a flag or shown in a message box.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Xml.Serialization;
using zalrora.Helpers;
using zalrora.Runtime;
using Serilog;

namespace zalrora.Settings;

public class SettingsHelper : INotifyPropertyChanged
{
    public SettingsHelper()
    {
    }

    /// <summary>
    /// The initial instance is assigned straight to the field, so the EntityCache label options and
    /// the battery provider stay untouched until the setter first runs.
    /// </summary>
    private static ProjectSettings _currentProjectSettings = new ProjectSettings();

    public static ProjectSettings CurrentProjectSettings
    {
        get => _currentProjectSettings;
        set
        {
            // A null value is stored as is, and the lines below then fall back to defaults: no
            // ratings split, no order patterns, range address display and default wirepath lines.
            _currentProjectSettings = value;

            // Push per-project label-formatting options into the EntityCache layer.
            AlriMex.EntityCache.Core.LabelFormattingSettings.SplitRatingsAroundAddress =
                value?.SplitRatingsAroundAddress ?? false;
            // Null is passed through, so a project without patterns clears any patterns set by the
            // previous one.
            AlriMex.EntityCache.Core.LabelFormattingSettings.CircuitLabelOrderPatterns =
                value?.CircuitLabelOrderPatterns;
            AlriMex.EntityCache.Core.LabelFormattingSettings.AddressRangeDisplay =
                value?.AddressRangeDisplay ?? AlriMex.EntityCache.Core.AddressRangeDisplayMode.Range;
            // After this, the battery calculation provider is reassigned. Its lambda reads the
            // property at call time, so it returns whatever was assigned most recently rather than
            // this value.
            AlriMex.EntityCache.Core.LabelFormattingSettings.WirepathLabelLines =
                value?.WirepathLabelLines ?? AlriMex.EntityCache.Core.WirepathLabelLineMode.Default;

            // Battery Calculation (BelveTix) pulls the current project settings
            // through this provider.
            BelveTix.Reports.Circuit.BatteryCalcProjectSettings.Provider =
                () => CurrentProjectSettings;
        }
    }

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the calling member's name when none is passed, and nothing is
    /// raised when no handler is attached.
    /// </summary>
    protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// 从ApplicationData目录读取指定文件
    /// </summary>
    internal static T ReadFileFromApplicationSettingsPath<T>(string filename)
    {
        // default(T) comes back when the file is missing or unreadable or its JSON is invalid,
        // which is null for reference types, so callers must handle that.
        var configObj = default(T)!;
        try
        {
            // The ApplicationSettingsPath getter also creates the folder if it is absent.
            var bytes = File.ReadAllBytes(Path.Combine(ApplicationSettingsPath, filename));
            configObj = JsonSerializer.Deserialize<T>(bytes);
        }
        catch (Exception e)
        {
            Log.Error(e, "读取配置文件发生异常, 文件名:{filename}", filename);
        }

        return configObj;
    }

    /// <summary>
    /// Writes indented UTF-8 JSON over any existing file. Errors are only logged, so the caller
    /// cannot tell that the save failed.
    /// </summary>
    internal static void SaveFileToApplicationSettingsPath<T>(string filename, T model)
    {
        try
        {
            var bytes =
                JsonSerializer.SerializeToUtf8Bytes(model, new JsonSerializerOptions() { WriteIndented = true });
            File.WriteAllBytes(Path.Combine(ApplicationSettingsPath, filename), bytes);
        }
        catch (Exception e)
        {
            Log.Error(e, "保存配置文件发生异常, 文件名:{filename}", filename);
        }
    }

    /// <summary>
    /// Works like ReadFileFromApplicationSettingsPath but takes a full path, and a relative name
    /// resolves against the process working directory.
    /// </summary>
    internal static T ReadFileFromPath<T>(string filename)
    {
        var configObj = default(T)!;
        try
        {
            var bytes = File.ReadAllBytes(filename);
            configObj = JsonSerializer.Deserialize<T>(bytes);
        }
        catch (Exception e)
        {
            Log.Error(e, "读取配置文件发生异常, 文件名:{filename}", filename);
        }

        return configObj;
    }

    /// <summary>
    /// Takes a full path but otherwise behaves like SaveFileToApplicationSettingsPath, with the
    /// same overwrite and log-only failure handling.
    /// </summary>
    internal static void SaveFileToPath<T>(string filename, T model)
    {
        try
        {
            var bytes =
                JsonSerializer.SerializeToUtf8Bytes(model, new JsonSerializerOptions() { WriteIndented = true });
            File.WriteAllBytes(filename, bytes);
        }
        catch (Exception e)
        {
            Log.Error(e, "保存配置文件发生异常, 文件名:{filename}", filename);
        }
    }

    public static string ApplicationSettingsPath
    {
        get
        {
            // Resolves to ZALRORA\jsonsettings under the user's ApplicationData folder and checks
            // for it on every read.
            var folder = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
                "ZALRORA", "jsonsettings");
            // Creation errors are swallowed, so the path is returned even if the folder is
            // missing. The file operations that use it then fail inside their own handlers.
            try
            {
                if (!Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                }
            }
            catch {}

            return folder;
        }
    }


    /// <summary>
    /// 保存选择的设置参数，持久化到配置文件
    /// </summary>
    public static void SaveProjectSettings(ProjectSettings settings)
    {
        // The error text is discarded and a generic message box is shown; callers that need the
        // reason should call TrySaveProjectSettings.
        if (!TrySaveProjectSettings(settings, out _))
        {
            WindowHelper.ShowMessageBox("保存配置文件时发生异常，请检查项目文件夹是否被其他程序占用。");
        }
    }

    /// <summary>
    /// Serializes to a temporary file first, then moves it over project_settings.xml.
    /// Failure is reported through the return value and the error message.
    /// </summary>
    public static bool TrySaveProjectSettings(ProjectSettings settings, out string error)
    {
        try
        {
            // Every ProjectSettings read and write in this class passes the same three extra
            // types, which keeps the XML produced and the XML expected in step.
            var serializer = new XmlSerializer(typeof(ProjectSettings),
                new Type[] { typeof(EstimateSettings), typeof(TreeLayoutSettings), typeof(ComponentLayoutSettings) });

            // The file name is appended by plain concatenation, so CurrentProjectFolder must
            // already end with a directory separator.
            var finalPath = Project.CurrentProjectFolder + "project_settings.xml";
            var tempPath = finalPath + ".tmp";

            // Writing to the .tmp sibling first means a serializer exception leaves the existing
            // project_settings.xml as it was; only a completed write replaces it.
            using (var fs = new FileStream(tempPath, FileMode.Create, FileAccess.ReadWrite))
            {
                serializer.Serialize(fs, settings);
            }

            // With overwrite: true the move replaces the previous file in one step instead of
            // failing because the target exists.
            File.Move(tempPath, finalPath, overwrite: true);
            error = null;
            return true;
        }
        catch (Exception e)
        {
            Log.Error(e, "保存配置文件发生异常, 文件名:{filename}", Project.CurrentProjectFolder);
            // Only the exception message is handed back; the full exception goes to the log.
            error = e.Message;
            return false;
        }
    }

    /// <summary>
    /// Writes the per-user default copy that GetProjectDefaultSettings reads. Unlike
    /// TrySaveProjectSettings, it writes in place without a temporary file.
    /// </summary>
    public static void SaveDefaultProjectSettings(ProjectSettings settings)
    {
        try
        {
            var serializer = new XmlSerializer(typeof(ProjectSettings),
                new Type[] { typeof(EstimateSettings), typeof(TreeLayoutSettings), typeof(ComponentLayoutSettings) });

            var Settingsfile = Path.Combine(ApplicationSettingsPath, "project_settings.xml");
            using (FileStream fs = new FileStream(Settingsfile, FileMode.Create, FileAccess.ReadWrite))
            {
                serializer.Serialize(fs, settings);
            }
        }
        catch (Exception e)
        {
            Log.Error(e, "保存配置文件发生异常, 文件名:{ApplicationSettingsPath}", ApplicationSettingsPath);
            WindowHelper.ShowMessageBox("保存配置文件时发生异常，请检查项目文件夹是否被其他程序占用。");
        }
    }

    /// <summary>
    /// 保存选择的设置参数，持久化到配置文件
    /// </summary>
    public static bool SaveProjectSettingsAs(ProjectSettings settings, string filename)
    {
        // Writes in place to a path the caller chooses and returns true once serialization
        // finishes. On failure it logs, shows a message box and returns false.
        try
        {
            var serializer = new XmlSerializer(typeof(ProjectSettings),
                new Type[] { typeof(EstimateSettings), typeof(TreeLayoutSettings), typeof(ComponentLayoutSettings) });

            using (FileStream fs = new FileStream(filename, FileMode.Create, FileAccess.ReadWrite))
            {
                serializer.Serialize(fs, settings);
                return true;
            }
        }
        catch (Exception e)
        {
            Log.Error(e, "保存配置文件发生异常, 文件名:{filename}", filename);
            WindowHelper.ShowMessageBox("保存配置文件时发生异常，请检查项目文件夹是否被其他程序占用。");
        }

        return false;
    }

    public static void SaveEstimateSettings(EstimateSettings settings)
    {
        try
        {
            // EstimateSettings is serialized on its own, so no extra types are passed.
            var serializer = new XmlSerializer(typeof(EstimateSettings));

            var Settingsfile = Path.Combine(ApplicationSettingsPath, "estimate_settings.xml");
            using (FileStream fs = new FileStream(Settingsfile, FileMode.Create, FileAccess.ReadWrite))
            {
                serializer.Serialize(fs, settings);
            }
        }
        catch (Exception e)
        {
            Log.Error(e, "保存配置文件发生异常, 文件名:{ApplicationSettingsPath}", ApplicationSettingsPath);
            WindowHelper.ShowMessageBox("The end devices have not been saved. The configuration file is currently being used by another program.", "Error",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Returns a new EstimateSettings when the file is missing or fails to load, so callers get a
    /// usable instance in those cases.
    /// </summary>
    public static EstimateSettings GetEstimateSettings()
    {
        EstimateSettings _RetSettings = null;

        var Settingsfile = Path.Combine(ApplicationSettingsPath, "estimate_settings.xml");
        if (File.Exists(Settingsfile))
        {
            try
            {
                XmlSerializer xs = new XmlSerializer(typeof(EstimateSettings));
                // Read-write access is requested; if the open or the parse fails, the catch below
                // substitutes defaults.
                using (FileStream fs = new FileStream(Settingsfile, FileMode.Open, FileAccess.ReadWrite))
                {
                    if (xs.Deserialize(fs) is EstimateSettings eSettings)
                    {
                        _RetSettings = eSettings;
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "读取配置文件发生异常:{Settingsfile}", Settingsfile);
                _RetSettings = new EstimateSettings();
            }
        }
        else
        {
            _RetSettings = new EstimateSettings();
        }

        return _RetSettings;
    }

    /// <summary>
    /// Migrate legacy data in-place on a freshly deserialized settings object:
    ///   - every report's data-sheet link columns are removed;
    ///   - a cable report column still named "Circuit Sheet Link" is renamed to
    ///     "Controller Design Sheet Link".
    /// </summary>
    private static ProjectSettings Migrate(ProjectSettings settings)
    {
        // Null passes straight through, which is how LoadProjectSettings returns null for a
        // missing file.
        if (settings == null)
        {
            return null;
        }

        // Reflection matches public properties declared with exactly the ReportSettings type, so
        // properties typed as a subclass are skipped; each non-null match has its data-sheet link
        // columns removed.
        foreach (var r in typeof(ProjectSettings).GetProperties().Where(p => p.PropertyType == typeof(ReportSettings)).Select(p => p.GetValue(settings) as ReportSettings))
        {
            r?.RemoveDataSheetLinkColumns();
        }

        // The rename runs only when a cable report and its column list exist; otherwise the object
        // is returned with just the removal above applied.
        var columns = settings.CableReportSettings?.ReportColumns;
        if (columns == null)
        {
            return settings;
        }

        foreach (var col in columns)
        {
            // The match is exact and case-sensitive, so a column already renamed or spelled
            // differently is left alone.
            if (col.ColumnName == "Circuit Sheet Link")
            {
                col.ColumnName = "Controller Design Sheet Link";
            }
        }

        return settings;
    }

    /// <summary>
    /// Reads the project's own project_settings.xml, or the per-user default copy when that file is
    /// missing. A project file that fails to load yields a fresh ProjectSettings, not the default
    /// copy.
    /// </summary>
    public static ProjectSettings GetProjectSettings()
    {
        ProjectSettings _RetSettings = null;

        var Settingsfile = Project.CurrentProjectFolder + "project_settings.xml";
        if (File.Exists(Settingsfile))
        {
            try
            {
                XmlSerializer xs = new XmlSerializer(typeof(ProjectSettings),
                    new Type[] { typeof(EstimateSettings), typeof(TreeLayoutSettings), typeof(ComponentLayoutSettings) });
                // FileShare.Read lets other readers open the file at the same time.
                using (FileStream fs = new FileStream(Settingsfile, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    if (xs.Deserialize(fs) is ProjectSettings settings)
                    {
                        _RetSettings = settings;
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "读取配置文件发生异常:{Settingsfile}", Settingsfile);
                _RetSettings = new ProjectSettings();
            }
        }
        else
        {
            // The default loader already migrates its result, so it is returned directly.
            return GetProjectDefaultSettings();
        }

        return Migrate(_RetSettings);
    }

    /// <summary>
    /// 从默认目录读取配置参数
    /// </summary>
    /// <returns></returns>
    public static ProjectSettings GetProjectDefaultSettings()
    {
        ProjectSettings _RetSettings = null;

        // This is the file SaveDefaultProjectSettings writes; if it is missing or fails to load, a
        // new ProjectSettings is migrated and returned.
        var Settingsfile = Path.Combine(ApplicationSettingsPath, "project_settings.xml");
        if (File.Exists(Settingsfile))
        {
            try
            {
                XmlSerializer xs = new XmlSerializer(typeof(ProjectSettings),
                    new Type[] { typeof(EstimateSettings), typeof(TreeLayoutSettings), typeof(ComponentLayoutSettings) });
                using (FileStream fs = new FileStream(Settingsfile, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    if (xs.Deserialize(fs) is ProjectSettings settings)
                    {
                        _RetSettings = settings;
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "读取配置文件发生异常:{Settingsfile}", Settingsfile);
                _RetSettings = new ProjectSettings();
            }
        }
        else
        {
            _RetSettings = new ProjectSettings();
        }

        return Migrate(_RetSettings);
    }

    /// <summary>
    /// Unlike the other loaders, a missing file gives null, because Migrate passes null through; a
    /// file that fails to parse still yields a new ProjectSettings.
    /// </summary>
    public static ProjectSettings LoadProjectSettings(string filename)
    {
        ProjectSettings _RetSettings = null;

        if (File.Exists(filename))
        {
            try
            {
                XmlSerializer xs = new XmlSerializer(typeof(ProjectSettings),
                    new Type[] { typeof(EstimateSettings), typeof(TreeLayoutSettings), typeof(ComponentLayoutSettings) });
                using (FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    if (xs.Deserialize(fs) is ProjectSettings settings)
                    {
                        _RetSettings = settings;
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "读取配置文件发生异常:{Settingsfile}", filename);
                _RetSettings = new ProjectSettings();
            }
        }

        return Migrate(_RetSettings);
    }
}
