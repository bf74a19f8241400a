/*
 * Modal dialog that collects a panel name: it focuses the name box on creation, hides the minimize
 * button once the native window exists, and closes with DialogResult true on OK or false on
 * Cancel.
 */
using zalrora.Helpers;
using System;
using System.Windows;
using System.Windows.Controls;
using System.CodeDom.Compiler;

namespace CircuitTools.WPF_Forms
{
    /// <summary>
    /// Interaction logic for PanelNameEditor.xaml
    /// </summary>
    public partial class PanelNameEditor : Window
    {
        public PanelNameEditor()
        {
            InitializeComponent();
            // The native window that the minimize change acts on exists only from
            // SourceInitialized onward, so that change waits for the event.
            SourceInitialized += OnSourceInitialized;
            NameTextBox.Focus();
        }

        private void OnSourceInitialized(object a, EventArgs b)
        {
            WindowHelper.DisableMinimize(this);
        }

        private void Ok(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void Cancel(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void OnLoaded(object a, RoutedEventArgs b)
        {
        }
    }
}
