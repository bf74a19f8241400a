/*
 * Edits named properties for a set of selected drawing entities, backed by the
 * EntityPropertiesTables rows of the working database. On Loaded it fills the list from
 * DevicePropertiesClass.Instance with one entry per distinct property name in the table. When
 * PopulateValuesFromSelection is set, it also fills values from the selected handles and shows
 * "<multiple>" where they disagree, then snapshots every entry. On Save it tidies and prunes the
 * list, then for each changed entry updates matching rows per selected handle or queues new ones,
 * optionally adding a numeric suffix to clashing "Device Name" values. It then saves and closes
 * Host with a true DialogResult. The static RefreshAllLabels flag is reset by the constructor and
 * raised when a "Device Name" row changes.
 */
#pragma warning disable CS8600, CS8601, CS8602, CS8603, CS8618, CS8625
using jalnenex.Data;
using jalnenex.projectdb;
using jalnenex.workingdb;
using zalrora.Helpers;
using zalrora.Settings;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Telerik.Windows.Controls;


namespace zalrora.UI

{
    public partial class DeviceProperties : UserControl
    {
        /// <summary>
        /// Window hosting this control; the Cancel and Save handlers set its DialogResult and
        /// dereference it without a null check.
        /// </summary>
        RadWindow? _host;
        List<string>? _selectedDevices;
        Guid _dwgGuid;
        static DeviceProperties? me;

        /// <summary>
        /// Defaults to false; Loaded copies it from the current project settings and Save writes it
        /// back there.
        /// </summary>
        public static readonly DependencyProperty IncrementDeviceNamesProperty = DependencyProperty.Register("IncrementDeviceNames", typeof(bool), typeof(DeviceProperties), new PropertyMetadata(false));
        /// <summary>
        /// Null until Loaded assigns DevicePropertiesClass.Instance outside design mode; Unloaded,
        /// Save, Add and Clear all dereference it.
        /// </summary>
        public static readonly DependencyProperty DevicePropsProperty = DependencyProperty.Register("DeviceProps", typeof(DevicePropertiesClass), typeof(DeviceProperties), new PropertyMetadata(null));
        public static readonly DependencyProperty CircuitSettingsProperty = DependencyProperty.Register("CircuitSettings", typeof(ProjectSettings), typeof(DeviceProperties), new PropertyMetadata(null));


        // Using a DependencyProperty as the backing store for AlternativeBrush.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty AlternativeBrushProperty =
            DependencyProperty.Register("AlternativeBrush", typeof(SolidColorBrush), typeof(DeviceProperties), new PropertyMetadata(null));

        public RadWindow Host
        {
            get { return _host; }
            set { _host = value; }
        }

        /// <summary>
        /// Entity handles of the selection; Loaded and Save match them against EntityHandle, and
        /// Unloaded compares them with DevicePropertyId.
        /// </summary>
        public List<string> SelectedDevices
        {
            get { return _selectedDevices; }
            set { _selectedDevices = value; }
        }

        /// <summary>
        /// Drawing id that limits the rows read on Loaded and matched on Save, and that is stamped
        /// on every newly created row.
        /// </summary>
        public Guid DwgGuid
        {
            get { return _dwgGuid; }
            set { _dwgGuid = value; }
        }

        /// <summary>
        /// The palette preset is loaded and every brush is built before InitializeComponent, so the
        /// brushes already hold palette colours when the markup is created.
        /// </summary>
        public DeviceProperties()
        {
            GreenPalette.LoadPreset(GreenPalette.ColorVariation.Dark);

            MarkerBrush = new SolidColorBrush(GreenPalette.Palette.MarkerColor);
            PrimaryBrush = new SolidColorBrush(GreenPalette.Palette.PrimaryColor);
            MainBrush = new SolidColorBrush(GreenPalette.Palette.MainColor);
            StrongBrush = new SolidColorBrush(GreenPalette.Palette.StrongColor);
            AccentLowBrush = new SolidColorBrush(GreenPalette.Palette.AccentLowColor);
            AccentHighBrush = new SolidColorBrush(GreenPalette.Palette.AccentHighColor);
            SelectedBrush = new SolidColorBrush(GreenPalette.Palette.SelectedColor);
            AlternativeBrush = new SolidColorBrush(GreenPalette.Palette.AlternativeColor);


            this.InitializeComponent();
            this.Loaded += DeviceProperties_Loaded;
            this.Unloaded += DeviceProperties_Unloaded;
            // RefreshAllLabels is static, so constructing any instance clears the flag for all of
            // them.
            RefreshAllLabels = false;
        }


        /// <summary>
        /// Blanks the value of each entry whose DevicePropertyId is in SelectedDevices, so those
        /// values are not carried into the next use of the same list object.
        /// </summary>
        void DeviceProperties_Unloaded(object sender, RoutedEventArgs e)
        {
            foreach (var dp in DeviceProps.DeviceProperties.Where(x => SelectedDevices.Contains(x.DevicePropertyId)))
            {
                dp.PropertyValue = string.Empty;
            }
        }

        static DeviceProperties? GetMe()
        {
            return me;
        }
        static void SetMe(DeviceProperties? newMe)
        {
            me = newMe;
        }



        public bool IncrementDeviceNames
        {
            get { return (bool)GetValue(IncrementDeviceNamesProperty); }
            set { SetValue(IncrementDeviceNamesProperty, value); }
        }

        public DevicePropertiesClass DeviceProps
        {
            get { return (DevicePropertiesClass)GetValue(DevicePropsProperty); }
            set { SetValue(DevicePropsProperty, value); }
        }

        public ProjectSettings CircuitSettings
        {
            get { return (ProjectSettings)GetValue(CircuitSettingsProperty); }
            set { SetValue(CircuitSettingsProperty, value); }
        }


        /// <summary>
        /// Like the other brush properties, filled from GreenPalette in the constructor and left
        /// null by the registration default.
        /// </summary>
        public SolidColorBrush AlternativeBrush
        {
            get { return (SolidColorBrush)GetValue(AlternativeBrushProperty); }
            set { SetValue(AlternativeBrushProperty, value); }
        }

        // Using a DependencyProperty as the backing store for SelectedBrush.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty SelectedBrushProperty =
            DependencyProperty.Register("SelectedBrush", typeof(SolidColorBrush), typeof(DeviceProperties), new PropertyMetadata(null));

        public SolidColorBrush SelectedBrush
        {
            get { return (SolidColorBrush)GetValue(SelectedBrushProperty); }
            set { SetValue(SelectedBrushProperty, value); }
        }

        /// <summary>
        /// Builds the editable list: first it adds missing property names, then it optionally loads
        /// values for the selection, then it snapshots every entry so Save can skip untouched ones.
        /// </summary>
        void DeviceProperties_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // In the designer nothing is read and DeviceProps stays null.
                if (!DesignerProperties.GetIsInDesignMode(this))
                {
                    DeviceProps = DevicePropertiesClass.Instance;

                    IncrementDeviceNames = SettingsHelper.CurrentProjectSettings.IncrementDeviceNames;


                    // The context is opened for each load on the default working database and is
                    // disposed at the end of the using block.
                    using (WorkingDbModel WorkingDb = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(AlriMex.Infrastructure.Database.PathHelper.DefaultWorkingDatabaseName)))
                    {
                        DatabaseTimeoutConfig.SetContextTimeout(WorkingDb, TimeoutType.AfterCommit);
                        // Groups rows from every drawing by name and keeps the IsAttribute flag of
                        // whichever row the group yields first. Rows ("Room", true), ("Room",
                        // false) and ("Tag", false) give two tuples, one for Room and one for Tag.
                        List<Tuple<string, bool>> SortedPropList = WorkingDb.EntityPropertiesTables.GroupBy(x => x.EntityPropertyName).Select(g => new Tuple<string, bool>(g.Key, g.First().IsAttribute)).ToList();
                        
                        
                        foreach (Tuple<string, bool> entityProperty in SortedPropList)
                        {
                            // Names already present as a Description are skipped, compared
                            // case-insensitively, so entries that already exist keep their
                            // settings. DisplayOrder is read before the Add, so with 5 entries the
                            // new one gets 6.
                            if (DeviceProps.DeviceProperties.All(dp => !string.Equals(dp.Description, entityProperty.Item1, StringComparison.OrdinalIgnoreCase)))
                            {
                                DeviceProps.DeviceProperties.Add(new DevicePropertyClass() { Description = entityProperty.Item1,
                                    PropertyName = entityProperty.Item1,
                                    IsVisible = entityProperty.Item2,
                                    PropertyValue = string.Empty,
                                    DisplayOrder = (DeviceProps.DeviceProperties.Count) + 1
                                });
                            }
                        }

                        // Every value is blanked first, so a property that none of the selected
                        // handles carries shows empty rather than a stale value.
                        if (PopulateValuesFromSelection)
                        {
                            foreach (DevicePropertyClass changedProperty in DeviceProps.DeviceProperties)
                            {
                                changedProperty.PropertyValue = string.Empty;
                            }
                            // Only the DrawingId filter is sent to the database; after ToList the
                            // handle filter and grouping by property name run in memory.
                            IEnumerable<IGrouping<string, EntityPropertiesTable>> SelectedProps = WorkingDb.EntityPropertiesTables.Where(x => x.DrawingId == DwgGuid).ToList().Where(x => SelectedDevices.Contains(x.EntityHandle)).GroupBy(X => X.EntityPropertyName);
                            foreach (IGrouping<string, EntityPropertiesTable> SelectedProperty in SelectedProps)
                            {
                                // Matches on PropertyName with an exact, case-sensitive
                                // comparison, unlike the case-insensitive Description check above.
                                DevicePropertyClass? PropertySearch = DeviceProps.DeviceProperties.FirstOrDefault(x => x.PropertyName == SelectedProperty.Key);
                                if (PropertySearch != null)
                                {
                                    // Values "A" and "A" give "A", while "A" and "B" give
                                    // "<multiple>". Save treats "<multiple>" as "leave each row's
                                    // own value".
                                    PropertySearch.PropertyValue = SelectedProperty.GroupBy(x => x.EntityPropertyValue).Count() > 1 ? "<multiple>" : SelectedProperty.First().EntityPropertyValue;
                                    // IsVisible and DisplayOrder are replaced only when all rows
                                    // agree. A LabelOrder that is null on every row forms one
                                    // group and becomes 0.
                                    PropertySearch.IsVisible = SelectedProperty.GroupBy(x => x.IsAttribute).Count() > 1 ? PropertySearch.IsVisible : SelectedProperty.First().IsAttribute;
                                    PropertySearch.DisplayOrder = SelectedProperty.GroupBy(x => x.LabelOrder).Count() > 1 ? PropertySearch.DisplayOrder : SelectedProperty.First().LabelOrder.GetValueOrDefault();
                                }
                            }

                        }

                        foreach (DevicePropertyClass changedProperty in DeviceProps.DeviceProperties)
                        {
                            // Records the loaded state; Save skips any entry whose
                            // IsUnchangedSinceLoad is true.
                            changedProperty.SnapshotLoadedState();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }


        #region Brush properties

        // Using a DependencyProperty as the backing store for AccentHighBrush.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty AccentHighBrushProperty =
            DependencyProperty.Register("AccentHighBrush", typeof(SolidColorBrush), typeof(DeviceProperties), new PropertyMetadata(null));

        public SolidColorBrush AccentHighBrush
        {
            get { return (SolidColorBrush)GetValue(AccentHighBrushProperty); }
            set { SetValue(AccentHighBrushProperty, value); }
        }

        // Using a DependencyProperty as the backing store for AccentLowBrush.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty AccentLowBrushProperty =
            DependencyProperty.Register("AccentLowBrush", typeof(SolidColorBrush), typeof(DeviceProperties), new PropertyMetadata(null));

        public SolidColorBrush AccentLowBrush
        {
            get { return (SolidColorBrush)GetValue(AccentLowBrushProperty); }
            set { SetValue(AccentLowBrushProperty, value); }
        }

        // Using a DependencyProperty as the backing store for MarkerBrush.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty MarkerBrushProperty =
            DependencyProperty.Register("MarkerBrush", typeof(SolidColorBrush), typeof(DeviceProperties), new PropertyMetadata(null));

        public SolidColorBrush MarkerBrush
        {
            get { return (SolidColorBrush)GetValue(MarkerBrushProperty); }
            set { SetValue(MarkerBrushProperty, value); }
        }

        // Using a DependencyProperty as the backing store for MainBrush.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty MainBrushProperty =
            DependencyProperty.Register("MainBrush", typeof(SolidColorBrush), typeof(DeviceProperties), new PropertyMetadata(null));

        public SolidColorBrush MainBrush
        {
            get { return (SolidColorBrush)GetValue(MainBrushProperty); }
            set { SetValue(MainBrushProperty, value); }
        }

        // Using a DependencyProperty as the backing store for PrimaryBrush.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty PrimaryBrushProperty =
            DependencyProperty.Register("PrimaryBrush", typeof(SolidColorBrush), typeof(DeviceProperties), new PropertyMetadata(null));

        public SolidColorBrush PrimaryBrush
        {
            get { return (SolidColorBrush)GetValue(PrimaryBrushProperty); }
            set { SetValue(PrimaryBrushProperty, value); }
        }

        // Using a DependencyProperty as the backing store for StrongBrush.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty StrongBrushProperty =
            DependencyProperty.Register("StrongBrush", typeof(SolidColorBrush), typeof(DeviceProperties), new PropertyMetadata(null));



        public SolidColorBrush StrongBrush
        {
            get { return (SolidColorBrush)GetValue(StrongBrushProperty); }
            set { SetValue(StrongBrushProperty, value); }
        }

        #endregion

        /// <summary>
        /// Closes with a false result and writes nothing to the database.
        /// </summary>
        void rbCancel_Click(object sender, RoutedEventArgs e)
        {
            Host.DialogResult = false;
        }



        /// <summary>
        /// Runs in two stages: first it normalises and prunes the in-memory list, then it writes
        /// each changed entry to every selected handle. An exception at any point shows a message
        /// box and leaves the window open, because Close is never reached.
        /// </summary>
        void rbSave_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                zalrora.Settings.SettingsHelper.CurrentProjectSettings.IncrementDeviceNames = IncrementDeviceNames;

                if (DeviceProps.DeviceProperties.Any())
                {
                    List<DevicePropertyClass> deleteItems = new List<DevicePropertyClass>();

                    foreach (DevicePropertyClass dp in DeviceProps.DeviceProperties)
                    {
                        // Null values become empty strings, so the later string comparisons and
                        // IsNullOrEmpty checks treat null and empty alike.
                        if (dp.PropertyValue == null)
                        {
                            dp.PropertyValue = string.Empty;
                        }

                        // For editable rows PropertyName is forced to follow Description, so
                        // renaming a row changes the property name written to the database.
                        if(dp.IsDescriptionReadOnly == false)
                        {
                            //in case this wasn't preloaded
                            if (string.IsNullOrEmpty(dp.PropertyName))
                            {
                                dp.PropertyName = dp.Description;
                            }

                            if (dp.Description != dp.PropertyName)
                            {
                                dp.PropertyName = dp.Description;
                            }

                            // Each editable row sharing a Description with another row is marked,
                            // compared case-insensitively. Two editable rows "Room" and "room"
                            // therefore both get removed. A read-only row that clashes stays,
                            // because the read-only branch does no such check.
                            if (DeviceProps.DeviceProperties.Any(d => string.Equals(d.Description, dp.Description, StringComparison.OrdinalIgnoreCase)
                                && !ReferenceEquals(d, dp)))
                            {
                                deleteItems.Add(dp);
                            }
                            
                            // A row added through Add that still has no value is dropped. A row
                            // can be marked twice; the second Remove simply finds nothing.
                            if (dp.ValidateOnClose && string.IsNullOrEmpty(dp.PropertyValue))
                            {
                                deleteItems.Add(dp);
                            }
                            else
                            {
                                dp.ValidateOnClose = false;
                            }
                        }

                        else
                        {
                            // Read-only rows get any edited Description reset to FixedDescription.
                            if (dp.Description != dp.FixedDescription)
                            {
                                dp.Description = dp.FixedDescription;
                            }
                        }
                    }

                    // Removal happens after the loop because changing the list during the foreach
                    // would throw.
                    foreach (DevicePropertyClass dp in deleteItems)
                    {
                        DeviceProps.DeviceProperties.Remove(dp);
                    }
                }

                // Get values from the property rows, if checked apply them to selected rows
                using (WorkingDbModel WorkingDb = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(AlriMex.Infrastructure.Database.PathHelper.DefaultWorkingDatabaseName)))
                {
                    DatabaseTimeoutConfig.SetContextTimeout(WorkingDb, TimeoutType.AfterCommit);
                    // Loads every row from all drawings into Local. The lookups below run against
                    // that set, so the "Device Name" uniqueness check spans every drawing.
                    WorkingDb.EntityPropertiesTables.Load();

                    // New rows are collected here and added only after all entries are processed;
                    // the increment checks also read this list.
                    List<EntityPropertiesTable> NewAll_EntityPropertiesTableRecords = new List<EntityPropertiesTable>();
                    foreach (DevicePropertyClass item in DeviceProps.DeviceProperties)
                    {
                        if (item.IsUnchangedSinceLoad == true)
                        {
                            continue;
                        }
                        // The typed value is kept because suffixing changes item.PropertyValue per
                        // handle. It is restored after the handle loop, so the list shows what was
                        // typed.
                        string? SaveValueString = item.PropertyValue;

                        // For each handle, the existing rows for this property are updated; if
                        // there are none, a new row is queued.
                        foreach (string devicehandle in SelectedDevices)
                        {
                            // The local set was loaded without a drawing filter, so the rows for
                            // this handle and property are matched on DwgGuid too, the drawing id
                            // that new rows are tagged with.
                            if (WorkingDb.EntityPropertiesTables.Local.Any(x => x.EntityHandle == devicehandle && x.DrawingId == DwgGuid && x.EntityPropertyName == item.PropertyName))
                            {
                                foreach (EntityPropertiesTable cell in WorkingDb.EntityPropertiesTables.Local.Where(x => x.EntityHandle == devicehandle && x.DrawingId == DwgGuid && x.EntityPropertyName == item.PropertyName))
                                {
                                    // "Device Name" is handled specially only when the value or
                                    // its visibility differs from the stored cell.
                                    if ((cell.EntityPropertyValue != item.PropertyValue || cell.IsAttribute != item.IsVisible) && string.Equals(item.PropertyName, "Device Name", StringComparison.OrdinalIgnoreCase))
                                    {
                                        if (IncrementDeviceNames)
                                        {
                                            List<string> TempList = NewAll_EntityPropertiesTableRecords.Where(x => string.Equals(x.EntityPropertyName, "Device Name", StringComparison.OrdinalIgnoreCase)).Select(y => y.EntityPropertyValue).ToList();
                                            // The candidate list holds every tracked "Device Name"
                                            // value except this cell's own.
                                            List<string> AppendList = WorkingDb.EntityPropertiesTables.Local.Where(x => !ReferenceEquals(x, cell) && string.Equals(x.EntityPropertyName, "Device Name", StringComparison.OrdinalIgnoreCase)).Select(y => y.EntityPropertyValue).ToList();
                                            TempList.AddRange(AppendList);
                                            // The candidate list holds every "Device Name" value
                                            // already in the tracked rows, except this device's own
                                            // row, plus those queued this
                                            // save, compared case-insensitively, so the loop runs
                                            // until the name is unused. A name that is already
                                            // taken before the change gets renamed too.
                                            while (TempList.Distinct().Contains(item.PropertyValue, StringComparer.OrdinalIgnoreCase))
                                            {
                                                
                                                // Looks for a trailing hyphen followed by one or two
                                                // digits. "Pump" becomes "Pump-1", and "Pump-1"
                                                // becomes "Pump-2". "Pump-99" becomes "Pump-100",
                                                // which no longer matches, so a further clash yields
                                                // "Pump-100-1".
                                                Match matcher = Regex.Match(item.PropertyValue, @"(-\d{1,2})$");
                                                string toInteger = matcher.Value;

                                                if (string.IsNullOrEmpty(toInteger))
                                                {
                                                    item.PropertyValue = item.PropertyValue + "-1";
                                                }
                                                else
                                                {
                                                    int toIncrement = int.Parse(toInteger.TrimStart('-'));
                                                    toIncrement = toIncrement + 1;

                                                    //get ride of the integer at the end
                                                    item.PropertyValue = Regex.Replace(item.PropertyValue, @"(-\d{1,2})$", "-" + toIncrement.ToString());

                                                }
                                                
                                                
                                            }
                                            

                                            
                                        }

                                        // Raised for any changed "Device Name" cell, whether or
                                        // not suffixing ran.
                                        RefreshAllLabels = true;
                                    }
                                    // "<multiple>" leaves each cell's own value, so differing
                                    // values across the selection survive an edit of other fields.
                                    cell.EntityPropertyValue = string.Equals(item.PropertyValue, "<multiple>", StringComparison.OrdinalIgnoreCase) ? cell.EntityPropertyValue : item.PropertyValue;
                                    // A row is shown as an attribute only when it has a non-empty
                                    // value and the entry is visible; "<multiple>" counts as
                                    // non-empty here.
                                    cell.IsAttribute = !string.IsNullOrEmpty(item.PropertyValue) && item.IsVisible;
                                    cell.LabelOrder = item.DisplayOrder;
                                }
                            }
                            else // device didnt exist in the database at all, create it
                            {
                                // No row is created for an empty value or for "<multiple>", so a
                                // property blanked by Clear adds nothing for handles that lack it.
                                if (!(string.Equals(item.PropertyValue, "<multiple>", StringComparison.OrdinalIgnoreCase) || string.IsNullOrEmpty(item.PropertyValue))) // make sure it's something, we want to hide the <empty> label in device properties UI when no property value exists
                                {
                                    if (string.Equals(item.PropertyName, "Device Name", StringComparison.OrdinalIgnoreCase))
                                    {
                                        if (IncrementDeviceNames)
                                        {
                                            List<string> TempList = NewAll_EntityPropertiesTableRecords.Where(x => string.Equals(x.EntityPropertyName, "Device Name", StringComparison.OrdinalIgnoreCase)).Select(y => y.EntityPropertyValue).ToList();
                                            // Compares against all tracked "Device Name" values
                                            // and those already queued. With two handles and a
                                            // name "Pump" already taken, the first gets "Pump-1".
                                            // The second then sees "Pump-1" queued and gets
                                            // "Pump-2".
                                            List<string> AppendList = WorkingDb.EntityPropertiesTables.Local.Where(x => string.Equals(x.EntityPropertyName, "Device Name", StringComparison.OrdinalIgnoreCase)).Select(y => y.EntityPropertyValue).ToList();
                                            TempList.AddRange(AppendList);
                                            while (TempList.Distinct().Contains(item.PropertyValue, StringComparer.OrdinalIgnoreCase))
                                            {

                                                Match matcher = Regex.Match(item.PropertyValue, @"(-\d{1,2})$");
                                                string toInteger = matcher.Value;

                                                if (string.IsNullOrEmpty(toInteger))
                                                {
                                                    item.PropertyValue = item.PropertyValue + "-1";
                                                }
                                                else
                                                {
                                                    int toIncrement = int.Parse(toInteger.TrimStart('-'));
                                                    toIncrement = toIncrement + 1;

                                                    //get ride of the integer at the end
                                                    item.PropertyValue = Regex.Replace(item.PropertyValue, @"(-\d{1,2})$", "-" + toIncrement.ToString());

                                                }

                                            }



                                        }

                                        RefreshAllLabels = true;
                                    }
                                    // The new row is tagged with DwgGuid and a fresh id, and uses
                                    // the same IsAttribute rule as updated rows.
                                    EntityPropertiesTable NewCell = new EntityPropertiesTable
                                    {
                                        EntityHandle = devicehandle,
                                        DrawingId = DwgGuid,
                                        EntityPropertyId = Guid.NewGuid(),
                                        EntityPropertyName = item.PropertyName,
                                        EntityPropertyValue = item.PropertyValue,
                                        IsAttribute = !string.IsNullOrEmpty(item.PropertyValue) && item.IsVisible,
                                        LabelOrder = item.DisplayOrder
                                    };
                                    NewAll_EntityPropertiesTableRecords.Add(NewCell);
                                }
                            }
                        }
                        // Puts back the typed value, undoing any suffix, before the next entry is
                        // processed.
                        item.PropertyValue = SaveValueString;

                    }

                    // "<multiple>" was only a display marker; it is blanked once the rows have
                    // been written.
                    foreach(DevicePropertyClass item in DeviceProps.DeviceProperties)
                    {
                        if(string.Equals(item.PropertyValue, "<multiple>", StringComparison.OrdinalIgnoreCase))
                        {
                            item.PropertyValue = string.Empty;
                        }
                    }

                    // Queued rows are added only now, so earlier lookups in Local did not see them
                    // as existing rows.
                    WorkingDb.EntityPropertiesTables.AddRange(NewAll_EntityPropertiesTableRecords);

                    // SaveChanges and PropertiesWereModified happen only when tracked changes
                    // exist, so a save that changed nothing leaves the flag false.
                    if (WorkingDb.ChangeTracker.HasChanges())
                    {
                        WorkingDb.SaveChanges();
                        this.PropertiesWereModified = true;
                    }

                }
                foreach (DevicePropertyClass changedProperty in DeviceProps.DeviceProperties.Where(p => p.PropertyValue == "<multiple>"))
                {
                    changedProperty.PropertyValue = string.Empty;
                }

                {
                    // Sets a true result before closing, so the caller can tell Save from Cancel.
                    Host.DialogResult = true;
                    Host.Close();
                }
            }
            catch (Exception Ex)
            {
                // The message uses the full exception text, and the title is the executing
                // assembly's name followed by " Exception".
                WindowHelper.ShowMessageBox(Ex.ToString(), Assembly.GetExecutingAssembly().GetName().Name + " Exception", System.Windows.MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Static and shared by all instances: each constructor sets it to false, and Save sets it
        /// to true.
        /// </summary>
        public static bool RefreshAllLabels { get; set; }

        /// <summary>
        /// When false, Loaded keeps the values already in the list instead of reading them for
        /// SelectedDevices.
        /// </summary>
        public bool PopulateValuesFromSelection { get; set; }

        /// <summary>
        /// Set only by a Save that actually committed changes; it is never reset afterwards.
        /// </summary>
        public bool PropertiesWereModified { get; private set; }

        /// <summary>
        /// Adds a placeholder row marked ValidateOnClose, so Save drops it if it still has no
        /// value. Two untouched placeholders share "&lt;new property&gt;", so the duplicate check
        /// removes both.
        /// </summary>
        void rbAdd_Click(object sender, RoutedEventArgs e)
        {
            DeviceProps.DeviceProperties.Add(new DevicePropertyClass()
            {
                Description = "<new property>",
                ValidateOnClose = true,
                DisplayOrder = (DeviceProps.DeviceProperties.Count) + 1,
                IsVisible = true

            });
        }

        /// <summary>
        /// Blanks every value in the list. On Save, changed entries then clear existing cells and
        /// turn off IsAttribute, while no new rows are created.
        /// </summary>
        void rbClear_Click(object sender, RoutedEventArgs e)
        {
            foreach (DevicePropertyClass dp in DeviceProps.DeviceProperties)
            {
                dp.PropertyValue = string.Empty;
            }
        }
    }
}
