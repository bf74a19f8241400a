/*
 * Holds one origin's drawing id, entity handle, block image, panel name, part number, part type
 * and its list of compatible circuits as a bindable item. Each setter compares the new value with
 * the stored one and raises PropertyChanged only on a difference.
 */
using System.ComponentModel;

namespace zalrora.UI
{   
    // New ViewModel for Compatible Origin
    public class CompatibleOrigin : INotifyPropertyChanged
    {
        private Guid _drawingId;
        private string _entityHandle;
        /// <summary>
        /// A plain List raises nothing when items are added or removed; only assigning a different
        /// list instance through the setter notifies bindings.
        /// </summary>
        private List<CompatibleCircuit> _compatibleCircuitList = new List<CompatibleCircuit>();
        private byte[] _blockImage;
        private string _panelName;
        private string _partNo;
        private object _partTypeId;

        public CompatibleOrigin() { }
        public Guid DrawingId
        {
            get => _drawingId;
            set
            {
                if (value.Equals(_drawingId)) return;
                _drawingId = value;
                OnPropertyChanged();
            }
        }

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

        public List<CompatibleCircuit> CompatibleCircuitList
        {
            get => _compatibleCircuitList;
            set
            {
                // Lists compare by reference here, so assigning a new list with the same circuits
                // still counts as a change.
                if (Equals(value, _compatibleCircuitList)) return;
                _compatibleCircuitList = value;
                OnPropertyChanged();
            }
        }

        public byte[] BlockImage
        {
            get => _blockImage;
            set
            {
                if (Equals(value, _blockImage)) return;
                _blockImage = value;
                OnPropertyChanged();
            }
        }

        // Additional properties for Origin data
        public string PartNo
        {
            get => _partNo;
            set {
                if (value == _partNo) return;
                _partNo = value;
                OnPropertyChanged();
            }
        }

        public string PanelName
        {
            get => _panelName;
            set {
                if (value == _panelName) return;
                _panelName = value;
                OnPropertyChanged();
            }
        }

        public object PartTypeId
        {
            get => _partTypeId;
            set {
                // object.Equals defers to the runtime type's Equals, so a boxed int 5 replacing
                // another boxed int 5 is treated as equal and raises nothing, while 5 as int and 5
                // as long compare unequal.
                if (object.Equals(value, _partTypeId)) return;
                _partTypeId = value;
                OnPropertyChanged();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
