using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using AlriMex.Infrastructure.Database;
using jalnenex.projectdb;
using jalnenex.workingdb;
using Microsoft.EntityFrameworkCore;
using SytaRa.Logging;
using Telerik.Windows.Controls;
using zalrora.Settings;

namespace zalrora.UI
{
    /// <summary>
    /// The riser options that the riser commands open in a window: which of the project's circuits
    /// the riser covers, read with the project settings the riser is laid out by.
    /// </summary>
    public partial class RiserOptions : UserControl
    {
        public RiserOptions()
        {
            InitializeComponent();
            ProjectSettings = SettingsHelper.CurrentProjectSettings;
            Loaded += (_, _) => LoadCircuits();
        }

        /// <summary>The window the options are shown in; OK and Cancel close it with their result.</summary>
        public RadWindow Host { get; set; }

        /// <summary>Set when the riser is drawn for the circuits picked in the drawing.</summary>
        public bool IsRiserBySelection { get; set; }

        /// <summary>The project settings the riser is laid out by (its tree layout settings).</summary>
        public ProjectSettings ProjectSettings { get; set; }

        /// <summary>The ids of the circuits chosen when OK was pressed.</summary>
        public List<Guid> SelectedCircuits { get; } = new List<Guid>();

        private void LoadCircuits()
        {
            try
            {
                using var context = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(PathHelper.DefaultWorkingDatabaseName));
                CircuitList.ItemsSource = context.Circuits.AsNoTracking().OrderBy(c => c.CircuitName).ToList();
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(ex, "Riser options: the circuits could not be read.");
            }
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            SelectedCircuits.Clear();
            SelectedCircuits.AddRange(CircuitList.SelectedItems.OfType<Circuit>().Select(c => c.CircuitId));
            Close(true);
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Close(false);
        }

        private void Close(bool result)
        {
            if (Host == null) return;
            Host.DialogResult = result;
            Host.Close();
        }
    }
}
