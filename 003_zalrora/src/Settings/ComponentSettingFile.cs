namespace zalrora.Settings;

/// <summary>The project settings file that a new project takes from the chosen settings template.</summary>
public static class ComponentSettingFile
{
    /// <summary>Its name in the project folder, the one SettingsHelper reads a project's settings from.</summary>
    public const string FileName = "project_settings.xml";
}
