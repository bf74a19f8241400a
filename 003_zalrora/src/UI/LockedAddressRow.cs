using System;
using System.ComponentModel;

namespace zalrora.UI;

/// <summary>
///     UI-facing wrapper over a LockedAddress entity that raises
///     PropertyChanged when its address or type is edited.
/// </summary>
public sealed class LockedAddressRow : INotifyPropertyChanged
{
    private readonly Guid _circuitId;
    private readonly jalnenex.workingdb.LockedAddress _entity;
    private PropertyChangedEventHandler? _propertyChanged;
    private bool _isMarkedForRemoval;

    public LockedAddressRow(jalnenex.workingdb.LockedAddress entity, Guid circuitId, bool isAdded = false)
    {
        _entity = entity;
        _circuitId = circuitId;
        IsAdded = isAdded;
    }

    /// <summary>The row was added while the dialog is open and is not saved yet.</summary>
    public bool IsAdded { get; }

    /// <summary>Ticked in the grid's removal column.</summary>
    public bool IsMarkedForRemoval
    {
        get => _isMarkedForRemoval;
        set
        {
            if (_isMarkedForRemoval == value) return;
            _isMarkedForRemoval = value;
            RaisePropertyChanged(nameof(IsMarkedForRemoval));
        }
    }

    /// <summary>An address of a reserved range (added from–to, held by no device).</summary>
    public bool IsSearchArea => IsReserved;

    /// <summary>
    ///     The backing entity.
    /// </summary>
    public jalnenex.workingdb.LockedAddress Entity => _entity;

    public int Address
    {
        get => _entity.Address;
        set
        {
            if (_entity.Address == value) return;
            _entity.Address = value;
            RaisePropertyChanged(nameof(Address));
        }
    }

    public Guid? TypeId
    {
        get => _entity.TypeId;
        set
        {
            if (_entity.TypeId == value) return;
            _entity.TypeId = value;
            RaisePropertyChanged(nameof(TypeId));
        }
    }

    /// <summary>
    /// A lock with no device counts as a reservation only.
    /// </summary>
    public bool IsReserved => !_entity.CircuitDeviceId.HasValue;

    /// <summary>
    /// A lock whose device has no loaded circuit also reports as not connected.
    /// </summary>
    public bool IsNotConnected => LockedAddressCleanup.DeviceNotConnected(_entity.CircuitDeviceId, _entity.CircuitDevice?.CircuitId, _circuitId);

    /// <summary>
    /// Falls back to the placeholder when the device or its part number is not loaded.
    /// </summary>
    public string Device => IsReserved ? string.Empty : _entity.CircuitDevice?.DeviceTable?.PartNo ?? "未知设备";

    /// <summary>
    /// Reserved takes priority over the connection check.
    /// </summary>
    public string Status => IsReserved ? "已占用" : IsNotConnected ? "未接入" : "已接入";

    /// <summary>
    /// Only Address and TypeId raise notifications; the derived properties never do.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged
    {
        add => _propertyChanged += value;
        remove => _propertyChanged -= value;
    }

    private void RaisePropertyChanged(string propertyName)
    {
        _propertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
