/// <summary>
/// Holds one shared image converter, created once at class initialization.
/// </summary>
internal static class ImageResources
{
    private static readonly zalrora.Converters.ImageConverter imageConverter =
        new zalrora.Converters.ImageConverter();
}
