/*
 * Holds one circuit's id and display name as a bindable item whose setters raise PropertyChanged
 * only when the new value differs from the stored one.
 */
using System.ComponentModel;

namespace zalrora.UI
{   
    // New ViewModel for Sub-Class Items of CompatibleOrigin
    public class CompatibleCircuit : INotifyPropertyChanged
    {
        private Guid _circuitId;
        private string _displayName;

        public CompatibleCircuit() { }
        public Guid CircuitId
        {
            get => _circuitId;
            set
            {
                if (value.Equals(_circuitId)) return;
                _circuitId = value;
                OnPropertyChanged();
            }
        }

        public string DisplayName
        {
            get => _displayName;
            set
            {
                if (value == _displayName) return;
                _displayName = value;
                OnPropertyChanged();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so each setter raises its own
        /// name without passing it.
        /// </summary>
        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
