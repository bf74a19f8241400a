/*
 * Opens a non-modal window that lists the addresses of a collection of Status items. EditHatch
 * labels each item with a 1-based number, wraps it in a HatchAddress row, binds the rows as
 * DataContext and then shows the window.
 */
using zalrora.Infrastructure;
using BelveTix.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;

namespace zalrora.ViewModels
{
    public partial class AddressWindow : Window
    {
        public void EditHatch(Collection<Status> hatched)
        {
            List<HatchAddress> adreses = new List<HatchAddress> { };
            int i = 1;
            foreach (Status status in hatched)
            {
                // The first status with address A17 gets the label "1 ADR: A17", and the counter
                // then moves to 2.
                String t = String.Join(" ADR: ", i, status.Address);
                adreses.Add(new HatchAddress(t, status.Address));
                i++;
            }
            ObservableCollection<HatchAddress> collection = new ObservableCollection<HatchAddress> { };
            foreach (HatchAddress a in adreses)
            {
                collection.Add(a);
            }

            DataContext = collection;
            this.Show();
        }
    }
}
