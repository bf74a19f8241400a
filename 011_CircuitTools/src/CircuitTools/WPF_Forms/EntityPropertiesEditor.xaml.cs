/*
 * Hosts a dialog that edits the property rows of one entity, found by the handle and drawing id in
 * SelectedEntity. The caller sets SelectedEntity before the window loads; loading then opens a
 * context, loads the matching rows and binds the grid to the context's local collection, so added
 * and removed rows show at once. Adds, deletes and cell edits stay pending until the save button
 * or the close prompt calls SaveChanges. After that save, ChangesSaved becomes true and the
 * control-update event is raised. The context is disposed when the window unloads.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;

using Application = System.Windows.Application;
using Microsoft.EntityFrameworkCore;
using jalnenex.workingdb;
using jalnenex.SQL;
using CircuitTools;
using System.Windows.Documents;
using zalrora.Helpers;
using zalrora.UI.Events;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using jalnenex.Data;
using jalnenex.projectdb;
using AlriMex.Infrastructure.Database;

namespace CircuitTools.WPF_Forms
{
    /// <summary>
    /// Interaction logic for EntityPropertiesEditor.xaml
    /// </summary>
    public partial class EntityPropertiesEditor : Window
    {
        /// <summary>
        /// Becomes true after a successful save, whether by the button or by the close prompt, and
        /// is never reset, so it can still be read after the dialog closes.
        /// </summary>
        private bool _changesSaved = false;
        public bool ChangesSaved => _changesSaved;
        private void SetChangesSaved(bool v) => _changesSaved = v;


        private DataSourceHelper.EntityKey _EntityKey = null;
        /// <summary>
        /// Null until a load that has a selected entity, and null again after unload.
        /// </summary>
        private WorkingDbModel dbctx = null;


        internal DataSourceHelper.EntityKey SelectedEntity { get => _EntityKey; set => _EntityKey = value; }

        public EntityPropertiesEditor()
        {
            InitializeComponent();

            SourceInitialized += (a, b) => WindowHelper.DisableMinimize(this);
            Closing += LOADEDWINDOW_Closing;
            Unloaded += LOADEDWINDOW_Unloaded;
        }

        private void SAVECHANGES_Window(object a, RoutedEventArgs b)
        {
            // Loading returns early in design mode or when no entity is selected, which leaves no
            // context to save.
            if (dbctx == null)
            {
                WindowHelper.ShowMessageBox("No data loaded to save.", "Entity Editor", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            try
            {
                // Commits the row being edited, so its value reaches the tracked entity before
                // SaveChanges; without this the last typed cell could be missed.
                PropertiesGrid.CommitEdit(DataGridEditingUnit.Row, true);
                dbctx.SaveChanges();
                SetChangesSaved(true);
                EventsHelper.RaiseControlUpdateRequiredEvent();
                // Setting DialogResult closes the dialog; Closing then finds no pending changes
                // and does not prompt.
                DialogResult = true;
            }
            catch (Exception e)
            {
                // On failure the dialog stays open and the edits remain pending.
                WindowHelper.ShowMessageBox("Exception Fails to save: " + e.Message, "Entity Editor", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void ACTIONCANCEL_Window(object a, RoutedEventArgs b)
        {
            DialogResult = false;
        }

        private void LOADEDWINDOW_Closing(object a, CancelEventArgs b)
        {
            // when neccessary commit all uncommited edits
            PropertiesGrid.CommitEdit(DataGridEditingUnit.Row, true);

            // if there is unsaved changes, prompt to save changes
            if (dbctx != null && dbctx.ChangeTracker.HasChanges())
            {
                // This handler does not check DialogResult, so pending edits still bring up the
                // question after Cancel has set DialogResult to false; answering No closes the
                // window and discards them with the context.
                switch (WindowHelper.ShowMessageBox("There are unsaved changes list, Do you want to save changes?", "Entity Editor", MessageBoxButton.YesNoCancel, MessageBoxImage.Information))
                {
                    case MessageBoxResult.Yes:
                        try
                        {
                            dbctx.SaveChanges();
                            SetChangesSaved(true);
                            EventsHelper.RaiseControlUpdateRequiredEvent();
                        }
                        catch (Exception e)
                        {
                            WindowHelper.ShowMessageBox("Exception Fails to save: " + e.Message, "Entity Editor", MessageBoxButton.OK, MessageBoxImage.Warning);
                            // A failed save cancels the close, so the edits are kept.
                            b.Cancel = true;
                        }
                        break;
                    case MessageBoxResult.No:
                        break;
                    case MessageBoxResult.Cancel:
                        b.Cancel = true;
                        break;
                }
            }
        }

        private void LOADEDWINDOW_Loaded(object a, RoutedEventArgs b)
        {
            // Without a selected entity no context is created, so the grid stays empty.
            if (DesignerProperties.GetIsInDesignMode(this) || SelectedEntity == null)
                return;
            dbctx = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(PathHelper.DefaultWorkingDatabaseName));
            dbctx.SetContextTimeout(TimeoutType.Default);
            // The selected entity's rows fill the local cache; rows added later join the grid through it.
            dbctx.EntityPropertiesTables
                .Where(p => p.EntityHandle == SelectedEntity.EntityHandle && p.DrawingId == SelectedEntity.DrawingGuid)
                .Load();
            // Rows removed through the context also drop out of this collection and so out of the
            // grid.
            PropertiesGrid.ItemsSource = dbctx.EntityPropertiesTables.Local.ToObservableCollection();
        }

        private void LOADEDWINDOW_Unloaded(object a, RoutedEventArgs b)
        {
            dbctx?.Dispose();
            dbctx = null;
        }

        private void ADDCUSTOMPROPERTYBUTTON_Click(object sender, RoutedEventArgs e)
        {
            // The new row is tied to the selected entity by its handle and drawing id and gets a
            // fresh Guid key; the bracketed name and value are placeholders for the user to
            // overwrite.
            jalnenex.workingdb.EntityPropertiesTable newProperty = new EntityPropertiesTable
            {
                EntityPropertyId = Guid.NewGuid(),
                EntityHandle = this.SelectedEntity.EntityHandle,
                DrawingId = this.SelectedEntity.DrawingGuid,

                IsAttribute = true,
                EntityPropertyName = "[Attribute Name]",
                EntityPropertyValue = "[Attribute Value]"
            };
            // Add puts the row into the tracked local collection, which shows it in the grid; it
            // is inserted into the database only on SaveChanges.
            dbctx.EntityPropertiesTables.Add(newProperty);
        }

        private void DELETECUSTOMPROPERTYBUTTON_Click(object sender, RoutedEventArgs e)
        {
            List<EntityPropertiesTable> listToRemove = new List<EntityPropertiesTable>();
            // The selection is copied before anything is removed, because removing rows from the
            // bound collection changes SelectedItems.
            foreach (EntityPropertiesTable item in this.PropertiesGrid.SelectedItems)
            {
                listToRemove.Add(item);
            }

            // One confirmation covers the whole selection, and it is shown even when nothing is
            // selected.
            var result = WindowHelper.ShowMessageBox(
                "Are you sure you want to delete selected items?",
                "Confirm Deletion",
                MessageBoxButton.YesNo,
                MessageBoxImage.Information);
            
            switch (result)
            {
                case MessageBoxResult.Yes:
                    foreach (EntityPropertiesTable item in listToRemove)
                    {
                        // Remove marks a loaded row for deletion on the next save; a row added
                        // since the last save is simply detached.
                        dbctx.EntityPropertiesTables.Remove(item);
                    }
                    break;
                default:
                    break;
            }
        }
    }
}
