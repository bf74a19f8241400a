/*
 * Lets the user choose whether each custom property name and each entity property name is treated
 * as an attribute. On load, both property tables are read from the working database and grouped by
 * name. Each group becomes one AttributeVisibilitySetting whose Visible flag is taken from the
 * group's first row, and the list is bound to SettingsGrid. On save, a new context reloads the
 * tables, deletes property rows that have no owning entity or device, and copies each setting's
 * Visible onto every row with that name. It then saves and invalidates the cache. Save relies on
 * the settings list that load filled.
 */
using SytaRa.Logging;
using CircuitTools.Attributes;
using CircuitTools.Data;
using jalnenex.projectdb;
using jalnenex.workingdb;
using zalrora.Helpers;
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace CircuitTools.WPF_Forms
{
    /// <summary>
    /// Interaction logic for AttributeVisibilityEditor.xaml
    /// </summary>
    public partial class AttributeVisibilityEditor : Window
    {

        /// <summary>
        /// One entry per distinct property name, with AttributeType "Attribute" for custom
        /// properties or "Property" for entity properties. It is filled on load, bound to
        /// SettingsGrid and read back on save.
        /// </summary>
        private List<AttributeVisibilitySetting> settings = new List<AttributeVisibilitySetting>();

        public AttributeVisibilityEditor()
        {
            InitializeComponent();
            // SourceInitialized is raised once the native window handle exists, so DisableMinimize
            // runs after that point.
            SourceInitialized += Window_SourceInitialized;
        }

        /// <summary>
        /// Window açıldığında, Tüm niteliklerin ve varlıkların oalnları getirilir ve UI'da gösterilir.
        /// </summary>
        private void Window_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                // In the designer, nothing is loaded from the database.
                if (System.ComponentModel.DesignerProperties.GetIsInDesignMode(this))
                {
                }
                else
                {
                    using (var OM = new jalnenex.workingdb.WorkingDbModel(jalnenex.projectdb.WorkingDataHelper.CreateWorkingConnectionOptions(AlriMex.Infrastructure.Database.PathHelper.DefaultWorkingDatabaseName)))
                    {
                        jalnenex.Data.DatabaseTimeoutConfig.SetContextTimeout(OM, jalnenex.Data.TimeoutType.RouteOperation);
                        OM.CustomPropertiesTables.Load();
                        OM.EntityPropertiesTables.Load();
                        // Example: three custom rows named "Voltage" give one setting. If their
                        // IsAttribute values differ, the first row of the group decides, and a
                        // later save makes all three match it.
                        foreach (var PX in OM.CustomPropertiesTables.OrderBy(CPT => CPT.CustomPropertyName).AsEnumerable().GroupBy(CPT => CPT.CustomPropertyName).ToList())
                        {
                            var n = new AttributeVisibilitySetting();
                            n.AttributeType = "Attribute";
                            n.Name = PX.First().CustomPropertyName;
                            n.Visible = PX.First().IsAttribute;
                            settings.Add(n);
                        }
                        // Entity properties go through the same grouping and are appended after
                        // all custom ones, so the grid lists attributes first and then properties,
                        // each alphabetical.
                        foreach (var PV in OM.EntityPropertiesTables.OrderBy(EPT => EPT.EntityPropertyName).AsEnumerable().GroupBy(EPT => EPT.EntityPropertyName).ToList())
                        {
                            var n = new AttributeVisibilitySetting();
                            n.AttributeType = "Property";
                            n.Name = PV.First().EntityPropertyName;
                            n.Visible = PV.First().IsAttribute;
                            settings.Add(n);
                        }
                    }
                    // Settings are plain objects, so binding them after the context is disposed
                    // does not depend on the database connection.
                    SettingsGrid.DataContext = settings;
                }
            }
            catch (System.Exception exu)
            {
                ErrorLogger.LogException(exu, "", "WPF_Forms.AttributeVisibilityEditor",
                "AttributeVisibilityEditorLoaded", 80);
            }
        }

        /// <summary>
        /// Pencerede değişiklik yapıldıktan sonrası kaydet butonuna tıklandığında çalışacak olan fonksiyon.
        /// </summary>
        private void SaveButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                // Save uses its own context, separate from the one load used; only the settings
                // list carries state between them.
                using (var OM = new jalnenex.workingdb.WorkingDbModel(jalnenex.projectdb.WorkingDataHelper.CreateWorkingConnectionOptions(AlriMex.Infrastructure.Database.PathHelper.DefaultWorkingDatabaseName)))
                {
                    jalnenex.Data.DatabaseTimeoutConfig.SetContextTimeout(OM, jalnenex.Data.TimeoutType.QueryExecution);
                    // Entities and devices are loaded first so EF Core can fill the EntitiesTable
                    // and DeviceTable navigations of the property rows before the null checks
                    // below.
                    OM.EntitiesTables.Load();
                    OM.DeviceTables.Load();
                    OM.CustomPropertiesTables.Load();
                    // Local is the in-memory tracked set, so the Where filters below run over
                    // tracked rows and their changes are picked up by SaveChanges.
                    var cpt = OM.CustomPropertiesTables.Local;
                    OM.EntityPropertiesTables.Load();
                    var ept = OM.EntityPropertiesTables.Local;
                    // ToList takes a snapshot, because Remove changes Local while it is being
                    // enumerated.
                    foreach (var item in ept.ToList())
                    {
                        if (item.EntitiesTable == null)
                        {
                            OM.EntityPropertiesTables.Remove(item);
                        }
                    }
                    foreach (var item in cpt.ToList())
                    {
                        if (item.DeviceTable == null)
                        {
                            OM.CustomPropertiesTables.Remove(item);
                        }
                    }
                    // Any AttributeType other than "Attribute" falls to the entity-property
                    // branch. Example: the setting ("Attribute", "Voltage", true) updates only
                    // custom rows named Voltage whose IsAttribute is false.
                    foreach (var nx in settings)
                    {
                        if (nx.AttributeType == "Attribute")
                        {
                            foreach (var PX in cpt.Where(CPT => CPT.CustomPropertyName == nx.Name && CPT.IsAttribute != nx.Visible))
                            {
                                PX.IsAttribute = nx.Visible;
                            }
                        }
                        else
                        {
                            foreach (var PV in ept.Where(EPT => EPT.EntityPropertyName == nx.Name && EPT.IsAttribute != nx.Visible))
                            {
                                PV.IsAttribute = nx.Visible;
                            }
                        }
                    }
                    // Orphan deletions and flag changes are committed together in this one call.
                    OM.SaveChanges();
                    // Invalidation runs only after a successful save. If saving throws, the catch
                    // shows the message and the window stays open.
                    CircuitTools.Data.CacheInvalidationHelper.InvalidateCacheAfterPropertyVisibilityChange(OM);
                    DialogResult = true;
                }
            }
            catch (System.Exception exu)
            {
                // The message box shows the exception text with a fixed caption, and the error is
                // then logged.
                zalrora.Helpers.WindowHelper.ShowMessageBox(exu.Message, "CustomAttributePropertyListUI", MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                ErrorLogger.LogException(exu, "", "WPF_Forms.AttributeVisibilityEditor",
                "AttributeVisibilityEditorApply", 178);
            }
        }

        private void CancelButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                // Closing with false tells the caller that nothing was saved by this window.
                DialogResult = false;
            }
            catch (System.Exception exu)
            {
                ErrorLogger.LogException(exu, "", "WPF_Forms.AttributeVisibilityEditor",
                "AttributeVisibilityEditorClose", 192);
            }
        }

        private void Window_SourceInitialized(object sender, System.EventArgs e)
        {
            WindowHelper.DisableMinimize(this);
        }

    }
}
