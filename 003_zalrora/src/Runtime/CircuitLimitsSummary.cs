/*
 * Holds the circuit overload items as a bindable collection and raises PropertyChanged when the
 * whole collection is replaced, while changes inside it come from the ObservableCollection.
 */
using jalnenex.workingdb;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text.Json.Serialization;

namespace zalrora.Runtime
{
    /// <summary>
    /// 电路超载信息
    /// </summary>
    public class CircuitLimitsSummary : INotifyPropertyChanged
    {
        private ObservableCollection<CircuitLimitsSummaryItem> _circuitLimitsSummaryItems = new();

        public ObservableCollection<CircuitLimitsSummaryItem> CircuitLimitsSummaryItems
        {
            get => _circuitLimitsSummaryItems;
            set
            {
                // ObservableCollection does not override Equals, so references are compared;
                // assigning the same instance raises no notification.
                if (object.Equals(value, _circuitLimitsSummaryItems)) return;
                _circuitLimitsSummaryItems = value;
                OnPropertyChanged();
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
