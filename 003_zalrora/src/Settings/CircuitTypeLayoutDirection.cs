/*
 * Records a left-to-right or right-to-left layout choice for one circuit type, identified by a
 * name and a Guid, as bindable properties that raise PropertyChanged only on real changes.
 * LeftToRight starts true and RightToLeft starts false. The two flags are separate fields, so
 * setting one leaves the other as it was. ShallowCopy keeps the event subscribers through
 * MemberwiseClone, while DeepCopy drops them.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace zalrora.Settings;

[Serializable]
public class CircuitTypeLayoutDirection : INotifyPropertyChanged
{
    private string _typeName;
    private Guid _typeId;
    private bool _rightToLeft;
    private bool _leftToRight = true;

    public CircuitTypeLayoutDirection()
    {
    }

    public CircuitTypeLayoutDirection ShallowCopy()
    {
        // The copy shares the original's PropertyChanged delegate, so its changes reach the same
        // subscribers.
        var instance = (CircuitTypeLayoutDirection)MemberwiseClone();
        return instance;
    }

    /// <summary>
    /// Copies the type name; the Guid and flags are value types and are already duplicated by
    /// MemberwiseClone. The copy starts with no PropertyChanged handlers.
    /// </summary>
    public CircuitTypeLayoutDirection DeepCopy()
    {
        var instance = (CircuitTypeLayoutDirection)MemberwiseClone();
        instance.PropertyChanged = null;
        if (TypeName != null)
            instance.TypeName = string.Copy(TypeName);
        return instance;
    }

    public string TypeName
    {
        get => _typeName;
        set
        {
            if (value == _typeName)
                return;
            _typeName = value;
            OnPropertyChanged();
        }
    }

    public Guid TypeId
    {
        get => _typeId;
        set
        {
            // Guid == compares by value, so assigning an equal Guid again raises nothing.
            if (value == _typeId)
                return;
            _typeId = value;
            OnPropertyChanged();
        }
    }

    public bool LeftToRight
    {
        get => _leftToRight;
        set
        {
            if (value == _leftToRight)
                return;
            _leftToRight = value;
            OnPropertyChanged();
        }
    }

    public bool RightToLeft
    {
        get => _rightToLeft;
        set
        {
            if (value == _rightToLeft)
                return;
            _rightToLeft = value;
            OnPropertyChanged();
        }
    }

    public event PropertyChangedEventHandler PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
