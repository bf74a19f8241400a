/*
 * Holds the settings for one circuit in a riser drawing as bindable properties. Most setters
 * return early when the new value equals the stored one; otherwise they store it and raise
 * PropertyChanged with their own name, which CallerMemberName fills in. XmlSerializer leaves out
 * members marked XmlIgnore, so an instance it builds keeps their initializer or default values.
 * Setting the obsolete IsPriorityCircuit flag can raise the integer Priority. ShallowCopy and
 * DeepCopy both start from MemberwiseClone, and only DeepCopy drops the event subscribers.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;

namespace zalrora.Settings;

[Serializable]
public class CircuitRiserSettings : INotifyPropertyChanged
{
    private bool _drawRightToLeft;
    private Guid _circuitId;
    private bool _isPriorityCircuit;          // Kept for backward-compatible XML deserialization
    private int _priority;
    /// <summary>
    /// Starts true, so GenerateCircuit reads true until something assigns false.
    /// </summary>
    private bool _generateCircuit = true;
    private bool _ignoreSequence;             // per-circuit "Ignore Sequence" flag
    private int _subElevation;                // per-circuit sub-elevation override
    private bool _ignoreSegmentsForLayout;    // per-circuit flag to ignore segment drawing
    private bool _mergeSegments;              // per-circuit "Merge Segments" flag for riser algorithm
    private bool _showCircuitQty;             // per-circuit "Show circuit qty" display toggle
    private string _displayName;
    private string _limitTypes;
    private bool _wrapCircuit;
    /// <summary>
    /// Nullable, with a starting value of 20; null is a distinct state that the setter stores and
    /// reports like any other value.
    /// </summary>
    private int? _wrapDeviceQty = 20;
    private bool _showTypicalWiring;
    /// <summary>
    /// Starts empty, and the OriginProperties setter turns null into empty, so this field never
    /// holds null.
    /// </summary>
    private string _originProperties = string.Empty;
    /// <summary>
    /// Starts at 7; because ResolvedColorIndex is XmlIgnore'd, every deserialized instance reads 7
    /// until something assigns it.
    /// </summary>
    private int _resolvedColorIndex = 7;

    public CircuitRiserSettings()
    {
    }

    [Obsolete("Per-circuit IgnoreSequence was never consumed by layout engine. Use global RiserIgnoreSequence instead.")]
    public bool IgnoreSequence
    {
        get => _ignoreSequence;
        set
        {
            if (value == _ignoreSequence)
                return;
            _ignoreSequence = value;
            OnPropertyChanged();
        }
    }

    [Obsolete("Per-circuit MergeSegments was never consumed by layout engine. Use global RiserMergeSegments instead.")]
    public bool MergeSegments
    {
        get => _mergeSegments;
        set
        {
            if (value == _mergeSegments)
                return;
            _mergeSegments = value;
            OnPropertyChanged();
        }
    }

    [Obsolete("Per-circuit ShowCircuitQty was never consumed by layout engine. Use global RiserShowCircuitQty instead.")]
    public bool ShowCircuitQty
    {
        get => _showCircuitQty;
        set
        {
            if (value == _showCircuitQty)
                return;
            _showCircuitQty = value;
            OnPropertyChanged();
        }
    }

    [Obsolete("Per-circuit IgnoreSegmentsForLayout was never consumed by layout engine.")]
    public bool IgnoreSegmentsForLayout
    {
        get => _ignoreSegmentsForLayout;
        set
        {
            if (value == _ignoreSegmentsForLayout)
                return;
            _ignoreSegmentsForLayout = value;
            OnPropertyChanged();
        }
    }

    [Obsolete("Per-circuit SubElevation was never consumed by layout engine.")]
    public int SubElevation
    {
        get => _subElevation;
        set
        {
            if (value == _subElevation)
                return;
            _subElevation = value;
            OnPropertyChanged();
        }
    }

    [Obsolete("Use Priority (int) instead. Kept for backward-compatible XML deserialization.")]
    public bool IsPriorityCircuit
    {
        get => _isPriorityCircuit;
        set
        {
            if (value == _isPriorityCircuit)
                return;
            _isPriorityCircuit = value;
            // Setting true raises an unset Priority of 0 to 1 by writing the field directly, so
            // only IsPriorityCircuit is announced, not Priority. Example: with Priority 0, setting
            // true gives 1; with Priority 3, the value stays 3; setting false never lowers
            // Priority. A later assignment to Priority overwrites the raised value.
            if (value && _priority == 0)
                _priority = 1;
            OnPropertyChanged();
        }
    }

    public int Priority
    {
        get => _priority;
        set
        {
            if (value == _priority)
                return;
            _priority = value;
            OnPropertyChanged();
        }
    }

    public bool DrawRightToLeft
    {
        get => _drawRightToLeft;
        set
        {
            if (value == _drawRightToLeft)
                return;
            _drawRightToLeft = value;
            OnPropertyChanged();
        }
    }

    public Guid CircuitId
    {
        get => _circuitId;
        set
        {
            // Guid.Equals compares by value, so assigning an equal Guid from another source raises
            // nothing.
            if (value.Equals(_circuitId))
                return;
            _circuitId = value;
            OnPropertyChanged();
        }
    }

    public bool GenerateCircuit
    {
        get => _generateCircuit;
        set
        {
            if (value == _generateCircuit)
                return;
            _generateCircuit = value;
            OnPropertyChanged();
        }
    }

    public string DisplayName
    {
        get => _displayName;
        set
        {
            // String == compares contents ordinally, so an equal string in a different instance is
            // skipped; null and empty count as different values.
            if (value == _displayName)
                return;
            _displayName = value;
            OnPropertyChanged();
        }
    }

    public string LimitTypes
    {
        get => _limitTypes;
        set
        {
            if (value == _limitTypes)
                return;
            _limitTypes = value;
            OnPropertyChanged();
        }
    }

    public bool WrapCircuit
    {
        get => _wrapCircuit;
        set
        {
            if (value == _wrapCircuit)
                return;
            _wrapCircuit = value;
            OnPropertyChanged();
        }
    }

    public int? WrapDeviceQty
    {
        get => _wrapDeviceQty;
        set
        {
            // Lifted int? comparison: null equals null and differs from any number. Switching from
            // 20 to null raises a change, but assigning null twice raises it only once.
            if (value == _wrapDeviceQty)
                return;
            _wrapDeviceQty = value;
            OnPropertyChanged();
        }
    }

    public bool ShowTypicalWiring
    {
        get => _showTypicalWiring;
        set
        {
            if (value == _showTypicalWiring)
                return;
            _showTypicalWiring = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// PanelName and PartNo are plain auto-properties: XML serialization skips them, and assigning
    /// them raises no PropertyChanged, so listeners are not told when they change.
    /// </summary>
    [XmlIgnore]
    public string PanelName { get; set; }
    [XmlIgnore]
    public string PartNo { get; set; }

    [XmlIgnore]
    public string OriginProperties
    {
        get => _originProperties;
        set
        {
            // Null is mapped to empty before the comparison, so assigning null while the value is
            // already empty raises nothing.
            var nextValue = value ?? string.Empty;
            if (nextValue == _originProperties)
                return;

            _originProperties = nextValue;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Like PanelName, DeviceCount, BlockImage, CircuitNameOnly and DefaultColorIndex raise no
    /// notifications when assigned.
    /// </summary>
    [XmlIgnore]
    public int DeviceCount { get; set; }
    [XmlIgnore]
    public byte[] BlockImage { get; set; }

    [XmlIgnore]
    public string CircuitNameOnly { get; set; }

    [XmlIgnore]
    public int DefaultColorIndex { get; set; }

    [XmlIgnore]
    public int ResolvedColorIndex
    {
        get => _resolvedColorIndex;
        set
        {
            if (value == _resolvedColorIndex)
                return;
            _resolvedColorIndex = value;
            OnPropertyChanged();
        }
    }

    public CircuitRiserSettings ShallowCopy()
    {
        // MemberwiseClone also copies the PropertyChanged delegate, so changes on the copy reach
        // the original's subscribers with the copy as sender; reference members such as BlockImage
        // are shared.
        var instance = (CircuitRiserSettings)MemberwiseClone();
        return instance;
    }

    /// <summary>
    /// Only the four strings are re-copied; BlockImage still shares the same byte array with the
    /// source. The copy starts with no event handlers. Null strings stay null.
    /// </summary>
    public CircuitRiserSettings DeepCopy()
    {
        var instance = (CircuitRiserSettings)MemberwiseClone();
        // Handlers are cleared before any setter below runs, so none of these assignments can
        // notify the source object's listeners.
        instance.PropertyChanged = null;
        if (DisplayName != null)
            instance.DisplayName = string.Copy(DisplayName);
        if (LimitTypes != null)
            instance.LimitTypes = string.Copy(LimitTypes);
        if (PanelName != null)
            instance.PanelName = string.Copy(PanelName);
        if (PartNo != null)
            instance.PartNo = string.Copy(PartNo);
        return instance;
    }

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// With no subscribers, the null-conditional call does nothing.
    /// </summary>
    protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>Marks the circuit for the flowchart riser layout when the layout is given no circuits.</summary>
    public bool FlowchartApplyLayout { get; set; }
}
