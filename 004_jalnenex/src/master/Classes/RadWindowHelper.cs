using System.Windows;
using System.Collections.ObjectModel;
using Telerik.Windows.Controls;
using jalnenex.serverdb.Data;
using jalnenex.serverdb.Models;

namespace jalnenex.master.Classes
{
    public class RadWindowHelper
    {
        public RadWindowHelper()
        {
        }

        /// <summary>
        /// Creates a new RadWindow containing a PartSelectionControl
        /// </summary>
        public static RadWindow CreatePartSelectionWindow(ObservableCollection<DeviceTable> deviceViewSource, bool showCardsOnly)
        {
            // The window is only built and returned here. The caller decides whether to show it
            // and how.
            var window = new RadWindow();
            // The theme is reset before any content is assigned, so the control is created under
            // the reset theme.
            window.ResetTheme();
            window.Header = "Select Part";
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            window.ResizeMode = ResizeMode.CanResizeWithGrip;
            // Topmost keeps the picker above the window that called it.
            window.IsTopmost = true;

            // Create the PartSelectionControl
            var partSelectionControl = new PartSelectionControl(showCardsOnly)
            {
                Host = window
            };
            // The view source is set after construction. The constructor receives only the
            // cards-only flag.
            partSelectionControl.SetViewSource(deviceViewSource);

            // Apply the icon template
            window.IconTemplate = (System.Windows.DataTemplate)partSelectionControl.Resources["IconTemplate"];

            // Set the content of the RadWindow
            window.Content = partSelectionControl;

            // Set window size
            window.Width = 800;
            window.Height = 600;

            // The control's Host is this window, so the control can close its own window.
            return window;
        }

        /// <summary>
        /// Creates a new RadWindow containing a CustomPropertyControl
        /// </summary>
        public static RadWindow CreateCustomPropertiesWindow(DeviceTable deviceTable,ServerDataMdfContext formDc, bool isReadOnly)
        {
            var window = new RadWindow();
            window.ResetTheme();
            window.Header = "Part Properties";
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            window.ResizeMode = ResizeMode.CanResizeWithGrip;
            window.IsTopmost = true;

            // Create the CustomPropertyControl
            var customPropertyControl = new CustomPropertyControl
            {
                Host = window
            };

            // The part, the data context and the read-only flag are set before the window is
            // returned, so the control has all three before it first loads.
            customPropertyControl.SetPart(deviceTable);
            customPropertyControl.SetDataContext(formDc);
            customPropertyControl.SetIsReadOnly(isReadOnly);

            // Apply the icon template
            window.IconTemplate = (System.Windows.DataTemplate)customPropertyControl.Resources["IconTemplate"];

            // Set the content of the RadWindow
            window.Content = customPropertyControl;

            // Set window size
            window.Width = 400;
            window.Height = 300;

            // A null DataTemplate results if the control has no "IconTemplate" resource, because
            // the dictionary indexer returns null for a missing key.
            return window;
        }
    }
}
