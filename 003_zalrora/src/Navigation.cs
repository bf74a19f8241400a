using System.Reflection.Emit;
using System.Windows;
using zalrora.Settings.Core;

namespace zalrora;

public static class Navigation
{
    /// <summary>
    ///     Управление жестами штрих
    /// </summary>
    public static void AssignWheelZoomKey(ZoomModifier wheelZoomKey)
    {
    }

    /// <summary>
    ///     Управление жестами масштабирования
    /// </summary>
    public static void AssignPrimaryPanMouse(MouseButtons primary)
    {
    }

    /// <summary>
    ///     Управление жестами масштабирования
    /// </summary>
    public static void AssignTertiaryPanMouse(MouseButtons tertiary)
    {
    }
}
