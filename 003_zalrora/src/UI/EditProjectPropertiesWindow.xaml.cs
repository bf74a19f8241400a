/*
 * Runs a modal dialog for editing a project's name together with its code and revision details,
 * where the details live in the embedded ProjectPropertiesControl and are read and loaded through
 * pass-through properties. Save checks the name first and stops with a warning if it is blank.
 * Otherwise it checks seven detail fields, collects the labels of the blank ones, and saves only
 * if there are none or the user answers Yes. DialogResult ends true only through Save; the close
 * and cancel buttons both set it false. While the user types, the name field is checked for
 * characters that cannot appear in a file name.
 */
using jalnenex.workingdb;
using zalrora.Helpers;
using zalrora.Settings;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using static zalrora.Settings.ApplicationSettings;
using AlriMex.Assistant.Contract;

namespace zalrora.UI
{
    public partial class EditProjectPropertiesWindow : Window, INotifyPropertyChanged
    {
        public EditProjectPropertiesWindow()
        {
            InitializeComponent();
            // SourceInitialized is the first event raised after the native window handle exists,
            // so the minimize helper runs once a handle is available.
            SourceInitialized += (_, _) => WindowHelper.DisableMinimize(this);
            // The window becomes its own DataContext once loaded, so XAML bindings resolve against
            // ProjectInfo, IsDarkMode and the row properties declared here.
            Loaded += (_, _) => DataContext = this;
            // The embedded control is disposed each time the window unloads.
            Unloaded += (_, _) => ProjectPropertiesControl.Dispose();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #region Data Stuff

        /// <summary>
        /// Registered as a dependency property with a null default, so bindings get change
        /// notification from the dependency system and OnPropertyChanged is not involved.
        /// </summary>
        public static readonly DependencyProperty ProjectInfoProperty = DependencyProperty.Register(
            @"ProjectInfo", typeof(ProjectInfo), typeof(EditProjectPropertiesWindow), new PropertyMetadata(null));

        public ProjectInfo ProjectInfo
        {
            get => (ProjectInfo)GetValue(ProjectInfoProperty);
            set => SetValue(ProjectInfoProperty, value);
        }

        /// <summary>
        /// There is no backing field: each get asks the embedded control for its code rows and each
        /// set hands the list to it, so the control holds the only copy.
        /// </summary>
        public List<ProjectCodeRow> CodeRows
        {
            get => ProjectPropertiesControl.GetCodeRows();
            set => ProjectPropertiesControl.LoadCodes(value);
        }

        public List<ProjectRevisionRow> RevisionRows
        {
            get => ProjectPropertiesControl.GetRevisionRows();
            set => ProjectPropertiesControl.LoadRevisions(value);
        }

        #endregion

        #region Dark Mode

        /// <summary>
        /// If the user has Dark Mode enabled in FireCAD settings, this returns true.
        /// Otherwise, it returns false.
        /// </summary>
        public bool IsDarkMode => CurrentApplicationSettingsInstance.IsDarkMode;
        #endregion

        #region Window Manipulation

        /// <summary>
        /// DragMove only works while the left button is held and throws otherwise.
        /// </summary>
        private void BackgroundMouseDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }

        private void CloseButtonClick(object sender, RoutedEventArgs e)
        {
            // In a window opened with ShowDialog, a false DialogResult tells the caller nothing is
            // to be saved.
            DialogResult = false;
            Close();
        }

        private void CancelButtonClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void SaveClick(object sender, RoutedEventArgs e)
        {
            var result = true;
            // The name is checked on its own; when it is blank the detail fields are not
            // validated, so their warnings keep whatever state they had before.
            if (!TextBox_Validate(ProjectPropertyName, ProjectPropertyNameText))
            {
                WindowHelper.ShowMessageBox(ProjectPropertyChoices.NameAlert, @"Missing Information", MessageBoxButton.OK, MessageBoxImage.Warning);
                result = false;
            }
            else
            {
                // All seven checks run without short-circuiting, so every warning and border
                // updates in one pass. For example, a blank year and a blank revision symbol add
                // two labels to the list.
                var blankFields = new List<string>();
                if (!TextBox_Validate(ProjectPropertiesControl.ProjectPropertyCodeDocumentType, ProjectPropertiesControl.ProjectPropertyCodeDocumentTypeText)) blankFields.Add(ProjectPropertyChoices.CodeDocumentType);
                if (!TextBox_Validate(ProjectPropertiesControl.ProjectPropertyCodeName, ProjectPropertiesControl.ProjectPropertyCodeNameText)) blankFields.Add(ProjectPropertyChoices.CodeName);
                if (!TextBox_Validate(ProjectPropertiesControl.ProjectPropertyCodeNumber, ProjectPropertiesControl.ProjectPropertyCodeNumberText)) blankFields.Add(ProjectPropertyChoices.CodeNumber);
                if (!TextBox_Validate(ProjectPropertiesControl.ProjectPropertyCodeYear, ProjectPropertiesControl.ProjectPropertyCodeYearText)) blankFields.Add(ProjectPropertyChoices.CodeYear);
                if (!TextBox_Validate(ProjectPropertiesControl.ProjectPropertyRevisionDate, ProjectPropertiesControl.ProjectPropertyRevisionDateText)) blankFields.Add(ProjectPropertyChoices.DateIssued);
                if (!ComboBox_Validate(ProjectPropertiesControl.ProjectPropertyRevisionType, ProjectPropertiesControl.ProjectPropertyRevisionTypeText)) blankFields.Add(ProjectPropertyChoices.RevisionType);
                if (!TextBox_Validate(ProjectPropertiesControl.ProjectPropertyRevisionSymbol, ProjectPropertiesControl.ProjectPropertyRevisionSymbolText)) blankFields.Add(ProjectPropertyChoices.RevisionSymbol);

                // Blank details never block saving outright; with none the result is true,
                // otherwise only a Yes answer to the question listing those labels keeps it true.
                result = blankFields.Count == 0 || MessageBoxResult.Yes == WindowHelper.ShowMessageBox(ProjectPropertyChoices.BlankDetailsQuestion(blankFields), WindowHelper.ApplicationTitle, MessageBoxButton.YesNo, MessageBoxImage.Warning);
            }

            if (result == false) return;
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Illuminates the textblock if no text has been entered in the textbox.
        /// (alert that a certain value should be entered to save)
        /// </summary>
        /// <param name="textBox">The textbox that should not be empty.</param>
        /// <param name="warningText"></param>
        private bool TextBox_Validate(TextBox textBox, TextBlock warningText)
        {
            bool isValid = !string.IsNullOrWhiteSpace(textBox.Text);
            warningText.Visibility = isValid ? Visibility.Collapsed : Visibility.Visible;

            // A valid field gets the DIP2_Main brush in dark mode and DarkOrange otherwise, while
            // an invalid one gets Alert_TextBox in both themes; FindResource throws if a key is
            // missing.
            var borderColor = IsDarkMode ? @"DIP2_Main" : @"DarkOrange";
            textBox.BorderBrush = isValid ? (SolidColorBrush)FindResource(borderColor) : (SolidColorBrush)FindResource(@"Alert_TextBox");

            return isValid;
        }

        private bool ComboBox_Validate(ComboBox comboBox, TextBlock warningText)
        {
            // The only test is whether an item is selected.
            bool isValid = comboBox.SelectedItem != null;

            warningText.Visibility = isValid ? Visibility.Collapsed : Visibility.Visible;

            var borderColor = IsDarkMode ? @"DIP2_Main" : @"DarkOrange";
            comboBox.BorderBrush = isValid ? (SolidColorBrush)FindResource(borderColor) : (SolidColorBrush)FindResource(@"Alert_TextBox");
            return isValid;
        }

        /// <summary>
        /// Dynamically updates the warning text for file name field to display invalid characters.
        /// </summary>
        /// <param name="sender">Text box.</param>
        /// <param name="e">Text changed event args.</param>
        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (sender is not TextBox textBox) return;

            var text = textBox.Text;
            // Every typed character is tested against the platform's invalid file name characters.
            var invalidChars = text.Any(invalidFileNameChar_Array.Contains);

            // This always updates the name warning, whichever text box raised the event; the
            // warning shows for blank text or for any invalid character.
            ProjectPropertyNameText.Visibility = string.IsNullOrWhiteSpace(text) || invalidChars ? Visibility.Visible : Visibility.Collapsed;
            if (invalidChars)
                ProjectPropertyNameText.Text = ProjectPropertyChoices.NameAlertInvalidChar + string.Join(@"   ", invalidFileNameChar_Array.Where(text.Contains));
            else
                ProjectPropertyNameText.Text = ProjectPropertyChoices.NameAlert;
        }

        /// <summary>
        /// Built once per type and shared by all windows.
        /// </summary>
        private static readonly char[] invalidFileNameChar_Array = Path.GetInvalidFileNameChars();

        #endregion
    }
}
