/*
 * Hosts a dialog for editing the working database's list of drawings. On load it opens a
 * WorkingDbModel context, loads every Drawing into that context's local cache and binds the grid's
 * view source to the cache, so deletions made through the context show in the grid at once. Edits
 * stay pending in the context until the save button or the close prompt calls SaveChanges. Setting
 * DialogResult from either button closes the window without the unsaved-changes prompt, and the
 * context is disposed when the window unloads.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using zalrora.Helpers;
using jalnenex.workingdb;
using Microsoft.EntityFrameworkCore;
using CircuitTools.Project;
using jalnenex.projectdb;
using zalrora.UI.Events;
using CircuitTools.Data;
using jalnenex.SQL;
using AlriMex.Infrastructure.Database;
using jalnenex.Data;

namespace CircuitTools.WPF_Forms
{
    /// <summary>
    /// DrawingsEditor.xaml 的交互逻辑
    /// </summary>
    public partial class DrawingsEditor : Window
    {

        /// <summary>
        /// Entity key that callers store and read through SetEntityKey and GetEntityKey; nothing
        /// else in this window reads it.
        /// </summary>
        private DataSourceHelper.EntityKey preservedEntity = null;
        /// <summary>
        /// Context that owns the loaded drawings; it is null before loading, in design mode and
        /// after unload.
        /// </summary>
        private WorkingDbModel dbctx = null;

        public DrawingsEditor()
        {
            InitializeComponent();

            // intercept window close and initiate actual close
            SourceInitialized += (a, b) => WindowHelper.DisableMinimize(this);
            // Closing asks about pending changes first, and Unloaded then releases the context.
            Closing += LOADEDWINDOW_Closing;
            Unloaded += LOADEDWINDOW_Unloaded;
        }

        // if there is unsaved changes, prompt to save changes
        private void LOADEDWINDOW_Closing(object a, CancelEventArgs b)
        {
            // The prompt runs only when the context holds pending changes and neither button has
            // set DialogResult, so closing after Save or Cancel never asks.
            if (dbctx != null && dbctx.ChangeTracker.HasChanges()&&!DialogResult.HasValue)
            {
                // Answering No matches no case, so the window closes and the pending changes are
                // dropped with the context.
                switch (WindowHelper.ShowMessageBox("There are unsaved changes list, Do you want to save changes?", "Drawings Editor", MessageBoxButton.YesNoCancel, MessageBoxImage.Information))
                {
                    case MessageBoxResult.Yes:
                        try
                        {
                            dbctx.SaveChanges();
                        }
                        catch (Exception e)
                        {
                            WindowHelper.ShowMessageBox("Exception Fails to save: " + e.Message, "Drawings Editor", MessageBoxButton.OK, MessageBoxImage.Warning);
                            // A failed save cancels the close, so the edits are still there to
                            // retry.
                            b.Cancel = true;
                        }
                        break;
                    case MessageBoxResult.OK:
                        break;
                    case MessageBoxResult.Cancel:
                        b.Cancel = true;
                        break;
                }
            }
        }

        private void LOADEDWINDOW_Unloaded(object a, RoutedEventArgs b)
        {
            dbctx?.Dispose();
            dbctx = null;
        }

        internal DataSourceHelper.EntityKey GetEntityKey()
        {
            return preservedEntity;
        }

        internal void SetEntityKey(DataSourceHelper.EntityKey a)
        {
            preservedEntity = a;
        }

        private void LOADEDWINDOW_Loaded(object a, RoutedEventArgs b)
        {
            LoadData();
        }

        private void LoadData()
        {
            try
            {
                // Design mode skips the database entirely and leaves dbctx null.
                if (!DesignerProperties.GetIsInDesignMode(this))
                {
                    // Each call builds a new context, so refreshdb rebinds the grid to a freshly
                    // loaded set of drawings.
                    dbctx = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(PathHelper.DefaultWorkingDatabaseName));
                    dbctx.SetContextTimeout(TimeoutType.Default);
                    // The resource key is the same text as the variable's name.
                    System.Windows.Data.CollectionViewSource drawingsViewSource = ((System.Windows.Data.CollectionViewSource)(this.FindResource(nameof(drawingsViewSource))));
                    EntityFrameworkQueryableExtensions.Load<Drawing>(dbctx.Drawings);
                    // Because the grid is bound to Local rather than to a query result, it follows
                    // the context: a drawing passed to Remove leaves Local and so leaves the grid.
                    drawingsViewSource.Source = dbctx.Drawings.Local.ToObservableCollection();
                }
            }
            catch
            { }
        }

        private void SAVECHANGES_Window(object a, RoutedEventArgs b)
        {
            try
            {
                dbctx.SaveChanges();
            }
            catch (Exception e)
            {
                WindowHelper.ShowMessageBox("Exception Fails to save: " + e.Message, "Drawings Editor", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // DialogResult is set only after a successful save; setting it closes the dialog, and
            // the Closing handler then skips its prompt.
            DialogResult = true;
        }

        private void ACTIONCANCEL_Window(object a, RoutedEventArgs b)
        {
            DialogResult = false;
        }

        private async void refreshdb(object obj, RoutedEventArgs e)
        {
            // The grid is rebuilt only after the awaited project call has finished.
            await ProjectHelper.AddDrawingsAsync();
            LoadData();
        }

        private void DELETEDRAWING_Click(object sender, RoutedEventArgs e)
        {
            List<Drawing> listToRemove = new List<Drawing>();
            // The selected rows are copied first, because removing a drawing drops it from the
            // bound collection and so changes SelectedItems.
            foreach (Drawing item in this.DrawingsGrid.SelectedItems)
            {
                listToRemove.Add(item);
            }

            foreach (Drawing item in listToRemove)
            {
                // Each drawing is checked against the database for devices. For example, if three
                // drawings are selected and one of them has devices, one question is shown, and
                // answering No keeps only that drawing.
                if (dbctx.CircuitDevices.Any(x => x.DrawingId == item.DrawingId))
                {
                    switch (WindowHelper.ShowMessageBox($"Drawing {item.Path} still contains devices.\nDo you really delete it?", "Drawings Editor", MessageBoxButton.YesNo, MessageBoxImage.Information))
                    {
                        case MessageBoxResult.No:
                            break;
                        case MessageBoxResult.Yes:
                            DatabaseOperationsHelper.DeleteAllDrawingData(dbctx, item.DrawingId);
                            // Remove only marks the drawing as deleted in the context; it is
                            // written on the next SaveChanges.
                            dbctx.Drawings.Remove(item);
                            CacheInvalidationHelper.InvalidateCacheAfterUpdateEverything(dbctx);
                            break;
                        default:
                            break;
                    }

                }
                else
                {
                    DatabaseOperationsHelper.DeleteAllDrawingData(dbctx, item.DrawingId);
                    dbctx.Drawings.Remove(item);
                    CacheInvalidationHelper.InvalidateCacheAfterUpdateEverything(dbctx);
                }
            }
        }
    }
}
