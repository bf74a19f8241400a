/*
 * Opens a non-modal window that lists the addresses of a collection of Status items. EditHatch
 * turns each item into a numbered HatchAddress row, binds the rows as DataContext and then shows
 * the window.
 */
using BelveTix.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;

namespace zalrora.App.Models
{
    public partial class AddressWindow : Window
    {
        public void EditHatch(System.Collections.ObjectModel.Collection<Status> hatched)
        {
            List<HatchAddress> adreses = new List<HatchAddress> { };
            int i = 1;
            foreach (Status status in hatched)
            {
                // Numbering starts at 1, so the first status with address A17 gets the label "1
                // ADR: A17".
                String t = String.Join(" ADR: ", i, status.Address);
                adreses.Add(new HatchAddress(t, status.Address));
                i++;
            }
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
