using System.Windows;
using zalrora.Settings.Core;

namespace zalrora;

public static class ZoomWindow
{
    /// <summary>
    ///     Управление жестами ляво право
    /// </summary>
    public static void AssignWindowZoom(MouseDragDirection left, MouseDragDirection right)
    {
    }

    /// <summary>
    ///     Управление эмуляцией
    /// </summary>
    public static void AssignZoomEmu(bool left, bool right)
    {
    }
}
