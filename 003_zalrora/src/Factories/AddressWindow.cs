/*
 * Shows a non-modal window that lists the addresses of a collection of Status items. Each item
 * becomes a HatchAddress row with a 1-based label, and the rows are bound as DataContext before
 * Show is called.
 */
using zalrora.Infrastructure;
using BelveTix.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;

namespace zalrora.Factories
{
    public partial class AddressWindow : Window
    {
        public void EditHatch(System.Collections.ObjectModel.Collection<Status> hatched)
        {
            List<HatchAddress> adreses = new List<HatchAddress> { };
            int i = 1;
            foreach (Status status in hatched)
            {
                String t = String.Join(" ADR: ", i, status.Address);
                adreses.Add(new HatchAddress(t, status.Address));
                i++;
            }
            // The rows are copied into an ObservableCollection, so items added to it later would
            // also appear in the bound list.
            ObservableCollection<HatchAddress> collection = new ObservableCollection<HatchAddress> { };
            foreach (HatchAddress a in adreses)
            {
                collection.Add(a);
            }

            this.DataContext = collection;
            this.Show();
        }
    }
}
