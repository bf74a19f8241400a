/*
 * Window hosting the activation view: it sets its title, disables minimizing once its native
 * window exists, and on load wires the view's close button to close the window.
 */
using zalrora.Helpers;
using System;
using System.Windows;

namespace CircuitTools.Licensing
{
    /// <summary>
    /// Interaktionslogik für ActivationWindow.xaml
    /// </summary>
    public partial class ActivationWindow : Window
    {
        public ActivationWindow()
        {
            InitializeComponent();
            this.SourceInitialized += ActivationWindow_SourceInitialized;
            Title = "Your license";
            Loaded += ActivationWindow_Loaded;
        }
        
        /// <summary>
        /// Runs at SourceInitialized, after the native window handle has been created.
        /// </summary>
        private void ActivationWindow_SourceInitialized(object sender, EventArgs e)
        {
            // Minimieren Deaktivieren
            WindowHelper.DisableMinimize(this);
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void ActivationWindow_Loaded(object sender, RoutedEventArgs e)
        {
            this.activationView.closeButton.Click += CloseButton_Click;
        }
    }
}
