/*
 * Modal yes/no prompt that reports whether the user chose to turn Auto Draw Wirepaths on, owned by
 * the AutoCAD main window when that handle is known. The constructor is private, so callers go
 * through the static Prompt. Turn On records yes, while Not Now and Escape both go through
 * Dismiss, which records no.
 */
using System;
using System.Windows;
using System.Windows.Input;
using zalrora.Helpers;

namespace zalrora.UI
{
    /// <summary>
    /// One-time prompt asking whether to turn on Auto Draw Wirepaths for the project.
    /// </summary>
    public partial class AutoDrawWirepathsPromptDialog : Window
    {
        private bool TurnOnSelected;

        private AutoDrawWirepathsPromptDialog()
        {
            InitializeComponent();

            var autoCadHwnd = WindowHelper.AutoCadHwnd;
            // A zero handle means there is no AutoCAD window to own the dialog, so it opens
            // without an owner.
            if (autoCadHwnd != IntPtr.Zero)
            {
                new System.Windows.Interop.WindowInteropHelper(this).Owner = autoCadHwnd;
            }

            SourceInitialized += OnSourceInitialized;
        }

        /// <summary>
        /// Shows the prompt modally and returns whether the user asked to turn it on.
        /// Suppressed under automation.
        /// </summary>
        public static bool Prompt()
        {
            // Under automation no window is created. The sink, if one is set, gets a notice, and
            // the answer is no.
            if (WindowHelper.SuppressForAutomation)
            {
                WindowHelper.AutomationMessageSink?.Invoke("Auto Draw Wirepaths prompt shown");
                return false;
            }

            var dialog = new AutoDrawWirepathsPromptDialog();
            dialog.ShowDialog();
            // ShowDialog blocks until the window closes. Closing it any way other than Turn On
            // leaves TurnOnSelected at false.
            return dialog.TurnOnSelected;
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }

        private void TurnOn_Click(object sender, RoutedEventArgs e)
        {
            TurnOnSelected = true;
            DialogResult = true;
            Close();
        }

        private void NotNow_Click(object sender, RoutedEventArgs e)
        {
            Dismiss(sender, e);
        }

        private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key != Key.Escape)
            {
                return;
            }

            // The key is marked handled before the dialog closes, so Escape is not routed to
            // further handlers.
            e.Handled = true;
            Dismiss(sender, new RoutedEventArgs());
        }

        private void Dismiss(object sender, RoutedEventArgs e)
        {
            TurnOnSelected = false;
            DialogResult = false;
            Close();
        }

        private void OnSourceInitialized(object sender, EventArgs e)
        {
            WindowHelper.DisableMinimize(this);
        }
    }
}
