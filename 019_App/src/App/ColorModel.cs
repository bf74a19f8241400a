using System.Windows.Media;

namespace App
{
    /// <summary>
    /// A colour offered by the window through MainWindow.ColorModels.
    /// </summary>
    public sealed class ColorModel
    {
        public Color CustomColor { get; set; }
    }
}
