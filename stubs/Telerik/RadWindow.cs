// Stand-in for Telerik UI for WPF: RadWindow and its dialog helpers, on WPF's Window.
using System.Windows;
using Telerik.Windows.Controls.Navigation;

namespace Telerik.Windows.Controls
{
    public class RadWindow : Window
    {
        /// <summary>Boolean form of sizing to content; true sizes the window to width and height of its content.</summary>
        public static new readonly DependencyProperty SizeToContentProperty = DependencyProperty.Register(
            "SizeToContent", typeof(bool), typeof(RadWindow),
            new PropertyMetadata(false, (d, e) => ((Window)d).SizeToContent = (bool)e.NewValue ? System.Windows.SizeToContent.WidthAndHeight : System.Windows.SizeToContent.Manual));

        public static readonly DependencyProperty HeaderProperty = DependencyProperty.Register(
            "Header", typeof(object), typeof(RadWindow),
            new PropertyMetadata(null, (d, e) => ((Window)d).Title = e.NewValue?.ToString()));

        public object Header
        {
            get => GetValue(HeaderProperty);
            set => SetValue(HeaderProperty, value);
        }

        public bool IsTopmost
        {
            get => Topmost;
            set => Topmost = value;
        }

        /// <summary>
        /// HideMinimizeButton, HideMaximizeButton and IconTemplate are stored but never applied in
        /// this stub, whereas Telerik hides those buttons and draws the icon from the template.
        /// </summary>
        public bool HideMinimizeButton { get; set; }

        public bool HideMaximizeButton { get; set; }

        public DataTemplate IconTemplate { get; set; }

        /// <summary>Raised before the window closes; setting Cancel keeps it open.</summary>
        public event EventHandler<WindowPreviewClosedEventArgs> PreviewClosed;

        /// <summary>Drops any theme set on this window, so it takes the application's look.</summary>
        public void ResetTheme()
        {
            ClearValue(StyleManager.ThemeProperty);
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            var args = new WindowPreviewClosedEventArgs();
            PreviewClosed?.Invoke(this, args);
            if (args.Cancel == true)
            {
                e.Cancel = true;
            }
            base.OnClosing(e);
        }

        /// <summary>Shows a modal message window with an OK button, built from the parameters.</summary>
        public static void Alert(DialogParameters dialogParameters)
        {
            var ok = new RadButton { Content = "OK", IsDefault = true, IsCancel = true, MinWidth = 75, Margin = new Thickness(8), HorizontalAlignment = HorizontalAlignment.Right };
            var panel = new System.Windows.Controls.DockPanel { Margin = new Thickness(8) };
            System.Windows.Controls.DockPanel.SetDock(ok, System.Windows.Controls.Dock.Bottom);
            panel.Children.Add(ok);
            panel.Children.Add(new System.Windows.Controls.ContentPresenter { Content = dialogParameters.Content });
            var window = new RadWindow
            {
                Header = dialogParameters.Header,
                Content = panel,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                Owner = dialogParameters.Owner,
            };
            if (dialogParameters.WindowStyle != null)
            {
                window.Style = dialogParameters.WindowStyle;
            }
            ok.Click += (_, _) => window.Close();
            if (dialogParameters.Closed != null)
            {
                window.Closed += (sender, _) => dialogParameters.Closed(sender, new WindowClosedEventArgs { DialogResult = window.DialogResult });
            }
            window.ShowDialog();
        }
    }

    public class DialogParameters
    {
        public object Content { get; set; }

        public object Header { get; set; }

        public Window Owner { get; set; }

        public Style WindowStyle { get; set; }

        public EventHandler<WindowClosedEventArgs> Closed { get; set; }
    }

    public class WindowPreviewClosedEventArgs : EventArgs
    {
        public bool? Cancel { get; set; }
    }
}

namespace Telerik.Windows.Controls.Navigation
{
    public class WindowClosedEventArgs : EventArgs
    {
        public bool? DialogResult { get; set; }
    }
}
