using jalnenex.master.Classes;
using Telerik.Windows.Controls;
using Xunit;

namespace Program.Tests.Master;

public class ThemeTests
{
    // The catalog editor applies Green at start (App2.ApplyTheme); its theme box then moves to the
    // entry whose value is ThemeManager.Theme (MainWindow.OnThemesLoaded).
    [Fact]
    public void The_theme_box_shows_the_theme_the_editor_applies_at_start()
    {
        StyleManager.ApplicationTheme = new GreenTheme();

        var shown = Themes.ThemesList.FirstOrDefault(x => x.ThemeValue.Equals(ThemeManager.Theme, StringComparison.CurrentCultureIgnoreCase));

        Assert.NotNull(shown);
        Assert.Equal(StyleManager.ApplicationTheme.Name, shown.ThemeValue);
    }
}
