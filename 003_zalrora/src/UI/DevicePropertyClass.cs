using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace zalrora.UI
{
    /// <summary>
    /// Device Property Class
    /// Represents a single device property with name, value, description, and visibility settings.
    /// This class is part of the jalnenex project for device property management.
    /// </summary>
    public class DevicePropertyClass : INotifyPropertyChanged
    {
        /// <summary>
        /// Name of the device property
        /// </summary>
        private string _PropertyName;

        /// <summary>
        /// Value of the device property
        /// </summary>
        private string _PropertyValue;

        /// <summary>
        /// Description of the device property
        /// </summary>
        private string _Description;

        /// <summary>
        /// Whether the property is visible
        /// </summary>
        private bool _IsVisible;

        /// <summary>
        /// Whether the description field is read-only
        /// </summary>
        private bool _IsDescriptionReadOnly;

        /// <summary>
        /// Whether validation is performed when the editor closes
        /// </summary>
        private bool _ValidateOnClose;

        /// <summary>
        /// Fixed description for the property
        /// </summary>
        private string _FixedDescription;

        /// <summary>
        /// Display order for the property in lists
        /// </summary>
        private int _DisplayOrder;

        /// <summary>
        /// Defaults to false; like the other fields it goes through SetField, so reassigning the
        /// current value raises no notification.
        /// </summary>
        private string _DevicePropertyId;

        /// <summary>
        /// Gets or sets the id of the device the row's value was read from and raises a property changed notification when the value changes
        /// </summary>
        public string DevicePropertyId
        {
            get => _DevicePropertyId;
            set => SetField(ref _DevicePropertyId, value);
        }

        private bool _KeepValue = false;

        /// <summary>
        /// Gets or sets whether the value of the device property is kept and raises a property changed notification when the value changes
        /// </summary>
        public bool KeepValue
        {
            get => _KeepValue;
            set => SetField(ref _KeepValue, value);
        }


        /// <summary>
        /// Gets or sets the display order of the device property and raises a property changed notification when the value changes
        /// </summary>
        public int DisplayOrder
        {
            get => _DisplayOrder;
            set => SetField(ref _DisplayOrder, value);
        }

        /// <summary>
        /// Gets or sets the fixed description of the device property and raises a property changed notification when the value changes
        /// </summary>
        public string FixedDescription
        {
            get => _FixedDescription;
            set => SetField(ref _FixedDescription, value);
        }

        /// <summary>
        /// Gets or sets the description of the device property and raises a property changed notification when the value changes
        /// </summary>
        public string Description
        {
            get => _Description;
            set => SetField(ref _Description, value);
        }

        /// <summary>
        /// Gets or sets the name of the device property and raises a property changed notification when the value changes
        /// </summary>
        public string PropertyName
        {
            get => _PropertyName;
            set => SetField(ref _PropertyName, value);
        }

        /// <summary>
        /// Gets or sets the value of the device property and raises a property changed notification when the value changes
        /// </summary>
        public string PropertyValue
        {
            get => _PropertyValue;
            set => SetField(ref _PropertyValue, value);
        }

        /// <summary>
        /// Gets or sets whether the device property is visible and raises a property changed notification when the value changes
        /// </summary>
        public bool IsVisible
        {
            get => _IsVisible;
            set => SetField(ref _IsVisible, value);
        }

        /// <summary>
        /// Gets or sets whether the description field is read-only and raises a property changed notification when the value changes
        /// </summary>
        public bool IsDescriptionReadOnly
        {
            get => _IsDescriptionReadOnly;
            set => SetField(ref _IsDescriptionReadOnly, value);
        }

        /// <summary>
        /// Gets or sets whether validation is performed when the editor closes and raises a property changed notification when the value changes
        /// </summary>
        public bool ValidateOnClose
        {
            get => _ValidateOnClose;
            set => SetField(ref _ValidateOnClose, value);
        }

        #region Load Snapshot

        /// <summary>
        /// The baseline covers only name, value, visibility and display order; Description,
        /// FixedDescription, KeepValue and ValidateOnClose edits never count as changes.
        /// </summary>
        private bool _HasLoadedSnapshot;
        private string _LoadedPropertyName;
        private string _LoadedPropertyValue;
        private bool _LoadedIsVisible;
        private int _LoadedDisplayOrder;

        /// <summary>
        /// Setters are private so the baseline can only be written through SnapshotLoadedState.
        /// </summary>
        public bool HasLoadedSnapshot
        {
            get => _HasLoadedSnapshot;
            private set => _HasLoadedSnapshot = value;
        }

        public string LoadedPropertyName
        {
            get => _LoadedPropertyName;
            private set => _LoadedPropertyName = value;
        }

        public string LoadedPropertyValue
        {
            get => _LoadedPropertyValue;
            private set => _LoadedPropertyValue = value;
        }

        public bool LoadedIsVisible
        {
            get => _LoadedIsVisible;
            private set => _LoadedIsVisible = value;
        }

        public int LoadedDisplayOrder
        {
            get => _LoadedDisplayOrder;
            private set => _LoadedDisplayOrder = value;
        }

        /// <summary>
        /// Captures the current in-memory values as the "loaded" baseline. Call right
        /// after populating each property from the working database.
        /// </summary>
        public void SnapshotLoadedState()
        {
            // The flag is set together with the copied values, so IsUnchangedSinceLoad never
            // compares against default fields once this has run.
            HasLoadedSnapshot = true;
            // A later snapshot overwrites the earlier baseline; edits made before it are treated
            // as loaded values.
            LoadedPropertyName = this.PropertyName;
            LoadedPropertyValue = this.PropertyValue;
            LoadedIsVisible = this.IsVisible;
            LoadedDisplayOrder = this.DisplayOrder;
        }

        /// <summary>
        /// True when PropertyName, PropertyValue, IsVisible and DisplayOrder are all
        /// identical to the values captured at the last snapshot. Always false if no
        /// snapshot has been taken.
        /// </summary>
        public bool IsUnchangedSinceLoad =>
            HasLoadedSnapshot &&
            string.Equals(this.PropertyName, LoadedPropertyName, StringComparison.Ordinal) &&
            string.Equals(this.PropertyValue ?? string.Empty, LoadedPropertyValue ?? string.Empty, StringComparison.Ordinal) &&
            this.IsVisible == LoadedIsVisible &&
            this.DisplayOrder == LoadedDisplayOrder;

        #endregion

        #region INotifyPropertyChanged Implementation

        /// <summary>
        /// Occurs when a property value changes
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises the PropertyChanged event for the specified property
        /// </summary>
        /// <param name="propertyName">The name of the property that changed</param>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Sets the specified field to the specified value and raises the PropertyChanged event
        /// </summary>
        /// <typeparam name="T">The type of the field and value</typeparam>
        /// <param name="field">The field to set</param>
        /// <param name="value">The value to set</param>
        /// <param name="propertyName">The name of the property</param>
        /// <returns>True if the value was changed; otherwise, false</returns>
        protected bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // For strings this is an ordinal value comparison, so setting an equal string raises
            // no event.
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        #endregion
    }
}
