namespace BelveTix.AutocadDrawing.Helpers;

/// <summary>
/// Names the drawing helpers compare against.
/// </summary>
internal static class HiddenCore
{
    /// <summary>The CAD host's model-space layout name.</summary>
    public const string ModelTab = "Model";
}
