/// <summary>The panel data export's titles, messages, file extension and file filter.</summary>
internal static class JALNENEXPanelHelper
{
    internal const string EXPORT_PANEL_DATA = "Export Panel Data";
    internal const string PANEL_NAME = "panel_name";
}

internal static class JALNENEXMessageHelper
{
    internal const string KAMIHIRA_MANUFACTURER_NOT_FOUND = "The KAMIHIRA manufacturer is not in the project's device data.";
    internal const string NO_DATA_FOUND_IN_DRAWING = "No panel data was found in the drawing.";
}

internal static class JALNENEXFileHelper
{
    /// <summary>
    /// The leading dot lets this value serve directly as a file extension.
    /// </summary>
    internal const string JSON = ".json";
}

internal static class JALNENEXFilterHelper
{
    /// <summary>
    /// A description and a pattern separated by a bar, the form Windows file dialogs take as a
    /// filter.
    /// </summary>
    internal const string JSON_FILTER = "JSON Files (*.json)|*.json";
}
