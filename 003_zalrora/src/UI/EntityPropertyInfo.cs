/*
 * Holds the values shown for one selected drawing entity in a property grid, split into an
 * identity group, Device Information, and a placement group, Device Properties. Each property's
 * attributes give the grid its label, its sort position and its group, and ReadOnly marks the
 * fields the grid should not let the user edit. Every setter compares the new value with the
 * stored one and returns early when they match, so PropertyChanged fires only on a real change,
 * with the name filled in by CallerMemberName.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Runtime.CompilerServices;

namespace zalrora.UI
{
    /// <summary>
    /// Model representing properties of a selected entity for the Property Grid.
    /// Implements INotifyPropertyChanged to support data binding.
    /// </summary>
    public class EntityPropertyInfo : INotifyPropertyChanged
    {
        // Uses DisplayAttribute to set the display name, order and group in the property grid
        // Uses ReadOnlyAttribute to make specific properties read-only

        private string _partNumber;

        /// <summary>
        /// Display Order 1 puts this first in Device Information. ReadOnly(true) affects only the
        /// grid, because code can still assign the value through the public setter.
        /// </summary>
        [Description(@"Part Number")]
        [ReadOnly(true)]
        [Display(Name = @"Part Number", Order = 1, GroupName = @"Device Information")]
        public string PartNumber
        {
            get => _partNumber;
            set
            {
                // String == compares contents, so assigning equal text, or null over null, raises
                // no event.
                if (value == _partNumber) return;
                _partNumber = value;
                OnPropertyChanged();
            }
        }

        private string _manufacturer;

        [Description(@"Manufacturer Name")]
        [ReadOnly(true)]
        [Display(Name = @"Manufacturer", Order = 2, GroupName = @"Device Information")]
        public string Manufacturer
        {
            get => _manufacturer;
            set
            {
                if (value == _manufacturer) return;
                _manufacturer = value;
                OnPropertyChanged();
            }
        }

        private Guid _drawingId;

        [Description(@"Drawing Id")]
        [ReadOnly(true)]
        [Display(Name = @"Drawing Id", Order = 3, GroupName = @"Device Information")]
        public Guid DrawingId
        {
            get => _drawingId;
            set
            {
                // Guid equality is by value, and the field starts as Guid.Empty, so a first
                // assignment of Guid.Empty raises nothing.
                if (value.Equals(_drawingId)) return;
                _drawingId = value;
                OnPropertyChanged();
            }
        }

        private string _entityHandle;

        [Description(@"Entity Handle")]
        [ReadOnly(true)]
        [Display(Name = @"Entity Handle", Order = 4, GroupName = @"Device Information")]
        public string EntityHandle
        {
            get => _entityHandle;
            set
            {
                if (value == _entityHandle) return;
                _entityHandle = value;
                OnPropertyChanged();
            }
        }

        private string _building;
        
        /// <summary>
        /// Unlike the Device Information fields, this and the other placement fields have no
        /// ReadOnly attribute, except MountingHeight.
        /// </summary>
        [Description(@"Building")]
        [Display(Name = @"Building", Order = 5, GroupName = @"Device Properties")]
        public string Building
        {
            get => _building;
            set
            {
                if (value == _building) return;
                _building = value;
                OnPropertyChanged();
            }
        }

        private string _floor;

        [Description(@"Floor")]
        [Display(Name = @"Floor", Order = 6, GroupName = @"Device Properties")]
        public string Floor
        {
            get => _floor;
            // The setter is internal, so code outside this assembly can read Floor but cannot
            // assign it.
            internal set
            {
                if (value == _floor) return;
                _floor = value;
                OnPropertyChanged();
            }
        }

        private string _location;
        
        [Description(@"Location")]
        [Display(Name = @"Location", Order = 7, GroupName = @"Device Properties")]
        public string Location
        {
            get => _location;
            set
            {
                if (value == _location) return;
                _location = value;
                OnPropertyChanged();
            }
        }

        private string _subscript;
        
        [Description(@"Subscript")]
        [Display(Name = @"Subscript", Order = 8, GroupName = @"Device Properties")]
        public string Subscript
        {
            get => _subscript;
            set
            {
                if (value == _subscript) return;
                _subscript = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Null, true and false are three distinct states, and null is the starting value.
        /// </summary>
        private bool? _existing;
        
        [Description(@"Existing")]
        [Display(Name = @"Existing", Order = 9, GroupName = @"Device Properties")]
        public bool? Existing
        {
            get => _existing;
            set
            {
                // Lifted == on a nullable treats null as equal only to null, so going from null to
                // false raises the event.
                if (value == _existing) return;
                _existing = value;
                OnPropertyChanged();
            }
        }

        private int? _mountingHeight;
        
        /// <summary>
        /// MountingHeight is the only placement field that is read-only in the grid, while the
        /// riser values below stay editable.
        /// </summary>
        [Description(@"Mounting Height")]
        [ReadOnly(true)]
        [Display(Name = @"Mounting Height", Order = 10, GroupName = @"Device Properties")]
        public int? MountingHeight
        {
            get => _mountingHeight;
            set
            {
                // A change from null to 0 counts as a change, but 5 replaced by 5 does not.
                if (value == _mountingHeight) return;
                _mountingHeight = value;
                OnPropertyChanged();
            }
        }

        private int? _riserColumn;
        
        [Description(@"Riser Column")]
        [Display(Name = @"Riser Column", Order = 11, GroupName = @"Device Properties")]
        public int? RiserColumn
        {
            get => _riserColumn;
            set
            {
                if (value == _riserColumn) return;
                _riserColumn = value;
                OnPropertyChanged();
            }
        }

        private int? _riserElevation;
        
        [Description(@"Riser Elevation")]
        [Display(Name = @"Riser Elevation", Order = 12, GroupName = @"Device Properties")]
        public int? RiserElevation
        {
            get => _riserElevation;
            set
            {
                if (value == _riserElevation) return;
                _riserElevation = value;
                OnPropertyChanged();
            }
        }

        /// <inheritdoc />
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises the PropertyChanged event when a property value changes.
        /// </summary>
        /// <param name="propertyName">The name of the changed property.</param>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // With no subscribers nothing happens; otherwise handlers run synchronously on the
            // thread that called the setter, before the setter returns.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
