/*
 * View model with one get-only command. Running the command rebuilds the navigation profile list
 * through NavigationProfiles and does not use the command parameter.
 */
using zalrora.Settings.Core.Profiles;
using SytaRa;
using SytaRa.Services;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;


namespace zalrora.ViewModels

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
