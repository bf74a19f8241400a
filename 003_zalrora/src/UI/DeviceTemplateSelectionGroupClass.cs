using jalnenex.workingdb;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace zalrora.UI
{
    /// <summary>
    /// When we want to present a template device option to the user, we need the name of the device option
    /// and what the options are for that selection group.
    /// This class holds the related information for one selection group--accomplished by having a list of those options.
    /// </summary>
    public class DeviceTemplateSelectionGroupClass : INotifyPropertyChanged
    {
        /// <summary>
        /// SelectionGroup starts null; nothing here requires a value before binding.
        /// </summary>
        private string _selectionGroup;
        private List<TmpDeviceTemplateOption> _deviceTemplateOptions = new();

        public DeviceTemplateSelectionGroupClass()
        {
        }

        public string SelectionGroup
        {
            get => _selectionGroup;
            set
            {
                if (value == _selectionGroup) return;
                _selectionGroup = value;
                OnPropertyChanged();
            }
        }

        public List<TmpDeviceTemplateOption> DeviceTemplateOptions
        {
            get => _deviceTemplateOptions;
            set
            {
                // Equals here compares list references, so refilling the same list in place raises
                // no notification and bound views will not refresh; assign a new list to get one.
                if (Equals(value, _deviceTemplateOptions)) return;
                _deviceTemplateOptions = value;
                OnPropertyChanged();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Nothing in this class calls SetField; it raises PropertyChanged only when the default
        /// comparer sees a new value, and returns whether it did.
        /// </summary>
        protected bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}
