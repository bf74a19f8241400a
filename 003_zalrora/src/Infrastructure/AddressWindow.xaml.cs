/*
 * Opens a non-modal window that lists the addresses of a collection of Status items. Each item
 * becomes a HatchAddress row with a running label, and the rows become the window's DataContext.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;

namespace zalrora.Infrastructure
{
    public partial class AddressWindow : Window
    {
        public void EditHatch(System.Collections.ObjectModel.Collection<Status> hatched)
        {
            List<HatchAddress> adreses = new List<HatchAddress> { };
            int i = 1;
            foreach (Status status in hatched)
            {
                // The counter starts at 1, so the second status with address B4 gets the label "2
                // ADR: B4".
                String t= String.Join(" ADR: ", i, status.Address);
                adreses.Add(new HatchAddress(t,status.Address));
                i++;
            }
            ObservableCollection<HatchAddress> collection = new ObservableCollection<HatchAddress> { };
            foreach(HatchAddress a in adreses)
            {
                collection.Add(a);
            }
            
            // An empty input still opens the window, just with no rows.
            this.DataContext = collection;
            this.Show();
        }
    }
}
