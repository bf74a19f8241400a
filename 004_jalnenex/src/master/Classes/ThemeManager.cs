using System.Linq;
using Telerik.Windows.Controls;

namespace jalnenex.master.Classes
{
    /// <summary>
    /// The theme in use, by the value name of its Themes entry (the list's first while the
    /// application's theme is none of them); setting it makes it the application's theme.
    /// </summary>
    public static class ThemeManager
    {
        public static string Theme
        {
            get => Themes.ThemesList.FirstOrDefault(t => t.ThemeValue == StyleManager.ApplicationTheme?.Name)?.ThemeValue ?? Themes.ThemesList[0].ThemeValue;
            set => StyleManager.ApplicationTheme = value == null ? null : new Telerik.Windows.Controls.Theme(value);
        }
    }
}
