/*
 * Shows the shared values of a set of selected drawing entities as one editable object for a
 * property grid, and writes edits back to every entity. Each getter groups the collection by one
 * property. It returns the single shared value, or, when the entities disagree, a multiple-values
 * marker for strings or null for nullable values. Each setter writes the value to every item,
 * marks PropertiesGrid.Instance as changed, then raises PropertyChanged for that property. Getters
 * recompute from the collection on every read, so the collection must be filled before the grid
 * reads the properties.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.DatabaseServices;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace zalrora.UI
{
    public class EntityPropertySelection : INotifyPropertyChanged
    {
        /// <summary>
        /// Starts empty so the getters can enumerate it before any assignment. Every derived
        /// property enumerates this collection, so it must stay non-null.
        /// </summary>
        private ObservableCollection<EntityPropertyInfo> _entityPropertyInfoCollection = [];
        private string _location;
        private string _subscript;
        private bool? _existing;
        private int? _riserColumn;
        private int? _riserElevation;
        private string _floor;

        public EntityPropertySelection()
        {
            ;
        }

        /// <summary>
        /// Hidden from the property grid. The setter compares references, so it raises a
        /// notification only when a different collection instance is assigned, and only for this
        /// property, not for the values derived from it.
        /// </summary>
        [Browsable(false)]
        public ObservableCollection<EntityPropertyInfo> EntityPropertyInfoCollection
        {
            get => _entityPropertyInfoCollection;
            set
            {
                if (Equals(value, _entityPropertyInfoCollection))
                    return;

                _entityPropertyInfoCollection = value;
                this.OnPropertyChanged();
            }
        }

        [Display(Name = "Selected Part List (Qty)", Order = 1, GroupName = "Device Information"), Description("Lists all part and quantity info for the selected devices"), ReadOnly(true)]
        public string PartNumber
        {
            get
            {
                // Grouping collapses duplicates and the keys are sorted, so part numbers B, A, B
                // yield "A, B". An empty collection yields an empty string. With no setter, the
                // grid can only display it.
                var partNumberGroups = EntityPropertyInfoCollection.GroupBy(p => p.PartNumber).Select(p => p.Key);
                return string.Join(", ", partNumberGroups.OrderBy(p => p));
            }
        }

        [Display(Name = "Building", Order = 2, GroupName = "Device Properties"), Description("Adds or edits a 'Building' entity property on the selected devices")]
        public string Building
        {
            get
            {
                var buildingList = this.EntityPropertyInfoCollection.GroupBy(p => p.Building).Select(p => p.Key).ToList();
                string building;
                // Distinct values decide the result: buildings "A" and "A" give "A", while "A" and
                // "B" give the marker. "A" and null also form two groups and give the marker. An
                // empty collection gives null.
                building = buildingList.Count > 1 ? "MULTIPLE_VALUES_PLACEHOLDER" : buildingList.FirstOrDefault();
                return building;
            }
            set
            {
                // Assigning the marker itself does nothing, so the entities keep their differing
                // values instead of receiving the marker text.
                if(value == "MULTIPLE_VALUES_PLACEHOLDER")
                    return;

                foreach (var item in EntityPropertyInfoCollection)
                {
                    item.Building = value;
                }

                // The grid is marked as changed after every item is updated and before the
                // notification, so handlers already see the changed state.
                PropertiesGrid.Instance.HasChanges = true;

                // CallerMemberName fills in "Building" as the property name.
                OnPropertyChanged();
            }
        }

        [Display(Name = "Floor", Order = 3, GroupName = "Device Properties"), Description("Adds or edits a 'Floor' entity property on the selected devices")]
        public string Floor
        {
            get
            {
                var floorList = this.EntityPropertyInfoCollection.GroupBy(p => p.Floor).Select(p => p.Key).ToList();
                string floor;
                // Follows the same single-value-or-marker rule as Building.
                floor = floorList.Count > 1 ? "MULTIPLE_VALUES_PLACEHOLDER" : floorList.FirstOrDefault();
                return floor;
            }
            set
            {
                // The marker is rejected here so mixed floors are not overwritten.
                if (value == "MULTIPLE_VALUES_PLACEHOLDER")
                    return;

                foreach (var item in EntityPropertyInfoCollection)
                {
                    item.Floor = value;
                }
                PropertiesGrid.Instance.HasChanges = true;

                OnPropertyChanged();
            }
        }

        [Display(Name = "Location", Order = 4, GroupName = "Device Properties"), Description("Adds or edits a 'Location' entity property on the selected devices")]
        public string Location
        {
            get
            {
                var locationList = this.EntityPropertyInfoCollection.GroupBy(p => p.Location).Select(p => p.Key).ToList();
                string location;
                // A location of null on one item and "Lobby" on another counts as two groups and
                // yields the marker.
                location = locationList.Count > 1 ? "MULTIPLE_VALUES_PLACEHOLDER" : locationList.FirstOrDefault();
                return location;
            }
            set
            {
                if (value == "MULTIPLE_VALUES_PLACEHOLDER")
                    return;

                foreach (var item in EntityPropertyInfoCollection)
                {
                    item.Location = value;
                }
                PropertiesGrid.Instance.HasChanges = true;

                OnPropertyChanged();
            }
        }
        [Display(Name = "Subscript", Order = 5, GroupName = "Device Properties"), Description("Adds or edits a 'Subscript' entity property on the selected devices")]
        public string Subscript
        {
            get
            {
                var subscriptList = this.EntityPropertyInfoCollection.GroupBy(p => p.Subscript).Select(p => p.Key).ToList();
                string subscript;
                // With a single selected entity, the list always has one group, so its own
                // subscript is returned.
                subscript = subscriptList.Count > 1 ? "MULTIPLE_VALUES_PLACEHOLDER" : subscriptList.FirstOrDefault();
                return subscript;
            }
            set
            {
                if (value == "MULTIPLE_VALUES_PLACEHOLDER")
                    return;

                foreach (var item in EntityPropertyInfoCollection)
                {
                    item.Subscript = value;
                }
                PropertiesGrid.Instance.HasChanges = true;

                OnPropertyChanged();
            }
        }
        [Display(Name = "Existing", Order = 6, GroupName = "Device Properties"), Description("Edits the 'Existing' property on the selected devices")]
        public bool? Existing
        {
            get
            {
                var existingList = this.EntityPropertyInfoCollection.GroupBy(p => p.Existing).Select(p => p.Key).ToList();
                bool? existing;
                // Disagreeing values and an empty collection both return null, so null cannot tell
                // a mixed selection apart from items whose Existing is null.
                existing = existingList.Count > 1 ? null : existingList.FirstOrDefault();
                return existing;
            }
            set
            {
                // Unlike the other setters, there is no guard here, so assigning null writes null
                // to every item.
                foreach (var item in EntityPropertyInfoCollection)
                {
                    item.Existing = value;
                }
                PropertiesGrid.Instance.HasChanges = true;

                OnPropertyChanged();
            }
        }
        [Display(Name = "Mounting Height", Order = 7, GroupName = "Device Properties"), Description("Edits the 'Mounting Height' property on the selected devices")]
        public int? MountingHeight
        {
            get
            {
                var mountingHeightList = this.EntityPropertyInfoCollection.GroupBy(p => p.MountingHeight).Select(p => p.Key).ToList();
                int? mountingHeight;
                // Mounting heights 10 and 12 give null; 10 and 10 give 10; no items also give
                // null.
                mountingHeight = mountingHeightList.Count > 1 ? null : mountingHeightList.FirstOrDefault();
                return mountingHeight;
            }
            set
            {
                // Null is ignored, so this setter cannot clear the value, and the null shown for
                // mixed values never overwrites the items.
                if (value == null)
                    return;

                foreach (var item in EntityPropertyInfoCollection)
                {
                    item.MountingHeight = value;
                }
                PropertiesGrid.Instance.HasChanges = true;

                OnPropertyChanged();
            }
        }
        [Display(Name = "Riser Column", Order = 8, GroupName = "Device Properties"), Description("Edits the 'Riser Column' property on the selected devices")]
        public int? RiserColumn
        {
            get
            {
                var riserColumnList = this.EntityPropertyInfoCollection.GroupBy(p => p.RiserColumn).Select(p => p.Key).ToList();
                int? riserColumn;
                // Uses the same rule as MountingHeight: one shared column number, otherwise null.
                riserColumn = riserColumnList.Count > 1 ? null : riserColumnList.FirstOrDefault();
                return riserColumn;
            }
            set
            {
                // Assigning null is a no-op, which keeps differing riser columns intact.
                if (value == null)
                    return;

                foreach (var item in EntityPropertyInfoCollection)
                {
                    item.RiserColumn = value;
                }
                PropertiesGrid.Instance.HasChanges = true;

                OnPropertyChanged();
            }
        }
        [Display(Name = "Riser Elevation", Order = 9, GroupName = "Device Properties"), Description("Edits the 'Riser Elevation' property on the selected devices")]
        public int? RiserElevation
        {
            get
            {
                var riserElevationList = this.EntityPropertyInfoCollection.GroupBy(p => p.RiserElevation).Select(p => p.Key).ToList();
                int? riserElevation;
                // Differing elevations, or an empty selection, return null.
                riserElevation = riserElevationList.Count > 1 ? null : riserElevationList.FirstOrDefault();
                return riserElevation;
            }
            set
            {
                // As with the other integer properties, null never reaches the items.
                if (value == null)
                    return;

                foreach (var item in EntityPropertyInfoCollection)
                {
                    item.RiserElevation = value;
                }
                PropertiesGrid.Instance.HasChanges = true;

                OnPropertyChanged();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raised only for the property whose setter ran. PartNumber and the other derived values
        /// get no notification when the items change, and neither do listeners of this object when
        /// an item is edited elsewhere.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
