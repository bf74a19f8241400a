/*
 * Shows a modal WPF dialog that lists the locked addresses of one circuit, lets the user add
 * address ranges for a limit type or remove rows, and writes all changes in one save. The
 * constructor opens its own working-database context and loads the circuit's addresses through it.
 * Added and removed entities stay pending in that context's change tracker until SaveButton_Click
 * calls SaveChanges, and OnClosed disposes the context. After the database step, the project
 * cache's address sequencer recomputes the circuit's addresses when the cache is initialized.
 * ShowFor is the entry point and reports whether the save got past the database step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using jalnenex.workingdb;
using jalnenex.projectdb;
using zalrora.Helpers;
using AlriMex.Infrastructure.Database;
using SytaRa.DependencyInjection;
using SytaRa.Logging;
using AlriMex.EntityCache.Core;
using Serilog;

namespace zalrora.UI;

public partial class ManageAddressesDialog
{
    private readonly Guid circuitId;
    /// <summary>
    /// One context for the dialog's whole lifetime; the grid rows wrap entities it tracks, so adds
    /// and removes made in the grid become pending inserts and deletes on it.
    /// </summary>
    private readonly WorkingDbModel db;
    /// <summary>
    /// Bound to the address grid in LoadData, so adding or removing items here updates the grid
    /// directly.
    /// </summary>
    private readonly System.Collections.ObjectModel.ObservableCollection<LockedAddressRow> rows =
        new System.Collections.ObjectModel.ObservableCollection<LockedAddressRow>();
    /// <summary>
    /// Set only at the end of SaveButton_Click; ShowFor returns it after the dialog closes.
    /// </summary>
    private bool saved;

    /// <summary>
    /// InitializeComponent must run before LoadData, because LoadData writes to the named controls;
    /// db and circuitId are also assigned before LoadData for the same reason.
    /// </summary>
    private ManageAddressesDialog(Guid circuitId)
    {
        this.InitializeComponent();
        IntPtr owner = WindowHelper.GetOwnerHwnd();
        if (owner != IntPtr.Zero)
            new System.Windows.Interop.WindowInteropHelper(this).Owner = owner;
        base.SourceInitialized += OnSourceInitialized;
        base.Closed += OnClosed;
        this.circuitId = circuitId;
        this.db = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(PathHelper.DefaultWorkingDatabaseName));
        LoadData();
    }

    /// <summary>
    /// Visa dialogen för kretsen och returnera true om ändringarna sparades.
    /// </summary>
    public static bool ShowFor(Guid circuitId)
    {
        // Under automation no window is created and the call reports that nothing was saved.
        if (WindowHelper.SuppressForAutomation)
            return false;
        var dialog = new ManageAddressesDialog(circuitId);
        dialog.ShowDialog();
        return dialog.saved;
    }

    private void LoadData()
    {
        // Read without tracking because it only feeds the title; a null result still lets the
        // dialog open with a notice.
        Circuit circuit = this.db.Circuits.AsNoTracking().FirstOrDefault(c => c.CircuitId == this.circuitId);
        this.circuitTitleText.Text = circuit == null
            ? "(Kretsen finns inte längre.)"
            : $"Krets: {circuit.CircuitName}";

        // Loaded with tracking, unlike the other queries, because these entities are wrapped in
        // rows and later removed through the same context.
        List<LockedAddress> addresses = this.db.LockedAddresses
            .Where(a => a.CircuitId == this.circuitId)
            .Include(a => a.CircuitDevice)
            .ThenInclude(d => d.DeviceTable)
            .ToList();

        List<LimitType> limitTypes = this.db.LimitTypes.AsNoTracking().ToList();

        // Distinct type ids of the circuit's limits, skipping limits without a type.
        List<Guid> circuitTypeIds = this.db.CircuitLimits
            .AsNoTracking()
            .Where(l => l.CircuitId == this.circuitId && l.TypeId != null)
            .Select(l => l.TypeId!.Value)
            .Distinct()
            .ToList();

        IEnumerable<Guid> usedTypeIds = addresses.Where(a => a.TypeId != null).Select(a => a.TypeId!.Value);

        // Typerna i kretsen, eller alla typer om kretsen saknar egna.
        List<LimitType> circuitTypes = limitTypes.Where(l => circuitTypeIds.Contains(l.TypeId)).OrderBy(l => l.TypeName).ToList();
        if (circuitTypes.Count == 0)
            circuitTypes = limitTypes.OrderBy(l => l.TypeName).ToList();
        // The column also lists types used by existing addresses, so a row whose type is not among
        // the circuit's limits still shows its type. Example: circuit limits use type A and an
        // address uses type B; the combo box offers A, the column offers A and B.
        List<LimitType> columnTypes = limitTypes.Where(l => usedTypeIds.Contains(l.TypeId) || circuitTypes.Contains(l)).OrderBy(l => l.TypeName).ToList();
        if (columnTypes.Count == 0)
            columnTypes = circuitTypes;
        this.typeColumn.ItemsSource = columnTypes;

        this.typeComboBox.ItemsSource = circuitTypes;

        // Preselects the first type so Add works without an explicit choice.
        if (circuitTypes.Count > 0)
            this.typeComboBox.SelectedIndex = 0;

        // Rows loaded from the database are not flagged as added, so only rows added in this
        // session count as "added" in the summary.
        foreach (LockedAddress a in addresses.OrderBy(a => a.Address))
            this.rows.Add(new LockedAddressRow(a, this.circuitId));
        this.addressGrid.ItemsSource = this.rows;

        UpdateSummary();
    }

    private void UpdateSummary()
    {
        // Remaining is the total minus marked and added rows. Example: 10 rows, 2 marked, 3 added
        // gives "5 finns kvar".
        int addressAdded = this.rows.Count(r => r.IsAdded);
        int addressRemoved = this.rows.Count(r => r.IsMarkedForRemoval);
        this.summaryText.Text = this.rows.Count == 0
            ? "Inga adresser har lagts till i kretsen."
            : $"{this.rows.Count} adresser i kretsen — {this.rows.Count - addressRemoved - addressAdded} finns kvar, {addressRemoved} ska tas bort, {addressAdded} har lagts till sedan kretsen öppnades.";
    }

    // --- Lägg till ---

    private void AddButton_Click(object sender, RoutedEventArgs e)
    {
        this.addResultText.Visibility = Visibility.Visible;
        // The pattern fails when no type is selected, so addresses are never created without a
        // type.
        if (!(this.typeComboBox.SelectedValue is Guid typeId))
        {
            this.addResultText.Text = "Välj först vilken typ i kretsen som ska få de nya adresserna.";
            return;
        }

        // Parse returns an error message, or null when the two boxes give a valid range in
        // fromAddress and toAddress.
        string text = LockedAddressRanges.Parse(this.fromAddressTextBox.Text, this.toAddressTextBox.Text, out int fromAddress, out int toAddress);
        if (text != null)
        {
            this.addResultText.Text = text;
            return;
        }

        // Only addresses of the chosen type count as existing, so the same number under another
        // type is added, not skipped.
        IEnumerable<int> existingAddresses = this.rows
            .Where(r => r.TypeId == typeId)
            .Select(r => r.Address);
        (List<int> added, List<int> skipped) = LockedAddressRanges.Plan(fromAddress, toAddress, existingAddresses);

        foreach (int num in added)
        {
            // Each new entity gets a fresh Guid, becomes a pending insert in the context, and is
            // flagged as added for the summary.
            var address = new LockedAddress
            {
                Guid = Guid.NewGuid(),
                CircuitId = this.circuitId,
                Address = num,
                TypeId = typeId
            };
            this.db.LockedAddresses.Add(address);
            this.rows.Add(new LockedAddressRow(address, this.circuitId, isAdded: true));
        }

        string typeName = (this.typeComboBox.SelectedItem as LimitType)?.TypeName ?? "(okänd)";
        this.addResultText.Text = (added.Count == 0 ? "Inga nya adresser lades till" : $"Lagt till adress/er {LockedAddressRanges.Describe(added)} för {typeName}")
                        + (skipped.Count == 0 ? "." : $". Hoppade över adresser som redan fanns i kretsen: {LockedAddressRanges.Describe(skipped)}.")
                        + (added.Count == 0 ? "" : " Kryssa i rutan nedanför för att ta bort dem igen.");

        UpdateSummary();
    }

    // --- Ta bort valda ---

    private void RemoveSelectedButton_Click(object sender, RoutedEventArgs e)
    {
        // OfType drops any selected grid item that is not a LockedAddressRow.
        List<LockedAddressRow> selectedRows = this.addressGrid.SelectedItems.OfType<LockedAddressRow>().ToList();
        if (selectedRows.Count == 0)
        {
            WindowHelper.ShowMessageBox("Markera först minst en adress i listan.", "Krets", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        RemoveRows(selectedRows);
    }

    private void RemoveSearchAreaButton_Click(object sender, RoutedEventArgs e)
    {
        // Removes every row flagged as a search area, after a Yes/No confirmation; the wording
        // changes between one row and more.
        List<LockedAddressRow> searchAreaRows = this.rows.Where(r => r.IsSearchArea).ToList();
        if (searchAreaRows.Count == 0)
        {
            WindowHelper.ShowMessageBox("Det finns inget adressområde att ta bort.", "Adressområde", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        string text = searchAreaRows.Count == 1 ? "adressområdet" : "båda adressområdena";
        if (WindowHelper.ShowMessageBox($"Ta bort {searchAreaRows.Count} adress från kretsen, {text}. Filen (.asmkt med tillhörande .mkt) rörs inte förrän kretsen sparas.", "Adressområde", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        RemoveRows(searchAreaRows);
    }

    private void RemoveRows(List<LockedAddressRow> rowsToRemove)
    {
        // Avsluta pågående radredigering innan raderna tas bort.
        this.addressGrid.CommitEdit(DataGridEditingUnit.Row, true);
        foreach (LockedAddressRow row in rowsToRemove)
        {
            // For a row added in this session, the context forgets the pending insert; for a
            // loaded row, it schedules a delete at save.
            this.db.LockedAddresses.Remove(row.Entity);
            this.rows.Remove(row);
        }
        UpdateSummary();
    }

    // --- Spara ---

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        // CommitEdit returns false when the edit cannot be committed; cell and row are both
        // committed, and a failure stops the save before anything is written.
        if (!this.addressGrid.CommitEdit(DataGridEditingUnit.Cell, true) || !this.addressGrid.CommitEdit(DataGridEditingUnit.Row, true))
        {
            WindowHelper.ShowMessageBox("En adressruta innehåller ogiltig text.", "Krets", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Saving is refused while any row is still marked for removal.
        if (this.rows.Any(r => r.IsMarkedForRemoval))
        {
            WindowHelper.ShowMessageBox("Kryssa ur borttagningsrutan för adresserna (eller ångra med \"Återställ markerade\") innan du sparar.", "Krets", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        (int, Guid?)? duplicate = LockedAddressRanges.FirstDuplicate(this.rows.Select(r => (r.Address, r.TypeId)));
        // Duplicates are checked on address and type together, so the message names both.
        if (duplicate != null)
        {
            // The type name is looked up in the grid column's list, which covers every type
            // present in the rows.
            string duplicateTypeName = (this.typeColumn.ItemsSource as IEnumerable<LimitType>)?.FirstOrDefault(t => t.TypeId == duplicate.Value.Item2)?.TypeName ?? "(okänd)";
            WindowHelper.ShowMessageBox($"Adress {duplicate.Value.Item1} för {duplicateTypeName} finns med mer än en gång i listan. Ta bort den dubblerade raden innan du sparar.", "Krets", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            // All pending inserts and deletes go out in one SaveChanges; on an exception the
            // method returns with saved still false and the dialog open.
            if (this.db.ChangeTracker.HasChanges())
                this.db.SaveChanges();
        }
        catch (Exception exception)
        {
            ErrorLogger.LogException(exception, "Det gick inte att spara adresser för kretsen i projektdatabasen. Inga ändringar i kretsen har sparats.");
            WindowHelper.ShowMessageBox("Adresserna kunde inte sparas. Inga ändringar i kretsen har gjorts. Se programlogen för mer information.", "Krets", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        try
        {
            // Runs in its own try block, after the database commit, so a failure here only
            // produces a warning and cannot undo the database save.
            ProjectCache projectCache = ServiceLocator.GetService<ProjectCache>();
            if (projectCache != null && projectCache.IsInitialized)
                projectCache.AddressSequencer.ComputeCircuitAddresses(this.circuitId, this.db);
            else
            {
                Log.Warning("[ComputeCircuitAddresses:dlg] Kretsens adresser kunde inte skrivas till .asmkt/.mkt eftersom projektdatabasen inte är initierad (cachen saknas); kretsen har sparats i databasen.", this.circuitId);
                WindowHelper.ShowMessageBox("Kretsen har sparats i databasen, men adressfilerna (.asmkt / .mkt) kunde inte skrivas eftersom projektdatabasen inte är initierad. Filerna uppdateras vid nästa sparning.", "Krets", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        catch (Exception exception)
        {
            ErrorLogger.LogException(exception, "Kretsen har sparats i databasen, men adressfilerna (.asmkt / .mkt) kunde inte skrivas.");
            WindowHelper.ShowMessageBox("Kretsen har sparats i databasen, men adressfilerna (.asmkt / .mkt) kunde inte skrivas. Filerna uppdateras vid nästa sparning — se programlogen för mer information.", "Krets", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        // Reached whether the address files were written or not, so the caller sees true once the
        // database step succeeded.
        this.saved = true;
        Close();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    // --- Fönsterhantering ---

    private void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e) => this.DragMove();

    private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Escape closes the dialog unless focus is on a plain TextBox inside the grid, as in cell
        // editing, where the key is left to the grid; the type check is exact, so TextBox
        // subclasses do not count.
        if (e.Key != System.Windows.Input.Key.Escape ||
            (System.Windows.Input.Keyboard.FocusedElement as System.Windows.DependencyObject)?.GetType() == typeof(System.Windows.Controls.TextBox) &&
             this.addressGrid.IsKeyboardFocusWithin)
            return;
        // Marked handled so no other element also reacts to this Escape.
        e.Handled = true;
        Close();
    }

    /// <summary>
    /// Runs once the window handle exists, which the minimize change needs.
    /// </summary>
    private void OnSourceInitialized(object sender, EventArgs e) => WindowHelper.DisableMinimize(this);

    /// <summary>
    /// Disposing the context discards any changes that were never saved.
    /// </summary>
    private void OnClosed(object sender, EventArgs e) => this.db.Dispose();
}
