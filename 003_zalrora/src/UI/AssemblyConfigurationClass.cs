/*
 * A bindable model of an assembly configuration holding an id, a part number and a list of device
 * template selection groups. Each setter raises PropertyChanged only when it receives a different
 * value. Subscribers live in one delegate field, which add and remove update without locks and
 * which OnPropertyChanged reads to notify them. SetField offers the same compare, store and notify
 * step to this class and its subclasses.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;

namespace zalrora.UI
{
    public class AssemblyConfigurationClass: INotifyPropertyChanged
    {
        private Guid assemblyConfigurationId;
        /// <summary>
        /// Starts as an empty list, so the getter returns null only if null is assigned.
        /// </summary>
        private List<DeviceTemplateSelectionGroupClass> deviceTemplateSelectionGroups = new List<DeviceTemplateSelectionGroupClass>();
        private string partNo;
        private PropertyChangedEventHandler propertyChanged;

        public Guid AssemblyConfigurationId
        {
            get => assemblyConfigurationId;
            set
            {
                // An equal id returns early, so assigning the current value raises no event.
                if (value.Equals(assemblyConfigurationId)) return;
                assemblyConfigurationId = value;
                OnPropertyChanged(amtStrings.mx(64));
            }
        }

        public List<DeviceTemplateSelectionGroupClass> DeviceTemplateSelectionGroups
        {
            get => deviceTemplateSelectionGroups;
            set
            {
                // For a List this compares references, so assigning the same instance raises
                // nothing. Adding or removing items in the list never raises PropertyChanged.
                if (Equals(value, deviceTemplateSelectionGroups)) return;
                deviceTemplateSelectionGroups = value;
                OnPropertyChanged(amtStrings.mx(65));
            }
        }
        public string PartNo
        {
            get => partNo;
            set
            {
                if (value == partNo) return;
                partNo = value;
                OnPropertyChanged(amtStrings.mx(66));
            }
        }
        public event PropertyChangedEventHandler PropertyChanged
        {
            add
            {
                // Combines the handler with a snapshot and publishes the result only if the field
                // still holds that snapshot. If another thread changed the field meanwhile,
                // CompareExchange returns the newer value and the loop retries with it.
                var before = propertyChanged;
                while (true)
                {
                    var run = before;
                    var combined = (PropertyChangedEventHandler)Delegate.Combine(run, value);

                    before = Interlocked.CompareExchange(
                        ref propertyChanged,
                        combined,
                        run
                    );
                    if (ReferenceEquals(before, run))
                        break;
                }
            }
            remove
            {
                var before = propertyChanged;
                while (true)
                {
                    var run = before;
                    // Uses the same retry loop as add. Removing a handler that is not subscribed
                    // leaves the delegate unchanged, and removing the last one leaves null.
                    var combined = (PropertyChangedEventHandler)Delegate.Remove(run, value);
                    before = Interlocked.CompareExchange(
                        ref propertyChanged,
                        combined,
                        run
                    );
                    if (ReferenceEquals(before, run))
                        break;
                }
            }
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // The null-conditional reads the field once, so a handler removed on another thread
            // between the check and the call cannot cause a null reference.
            propertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // The default comparer for T compares reference types without value equality by
            // identity. Returns false without notifying when the value is unchanged, and true
            // after storing it and raising the event.
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}
