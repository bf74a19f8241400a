/*
 * Adds and deletes rows in the device-configuration lookup grids (cables, block definitions,
 * manufacturers, product lines, categories, limit types, voltage types and template groups)
 * through the entity sets that GetDataContext returns. Each Add handler creates a row with a fresh
 * Guid and empty name, adds it to the set without saving, then selects and scrolls to it so the
 * user can edit it in place. Each Delete handler gathers the grid's selected rows and drops any
 * row that other tracked entities still use. It then asks for confirmation, removes the remaining
 * rows and, in most handlers, calls TrySaveChanges. Every handler returns at once when
 * GetDataContext yields null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using jalnenex.serverdb.Models;

namespace App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Deletes the selected cables that no tracked circuit template refers to by CableId.
    /// Referenced cables are skipped silently, so if 3 are selected and 1 is referenced, only 2 are
    /// removed after Yes.
    /// </summary>
    private void DeleteSelectedCables(object sender, RoutedEventArgs e)
    {
        if (GetDataContext() == null)
        {
            return;
        }

        List<jalnenex.serverdb.Models.Cable> itemsToDelete = new List<jalnenex.serverdb.Models.Cable>();
        foreach (object obj in CableGrid.SelectedItems)
        {
            // The reference check reads CircuitTemplates.Local, so it sees only entities already
            // loaded into the context, not rows that exist only in the database.
            if (obj is jalnenex.serverdb.Models.Cable cable
                && GetDataContext().CircuitTemplates.Local.All(x => x.CableId != cable.CableId))
            {
                itemsToDelete.Add(cable);
            }
        }

        if (itemsToDelete.Any()
            && MessageBox.Show(
                "Are you sure you want to delete this Cable?",
                "Delete Confirmation",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question
            ) == MessageBoxResult.Yes)
        {
            // Changes are saved right after removal, so a Yes answer commits at once.
            GetDataContext().Cables.RemoveRange(itemsToDelete);
            this.TrySaveChanges();
            return;
        }

        // Reached both when every selected cable is referenced (or nothing usable is selected) and
        // when the user answers No.
        MessageBox.Show(
            "Cannot delete a cable that is being referenced by other items in the database.",
            "Delete Confirmation",
            MessageBoxButton.OK,
            MessageBoxImage.Information
        );
    }

    /// <summary>
    /// Deletes selected default block definitions unless a tracked device table uses them. Nothing
    /// is saved here; the removal stays pending in the context.
    /// </summary>
    private void DeleteSelectedBlockDefinitions(object sender, RoutedEventArgs e)
    {
        if (GetDataContext() == null)
        {
            return;
        }

        List<jalnenex.serverdb.Models.DefaultBlockDefinition> itemsToDelete = new List<jalnenex.serverdb.Models.DefaultBlockDefinition>();
        // The raw selection count is kept so the final message can report how many of the selected
        // rows were actually deleted.
        int selectedGrid = BlockDefinitionGrid.SelectedItems.Count;
        foreach (object obj in BlockDefinitionGrid.SelectedItems)
        {
            if ((obj is jalnenex.serverdb.Models.DefaultBlockDefinition defaultBlockDefinition))
            {
                itemsToDelete.Add(defaultBlockDefinition);
            }
        }

        // Each Except pass builds probe definitions holding only a BlockName such as
        // "Sensors,False" for category "Sensors". Whether a selected definition is removed from
        // the list depends on how DefaultBlockDefinition compares for equality, because the probes
        // are new instances.
        itemsToDelete = itemsToDelete
            .Except(GetDataContext().DeviceTables.Local
                .GroupBy(x => x.Category)
                .Select(x => new DefaultBlockDefinition { BlockName = $"{x.Key},False" })).ToList();

        // Product line names are matched with the same ",False" suffix as categories.
        itemsToDelete = itemsToDelete
            .Except(GetDataContext().DeviceTables.Local
                .GroupBy(x => x.ProductLine)
                .Select(x => new DefaultBlockDefinition { BlockName = $"{x.Key},False" })).ToList();

        // Voltage type ids use a ",True" suffix, so a definition named "X,False" is not excluded
        // by voltage type X.
        itemsToDelete = itemsToDelete
            .Except(GetDataContext().DeviceTables.Local
                .GroupBy(x => x.VoltageTypeId)
                .Select(x => new DefaultBlockDefinition { BlockName = $"{x.Key},True" })).ToList();

        if (itemsToDelete.Any()
            && MessageBox.Show(
                @"Are you sure you want to delete this Block Definition?",
                @"Delete Confirmation",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question
            ) == MessageBoxResult.Yes)
        {
            // ConfirmClose runs after the Yes answer, and a Cancel result abandons the delete with
            // no removal and no message.
            MessageBoxResult closeAnswer = this.ConfirmClose();
            if (closeAnswer == MessageBoxResult.Cancel)
            {
                return;
            }

            // When IsReadOnly is true the removal is skipped, but the count message below still
            // reports the items as deleted.
            if (IsReadOnly == false)
            {
                GetDataContext().DefaultBlockDefinitions.RemoveRange(itemsToDelete);
            }

            // With 3 rows selected and 1 excluded by the Except passes, this reads "2 of 3
            // selected block definitions were deleted."
            MessageBox.Show($"{itemsToDelete.Count} of {selectedGrid} selected block definitions were deleted.", @"Delete Confirmation", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        else
        {
            // Shown when no definition survives the filters and also when the user answers No.
            MessageBox.Show(
                "Cannot delete a device that is being references by other items in the master template.",
                "Delete Confirmation",
                MessageBoxButton.OK,
                MessageBoxImage.Information
            );
        }
    }

    /// <summary>
    /// Creates a manufacturer with a new Guid and empty name; it is only tracked until a later save
    /// writes it.
    /// </summary>
    private void AddManufacturer(object sender, RoutedEventArgs e)
    {
        if (GetDataContext() == null)
        {
            return;
        }

        jalnenex.serverdb.Models.Manufacturer newRow = new jalnenex.serverdb.Models.Manufacturer
        {
            ManufacturerGuid = Guid.NewGuid(),
            ManufacturerName = string.Empty
        };

        GetDataContext().Manufacturers.Add(newRow);
        GridView7.SelectedItem = newRow;
        GridView7.ScrollIntoView(newRow);
    }

    /// <summary>
    /// Deletes selected manufacturers for which GetConfiguration().CanDelete returns true; the
    /// others are left in place without a separate notice.
    /// </summary>
    private void DeleteSelectedManufacturers(object sender, RoutedEventArgs e)
    {
        if (GetDataContext() == null)
        {
            return;
        }

        List<jalnenex.serverdb.Models.Manufacturer> itemsToDelete = new List<jalnenex.serverdb.Models.Manufacturer>();
        foreach (object obj in GridView7.SelectedItems)
        {
            if ((obj is jalnenex.serverdb.Models.Manufacturer manufacturer
                && GetConfiguration().CanDelete(manufacturer)))
            {
                itemsToDelete.Add(manufacturer);
            }
        }

        if (itemsToDelete.Any()
            && MessageBox.Show(
                "Are you sure you want to delete this Manufacturer?",
                "Delete Confirmation",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question
            ) == MessageBoxResult.Yes)
        {
            GetDataContext().Manufacturers.RemoveRange(itemsToDelete);
            this.TrySaveChanges();
            return;
        }

        MessageBox.Show(
            "Cannot delete a device that is being references by other items in the database.",
            "Delete Confirmation",
            MessageBoxButton.OK,
            MessageBoxImage.Information
        );
    }

    /// <summary>
    /// Adds an empty product line with a fresh Guid to the set and focuses it in GridView8 for
    /// editing.
    /// </summary>
    private void AddProductLine(object sender, RoutedEventArgs e)
    {
        if (GetDataContext() == null)
        {
            return;
        }

        jalnenex.serverdb.Models.ProductLine newRow = new jalnenex.serverdb.Models.ProductLine
        {
            ProductLineGuid = Guid.NewGuid(),
            ProductLineName = string.Empty
        };

        GetDataContext().ProductLines.Add(newRow);
        GridView8.SelectedItem = newRow;
        GridView8.ScrollIntoView(newRow);
    }

    /// <summary>
    /// Deletes selected product lines that no tracked device table references by ProductLineGuid,
    /// then saves.
    /// </summary>
    private void DeleteSelectedProductLines(object sender, RoutedEventArgs e)
    {
        if (GetDataContext() == null)
        {
            return;
        }

        List<jalnenex.serverdb.Models.ProductLine> itemsToDelete = new List<jalnenex.serverdb.Models.ProductLine>();
        foreach (object obj in GridView8.SelectedItems)
        {
            if ((obj is jalnenex.serverdb.Models.ProductLine productLine
                && GetDataContext().DeviceTables.Local.All(x => x.ProductLineGuid != productLine.ProductLineGuid)))
            {
                itemsToDelete.Add(productLine);
            }
        }

        if (itemsToDelete.Any()
            && MessageBox.Show(
                "Are you sure you want to delete this Product Line?",
                "Delete Confirmation",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question
            ) == MessageBoxResult.Yes)
        {
            GetDataContext().ProductLines.RemoveRange(itemsToDelete);
            this.TrySaveChanges();
            return;
        }

        MessageBox.Show(
            "Cannot delete a device that is being references by other items in the database.",
            "Delete Confirmation",
            MessageBoxButton.OK,
            MessageBoxImage.Information
        );
    }

    /// <summary>
    /// Adds an empty category with a fresh Guid and focuses it in CategoryGrid.
    /// </summary>
    private void AddCategory(object sender, RoutedEventArgs e)
    {
        if (GetDataContext() == null)
        {
            return;
        }

        jalnenex.serverdb.Models.Category newRow = new jalnenex.serverdb.Models.Category
        {
            CategoryGuid = Guid.NewGuid(),
            CategoryName = string.Empty
        };

        GetDataContext().Categories.Add(newRow);
        CategoryGrid.SelectedItem = newRow;
        CategoryGrid.ScrollIntoView(newRow);
    }

    /// <summary>
    /// Deletes selected categories whose CategoryGuid no tracked device table uses; the Any(...) ==
    /// false test means the same as All with inequality.
    /// </summary>
    private void DeleteSelectedCategories(object sender, RoutedEventArgs e)
    {
        if (GetDataContext() == null)
        {
            return;
        }

        List<jalnenex.serverdb.Models.Category> itemsToDelete = new List<jalnenex.serverdb.Models.Category>();
        foreach (object obj in CategoryGrid.SelectedItems)
        {
            if (obj is jalnenex.serverdb.Models.Category category
                && GetDataContext().DeviceTables.Local.Any(x => x.CategoryGuid == category.CategoryGuid) == false)
            {
                itemsToDelete.Add(category);
            }
        }

        if (itemsToDelete.Any()
            && MessageBox.Show(
                "Are you sure you want to delete this Category?",
                "Delete Confirmation",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question
            ) == MessageBoxResult.Yes)
        {
            GetDataContext().Categories.RemoveRange(itemsToDelete);
            this.TrySaveChanges();
            return;
        }

        MessageBox.Show(
            "Cannot delete a device that is being references by other items in the database.",
            "Delete Confirmation",
            MessageBoxButton.OK,
            MessageBoxImage.Information
        );
    }

    /// <summary>
    /// New limit types start with both even and odd addresses enabled, addressing from 1, and the
    /// "Numbered" address format.
    /// </summary>
    private void AddLimitType(object sender, RoutedEventArgs e)
    {
        if (GetDataContext() == null)
        {
            return;
        }

        jalnenex.serverdb.Models.LimitType newRow = new jalnenex.serverdb.Models.LimitType
        {
            TypeId = Guid.NewGuid(),
            TypeName = string.Empty,
            AddressEven = true,
            AddressOdd = true,
            AddressStart = 1,
            AddressFormat = @"Numbered"
        };

        GetDataContext().LimitTypes.Add(newRow);
        GridView10.SelectedItem = newRow;
        GridView10.ScrollIntoView(newRow);
    }

    /// <summary>
    /// A limit type is deletable only when neither tracked circuit limit templates nor tracked
    /// device type templates use its TypeId; both checks must pass.
    /// </summary>
    private void DeleteSelectedLimitTypes(object sender, RoutedEventArgs e)
    {
        if (GetDataContext() == null)
        {
            return;
        }

        List<jalnenex.serverdb.Models.LimitType> itemsToDelete = new List<jalnenex.serverdb.Models.LimitType>();
        foreach (object obj in GridView10.SelectedItems)
        {
            if (obj is jalnenex.serverdb.Models.LimitType limitType
                && GetDataContext().CircuitLimitTemplates.Local.All(x => x.TypeId != limitType.TypeId)
                && GetDataContext().DeviceTypeTemplates.Local.All(x => x.TypeId != limitType.TypeId))
            {
                itemsToDelete.Add(limitType);
            }
        }

        if (itemsToDelete.Any()
            && MessageBox.Show(
                "Are you sure you want to delete this Limit Type?",
                "Delete Confirmation",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question
            ) == MessageBoxResult.Yes)
        {
            GetDataContext().LimitTypes.RemoveRange(itemsToDelete);
            TrySaveChanges();
            return;
        }

        MessageBox.Show(
            "Cannot delete a device that is being references by other items in the database.",
            "Delete Confirmation",
            MessageBoxButton.OK,
            MessageBoxImage.Information
        );
    }

    /// <summary>
    /// Deletes selected voltage types that no tracked device type template references by
    /// VoltageTypeGuid, then saves.
    /// </summary>
    private void DeleteSelectedVoltageTypes(object sender, RoutedEventArgs e)
    {
        if (GetDataContext() == null)
        {
            return;
        }

        List<jalnenex.serverdb.Models.VoltageType> itemsToDelete = new List<jalnenex.serverdb.Models.VoltageType>();
        foreach (object obj in GridView11.SelectedItems)
        {
            if (obj is jalnenex.serverdb.Models.VoltageType voltage
                && GetDataContext().DeviceTypeTemplates.Local.All(x => x.VoltageTypeGuid != voltage.VoltageTypeGuid))
            {
                itemsToDelete.Add(voltage);
            }
        }

        if (itemsToDelete.Any()
            && MessageBox.Show(
                "Are you sure you want to delete this Voltage Type?",
                "Delete Confirmation",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question
            ) == MessageBoxResult.Yes)
        {
            GetDataContext().VoltageTypes.RemoveRange(itemsToDelete);
            TrySaveChanges();
            return;
        }

        MessageBox.Show(
            "Cannot delete a device that is being references by other items in the database.",
            "Delete Confirmation",
            MessageBoxButton.OK,
            MessageBoxImage.Information
        );
    }

    /// <summary>
    /// The display text lives in VoltageType1, which starts empty alongside a new VoltageTypeGuid.
    /// </summary>
    private void AddVoltageType(object sender, RoutedEventArgs e)
    {
        if (GetDataContext() == null)
        {
            return;
        }

        jalnenex.serverdb.Models.VoltageType newRow = new jalnenex.serverdb.Models.VoltageType
        {
            VoltageTypeGuid = Guid.NewGuid(),
            VoltageType1 = string.Empty
        };

        GetDataContext().VoltageTypes.Add(newRow);
        GridView11.SelectedItem = newRow;
        GridView11.ScrollIntoView(newRow);
    }

    /// <summary>
    /// New template groups start with SingleSelectionOnly set to true and an empty name.
    /// </summary>
    private void AddTemplateGroup(object sender, RoutedEventArgs e)
    {
        if (GetDataContext() == null)
        {
            return;
        }

        jalnenex.serverdb.Models.DeviceTypeTemplateGroup newRow = new jalnenex.serverdb.Models.DeviceTypeTemplateGroup
        {
            TemplateName = string.Empty,
            DeviceTypeTemplateGroupId = Guid.NewGuid(),
            SingleSelectionOnly = true
        };

        GetDataContext().DeviceTypeTemplateGroups.Add(newRow);
        GridView12.SelectedItem = newRow;
        GridView12.ScrollIntoView(newRow);
    }

    /// <summary>
    /// Commits any pending grid edits first, then passes the selected template groups to the
    /// configuration's GetChildrenItems and moves the selection to the first item returned.
    /// </summary>
    private void SelectTemplateGroups(object sender, RoutedEventArgs e)
    {
        this.CommitAllEdits();
        if (GetDataContext() == null)
        {
            return;
        }

        List<DeviceTypeTemplateGroup> itemsToDelete = new List<DeviceTypeTemplateGroup>();
        foreach (object obj in GridView12.SelectedItems)
        {
            if (obj is not DeviceTypeTemplateGroup deviceTypeTemplateGroup)
            {
                continue;
            }

            itemsToDelete.Add(deviceTypeTemplateGroup);
        }

        // Returning on an empty selection keeps GetChildrenItems and the First() calls below from
        // running with no groups.
        if (itemsToDelete.Any() == false)
        {
            return;
        }

        List<DeviceTypeTemplateGroup> childrenToDelete = this.GetConfiguration().GetChildrenItems(itemsToDelete);
        // The CollectionViewSource is found through a resource key that ResourceLookup supplies;
        // refreshing its view re-runs its sorting and filtering after the selection moves.
        CollectionViewSource deviceTypeTemplateGroupViewSource = (CollectionViewSource)this.FindResource(ResourceLookup.GetString(-2065900190));
        GridView12.SelectedItem = childrenToDelete.First();
        GridView12.ScrollIntoView(childrenToDelete.First());
        deviceTypeTemplateGroupViewSource.View.Refresh();
    }

    /// <summary>
    /// Deletes selected template groups together with the device type templates each group holds.
    /// No reference check is made, so any selected group can be removed.
    /// </summary>
    private void DeleteSelectedTemplateGroups(object sender, RoutedEventArgs e)
    {
        if (GetDataContext() == null)
        {
            return;
        }

        List<DeviceTypeTemplateGroup> itemsToDelete = new List<DeviceTypeTemplateGroup>();
        List<DeviceTypeTemplate> templatesToDelete = new List<DeviceTypeTemplate>();
        foreach (object obj in GridView12.SelectedItems)
        {
            DeviceTypeTemplateGroup? deviceTypeTemplateGroup = obj as DeviceTypeTemplateGroup;
            // The null-conditional check covers both a non-group selection item and a group whose
            // DeviceTypeTemplates collection is null.
            if (deviceTypeTemplateGroup?.DeviceTypeTemplates != null)
            {
                // ToList copies the templates so the later removal does not change the collection
                // while it is being read.
                templatesToDelete.AddRange(deviceTypeTemplateGroup.DeviceTypeTemplates.ToList());
            }

            if (deviceTypeTemplateGroup != null)
            {
                itemsToDelete.Add(deviceTypeTemplateGroup);
            }
        }

        if (itemsToDelete.Any()
            && MessageBox.Show(
                "Are you sure you want to delete this Template Group?",
                "Delete Confirmation",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question
            ) == MessageBoxResult.Yes)
        {
            try
            {
                GetDataContext().DeviceTypeTemplateGroups.RemoveRange(itemsToDelete);
                if (templatesToDelete.Any())
                {
                    GetDataContext().DeviceTypeTemplates.RemoveRange(templatesToDelete);
                }

                // After the removals, any tracked template whose DeviceTypeTemplateGroupId is null
                // is also removed, including ones outside the selected groups.
                List<DeviceTypeTemplate> orphanedTemplates = GetDataContext().DeviceTypeTemplates.Local
                    .Where(x => x.DeviceTypeTemplateGroupId == null)
                    .ToList();
                if (orphanedTemplates.Any())
                {
                    GetDataContext().DeviceTypeTemplates.RemoveRange(orphanedTemplates);
                }

                // Removal and saving run inside a try with an empty catch, so an exception ends
                // the delete without any message to the user.
                this.TrySaveChanges();
            }
            catch
            {
            }
        }
    }
}
