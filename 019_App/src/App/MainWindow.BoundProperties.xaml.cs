/*
 * Exposes the window's state to XAML bindings and code: flags, brushes, a title, a server name and
 * a colour list are stored as dependency properties, while the data context, filter flag, selected
 * id and controller are held in plain fields. FilterDevices is a CollectionViewSource filter
 * handler. It accepts a device only when its compatibility id matches the system that is current
 * in a second view looked up from the window's resources.
 */
using Microsoft.EntityFrameworkCore;
using Telerik.Windows.Controls;
using Z.EntityFramework.Extensions;
using Telerik.Windows.Controls.GridView;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using System.Windows.Data;

using jalnenex.serverdb.Data;
using jalnenex.serverdb.Models;

namespace App
{
    /// <summary>
    /// Логика взаимодействия для MainWindow.xaml
    /// </summary>
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Backed by FlagTwoProperty; IsBusy and IsReadOnly use FlagOneProperty and
        /// FlagThreeProperty, so code that changes a flag must use the matching key.
        /// </summary>
        public bool IsConnected { get => (bool)GetValue(FlagTwoProperty); set => SetValue(FlagTwoProperty, value); }

        public ObservableCollection<ColorModel> ColorModels { get => (ObservableCollection<ColorModel>)GetValue(ColorModelsProperty); set => SetValue(ColorModelsProperty, value); }

        public string TitleInfo
        {
            get => (string)GetValue(TitleInfoProperty);
            set => SetValue(TitleInfoProperty, value);
        }

        /// <summary>
        /// Returns the stored field as it is, so it can be null until SetDataContext has been
        /// called.
        /// </summary>
        internal ServerDataMdfContext GetDataContext() { return dataContext; }

        internal void SetDataContext(ServerDataMdfContext context) { dataContext = context; }

        public string ServerName { get => (string)GetValue(ServerNameProperty); set => SetValue(ServerNameProperty, value); }

        private bool IsFilterEnabled() { return filterEnabled; }

        private void SetFilterEnabled(bool enabled) { filterEnabled = enabled; }

        public bool IsReadOnly { get => (bool)GetValue(FlagThreeProperty); set => SetValue(FlagThreeProperty, value); }

        public Guid GetSelectedId() { return selectedId; }

        public void SetSelectedId(Guid id) { selectedId = id; }

        public WindowController GetConfiguration() { return configuration; }

        /// <summary>
        /// AccentHighBrush and AccentLowBrush use the keys ending in 2. AlternativeBrush and
        /// SelectedBrush use AccentHighBrushProperty and AccentLowBrushProperty, and StrongBrush
        /// uses AlternativeBrushProperty.
        /// </summary>
        public SolidColorBrush AccentHighBrush
        {
            get => (SolidColorBrush)GetValue(AccentHighBrushProperty2);
            set => SetValue(AccentHighBrushProperty2, value);
        }

        public SolidColorBrush AccentLowBrush
        {
            get => (SolidColorBrush)GetValue(AccentLowBrushProperty2);
            set => SetValue(AccentLowBrushProperty2, value);
        }

        public SolidColorBrush MarkerBrush
        {
            get => (SolidColorBrush)GetValue(MarkerBrushProperty);
            set => SetValue(MarkerBrushProperty, value);
        }

        public SolidColorBrush MainBrush
        {
            get => (SolidColorBrush)GetValue(MainBrushProperty);
            set => SetValue(MainBrushProperty, value);
        }

        public SolidColorBrush PrimaryBrush
        {
            get => (SolidColorBrush)GetValue(PrimaryBrushProperty);
            set => SetValue(PrimaryBrushProperty, value);
        }

        public SolidColorBrush StrongBrush
        {
            get => (SolidColorBrush)GetValue(AlternativeBrushProperty);
            set => SetValue(AlternativeBrushProperty, value);
        }


        public SolidColorBrush SelectedBrush
        {
            get => (SolidColorBrush)GetValue(AccentLowBrushProperty);
            set => SetValue(AccentLowBrushProperty, value);
        }

        public SolidColorBrush AlternativeBrush
        {
            get => (SolidColorBrush)GetValue(AccentHighBrushProperty);
            set => SetValue(AccentHighBrushProperty, value);
        }

        public bool IsBusy { get => (bool)GetValue(FlagOneProperty); set => SetValue(FlagOneProperty, value); }

        private void FilterDevices(object sender, FilterEventArgs e)
        {
            try
            {
                // The key comes from ResourceLookup.bd; FindResource throws if no resource has
                // that key, and the catch below then rejects the item.
                CollectionViewSource systemsViewSource = (CollectionViewSource)FindResource(ResourceLookup.bd(-2065900523));

                // With no view or no current system, control falls through to the rejection at the
                // end, so every device is hidden.
                if (systemsViewSource.View != null)
                {
                    jalnenex.serverdb.Models.SystemsTable systemsTable = systemsViewSource.View.CurrentItem as jalnenex.serverdb.Models.SystemsTable;

                    if (systemsTable != null)
                    {
                        jalnenex.serverdb.Models.DeviceTable deviceTable = e.Item as jalnenex.serverdb.Models.DeviceTable;

                        if (deviceTable != null)
                        {
                            // long.MaxValue as the system id matches only devices whose
                            // compatibility id is unset or is also long.MaxValue. Any other device
                            // falls through and is rejected, because the bitwise test below is
                            // skipped for this id.
                            if (systemsTable.SystemId == long.MaxValue)
                            {
                                if (!deviceTable.SystemCompatibilityId.HasValue || deviceTable.SystemCompatibilityId.GetValueOrDefault() == long.MaxValue)
                                {
                                    e.Accepted = true;

                                    return;
                                }
                            }

                            if (systemsTable.SystemId != long.MaxValue)
                            {
                                // Ids are tested as bit masks: a system with id 6 accepts a device
                                // with 4 (6 & 4 = 4) but rejects 1 (6 & 1 = 0). A device with no
                                // compatibility id counts as 0 and never matches.
                                if ((systemsTable.SystemId & deviceTable.SystemCompatibilityId.GetValueOrDefault()) != 0)
                                {
                                    e.Accepted = true;

                                    return;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            // Reached by every path that was not accepted above, including swallowed exceptions,
            // so any failure hides the item rather than showing it.
            e.Accepted = false;
        }

    }
}
