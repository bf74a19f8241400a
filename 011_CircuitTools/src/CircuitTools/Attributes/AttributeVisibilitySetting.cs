/*
 * Holds one attribute's type, name and visibility for data binding. Each setter raises
 * PropertyChanged with its own property name, which CallerMemberName supplies, even when the new
 * value equals the old one.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace CircuitTools.Attributes;

public class AttributeVisibilitySetting : INotifyPropertyChanged
{
    private string _attributeType;
    private string _name;
    private bool _visible;

    public string AttributeType
    {
        get => _attributeType;
        set
        {
            _attributeType = value;
            OnPropertyChanged();
        }
    }

    public string Name
    {
        get => _name;
        set
        {
            _name = value;
            OnPropertyChanged();
        }
    }

    public bool Visible
    {
        get => _visible;
        set
        {
            _visible = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Stays null until a listener subscribes, which is why the raise uses ?.Invoke.
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
