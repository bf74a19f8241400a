using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using jalnenex.master.Enums;
using jalnenex.serverdb.Models;
using Telerik.Windows.Controls;

namespace jalnenex.master
{
    /// <summary>
    /// The part picker that RadWindowHelper.CreatePartSelectionWindow hosts: it lists the catalog's
    /// parts (only cards when asked), and OK, with at least one part chosen, hands the chosen rows
    /// and the quantity back through SelectedDeviceTables and SelectedQty and closes the host
    /// window with a true DialogResult.
    /// </summary>
    public class PartSelectionControl : UserControl
    {
        private readonly bool showCardsOnly;

        private readonly RadGridView partsGrid = new RadGridView
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            SelectionMode = DataGridSelectionMode.Extended,
        };

        private readonly RadNumericUpDown quantityBox = new RadNumericUpDown { Value = 1, Minimum = 0, NumberDecimalDigits = 0, Width = 60, Margin = new Thickness(4) };

        public PartSelectionControl(bool showCardsOnly)
        {
            this.showCardsOnly = showCardsOnly;
            partsGrid.Columns.Add(new GridViewDataColumn { Header = "Part No", DataMemberBinding = new Binding(nameof(DeviceTable.PartNo)) });
            partsGrid.Columns.Add(new GridViewDataColumn { Header = "Model", DataMemberBinding = new Binding(nameof(DeviceTable.Model)) });
            partsGrid.Columns.Add(new GridViewDataColumn { Header = "Description", DataMemberBinding = new Binding(nameof(DeviceTable.Description)) });

            var okButton = new RadButton { Content = "OK", IsDefault = true, MinWidth = 75, Margin = new Thickness(4) };
            okButton.Click += (_, _) =>
            {
                if (partsGrid.SelectedItems.Count == 0)
                {
                    return;
                }
                SelectedDeviceTables = partsGrid.SelectedItems.OfType<DeviceTable>().ToList();
                SelectedQty = (int)quantityBox.Value.GetValueOrDefault(0);
                Host.DialogResult = true;
            };
            var cancelButton = new RadButton { Content = "Cancel", IsCancel = true, MinWidth = 75, Margin = new Thickness(4) };

            var buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            buttons.Children.Add(new TextBlock { Text = "Quantity", VerticalAlignment = VerticalAlignment.Center });
            buttons.Children.Add(quantityBox);
            buttons.Children.Add(okButton);
            buttons.Children.Add(cancelButton);
            var layout = new DockPanel();
            DockPanel.SetDock(buttons, Dock.Bottom);
            layout.Children.Add(buttons);
            layout.Children.Add(partsGrid);
            Content = layout;
        }

        /// <summary>
        /// The window that shows this control; OK closes it.
        /// </summary>
        public RadWindow Host { get; set; }

        /// <summary>
        /// The parts chosen when OK was pressed.
        /// </summary>
        public IEnumerable<DeviceTable> SelectedDeviceTables { get; private set; } = Enumerable.Empty<DeviceTable>();

        /// <summary>
        /// How many of each chosen part to add, from the quantity box when OK was pressed.
        /// </summary>
        public int SelectedQty { get; private set; }

        public void SetViewSource(ObservableCollection<DeviceTable> viewSource)
        {
            partsGrid.ItemsSource = showCardsOnly
                ? viewSource.Where(part => part.PartTypeId == (int)PartTypeEnum.Card).ToList()
                : viewSource;
        }
    }
}
