/*
 * Groups riser circuits under a panel (RiserPanelGroup) or under a part number (RiserPartGroup),
 * and exposes a tri-state IsIncluded value that a bound checkbox can show. Both classes are wired
 * the same way. The Circuits collection's CollectionChanged handler subscribes to each added
 * circuit's PropertyChanged and unsubscribes each removed one. Every GenerateCircuit change or
 * collection change raises PropertyChanged for IsIncluded, so the group value is read again, and
 * setting IsIncluded to true or false pushes that value down to the circuits. The string, image
 * and id setters return early when the value is unchanged, so listeners hear only real changes.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using zalrora.Settings;

namespace zalrora.UI
{
    /// <summary>
    /// Holds one panel's identity (name, part number, drawing id and entity handle) alongside its
    /// circuits; only the circuits drive IsIncluded.
    /// </summary>
    public class RiserPanelGroup : INotifyPropertyChanged
    {
        private string _panelName;
        private string _partNo;
        private string _originProperties = string.Empty;
        private byte[] _blockImage;
        private Guid _drawingId;
        private string _entityHandle;
        /// <summary>
        /// Backing value for IsIncluded; it is read back only while Circuits is empty, and once any
        /// circuit exists the value is computed from the circuits instead.
        /// </summary>
        private bool? _isIncluded;
        private ObservableCollection<CircuitRiserSettings> _circuits = new ObservableCollection<CircuitRiserSettings>();

        public RiserPanelGroup()
        {
            // The initial collection is created by the field initializer rather than the Circuits
            // setter, so its CollectionChanged handler is hooked here; it starts empty, so no
            // per-circuit handlers are needed yet.
            _circuits.CollectionChanged += OnCircuitsCollectionChanged;
        }

        public string PanelName
        {
            get => _panelName;
            set
            {
                if (value == _panelName) return;
                _panelName = value;
                OnPropertyChanged();
            }
        }

        public string PartNo
        {
            get => _partNo;
            set
            {
                if (value == _partNo) return;
                _partNo = value;
                OnPropertyChanged();
            }
        }

        public string OriginProperties
        {
            get => _originProperties;
            set
            {
                // Null is stored as an empty string, so the getter never returns null and
                // assigning null over an empty value raises no notification.
                string newValue = value ?? string.Empty;
                if (newValue == _originProperties) return;
                _originProperties = newValue;
                OnPropertyChanged();
            }
        }

        public byte[] BlockImage
        {
            get => _blockImage;
            set
            {
                // Equals on two arrays compares references, so assigning a new array with
                // identical bytes still counts as a change and raises PropertyChanged.
                if (Equals(value, _blockImage)) return;
                _blockImage = value;
                OnPropertyChanged();
            }
        }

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

        /// <summary>
        /// Shortcut for generation of every circuit under this PANEL.
        /// </summary>
        public bool? IsIncluded
        {
            // Derived from the circuits: all on gives true, all off gives false and a mix gives
            // null. For example, three circuits with GenerateCircuit true, true, false make
            // hasIncluded and hasExcluded both true, so the getter returns null.
            get
            {
                // With no circuits there is nothing to derive from, so the last assigned value is
                // returned.
                if (Circuits.Count == 0) return _isIncluded;
                bool hasIncluded = Circuits.Any(c => c.GenerateCircuit);
                bool hasExcluded = Circuits.Any(c => !c.GenerateCircuit);
                return hasIncluded && hasExcluded ? (bool?)null : hasIncluded;
            }
            // True or false is copied onto each circuit, while null leaves the circuits untouched
            // and is only stored, so with circuits present the getter still reports their derived
            // state.
            set
            {
                if (value == true)
                {
                    foreach (CircuitRiserSettings c in Circuits)
                        c.GenerateCircuit = true;
                }
                else if (value == false)
                {
                    foreach (CircuitRiserSettings c in Circuits)
                        c.GenerateCircuit = false;
                }
                // Stored even when circuits exist, so it becomes the answer again if the
                // collection is later emptied.
                _isIncluded = value;
                OnPropertyChanged(nameof(IsIncluded));
            }
        }

        public ObservableCollection<CircuitRiserSettings> Circuits
        {
            get => _circuits;
            // Handlers move from the old collection to the new one so that toggling a circuit
            // refreshes the group checkbox. Circuits added to the collection later are hooked
            // as well.
            set
            {
                // The old collection's handlers are removed first so that events from a discarded
                // collection no longer reach this group; a null value is accepted and simply
                // leaves nothing hooked.
                if (_circuits != null)
                {
                    _circuits.CollectionChanged -= OnCircuitsCollectionChanged;
                    foreach (CircuitRiserSettings c in _circuits)
                        c.PropertyChanged -= OnCircuitPropertyChanged;
                }

                _circuits = value;

                if (_circuits != null)
                {
                    _circuits.CollectionChanged += OnCircuitsCollectionChanged;
                    foreach (CircuitRiserSettings c in _circuits)
                        c.PropertyChanged += OnCircuitPropertyChanged;
                }

                // Both Circuits and IsIncluded are announced, because the derived state depends on
                // the new items.
                OnPropertyChanged();
                OnPropertyChanged(nameof(IsIncluded));
            }
        }

        /// <summary>
        /// Only GenerateCircuit changes affect the group value; changes to other circuit properties
        /// are ignored.
        /// </summary>
        private void OnCircuitPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(CircuitRiserSettings.GenerateCircuit))
                OnPropertyChanged(nameof(IsIncluded));
        }

        /// <summary>
        /// Keeps the per-circuit subscriptions in step with the collection. Removed items are
        /// unsubscribed and added items subscribed, so a Replace both unhooks the old circuit and
        /// hooks the new one. IsIncluded is raised on every change, since adding or removing a
        /// circuit can move it between true, false and null.
        /// </summary>
        private void OnCircuitsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
                foreach (CircuitRiserSettings c in e.OldItems)
                    c.PropertyChanged -= OnCircuitPropertyChanged;
            if (e.NewItems != null)
                foreach (CircuitRiserSettings c in e.NewItems)
                    c.PropertyChanged += OnCircuitPropertyChanged;
            OnPropertyChanged(nameof(IsIncluded));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so the plain setters pass no
        /// argument; IsIncluded and the handlers pass the name explicitly.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// Same tri-state circuit grouping as RiserPanelGroup, keyed only by part number and image,
    /// with no panel name, drawing or entity fields.
    /// </summary>
    public class RiserPartGroup : INotifyPropertyChanged
    {
        private string _partNo;
        private byte[] _blockImage;
        private bool? _isIncluded;
        private ObservableCollection<CircuitRiserSettings> _circuits = new ObservableCollection<CircuitRiserSettings>();

        public RiserPartGroup()
        {
            _circuits.CollectionChanged += OnCircuitsCollectionChanged;
        }

        public string PartNo
        {
            get => _partNo;
            set
            {
                if (value == _partNo) return;
                _partNo = value;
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

        /// <summary>
        /// Computed as in RiserPanelGroup: mixed GenerateCircuit values give null, uniform values
        /// give that value, and an empty collection falls back to the stored field.
        /// </summary>
        public bool? IsIncluded
        {
            get
            {
                if (Circuits.Count == 0) return _isIncluded;
                bool hasIncluded = Circuits.Any(c => c.GenerateCircuit);
                bool hasExcluded = Circuits.Any(c => !c.GenerateCircuit);
                return hasIncluded && hasExcluded ? (bool?)null : hasIncluded;
            }
            set
            {
                if (value == true)
                {
                    foreach (CircuitRiserSettings c in Circuits)
                        c.GenerateCircuit = true;
                }
                else if (value == false)
                {
                    foreach (CircuitRiserSettings c in Circuits)
                        c.GenerateCircuit = false;
                }
                _isIncluded = value;
                OnPropertyChanged(nameof(IsIncluded));
            }
        }

        public ObservableCollection<CircuitRiserSettings> Circuits
        {
            get => _circuits;
            // Swaps the collection, moving the CollectionChanged handler and the per-circuit
            // PropertyChanged handlers from the old collection to the new one.
            set
            {
                if (_circuits != null)
                {
                    _circuits.CollectionChanged -= OnCircuitsCollectionChanged;
                    foreach (CircuitRiserSettings c in _circuits)
                        c.PropertyChanged -= OnCircuitPropertyChanged;
                }

                _circuits = value;

                if (_circuits != null)
                {
                    _circuits.CollectionChanged += OnCircuitsCollectionChanged;
                    foreach (CircuitRiserSettings c in _circuits)
                        c.PropertyChanged += OnCircuitPropertyChanged;
                }

                OnPropertyChanged();
                OnPropertyChanged(nameof(IsIncluded));
            }
        }

        private void OnCircuitPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(CircuitRiserSettings.GenerateCircuit))
                OnPropertyChanged(nameof(IsIncluded));
        }

        /// <summary>
        /// Subscribes added circuits, unsubscribes removed ones, then announces IsIncluded again.
        /// </summary>
        private void OnCircuitsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
                foreach (CircuitRiserSettings c in e.OldItems)
                    c.PropertyChanged -= OnCircuitPropertyChanged;
            if (e.NewItems != null)
                foreach (CircuitRiserSettings c in e.NewItems)
                    c.PropertyChanged += OnCircuitPropertyChanged;
            OnPropertyChanged(nameof(IsIncluded));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
