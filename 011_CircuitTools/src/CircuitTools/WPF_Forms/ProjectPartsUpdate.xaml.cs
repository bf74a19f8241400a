/*
 * Dialog that lets the user pick server templates and merge them into the working database. On
 * load, and again after the connection is edited through the refresh button, it tests the current
 * server connection and stores the result in the IsReadOnly dependency property. It also sets a
 * private ready flag, loads server templates into a sorted CollectionViewSource with those already
 * in the working database pre-checked, and refreshes a status line. The update button needs that
 * ready flag and at least one checked tree item, asks for confirmation, then bulk-merges the
 * chosen templates and raises a control-update event. All server access uses the current server
 * entry in the shared connection settings.
 */
using System;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using jalnenex.master;
using jalnenex.master.Controls;
using jalnenex.master.Enums;
using jalnenex.projectdb;
using jalnenex.serverdb;
using jalnenex.serverdb.Data;
using jalnenex.serverdb.Models;
using jalnenex.SQL;
using jalnenex.workingdb;
using Microsoft.EntityFrameworkCore;
using Microsoft.VisualBasic;
using SytaRa.Licensing;
using zalrora.Helpers;
using zalrora.UI.Events;
using CircuitTools.Data;
using Template = jalnenex.serverdb.Models.Template;
using jalnenex.Data;

namespace CircuitTools.WPF_Forms
{
    /// <summary>
    /// Interaction logic for ProjectPartsUpdate.xaml
    /// </summary>
    public partial class ProjectPartsUpdate : Window
    {
        /// <summary>
        /// Set to true only after a connection test returns without throwing. While it is false,
        /// UpdateButton_Click stops early and StatusText shows the not-connected text.
        /// </summary>
        private bool connectionReady;

        /// <summary>
        /// Defaults to false and is overwritten with the result of each connection test.
        /// </summary>
        public static readonly DependencyProperty IsReadOnlyProperty = DependencyProperty.Register(
StringLookup.LookupString(735091419),
typeof(bool),
typeof(ProjectPartsUpdate),
new PropertyMetadata(default(bool)));
        public ProjectPartsUpdate()
        {
            InitializeComponent();
            SourceInitialized += OnSourceInitialized;
            Loaded += OnLoaded;
        }

        internal void LoadTemplates()
        {
            try
            {
                // The context is built from the current server entry, using Windows authentication
                // when its type is WindowsAuth and otherwise its user name and password.
                using (ServerDataMdfContext context = new ServerDataMdfContext(ServerConnectionHelper.CreateServerConnectionOptions(ServerDataHelper.ConnectionWindowSettingsInstance.GetCurrentServer.ServerName, ServerDataHelper.ConnectionWindowSettingsInstance.GetCurrentServer.DatabaseName, ServerDataHelper.ConnectionWindowSettingsInstance.GetCurrentServer.AuthConnectionType == ConnectionTypeEnum.WindowsAuth, ServerDataHelper.ConnectionWindowSettingsInstance.GetCurrentServer.UserName, ServerDataHelper.ConnectionWindowSettingsInstance.GetCurrentServer.Password)))
                {
                    RelationalDatabaseFacadeExtensions.GetAppliedMigrations(context.Database);
                    RelationalDatabaseFacadeExtensions.GetPendingMigrations(context.Database);
                    ((CollectionViewSource)FindResource(StringLookup.LookupString(735092016))).SortDescriptions.Add(new SortDescription(StringLookup.LookupString(735091999), ListSortDirection.Ascending));
                    // The lookups below are tracking queries on this same context, so they return
                    // these loaded instances. The IsSelected flags they set therefore appear in
                    // the list built afterwards.
                    context.Templates.Load();
                    // This context is opened only to learn which templates the working database
                    // already holds. The finally block disposes it even if loading throws.
                    WorkingDbModel workingDbModel = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(AlriMex.Infrastructure.Database.PathHelper.DefaultWorkingDatabaseName));
                    try
                    {
                        DatabaseTimeoutConfig.SetContextTimeout(workingDbModel, TimeoutType.Default);
                        workingDbModel.Templates.Load();
                        foreach (jalnenex.workingdb.Template item in workingDbModel.Templates.ToList())
                        {
                            // Example: if the working database holds A and C and the server holds
                            // A, B and C, then A and C start checked and B unchecked. A working
                            // template that is missing on the server is skipped.
                            Template val = context.Templates.FirstOrDefault((Template t) => t.TemplateId == item.TemplateId);
                            if (val != null)
                            {
                                val.IsSelected = true;
                            }
                        }
                    }
                    finally
                    {
                        ((IDisposable)workingDbModel)?.Dispose();
                    }
                    List<Template> list = context.Templates.ToList();
                    List<Template> source = new List<Template>();
                    // Under a V2 license the templates are copied one by one into a new list;
                    // otherwise the loaded list is used directly. Either way the view gets every
                    // server template.
                    if (LicenseStatusHelper.IsV2License)
                    {
                        foreach (Template item2 in list)
                        {
                            source.Add(item2);
                        }
                    }
                    else
                    {
                        source = list;
                    }
                    ((CollectionViewSource)FindResource(StringLookup.LookupString(735092016))).Source = source;
                }
            }
            catch { }
        }

        internal bool IsConnectionReady()
        {
            return connectionReady;
        }

        internal void SetConnectionReady(bool isReady)
        {
            connectionReady = isReady;
        }


        /// <summary>
        /// If the connection test throws, the flag is cleared and no templates load. LoadTemplates
        /// catches its own exceptions, so a failure inside it leaves the flag true. The status box
        /// is refreshed on both paths.
        /// </summary>
        async void OnLoaded(object a, RoutedEventArgs b)
        {
            try
            {
                bool isReadOnly = await ServerDataHelper.TestCurrentServerConnectionAsync(ServerDataHelper.ConnectionWindowSettingsInstance.GetCurrentServer);
                IsReadOnly = isReadOnly;
                SetConnectionReady(true);
                LoadTemplates();
            }
            catch (Exception)
            {
                SetConnectionReady(false);
            }
            StatusTextBox.Text = StatusText;
        }

        /// <summary>
        /// This value is computed on each read, so the status box must be reassigned after any
        /// change to the flag or the current server.
        /// </summary>
        internal string StatusText
        {
            get
            {
                PreviousServer getCurrentServer = ServerDataHelper.ConnectionWindowSettingsInstance.GetCurrentServer;
                if (IsConnectionReady() && getCurrentServer != null)
                {
                    return string.Format(StringLookup.LookupString(735091242), getCurrentServer.ServerName, getCurrentServer.DatabaseName);
                }
                return StringLookup.LookupString(735091221);
            }
        }

        public bool IsReadOnly
        {
            get { return (bool)GetValue(IsReadOnlyProperty); }
            set { SetValue(IsReadOnlyProperty, value); }
        }

        private void CancelButton_Click(object a, RoutedEventArgs b)
        {
            DialogResult = false;
        }

        private void RefreshButton_Click(object a, RoutedEventArgs b)
        {
            RefreshConnection();
        }

        /// <summary>
        /// The connection dialog is shown modally first, so the test that follows uses whatever
        /// server the user chose there.
        /// </summary>
        async void RefreshConnection()
        {
            new SQLConnectionControl().ShowDialog();
            try
            {
                bool isReadOnly = await ServerDataHelper.TestCurrentServerConnectionAsync(ServerDataHelper.ConnectionWindowSettingsInstance.GetCurrentServer);
                IsReadOnly = isReadOnly;
                SetConnectionReady(true);
                LoadTemplates();
            }
            catch (Exception)
            {
                SetConnectionReady(false);
            }
            StatusTextBox.Text = StatusText;
        }

        /// <summary>
        /// Checks run in this order: connection ready, at least one top-level template checked,
        /// then confirmation. The first two show a message and leave the dialog open.
        /// </summary>
        private void UpdateButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!IsConnectionReady())
                {
                    WindowHelper.ShowMessageBox(StringLookup.LookupString(735091295), StringLookup.LookupString(735371867), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return;
                }

                // Collect selected template ids from tree.
                List<Guid> selectedTemplateIds = new List<Guid>();
                foreach (object item in TemplateTree.Items)
                {
                    if (item is Template template && template.IsSelected)
                    {
                        selectedTemplateIds.Add(template.TemplateId);
                    }
                }
                if (!selectedTemplateIds.Any())
                {
                    WindowHelper.ShowMessageBox(StringLookup.LookupString(735092076), StringLookup.LookupString(735092051), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return;
                }

                PreviousServer getCurrentServer = ServerDataHelper.ConnectionWindowSettingsInstance.GetCurrentServer;
                string serverConnectionString = ServerDataHelper.CreateServerDbSqlClientConnectionString(true, getCurrentServer);
                string projectConnectionString = DataSourceHelper.CreateSqlClientConnectionStringInitialCatalog(AlriMex.Infrastructure.Database.PathHelper.DefaultWorkingDatabaseName);

                // The confirmation defaults to No. After either answer DialogResult is set to true
                // and the dialog closes, but only Yes runs the merge.
                MessageBoxResult messageBoxResult = WindowHelper.ShowMessageBox(StringLookup.LookupString(735091878) + getCurrentServer.ServerName + StringLookup.LookupString(735091950), StringLookup.LookupString(735092051), MessageBoxButton.YesNo, MessageBoxImage.Exclamation, MessageBoxResult.No);
                if (messageBoxResult == MessageBoxResult.Yes)
                {
                    // The selected ids go in the first list and an empty list in the second. The
                    // update event is raised only if the merge returns without throwing.
                    ServerDataHelper.BulkMergeAndCopyServerTemplates(serverConnectionString, projectConnectionString, selectedTemplateIds, new List<Guid>());
                    EventsHelper.RaiseControlUpdateRequiredEvent();
                }
                DialogResult = true;
            }
            catch (Exception ex)
            {
                // Because DialogResult is left unset here, the dialog stays open after the error
                // message.
                WindowHelper.ShowMessageBox(string.Format(StringLookup.LookupString(735091838), ex.Message), StringLookup.LookupString(735092051), MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }

        private void OnSourceInitialized(object a, EventArgs b)
        {
            WindowHelper.DisableMinimize(this);
        }
    }
}
