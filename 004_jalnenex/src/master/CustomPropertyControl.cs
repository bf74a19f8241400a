using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using jalnenex.serverdb.Data;
using jalnenex.serverdb.Models;
using Microsoft.EntityFrameworkCore;
using Telerik.Windows.Controls;

namespace jalnenex.master
{
    /// <summary>
    /// The custom-property editor that RadWindowHelper.CreateCustomPropertiesWindow hosts: it shows
    /// the custom properties of one part from the given data context, editable unless read-only.
    /// Edits stay in the context until its owner saves.
    /// </summary>
    public class CustomPropertyControl : UserControl
    {
        private readonly RadGridView propertiesGrid = new RadGridView { AutoGenerateColumns = false };

        private DeviceTable part;

        private ServerDataMdfContext dataContext;

        public CustomPropertyControl()
        {
            propertiesGrid.Columns.Add(new GridViewDataColumn { Header = "Property", DataMemberBinding = new Binding(nameof(CustomPropertiesTable.CustomPropertyName)) });
            propertiesGrid.Columns.Add(new GridViewDataColumn { Header = "Value", DataMemberBinding = new Binding(nameof(CustomPropertiesTable.CustomPropertyValue)) });
            propertiesGrid.Columns.Add(new GridViewCheckBoxColumn { Header = "Attribute", DataMemberBinding = new Binding(nameof(CustomPropertiesTable.IsAttribute)) });

            var closeButton = new RadButton { Content = "Close", IsCancel = true, MinWidth = 75, Margin = new Thickness(4), HorizontalAlignment = HorizontalAlignment.Right };
            closeButton.Click += (_, _) => Host?.Close();
            var layout = new DockPanel();
            DockPanel.SetDock(closeButton, Dock.Bottom);
            layout.Children.Add(closeButton);
            layout.Children.Add(propertiesGrid);
            Content = layout;
        }

        /// <summary>
        /// The window that shows this control.
        /// </summary>
        public RadWindow Host { get; set; }

        public void SetPart(DeviceTable deviceTable)
        {
            part = deviceTable;
            ShowProperties();
        }

        public void SetDataContext(ServerDataMdfContext formDc)
        {
            dataContext = formDc;
            ShowProperties();
        }

        public void SetIsReadOnly(bool isReadOnly)
        {
            propertiesGrid.IsReadOnly = isReadOnly;
        }

        private void ShowProperties()
        {
            if (part == null || dataContext == null)
            {
                return;
            }
            dataContext.CustomPropertiesTables.Where(property => property.DeviceId == part.DeviceId).Load();
            propertiesGrid.ItemsSource = dataContext.CustomPropertiesTables.Local.Where(property => property.DeviceId == part.DeviceId).ToList();
        }
    }
}
