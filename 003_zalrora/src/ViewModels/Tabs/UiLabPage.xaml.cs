/*
 * Code-behind that loads its XAML and then sets a new PANav as the data context for its bindings.
 */
using System.Windows.Controls;
using zalrora.Settings.Core.Profiles;

namespace zalrora.ViewModels.Tabs;

public partial class UiLabPage : UserControl
{
    PANav? vm;
    public UiLabPage()
    {
        InitializeComponent();
        vm = new PANav();
        DataContext = vm;
    }
}
