/*
 * Reloads the window's master-data grids from the data context while keeping each grid's selected
 * row. LoadMasterData first records every grid's current row in a SelectionContext. It then loads
 * each entity set into the context and binds the tracked local collections to the window's
 * CollectionViewSource resources, with sorting, filters and current-item handlers. Last, it
 * selects the recorded rows again. If the context is null, or any step inside the try throws,
 * every view source is set to null so the grids go empty, and a failure also shows the exception
 * text.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Media.Animation;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using System.Windows.Data;
using jalnenex.serverdb.Models;
using jalnenex.master.Controls;
using jalnenex.Dialogs;
using jalnenex.master.Classes;
using System.Linq.Expressions;

using Microsoft.EntityFrameworkCore;
namespace App
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Runs synchronously on the UI thread. Every database load finishes before it returns, so
        /// the progress dialog is the only feedback while it blocks. It can be called again to
        /// reload, which is why every handler and filter is first removed and then added, and every
        /// sort list is cleared before it is filled.
        /// </summary>
        private void LoadMasterData()
        {
            // Snapshot of the rows that are current in each grid. It must be filled before any
            // Source is replaced, because a new Source gives each grid a new view whose current
            // item is no longer the old row.
            var selection = new SelectionContext();
            selection.owner = this;

            // These lookups sit outside the try block. If a key is missing, FindResource throws,
            // and if the resource is not a CollectionViewSource, the direct cast throws. Either
            // exception leaves LoadMasterData without clearing any grid.
            CollectionViewSource templatesViewSource = (CollectionViewSource)FindResource(ResourceLookup.GetString(-2065902852));
            CollectionViewSource templateDevicesViewSource = (CollectionViewSource)FindResource(ResourceLookup.GetString(-2065902690));
            CollectionViewSource deviceTablesViewSource = (CollectionViewSource)FindResource(ResourceLookup.GetString(-2065902891));
            CollectionViewSource defaultBlockDefinitionsViewSource = (CollectionViewSource)FindResource(ResourceLookup.GetString(-2065903063));
            CollectionViewSource manufacturersViewSource = (CollectionViewSource)FindResource(ResourceLookup.GetString(-2065903074));
            CollectionViewSource categoriesViewSource = (CollectionViewSource)FindResource(ResourceLookup.GetString(-2065902991));
            CollectionViewSource productLinesViewSource = (CollectionViewSource)FindResource(ResourceLookup.GetString(-2065903020));
            CollectionViewSource cablesViewSource = (CollectionViewSource)FindResource(ResourceLookup.GetString(-2065900106));
            CollectionViewSource conduitTablesViewSource = (CollectionViewSource)FindResource(ResourceLookup.GetString(-2065900160));
            CollectionViewSource limitTypesViewSource = (CollectionViewSource)FindResource(ResourceLookup.GetString(-2065900136));
            CollectionViewSource voltageTypesViewSource = (CollectionViewSource)FindResource(ResourceLookup.GetString(-2065900035));
            CollectionViewSource deviceTypeTemplatesViewSource = (CollectionViewSource)FindResource(ResourceLookup.GetString(-2065900066));
            CollectionViewSource deviceTypeTemplateDevicesViewSource = (CollectionViewSource)FindResource(ResourceLookup.GetString(-2065900227));
            CollectionViewSource deviceTypeTemplateGroupsViewSource = (CollectionViewSource)FindResource(ResourceLookup.GetString(-2065900190));
            CollectionViewSource circuitLimitTemplatesViewSource = (CollectionViewSource)FindResource(ResourceLookup.GetString(-2065900214));
            CollectionViewSource circuitTemplatesViewSource = (CollectionViewSource)FindResource(ResourceLookup.GetString(-2065900361));
            CollectionViewSource circuitTemplateGroupsViewSource = (CollectionViewSource)FindResource(ResourceLookup.GetString(-2065900393));
            CollectionViewSource circuitTemplateDevicesViewSource = (CollectionViewSource)FindResource(ResourceLookup.GetString(-2065900304));
            CollectionViewSource partDeviceTablesViewSource = (CollectionViewSource)FindResource(ResourceLookup.GetString(-2065900326));
            CollectionViewSource assemblyPartsTablesViewSource = (CollectionViewSource)FindResource(ResourceLookup.GetString(-2065900493));
            CollectionViewSource systemsTablesViewSource = (CollectionViewSource)FindResource(ResourceLookup.GetString(-2065900523));
            CollectionViewSource filteredDeviceTablesViewSource = (CollectionViewSource)FindResource(ResourceLookup.GetString(-2065900435));

            // The as casts give null when a grid has no current row or its current item is of
            // another type, such as a new-row placeholder. A null field then has nothing to match,
            // and that grid ends with no selection.
            selection.template = GridView1.CurrentItem as Template;
            selection.templateDevice = GridView2.CurrentItem as TemplateDevice;
            selection.deviceTable = DeviceTablesGrid.CurrentItem as DeviceTable;
            selection.cable = CableGrid.CurrentItem as Cable;
            selection.conduitTable = ConduitsGrid.CurrentItem as ConduitTable;
            selection.category = CategoryGrid.CurrentItem as Category;
            selection.limitType = GridView10.CurrentItem as LimitType;
            selection.manufacturer = GridView7.CurrentItem as Manufacturer;
            selection.productLine = GridView8.CurrentItem as ProductLine;
            selection.defaultBlock = BlockDefinitionGrid.CurrentItem as DefaultBlockDefinition;
            selection.deviceTypeTemplate = DeviceTemplateGrid.CurrentItem as DeviceTypeTemplate;
            selection.deviceTypeTemplateGroup = GridView12.CurrentItem as DeviceTypeTemplateGroup;
            selection.deviceTypeTemplateDevice = DeviceGrid.CurrentItem as DeviceTypeTemplateDevice;
            selection.circuitLimitTemplate = CircuitLimitGrid.CurrentItem as CircuitLimitTemplate;
            selection.circuitTemplate = CircuitGrid.CurrentItem as CircuitTemplate;
            selection.circuitTemplateDevice = CircuitDeviceGrid.CurrentItem as CircuitTemplateDevice;
            selection.circuitTemplateGroup = CircuitGroupGrid.CurrentItem as CircuitTemplateGroup;
            // Three different grids hold DeviceTable rows, so their current rows are kept in three
            // separate fields. One shared field would make the grids restore each other's
            // selection.
            selection.partDeviceTable = GridView19.CurrentItem as DeviceTable;
            selection.assemblyPartsTable = GridView20.CurrentItem as AssemblyPartsTable;
            selection.systemsTable = GridView21.CurrentItem as SystemsTable;
            selection.filteredDeviceTable = GridView22.CurrentItem as DeviceTable;

            // Runs after the snapshot and before any view source is changed, so whatever it does
            // to the grids happens while they still show the old collections.
            CommitAllEdits();

            try
            {
                // With no context, the grids are emptied and nothing is loaded. No progress dialog
                // is shown in this case.
                if (GetDataContext() == null)
                {
                    templatesViewSource.Source = null;
                    templateDevicesViewSource.Source = null;
                    deviceTablesViewSource.Source = null;
                    defaultBlockDefinitionsViewSource.Source = null;
                    manufacturersViewSource.Source = null;
                    categoriesViewSource.Source = null;
                    productLinesViewSource.Source = null;
                    cablesViewSource.Source = null;
                    conduitTablesViewSource.Source = null;
                    limitTypesViewSource.Source = null;
                    voltageTypesViewSource.Source = null;
                    deviceTypeTemplatesViewSource.Source = null;
                    deviceTypeTemplateDevicesViewSource.Source = null;
                    deviceTypeTemplateGroupsViewSource.Source = null;
                    circuitLimitTemplatesViewSource.Source = null;
                    circuitTemplatesViewSource.Source = null;
                    circuitTemplateGroupsViewSource.Source = null;
                    circuitTemplateDevicesViewSource.Source = null;
                    partDeviceTablesViewSource.Source = null;
                    assemblyPartsTablesViewSource.Source = null;
                    systemsTablesViewSource.Source = null;
                    filteredDeviceTablesViewSource.Source = null;
                }
                else
                {
                    // Every load, add and save below goes through this one context. The later
                    // Local collections therefore show exactly the entities that this context
                    // tracks.
                    var context = GetDataContext();

                    // The using block disposes the dialog even if a load throws. Control then goes
                    // to the outer catch, which clears all the sources.
                    using (var progressDialog = new JalnenexProgressDialog())
                    {
                        // Marquee mode with no cancel button and no time estimate. The loads below
                        // cannot be stopped or measured, so the dialog only shows that work is
                        // going on.
                        progressDialog.AutoClose = false;
                        progressDialog.CancelButton = false;
                        progressDialog.Marquee = true;
                        progressDialog.Show();
                        progressDialog.Line1 = ResourceLookup.GetString(-2065900470);
                        progressDialog.Title = ResourceLookup.GetString(-2065901876);
                        progressDialog.ShowTimeRemaining = false;

                        // Load runs each query and fills the change tracker. The Local views used
                        // further down only hold entities that are already tracked, so every set
                        // must be loaded before its Local collection is bound.
                        // CustomPropertiesTables is loaded here but never bound to any grid in
                        // this method.
                        context.Templates.Load();
                        context.TemplateDevices.Load();
                        context.Manufacturers.Load();
                        context.DeviceTables.Load();
                        context.DefaultBlockDefinitions.Load();
                        context.Categories.Load();
                        context.ProductLines.Load();
                        context.CustomPropertiesTables.Load();
                        context.Cables.Load();
                        context.ConduitTables.Load();
                        context.LimitTypes.Load();
                        context.VoltageTypes.Load();
                        context.CircuitLimitTemplates.Load();
                        context.CircuitTemplates.Load();
                        context.CircuitTemplateGroups.Load();
                        context.CircuitTemplateDevices.Load();
                        context.DeviceTypeTemplateDevices.Load();
                        context.DeviceTypeTemplateGroups.Load();
                        context.DeviceTypeTemplates.Load();
                        context.AssemblyPartsTables.Load();

                        // These window properties take the static lists from BlockOrientation and
                        // PartType, not data from the context.
                        BlockOrientations = BlockOrientation.BlockOrientations;
                        PartTypes = PartType.PartTypes;

                        // SystemsTables is loaded before the check below, so a row added by this
                        // method is already in the tracked set. It then appears in the Local
                        // collection bound further down.
                        context.SystemsTables.Load();
                        // Any with a lambda is run as a query against the database, not against
                        // Local. It finds the row with SystemId long.MaxValue only if that row has
                        // been saved, so the row is inserted once and later reloads skip this
                        // step.
                        if (!context.SystemsTables.Any(system => system.SystemId == long.MaxValue))
                        {
                            context.SystemsTables.Add(new SystemsTable { SystemId = long.MaxValue, SystemName = ResourceLookup.GetString(-2065899612) });
                            // SaveChanges writes every pending change this context tracks, not
                            // only the new systems row. It runs before any grid is bound, so the
                            // insert is stored even if a later step throws.
                            context.SaveChanges();
                        }

                        // ToObservableCollection gives a collection that stays in step with the
                        // context's local view. Rows added to or removed from the tracked set
                        // therefore show up in the grid, and the grid's own adds and removes reach
                        // the context.
                        circuitTemplateDevicesViewSource.Source = context.CircuitTemplateDevices.Local.ToObservableCollection();
                        // Clearing without adding leaves this view unsorted, so rows appear in the
                        // order of the local collection. Several sources below follow the same
                        // pattern.
                        circuitTemplateDevicesViewSource.SortDescriptions.Clear();

                        circuitTemplateGroupsViewSource.Source = context.CircuitTemplateGroups.Local.ToObservableCollection();
                        circuitTemplateGroupsViewSource.SortDescriptions.Clear();
                        // The sort property name comes from ResourceLookup. The same key is used
                        // for the template, circuit group and device type group views, so all
                        // three sort on one property name.
                        circuitTemplateGroupsViewSource.SortDescriptions.Add(new SortDescription(ResourceLookup.GetString(-2065899606), ListSortDirection.Ascending));
                        // Each new Source produces a new View, so the handler is attached to that
                        // fresh view. Removing it first keeps exactly one subscription if the same
                        // view is reused, and removing a handler that was never attached does
                        // nothing.
                        circuitTemplateGroupsViewSource.View.CurrentChanged -= RefreshTwoViews;
                        // When the current circuit template group changes, RefreshTwoViews runs so
                        // that views which depend on the selected group can be updated.
                        circuitTemplateGroupsViewSource.View.CurrentChanged += RefreshTwoViews;

                        circuitTemplatesViewSource.Source = context.CircuitTemplates.Local.ToObservableCollection();
                        circuitTemplatesViewSource.SortDescriptions.Clear();
                        circuitTemplatesViewSource.SortDescriptions.Add(new SortDescription(ResourceLookup.GetString(-2065899591), ListSortDirection.Ascending));
                        circuitTemplatesViewSource.View.CurrentChanged -= RefreshConduitsView;
                        // Changing the current circuit template runs RefreshConduitsView.
                        circuitTemplatesViewSource.View.CurrentChanged += RefreshConduitsView;

                        circuitLimitTemplatesViewSource.Source = context.CircuitLimitTemplates.Local.ToObservableCollection();
                        circuitLimitTemplatesViewSource.SortDescriptions.Clear();

                        deviceTypeTemplateGroupsViewSource.Source = context.DeviceTypeTemplateGroups.Local.ToObservableCollection();
                        deviceTypeTemplateGroupsViewSource.SortDescriptions.Clear();
                        deviceTypeTemplateGroupsViewSource.SortDescriptions.Add(new SortDescription(ResourceLookup.GetString(-2065899606), ListSortDirection.Ascending));
                        deviceTypeTemplateGroupsViewSource.View.CurrentChanged -= RefreshAllViews;
                        // Changing the current device type template group runs RefreshAllViews.
                        deviceTypeTemplateGroupsViewSource.View.CurrentChanged += RefreshAllViews;

                        deviceTypeTemplateDevicesViewSource.Source = context.DeviceTypeTemplateDevices.Local.ToObservableCollection();
                        deviceTypeTemplateDevicesViewSource.SortDescriptions.Clear();

                        deviceTypeTemplatesViewSource.Source = context.DeviceTypeTemplates.Local.ToObservableCollection();
                        deviceTypeTemplatesViewSource.SortDescriptions.Clear();
                        deviceTypeTemplatesViewSource.SortDescriptions.Add(new SortDescription(ResourceLookup.GetString(-2065899625), ListSortDirection.Ascending));

                        voltageTypesViewSource.Source = context.VoltageTypes.Local.ToObservableCollection();
                        voltageTypesViewSource.SortDescriptions.Clear();
                        voltageTypesViewSource.SortDescriptions.Add(new SortDescription(ResourceLookup.GetString(-2065899547), ListSortDirection.Ascending));

                        limitTypesViewSource.Source = context.LimitTypes.Local.ToObservableCollection();
                        limitTypesViewSource.SortDescriptions.Clear();
                        limitTypesViewSource.SortDescriptions.Add(new SortDescription(ResourceLookup.GetString(-2065899536), ListSortDirection.Ascending));

                        cablesViewSource.Source = context.Cables.Local.ToObservableCollection();
                        cablesViewSource.SortDescriptions.Clear();
                        cablesViewSource.SortDescriptions.Add(new SortDescription(ResourceLookup.GetString(-2065899581), ListSortDirection.Ascending));

                        conduitTablesViewSource.Source = context.ConduitTables.Local.ToObservableCollection();
                        conduitTablesViewSource.SortDescriptions.Clear();
                        // Three sort keys in order. Rows are ordered by the first property, ties
                        // are broken by the second, and any rows still tied are ordered by the
                        // third.
                        conduitTablesViewSource.SortDescriptions.Add(new SortDescription(ResourceLookup.GetString(-2065899568), ListSortDirection.Ascending));
                        conduitTablesViewSource.SortDescriptions.Add(new SortDescription(ResourceLookup.GetString(-2065899625), ListSortDirection.Ascending));
                        conduitTablesViewSource.SortDescriptions.Add(new SortDescription(ResourceLookup.GetString(-2065899737), ListSortDirection.Ascending));

                        deviceTablesViewSource.Source = context.DeviceTables.Local.ToObservableCollection();
                        deviceTablesViewSource.SortDescriptions.Clear();
                        deviceTablesViewSource.SortDescriptions.Add(new SortDescription(ResourceLookup.GetString(-2065899727), ListSortDirection.Ascending));

                        defaultBlockDefinitionsViewSource.Source = context.DefaultBlockDefinitions.Local.ToObservableCollection();
                        defaultBlockDefinitionsViewSource.SortDescriptions.Clear();
                        defaultBlockDefinitionsViewSource.SortDescriptions.Add(new SortDescription(ResourceLookup.GetString(-2065899774), ListSortDirection.Ascending));

                        manufacturersViewSource.Source = context.Manufacturers.Local.ToObservableCollection();
                        manufacturersViewSource.SortDescriptions.Clear();
                        manufacturersViewSource.SortDescriptions.Add(new SortDescription(ResourceLookup.GetString(-2065899758), ListSortDirection.Ascending));

                        categoriesViewSource.Source = context.Categories.Local.ToObservableCollection();
                        categoriesViewSource.SortDescriptions.Clear();
                        categoriesViewSource.SortDescriptions.Add(new SortDescription(ResourceLookup.GetString(-2065899667), ListSortDirection.Ascending));

                        productLinesViewSource.Source = context.ProductLines.Local.ToObservableCollection();
                        productLinesViewSource.SortDescriptions.Clear();
                        productLinesViewSource.SortDescriptions.Add(new SortDescription(ResourceLookup.GetString(-2065899656), ListSortDirection.Ascending));

                        templatesViewSource.Source = context.Templates.Local.ToObservableCollection();
                        // Both sources are assigned before either view's sorting or handlers are
                        // set up. Setting Source creates the View that the later lines use.
                        templateDevicesViewSource.Source = context.TemplateDevices.Local.ToObservableCollection();
                        templatesViewSource.SortDescriptions.Clear();
                        templatesViewSource.SortDescriptions.Add(new SortDescription(ResourceLookup.GetString(-2065899606), ListSortDirection.Ascending));
                        templatesViewSource.View.CurrentChanged -= RefreshView;
                        // Changing the current template runs RefreshView, which lets dependent
                        // views such as the template devices view be updated.
                        templatesViewSource.View.CurrentChanged += RefreshView;
                        templateDevicesViewSource.SortDescriptions.Clear();

                        try
                        {
                            // Filter is an event of CollectionViewSource. Removing before adding
                            // keeps one copy of the predicate across reloads, and adding it makes
                            // the view rerun the filter over the current source.
                            templateDevicesViewSource.Filter -= FilterTemplateDevices;
                            templateDevicesViewSource.Filter += FilterTemplateDevices;
                        }
                        catch (Exception)
                        {
                        }
                        try
                        {
                            deviceTypeTemplatesViewSource.Filter -= FilterDeviceTypeTemplates;
                            deviceTypeTemplatesViewSource.Filter += FilterDeviceTypeTemplates;
                        }
                        catch (Exception)
                        {
                        }
                        try
                        {
                            deviceTypeTemplateDevicesViewSource.Filter -= FilterDeviceTypeTemplateDevices;
                            deviceTypeTemplateDevicesViewSource.Filter += FilterDeviceTypeTemplateDevices;
                        }
                        catch (Exception)
                        {
                        }
                        try
                        {
                            // The circuit templates view has both a filter and a current-changed
                            // handler, so changing its current row can refresh other views while
                            // its own contents stay filtered.
                            circuitTemplatesViewSource.Filter -= FilterCircuitTemplates;
                            circuitTemplatesViewSource.Filter += FilterCircuitTemplates;
                        }
                        catch (Exception)
                        {
                        }
                        try
                        {
                            circuitTemplateDevicesViewSource.Filter -= FilterCircuitTemplateDevices;
                            circuitTemplateDevicesViewSource.Filter += FilterCircuitTemplateDevices;
                        }
                        catch (Exception)
                        {
                        }
                        try
                        {
                            circuitLimitTemplatesViewSource.Filter -= FilterCircuitLimitTemplates;
                            circuitLimitTemplatesViewSource.Filter += FilterCircuitLimitTemplates;
                        }
                        catch (Exception)
                        {
                        }

                        // The assembly parts view keeps the order of the local collection, because
                        // only its sort list is cleared.
                        assemblyPartsTablesViewSource.Source = context.AssemblyPartsTables.Local.ToObservableCollection();
                        assemblyPartsTablesViewSource.SortDescriptions.Clear();

                        // DeviceTables feeds three grids: the main device tables view, this part
                        // device view and the filtered device view further down. Each
                        // CollectionViewSource keeps its own sorting, filter and current item over
                        // the same tracked entities.
                        partDeviceTablesViewSource.Source = context.DeviceTables.Local.ToObservableCollection();
                        partDeviceTablesViewSource.SortDescriptions.Clear();
                        partDeviceTablesViewSource.SortDescriptions.Add(new SortDescription(ResourceLookup.GetString(-2065899727), ListSortDirection.Ascending));

                        try
                        {
                            assemblyPartsTablesViewSource.Filter -= FilterAssemblyParts;
                            assemblyPartsTablesViewSource.Filter += FilterAssemblyParts;
                        }
                        catch (Exception)
                        {
                        }
                        try
                        {
                            partDeviceTablesViewSource.Filter -= FilterPartDevices;
                            partDeviceTablesViewSource.Filter += FilterPartDevices;
                        }
                        catch (Exception)
                        {
                        }
                        // Moving the current row in the part device view runs
                        // RefreshDeviceTypesView.
                        partDeviceTablesViewSource.View.CurrentChanged -= RefreshDeviceTypesView;
                        partDeviceTablesViewSource.View.CurrentChanged += RefreshDeviceTypesView;

                        // The filtered device view gets no sort description, so only the
                        // FilterDevices predicate shapes it.
                        filteredDeviceTablesViewSource.Source = context.DeviceTables.Local.ToObservableCollection();
                        filteredDeviceTablesViewSource.SortDescriptions.Clear();

                        systemsTablesViewSource.Source = context.SystemsTables.Local.ToObservableCollection();
                        systemsTablesViewSource.SortDescriptions.Clear();
                        systemsTablesViewSource.SortDescriptions.Add(new SortDescription(ResourceLookup.GetString(-2065899694), ListSortDirection.Ascending));

                        try
                        {
                            filteredDeviceTablesViewSource.Filter -= FilterDevices;
                            filteredDeviceTablesViewSource.Filter += FilterDevices;
                        }
                        catch (Exception)
                        {
                        }
                        // Changing the current system runs RefreshTemplatesView. The systems view
                        // contains the long.MaxValue row added above whenever that row was
                        // inserted during this call.
                        systemsTablesViewSource.View.CurrentChanged -= RefreshTemplatesView;
                        systemsTablesViewSource.View.CurrentChanged += RefreshTemplatesView;

                        // Each view applies its filter and sort again once every source, sort
                        // list, filter and handler is in place. This way a filter that reads
                        // another view's current item sees the final state.
                        templatesViewSource.View.Refresh();
                        templateDevicesViewSource.View.Refresh();
                        defaultBlockDefinitionsViewSource.View.Refresh();
                        manufacturersViewSource.View.Refresh();
                        categoriesViewSource.View.Refresh();
                        productLinesViewSource.View.Refresh();
                        cablesViewSource.View.Refresh();
                        conduitTablesViewSource.View.Refresh();
                        deviceTypeTemplatesViewSource.View.Refresh();
                        deviceTypeTemplateDevicesViewSource.View.Refresh();
                        deviceTypeTemplateGroupsViewSource.View.Refresh();
                        circuitLimitTemplatesViewSource.View.Refresh();
                        circuitTemplatesViewSource.View.Refresh();
                        circuitTemplateGroupsViewSource.View.Refresh();
                        circuitTemplateDevicesViewSource.View.Refresh();
                        assemblyPartsTablesViewSource.View.Refresh();
                        partDeviceTablesViewSource.View.Refresh();
                        filteredDeviceTablesViewSource.View.Refresh();
                        systemsTablesViewSource.View.Refresh();

                        // The first DeviceTable for which selection.Matches returns true is
                        // selected and scrolled to while the dialog is still open. If none
                        // matches, nothing changes here.
                        DeviceTable currentDeviceTable = context.DeviceTables.Local.FirstOrDefault(selection.Matches);
                        if (currentDeviceTable != null)
                        {
                            DeviceTablesGrid.SelectedItem = currentDeviceTable;
                            DeviceTablesGrid.ScrollIntoView(currentDeviceTable);
                        }

                        // Close is called before the using block ends, so the dialog is gone
                        // before the rows are reselected below.
                        progressDialog.Close();
                    }

                    // For each grid, FirstOrDefault gives the first tracked entity that the
                    // selection's match method accepts, or null when none does. SelectAndScroll
                    // then sets that item, which clears the selection when it is null.
                    SelectAndScroll(GridView1, context.Templates.Local.FirstOrDefault(selection.Matches));
                    SelectAndScroll(GridView2, context.TemplateDevices.Local.FirstOrDefault(selection.Matches));
                    // Three grids show DeviceTables, so each uses its own match method
                    // (MatchesDeviceTable, MatchesPartDeviceTable, MatchesFilteredDeviceTable) to
                    // restore the row that was current in that grid.
                    SelectAndScroll(DeviceTablesGrid, context.DeviceTables.Local.FirstOrDefault(selection.MatchesDeviceTable));
                    SelectAndScroll(CableGrid, context.Cables.Local.FirstOrDefault(selection.Matches));
                    SelectAndScroll(ConduitsGrid, context.ConduitTables.Local.FirstOrDefault(selection.Matches));
                    SelectAndScroll(CategoryGrid, context.Categories.Local.FirstOrDefault(selection.Matches));
                    SelectAndScroll(GridView10, context.LimitTypes.Local.FirstOrDefault(selection.Matches));
                    SelectAndScroll(GridView7, context.Manufacturers.Local.FirstOrDefault(selection.Matches));
                    SelectAndScroll(GridView8, context.ProductLines.Local.FirstOrDefault(selection.Matches));
                    SelectAndScroll(BlockDefinitionGrid, context.DefaultBlockDefinitions.Local.FirstOrDefault(selection.Matches));
                    SelectAndScroll(DeviceTemplateGrid, context.DeviceTypeTemplates.Local.FirstOrDefault(selection.Matches));
                    SelectAndScroll(GridView12, context.DeviceTypeTemplateGroups.Local.FirstOrDefault(selection.Matches));
                    SelectAndScroll(DeviceGrid, context.DeviceTypeTemplateDevices.Local.FirstOrDefault(selection.Matches));
                    SelectAndScroll(CircuitLimitGrid, context.CircuitLimitTemplates.Local.FirstOrDefault(selection.Matches));
                    SelectAndScroll(CircuitGrid, context.CircuitTemplates.Local.FirstOrDefault(selection.Matches));
                    SelectAndScroll(CircuitDeviceGrid, context.CircuitTemplateDevices.Local.FirstOrDefault(selection.Matches));
                    SelectAndScroll(CircuitGroupGrid, context.CircuitTemplateGroups.Local.FirstOrDefault(selection.Matches));
                    // Uses the part-device match method, so this grid restores its own earlier row
                    // rather than the main device grid's row.
                    SelectAndScroll(GridView19, context.DeviceTables.Local.FirstOrDefault(selection.MatchesPartDeviceTable));
                    SelectAndScroll(GridView20, context.AssemblyPartsTables.Local.FirstOrDefault(selection.Matches));
                    SelectAndScroll(GridView21, context.SystemsTables.Local.FirstOrDefault(selection.Matches));
                    // Uses the filtered-device match method for the third DeviceTable grid. A row
                    // that FilterDevices hides may not be selectable, and in that case the grid
                    // keeps no selection.
                    SelectAndScroll(GridView22, context.DeviceTables.Local.FirstOrDefault(selection.MatchesFilteredDeviceTable));
                }
            }
            catch (Exception ex)
            {
                // Every source is set to null, including any set before the failure, so no grid
                // keeps a half-loaded mix of old and new data.
                templatesViewSource.Source = null;
                templateDevicesViewSource.Source = null;
                deviceTablesViewSource.Source = null;
                defaultBlockDefinitionsViewSource.Source = null;
                manufacturersViewSource.Source = null;
                categoriesViewSource.Source = null;
                productLinesViewSource.Source = null;
                cablesViewSource.Source = null;
                conduitTablesViewSource.Source = null;
                limitTypesViewSource.Source = null;
                voltageTypesViewSource.Source = null;
                deviceTypeTemplatesViewSource.Source = null;
                deviceTypeTemplateDevicesViewSource.Source = null;
                deviceTypeTemplateGroupsViewSource.Source = null;
                circuitLimitTemplatesViewSource.Source = null;
                circuitTemplatesViewSource.Source = null;
                circuitTemplateGroupsViewSource.Source = null;
                circuitTemplateDevicesViewSource.Source = null;
                partDeviceTablesViewSource.Source = null;
                assemblyPartsTablesViewSource.Source = null;
                systemsTablesViewSource.Source = null;
                filteredDeviceTablesViewSource.Source = null;
                // ex.ToString() shows the type, message and stack trace of the exception,
                // including any inner exceptions.
                MessageBox.Show(ex.ToString());
            }

            // Static local function, so it captures nothing from LoadMasterData. It only works on
            // the grid and item passed to it.
            static void SelectAndScroll(GridViewDataControl grid, object item)
            {
                grid.SelectedItem = item;
                // The grid is scrolled only when it actually ends up with a selected item, so a
                // null or unaccepted item causes no scroll.
                if (grid.SelectedItem != null)
                {
                    grid.ScrollIntoView(grid.SelectedItem);
                }
            }
        }

        private sealed partial class SelectionContext
        {
            /// <summary>
            /// owner holds the window whose grids were read. Every other field holds one grid's
            /// CurrentItem, taken before the reload and checked by the match methods when rows are
            /// selected again.
            /// </summary>
            public MainWindow owner;
            public Template template;
            public TemplateDevice templateDevice;
            public DeviceTable deviceTable;
            public Cable cable;
            public ConduitTable conduitTable;
            public Category category;
            public LimitType limitType;
            public Manufacturer manufacturer;
            public ProductLine productLine;
            public DefaultBlockDefinition defaultBlock;
            public DeviceTypeTemplate deviceTypeTemplate;
            public DeviceTypeTemplateGroup deviceTypeTemplateGroup;
            public DeviceTypeTemplateDevice deviceTypeTemplateDevice;
            public CircuitLimitTemplate circuitLimitTemplate;
            public CircuitTemplate circuitTemplate;
            public CircuitTemplateDevice circuitTemplateDevice;
            public CircuitTemplateGroup circuitTemplateGroup;
            /// <summary>
            /// partDeviceTable and filteredDeviceTable are kept apart from deviceTable, because
            /// each of the three DeviceTable grids has its own current row.
            /// </summary>
            public DeviceTable partDeviceTable;
            public AssemblyPartsTable assemblyPartsTable;
            public SystemsTable systemsTable;
            public DeviceTable filteredDeviceTable;
        }
    }
}
