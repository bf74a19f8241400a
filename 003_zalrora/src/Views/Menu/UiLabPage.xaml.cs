/*
 * Loads the page's XAML first and then binds the page to a fresh PANav view model.
 */
using System.Windows.Controls;
using zalrora.ViewModels;

namespace zalrora.Views.Menu;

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
