using System.Windows.Media;

namespace zalrora.UI;

/// <summary>A drawing file offered by the project wizard: its path, file name, preview and check box.</summary>
public class DrawingTemplateItem
{
    public string Path { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public ImageSource? Thumbnail { get; set; }

    public bool IsSelected { get; set; }
}
