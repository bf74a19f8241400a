using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace zalrora.UI
{
    /// <summary>
    /// Device Properties Collection Class
    /// Represents a collection of device properties and provides change notification capabilities.
    /// Singleton implementation with read/write access to the shared instance.
    /// This class is part of the jalnenex project.
    /// </summary>
    public class DevicePropertiesClass : INotifyPropertyChanged
    {
        #region Singleton Pattern

        /// <summary>
        /// Singleton instance of the DevicePropertiesClass
        /// </summary>
        private static DevicePropertiesClass _instance = new DevicePropertiesClass();

        /// <summary>
        /// Gets the singleton instance of DevicePropertiesClass
        /// </summary>
        public static DevicePropertiesClass Instance
        {
            // Every caller reading Instance shares one object, so rows edited through it are
            // visible to all of them until the instance is replaced.
            get => _instance;
            // Replacing the instance raises no change notification; bindings that captured the
            // previous instance keep showing its rows.
            set => _instance = value;
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the DevicePropertiesClass
        /// </summary>
        public DevicePropertiesClass()
        {
            // Add the default device property rows
            this.DeviceProperties.Add(new DevicePropertyClass { Description = Res.Window_DevicePropertiesEditor_DevicePropertyDescDeviceId, PropertyName = Res.SystemPrm, PropertyValue = string.Empty, IsVisible = true, IsDescriptionReadOnly = true, FixedDescription = Res.Window_DevicePropertiesEditor_DevicePropertyDescDeviceId, DisplayOrder = 1 });
            // The seven default rows carry DisplayOrder 1 to 7 in the order they are added, and
            // each row's Description starts equal to its FixedDescription.
            this.DeviceProperties.Add(new DevicePropertyClass { Description = Res.Window_DevicePropertiesEditor_DevicePropertyDescDeviceName, PropertyName = Res.SystemNam, PropertyValue = string.Empty, IsVisible = true, IsDescriptionReadOnly = true, FixedDescription = Res.Window_DevicePropertiesEditor_DevicePropertyDescDeviceName, DisplayOrder = 2 });
            this.DeviceProperties.Add(new DevicePropertyClass { Description = Res.Window_DevicePropertiesEditor_DevicePropertyDescComment, PropertyName = Res.InputNam1_, PropertyValue = string.Empty, IsVisible = true, IsDescriptionReadOnly = true, FixedDescription = Res.Window_DevicePropertiesEditor_DevicePropertyDescComment, DisplayOrder = 3 });
            this.DeviceProperties.Add(new DevicePropertyClass { Description = Res.Window_DevicePropertiesEditor_DevicePropertyDescNote, PropertyName = Res.InputNam2_, PropertyValue = string.Empty, IsVisible = true, IsDescriptionReadOnly = true, FixedDescription = Res.Window_DevicePropertiesEditor_DevicePropertyDescNote, DisplayOrder = 4 });
            this.DeviceProperties.Add(new DevicePropertyClass { Description = Res.Window_DevicePropertiesEditor_DevicePropertyDescCategory, PropertyName = Res.SystemCategory, PropertyValue = string.Empty, IsVisible = true, IsDescriptionReadOnly = true, FixedDescription = Res.Window_DevicePropertiesEditor_DevicePropertyDescCategory, DisplayOrder = 5 });
            this.DeviceProperties.Add(new DevicePropertyClass { Description = Res.Window_DevicePropertiesEditor_DevicePropertyDescManufacturer, PropertyName = Res.SystemManufacturer, PropertyValue = string.Empty, IsVisible = true, IsDescriptionReadOnly = true, FixedDescription = Res.Window_DevicePropertiesEditor_DevicePropertyDescManufacturer, DisplayOrder = 6 });
            this.DeviceProperties.Add(new DevicePropertyClass { Description = Res.Window_DevicePropertiesEditor_DevicePropertyDescModelNumber, PropertyName = Res.SystemModelNumber, PropertyValue = string.Empty, IsVisible = true, IsDescriptionReadOnly = true, FixedDescription = Res.Window_DevicePropertiesEditor_DevicePropertyDescModelNumber, DisplayOrder = 7 });
        }

        #endregion

        /// <summary>
        /// Collection of device properties
        /// </summary>
        private ObservableCollection<DevicePropertyClass> _DeviceProperties = new ObservableCollection<DevicePropertyClass>();

        /// <summary>
        /// Gets or sets the collection of device properties and raises a property changed notification when the value changes
        /// </summary>
        public ObservableCollection<DevicePropertyClass> DeviceProperties
        {
            // Callers that mutate this collection in place get CollectionChanged events from it,
            // not PropertyChanged from this class.
            get => _DeviceProperties;
            set
            {
                // Assigning the same collection again is ignored, so no notification fires and
                // bindings are not refreshed.
                if (object.Equals(value, _DeviceProperties))
                    return;
                _DeviceProperties = value;
                OnPropertyChanged();
            }
        }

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
            // Handlers run synchronously on the thread that set the property.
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
            // Returning early means a redundant assignment raises no event; callers can use the
            // return value to tell whether anything changed.
            if (System.Collections.Generic.EqualityComparer<T>.Default.Equals(field, value))
                return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        #endregion
    }
}
