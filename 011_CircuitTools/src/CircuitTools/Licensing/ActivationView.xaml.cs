/*
 * Provides the license activation panel: it loads license state from LicenseStatusHelper into
 * dependency properties and the key box, checks the key against the V2 key pattern as the user
 * types, and offers online activation, online or offline deactivation and loading of an offline
 * activation file. Each button handler calls a LicenseStatusHelper or client-license method and
 * shows the returned text in a message box. It then calls UpdateLicenseStatusUI, so the labels,
 * status colour, key icon and IsKeyValid match the new state. Within this class only
 * CheckLicenseCodeValid sets IsKeyValid, and IsKeyValid gates online activation.
 */
using SytaRa.Licensing;
using SytaRa.Logging;
using LicenseSpring;
using zalrora.Helpers;
using Microsoft.Win32;
using System;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CircuitTools.Licensing
{
    /// <summary>
    /// Interaktionslogik für ActivationView.xaml
    /// </summary>
    public partial class ActivationView : UserControl
    {
        /// <summary>
        /// When true, CheckLicenseCodeValid returns at once, leaving the key icon, its tooltip and
        /// IsKeyValid as they were.
        /// </summary>
        private bool _suppressKeyCheck;
        /// <summary>
        /// Sets the light variation of the green control palette and paints the background before
        /// the view is shown. It then subscribes the load handler, which reads the license state,
        /// and the text handler, which rechecks the key format on each edit.
        /// </summary>
        public ActivationView(   )
        {
            InitializeComponent();
            Telerik.Windows.Controls.GreenPalette.LoadPreset(Telerik.Windows.Controls.GreenPalette.ColorVariation.Light);

            // With theme "Green" and variation "Light", GetThemeColorFallback returns white,
            // because only the variation "Default" gives black for that theme.
            SetDynamicColors("Green", "Light");
            this.Loaded += ActivationView_Loaded;

            keyTextBox.TextChanged += KeyTextBox_TextChanged;
        }
        /// <summary>
        /// Text of the current license status; stays null until UpdateLicenseStatusUI finds a V2
        /// license.
        /// </summary>
        public static readonly DependencyProperty LicenseStatusLabelProperty =
        DependencyProperty.Register(
            "LicenseStatusLabel",
            typeof(string),
            typeof(ActivationView),
            new PropertyMetadata(null)
        );
        /// <summary>
        /// Name the license is registered to, filled in the same V2-only branch as the status
        /// label.
        /// </summary>
        public static readonly DependencyProperty LicensedToLabelProperty =
        DependencyProperty.Register(
            "LicensedToLabel",
            typeof(string),
            typeof(ActivationView),
            new PropertyMetadata(null)
        );

        /// <summary>
        /// IsFloating, IsActive and IsOnline default to false and nothing in this class assigns
        /// them, so they change only when set from outside through their wrappers or bindings.
        /// </summary>
        public static readonly DependencyProperty IsFloatingProperty =
        DependencyProperty.Register(
            "IsFloating",
            typeof(bool),
            typeof(ActivationView),
            new PropertyMetadata(false)
        );

        public static readonly DependencyProperty IsActiveProperty =
        DependencyProperty.Register(
            "IsActive",
            typeof(bool),
            typeof(ActivationView),
            new PropertyMetadata(false)
        );

        public static readonly DependencyProperty IsOnlineProperty =
        DependencyProperty.Register(
            "IsOnline",
            typeof(bool),
            typeof(ActivationView),
            new PropertyMetadata(false)
        );

        /// <summary>
        /// Paints backgroundGrid with a solid brush from the fallback colour table; if the grid
        /// field is null, the null-conditional call skips painting.
        /// </summary>
        private void SetDynamicColors(string theme, string variation)
        {
            Grid element = this.backgroundGrid;
            element?.SetValue(Panel.BackgroundProperty, (Brush)new SolidColorBrush(GetThemeColorFallback(theme, variation, (Panel)element)));
        }
        /// <summary>
        /// Parses input as a member name of the given enum type; Enum.Parse here is case-sensitive
        /// and throws for an unknown or empty name or a non-enum type.
        /// </summary>
        private object StringToEnum(Type type, string input)
        {
            return Enum.Parse(type, input);
        }
        /// <summary>
        /// Maps a theme name and variation to a background colour; unknown theme names fall through
        /// to white, and for the first four themes any variation other than "Default" gives white.
        /// </summary>
        private static Color GetThemeColorFallback(string theme, string variation, Panel parent)
        {
            switch (theme)
            {
                case "Green":
                case "Office":
                case "Vista10":
                case "FutureMinimalistUI":
                    return variation == "Default" ? Colors.Black : Colors.White;
                // Example: ("Vista2010", "Light") gives RGB 214,214,214, while ("Vista2010",
                // "Default") gives white.
                case "Vista2010":
                    return variation == "Default" ? Colors.White : Color.FromRgb(214, 214, 214);
                case "Vista10Blue":
                    return Color.FromRgb(205, 229, 254);
                case "SwitchThemeUI":
                    return Colors.Black;
                case "NewVisionUI":
                    return Color.FromRgb(202, 202, 202);
                case "FluentLightUI":
                    return Color.FromRgb(220, 221, 231);
                default:
                    return Colors.White;
            }
        }
        public string LicenseStatusLabel
        {
            get => (string)this.GetValue(LicenseStatusLabelProperty);
            set => this.SetValue(LicenseStatusLabelProperty, value);
        }
        public string LicensedToLabel
        {
            get => (string)this.GetValue(LicensedToLabelProperty);
            set => this.SetValue(LicensedToLabelProperty, value);
        }

        public bool IsFloating
        {
            get => (bool)this.GetValue(IsFloatingProperty);
            set => this.SetValue(IsFloatingProperty, value);
        }

        public bool IsActive
        {
            get => (bool)this.GetValue(IsActiveProperty);
            set => this.SetValue(IsActiveProperty, value);
        }

        public bool IsOnline
        {
            get => (bool)this.GetValue(IsOnlineProperty);
            set => this.SetValue(IsOnlineProperty, value);
        }
        /// <summary>
        /// Reads the license state once the view has loaded; any exception is logged and not
        /// rethrown, so a licensing failure does not stop the view from loading.
        /// </summary>
        private void ActivationView_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                UpdateLicenseStatusUI();
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(ex, string.Empty, "ActivationView_Loaded", "ActivationView.xaml.cs", 129);
            }
        }
        /// <summary>
        /// Updates Licensestate from LicenseStatusHelper to ControlState
        /// </summary>
        private void UpdateLicenseStatusUI()
        {
            // 1) Lizenz prüfen
            bool isValid = LicenseStatusHelper.ValidateLicenseV2(false);

            // Initial license key textbox content
            if (LicenseStatusHelper.IsV2License)
            {
                // Assigning the text raises TextChanged, which already runs the format check; the
                // explicit check at the end still covers non-V2 licenses and text that did not
                // change.
                keyTextBox.Text = LicenseStatusHelper.GetLicenseCode();

                // Status and licensee labels are refreshed only for V2 licenses; otherwise they
                // keep their earlier values, which are null on first load.
                LicenseStatusLabel = LicenseStatusHelper.GetLicenseStatus();
                LicensedToLabel = LicenseStatusHelper.GetLicensedTo();
            }

            // 2) Texte + Farben im UI anpassen
            statusTextBlock.Foreground = isValid
                ? new SolidColorBrush(Color.FromRgb(0, 0, 0))
                : new SolidColorBrush(Color.FromRgb(255, 0, 0));

            // 3) Schlüsselformat prüfen
            CheckLicenseCodeValid();
        }

        // ------------------------------------------------------------
        // 1) Button: license activation
        // ------------------------------------------------------------
        private void ActivateLicense(object sender, RoutedEventArgs e)
        {
            // Returns silently when the last format check failed, so activation never starts while
            // the key icon shows invalid.
            if (!IsKeyValid)
            {
                return;
            }

            var key = keyTextBox.Text?.Trim();

            // The pattern is checked again on the trimmed text at click time, and letter case does
            // not affect the match.
            bool keyValid = Regex.IsMatch(key, LicenseCodeV2.KeyRegex, RegexOptions.IgnoreCase);

            string msg = null;
            // InstallLicense returns the text shown below; the license is then validated again and
            // the UI refreshed, so the labels and status colour reflect the installed key.
            if (keyValid)
            {
                // Lizenz aktivieren
                msg = LicenseStatusHelper.InstallLicense(LicenseID.FromKey(key));
                LicenseStatusHelper.ValidateLicenseV2(false);
                UpdateLicenseStatusUI();
            }

            // Meldungen anzeigen
            WindowHelper.ShowMessageBox(msg, "License Information", MessageBoxButton.OK, MessageBoxImage.Information);

            // Refreshing after the message box also updates the view when the key did not match
            // and nothing was installed.
            UpdateLicenseStatusUI();
        }

        /// <summary>
        /// Defaults to false and is set to true only when the trimmed key text matches the V2
        /// pattern and the check icon loaded; ActivateLicense does nothing while it is false.
        /// </summary>
        public bool IsKeyValid
        {
            get => (bool)this.GetValue(IsKeyValidProperty);
            set => this.SetValue(IsKeyValidProperty, value);
        }
        public static readonly DependencyProperty IsKeyValidProperty =
        DependencyProperty.Register(
            "IsKeyValid",
            typeof(bool),
            typeof(ActivationView),
            new PropertyMetadata(false)
        );

        // ------------------------------------------------------------
        // 2) Check, if Licencekey is valid        
        // ------------------------------------------------------------
        private void CheckLicenseCodeValid()
        {
            if (_suppressKeyCheck)
            {
                return;
            }
            var key = keyTextBox.Text?.Trim();
            // The text is trimmed before matching, so surrounding spaces do not make a key
            // invalid.
            if (Regex.IsMatch(key, LicenseCodeV2.KeyRegex, RegexOptions.IgnoreCase))
            {
                // If the icon cannot be loaded, the exception is logged before IsKeyValid is
                // assigned, so IsKeyValid keeps its previous value.
                try
                {
                    var imageUri = new Uri($"pack://application:,,,/jalnenex.Licensing;component/Icons/check.png", UriKind.RelativeOrAbsolute);
                    keyImage.Source = new System.Windows.Media.Imaging.BitmapImage(imageUri);
                    keyImage.ToolTip = "Valid Format";
                    IsKeyValid = true;
                }
                catch (Exception e)
                {
                    ErrorLogger.LogException(e, string.Empty, "ActivationView_Loaded", "ActivationView.xaml.cs", 257);
                }
            }
            else
            {
                // The invalid branch has no try block, so a failure to load the cancel icon goes
                // up to the caller.
                var imageUri = new Uri($"pack://application:,,,/jalnenex.Licensing;component/Icons/cancel.png", UriKind.RelativeOrAbsolute);
                keyImage.Source = new System.Windows.Media.Imaging.BitmapImage(imageUri);
                keyImage.ToolTip = "Invalid Format. Should be like this: \"CLS-XXXX-XXXX-XXXX\"";
                IsKeyValid = false;
            }
        }

        /// <summary>
        /// Runs the format check on every edit, so the icon and IsKeyValid follow the text as it is
        /// typed.
        /// </summary>
        private void KeyTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            CheckLicenseCodeValid();
        }

        // ------------------------------------------------------------
        // 3.1 Button: Deactivate license and remove it from the local system
        // ------------------------------------------------------------
        private void DeactivateLicense(object sender, RoutedEventArgs e)
        {
            // The current license from the client, or null when the client is null or returns no
            // license.
            var l = LicenseStatusHelper.ClientLicense?.CurrentLicense();

            // The && chain short-circuits, so the confirmation appears only for an existing
            // floating license. Answering No aborts; a non-floating or missing license, or a Yes
            // answer, goes on to deactivation.
            if (LicenseStatusHelper.ClientLicense != null &&
                l != null &&
                l.IsFloating() == true &&
                WindowHelper.ShowMessageBox(
                "The Deactivate button should only be used when you want to return the installed order onto the online server.\n" +
                "It is intended to be used for floating and leased licenses and might interrupt other floating/leased licenses in your organization.",
                "License Deactivation", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
            {
                return;
            }
            // DeactivateLicense returns the text shown to the user; the view is refreshed
            // afterwards to show the new state.
            WindowHelper.ShowMessageBox(LicenseStatusHelper.DeactivateLicense(), "License Deactivation", MessageBoxButton.OK, MessageBoxImage.Information);

            UpdateLicenseStatusUI();
        }

        // ------------------------------------------------------------
        // 3.2 Button: Deactivate license and save offline deactivation request
        // ------------------------------------------------------------
        private void DeactivateOfflineLicense(object sender, RoutedEventArgs e)
        {
            var key = keyTextBox.Text?.Trim();
            // Unlike ActivateLicense, this handler ignores IsKeyValid; it matches the pattern
            // itself and reports an invalid key in the message.
            bool keyValid = Regex.IsMatch(key, LicenseCodeV2.KeyRegex, RegexOptions.IgnoreCase);

            string msg = null;
            if (keyValid)
            {
                msg = DeactivateOffline(LicenseID.FromKey(key));
            }
            else
            {
                msg = "License key provided is invalid.";
            }
            WindowHelper.ShowMessageBox(msg, "License Deactivation (offline)", MessageBoxButton.OK, MessageBoxImage.Information);
            UpdateLicenseStatusUI();
        }

        /// <summary>
        /// Chooses the file from the state of the current license. With a valid installed license
        /// it writes a deactivation request; otherwise it writes an activation request for the
        /// given key. Each path first asks for a save location, starting on the desktop, and
        /// cancelling returns "Missing license code.". Any exception is logged and turned into a
        /// message with its text.
        /// </summary>
        static string DeactivateOffline(LicenseID key)
        {
            try
            {
                if (LicenseStatusHelper.ClientLicense == null)
                    return "Licensing module could not be initialized.";
                var lic = LicenseStatusHelper.ClientLicense.CurrentLicense();


                if (lic != null && lic.IsValid())
                {
                    SaveFileDialog saveFileDialog = new SaveFileDialog
                    {
                        DefaultExt = ".request",
                        AddExtension = true,
                        InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                        FileName = "OfflineDeactivation.request",
                        OverwritePrompt = true,
                        CreatePrompt = false,
                        Filter = "Offline deactivation request files (*.request)|*.request"
                    };
                    if (saveFileDialog.ShowDialog() == true)
                    {
                        string offlineDeactivationRequestFilePath = saveFileDialog.FileName;
                        // The deactivation request is written only after the user confirms a path,
                        // and OverwritePrompt makes the dialog ask before replacing an existing
                        // file.
                        lic.DeactivateOffline(offlineDeactivationRequestFilePath);
                        return $"Saved offline deactivation request file under '{offlineDeactivationRequestFilePath}' - submit it to the vendor of this license to finish the deactivation process.";
                    }

                    return "Missing license code.";
                }

                // lic is invalid.

                string offlineActivationRequestFilePath = LicenseStatusHelper.ClientLicense.GetOfflineActivationFile(key, null);
                // The path returned by the first call with a null target is only a starting value:
                // it is replaced by the dialog's choice, or discarded if the dialog is cancelled.
                SaveFileDialog dialog = new SaveFileDialog
                {
                    DefaultExt = ".request",
                    AddExtension = true,
                    InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                    FileName = "OfflineActivation.request",
                    OverwritePrompt = true,
                    CreatePrompt = false,
                    Filter = "Offline deactivation request files (*.request)|*.request"
                };
                if (dialog.ShowDialog() == true)
                {
                    offlineActivationRequestFilePath = dialog.FileName;
                    // The request is generated a second time, now written to the chosen path.
                    LicenseStatusHelper.ClientLicense.GetOfflineActivationFile(key, offlineActivationRequestFilePath);
                    return $"Saved offline deactivation request file under '{offlineActivationRequestFilePath}' - submit it to the vendor of this license to get an offline activation file.";
                }

            }
            catch (Exception e)
            {
                // Returns the error text instead of throwing, so the calling handler always has a
                // message to show.
                ErrorLogger.LogException(e, string.Empty, "AddinLicense_RemoveClicked", "ActivationView.xaml.cs", 432);
                return "Could not save offline activation/deactivation request file.\n" + e.Message;
            }

            return "Missing license code.";
        }

        // ------------------------------------------------------------
        // 3.3 Button: Load offline activation file
        // ------------------------------------------------------------
        private void LoadLicenseOfflineActivationFile(object sender, RoutedEventArgs e)
        {
            // ActivateOffline does all the work and returns the text; the refresh afterwards
            // updates the status even when activation failed.
            WindowHelper.ShowMessageBox(ActivateOffline(), "License Activation (Offline)", MessageBoxButton.OK, MessageBoxImage.Information);
            UpdateLicenseStatusUI();
        }

        /// <summary>
        /// Lets the user pick a .lic file, activates it offline, and reports success only if the
        /// client's current license is then present and valid. It returns early if the client is
        /// null or the dialog is cancelled. Any exception from the dialog or activation is logged
        /// and reported as an invalid file with the exception text.
        /// </summary>
        public static string ActivateOffline()
        {
            try
            {
                if (LicenseStatusHelper.ClientLicense == null)
                    return "Licensing module could not be initialized.";
                // With ValidateNames off, the dialog does not reject file names it would consider
                // invalid.
                OpenFileDialog openFileDialog = new OpenFileDialog()
                {
                    ValidateNames = false,
                    Filter = "Offline activation files (*.lic)|*.lic"
                };
                if (openFileDialog.ShowDialog() == true)
                {
                    string opaqueLicenseFile = openFileDialog.FileName;
                    LicenseStatusHelper.ClientLicense.ActivateLicenseOffline(opaqueLicenseFile);
                }
                else
                {
                    return "No offline activation file selected.";
                }

                var lic = LicenseStatusHelper.ClientLicense.CurrentLicense();
                if (lic != null && lic.IsValid())
                {
                    return "License(s) has been successfully activated.";
                }

                return "License(s) activation failed.";
            }
            catch (Exception e)
            {
                ErrorLogger.LogException(e, string.Empty, "AddinLicense_ActivateOfflineClicked", "ActivationView.xaml.cs", 485);
                return "Selected file is not a valid offline activation file.\n" + e.Message;
            }
        }
    }
}
