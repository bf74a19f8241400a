/*
 * View model with one get-only command. Running the command asks NavigationProfiles for the
 * built-in navigation profile list and ignores the command parameter.
 */
using SytaRa.Message;
using SytaRa.Services;
using System.Windows;
using System.Windows.Controls;
using zalrora.App.Views.Menu;
using zalrora.Settings.Core.Profiles;

namespace zalrora.App.Models
{
    public class PANav
    {
        public PANav()
        {
            ClickCommand = new RelayCommand((s) =>
            {
                NavigationProfiles.GetProfiles();
            });

        }
        public RelayCommand? ClickCommand { get;  }
    }
}
