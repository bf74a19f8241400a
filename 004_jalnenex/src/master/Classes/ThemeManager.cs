using Telerik.Windows.Controls;

namespace jalnenex.master.Classes
{
    /// <summary>
    /// The theme in use, by the value name of its Themes entry; setting it makes it the
    /// application's theme.
    /// </summary>
    public static class ThemeManager
    {
        public static string Theme
        {
            get => StyleManager.ApplicationTheme?.Name;
            set => StyleManager.ApplicationTheme = value == null ? null : new Telerik.Windows.Controls.Theme(value);
        }
    }
}
