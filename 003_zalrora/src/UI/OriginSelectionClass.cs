/*
 * A bindable row for one origin in a selection list, holding its drawing, handle, image, part and
 * panel data plus a three-state check derived from its child circuits. The collection setter and
 * the CollectionChanged handler keep a PropertyChanged subscription on each circuit. Through it,
 * any circuit's IsChecked change re-raises the origin's IsChecked for the UI. Setting IsChecked to
 * true or false pushes that value to every circuit.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace zalrora.UI;

public class OriginSelectionClass : INotifyPropertyChanged
{
    private Guid _drawingId;
    private string? _entityHandle;
    private byte[]? _blockImage;
    private string? _partNo;
    private string? _panelName;
    private bool? _isChecked = false;
    private bool _isChildOriginReference = false;

    public OriginSelectionClass()
    {
        _circuitSelectionClasses.CollectionChanged += CircuitSelectionClasses_CollectionChanged;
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

    public string? EntityHandle
    {
        get => _entityHandle;
        set
        {
            if (value == _entityHandle) return;
            _entityHandle = value;
            OnPropertyChanged();
        }
    }

    public byte[]? BlockImage
    {
        get => _blockImage;
        set
        {
            if (Equals(value, _blockImage)) return;
            _blockImage = value;
            OnPropertyChanged();
        }
    }

    public string? PartNo
    {
        get => _partNo;
        set
        {
            if (value == _partNo) return;
            _partNo = value;
            OnPropertyChanged();
        }
    }

    public string? PanelName
    {
        get => _panelName;
        set
        {
            if (value == _panelName) return;
            _panelName = value;
            OnPropertyChanged();
        }
    }

    public bool? IsChecked
    {
        get
        {
            // The stored value is used only while there are no circuits. Otherwise the result is
            // null when the circuits are mixed, true when all are checked and false when none are.
            // A circuit whose IsChecked is null counts as unchecked, so circuits true, false and
            // null give null.
            if (_circuitSelectionClasses.Count == 0)
                return _isChecked;

            if (_circuitSelectionClasses.Any(x => x.IsChecked == true) && _circuitSelectionClasses.Any(x => x.IsChecked != true))
                return null;

            if (_circuitSelectionClasses.All(x => x.IsChecked == true))
                return true;

            if (_circuitSelectionClasses.All(x => x.IsChecked != true))
                return false;

            return false;
        }
        set
        {
            // Compares against the derived getter, so an origin whose circuits were changed one by
            // one still pushes a value it last stored down to them.
            if (value == IsChecked) return;
            // Null changes no circuit. With circuits present the getter keeps deriving from them,
            // so a stored null is seen only while the list is empty.
            if (value == true)
            {
                foreach (var circuit in _circuitSelectionClasses)
                {
                    circuit.IsChecked = true;
                }
            }
            if (value == false)
            {
                foreach (var circuit in _circuitSelectionClasses)
                {
                    circuit.IsChecked = false;
                }
            }

            // This field decides the getter's result only while there are no circuits.
            _isChecked = value;
            // A circuit changing its own IsChecked is relayed through the subscription below.
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// The field initializer runs before the constructor body, so the constructor can subscribe to
    /// this collection.
    /// </summary>
    private ObservableCollection<CircuitSelectionClass> _circuitSelectionClasses = [];

    public ObservableCollection<CircuitSelectionClass> CircuitSelectionClasses
    {
        get => _circuitSelectionClasses;
        set
        {
            // Detaching from the old collection and its circuits first stops replaced circuits
            // from still raising notifications on this origin. The new value must be non-null,
            // since it is subscribed to right away.
            if (Equals(value, _circuitSelectionClasses)) return;
            _circuitSelectionClasses.CollectionChanged -= CircuitSelectionClasses_CollectionChanged;
            foreach (var circuit in _circuitSelectionClasses) circuit.PropertyChanged -= Circuit_PropertyChanged;
            _circuitSelectionClasses = value;
            _circuitSelectionClasses.CollectionChanged += CircuitSelectionClasses_CollectionChanged;
            foreach (var circuit in _circuitSelectionClasses) circuit.PropertyChanged += Circuit_PropertyChanged;
            OnPropertyChanged();
        }
    }

    public bool IsChildOriginReference
    {
        get => _isChildOriginReference;
        set
        {
            if (value == _isChildOriginReference) return;
            _isChildOriginReference = value;
            OnPropertyChanged();
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    private void CircuitSelectionClasses_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Handlers are moved from removed circuits to added ones. IsChecked is then raised because
        // a change in membership can flip the derived state. For example, adding an unchecked
        // circuit to an origin whose circuits are all checked turns it from true to null.
        if (e.OldItems != null)
            foreach (CircuitSelectionClass circuit in e.OldItems) circuit.PropertyChanged -= Circuit_PropertyChanged;
        if (e.NewItems != null)
            foreach (CircuitSelectionClass circuit in e.NewItems) circuit.PropertyChanged += Circuit_PropertyChanged;
        OnPropertyChanged(nameof(IsChecked));
    }

    private void Circuit_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // nameof(IsChecked) gives the plain string "IsChecked", which matches the name the circuit
        // reports for its own IsChecked change.
        if (e.PropertyName == nameof(IsChecked)) OnPropertyChanged(nameof(IsChecked));
    }
}
