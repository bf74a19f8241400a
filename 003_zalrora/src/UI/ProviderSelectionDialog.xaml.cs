/*
 * A modal window that lets the user pick one quote provider from a given list. Each provider is
 * wrapped in a view model, the list box is bound to these and preselects the first. After the
 * window loads, logos are fetched asynchronously through the logo service and attached to the view
 * models as frozen images. Continue or a double-click stores the chosen provider in
 * SelectedProvider and closes with DialogResult true, while Cancel and the close button close with
 * false, so callers read SelectedProvider only after a true result.
 */
using zalrora.Helpers;
using BelveTix.DependencyInjection;
using BelveTix.RequestQuote.Interfaces;
using BelveTix.RequestQuote.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace zalrora.UI
{
    public partial class ProviderSelectionDialog : Window
    {
        public List<ProviderViewModel> ProviderViewModels { get; set; }
        public QuoteProvider SelectedProvider { get; private set; }

        public ProviderSelectionDialog(List<QuoteProvider> providers)
        {
            InitializeComponent();
            SourceInitialized += Window_SourceInitialized;

            DataContext = this;
            ProviderViewModels = providers
                .Select(p => new ProviderViewModel(p))
                .ToList();

            ProviderListBox.ItemsSource = ProviderViewModels;
            // Preselecting index 0 lets the user continue at once without clicking a row.
            ProviderListBox.SelectedIndex = 0;

            Loaded += Window_Loaded;
        }

        private async Task LoadProviderLogosAsync()
        {
            // Any failure, including a missing service, ends logo loading silently: logos already
            // assigned stay, and the remaining providers keep no image.
            try
            {
                var providerLogoService = ServiceLocator.GetRequiredService<IProviderLogoService>();

                foreach (var p in ProviderViewModels)
                {
                    // Providers without a logo URL are skipped, and the rest load one after
                    // another in list order.
                    if (string.IsNullOrEmpty(p.Provider.LogoUrl))
                        continue;

                    var localPath = await providerLogoService.GetProviderLogoPathAsync(p.Provider.LogoUrl);
                    if (localPath != null)
                    {
                        var bitmapImage = new BitmapImage();
                        bitmapImage.BeginInit();
                        bitmapImage.UriSource = new Uri(localPath);
                        // OnLoad reads the whole file during EndInit so the file is not kept open,
                        // and Freeze makes the image read-only so it can be shared.
                        bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                        bitmapImage.EndInit();
                        bitmapImage.Freeze();

                        p.LogoImage = bitmapImage;
                    }
                }
            }
            catch
            {
            }
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.DragMove();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void Continue_Click(object sender, RoutedEventArgs e)
        {
            // The cast yields null when nothing is selected; SelectionChanged keeps the button
            // disabled in that case.
            SelectedProvider = (ProviderListBox.SelectedItem as ProviderViewModel)?.Provider;
            DialogResult = true;
            Close();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void ProviderListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ContinueButton.IsEnabled = ProviderListBox.SelectedItem != null;
        }

        private void ProviderListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var selected = ProviderListBox.SelectedItem as ProviderViewModel;
            // A double-click with no selected item leaves the dialog open.
            if (selected != null)
            {
                SelectedProvider = selected.Provider;
                DialogResult = true;
                Close();
            }
        }

        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            // Handled at SourceInitialized, the first point where the window has a native handle.
            WindowHelper.DisableMinimize(this);
        }

        /// <summary>
        /// The handler is async void because event handlers must return void;
        /// LoadProviderLogosAsync catches its own exceptions, so nothing escapes from here.
        /// </summary>
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            await LoadProviderLogosAsync();
        }
    }
}
