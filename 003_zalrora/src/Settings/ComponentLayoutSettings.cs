/*
 * Holds the options for arranging components: component spacing 80, a preferred area of 1400 wide
 * by 1000 high, grid spacing 0, arrangement and label consideration on, and grouping off by
 * default. Each setter except ConsiderLabels raises PropertyChanged with an explicit nameof name,
 * and only when the value changes. ConsiderLabels stores its value without notifying. ShallowCopy
 * keeps the subscribers, while DeepCopy clears them.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace zalrora.Settings;

[Serializable]
public class ComponentLayoutSettings : INotifyPropertyChanged
{
    private bool _componentArrangement = true;
    private double _componentSpacing = 80;
    private bool _considerLabels = true;
    private double _gridSpacing;
    private bool _groupingActive;
    private double _preferredLayoutHeight = 1000;
    private double _preferredLayoutWidth = 1400;

    public ComponentLayoutSettings()
    {
    }

    public ComponentLayoutSettings ShallowCopy()
    {
        // MemberwiseClone copies the event delegate too, so the copy raises its changes to the
        // original's subscribers.
        var instance = (ComponentLayoutSettings)MemberwiseClone();
        return instance;
    }

    /// <summary>
    /// All fields are value types, so MemberwiseClone already gives an independent copy; unlike
    /// ShallowCopy, DeepCopy leaves the event handlers behind.
    /// </summary>
    public ComponentLayoutSettings DeepCopy()
    {
        var instance = (ComponentLayoutSettings)MemberwiseClone();
        instance.PropertyChanged = null;
        return instance;
    }

    public bool ComponentArrangement
    {
        get => _componentArrangement;
        set
        {
            if (value == _componentArrangement)
                return;
            _componentArrangement = value;
            // nameof yields the same name CallerMemberName would supply, so either form reports
            // ComponentArrangement.
            OnPropertyChanged(nameof(ComponentArrangement));
        }
    }

    public double ComponentSpacing
    {
        get => _componentSpacing;
        set
        {
            // double.Equals treats NaN as equal to NaN, unlike ==, so assigning NaN twice raises
            // the event only once.
            if (value.Equals(_componentSpacing))
                return;
            _componentSpacing = value;
            OnPropertyChanged(nameof(ComponentSpacing));
        }
    }

    public bool ConsiderLabels
    {
        get => _considerLabels;
        // No equality check and no PropertyChanged here, so a bound view is not told when
        // ConsiderLabels changes.
        set => _considerLabels = value;
    }

    public double GridSpacing
    {
        get => _gridSpacing;
        set
        {
            if (value.Equals(_gridSpacing))
                return;
            _gridSpacing = value;
            OnPropertyChanged(nameof(GridSpacing));
        }
    }

    public bool GroupingActive
    {
        get => _groupingActive;
        set
        {
            if (value == _groupingActive)
                return;
            _groupingActive = value;
            OnPropertyChanged(nameof(GroupingActive));
        }
    }

    public double PreferredLayoutWidth
    {
        get => _preferredLayoutWidth;
        set
        {
            if (value.Equals(_preferredLayoutWidth))
                return;
            _preferredLayoutWidth = value;
            OnPropertyChanged(nameof(PreferredLayoutWidth));
        }
    }

    public double PreferredLayoutHeight
    {
        get => _preferredLayoutHeight;
        set
        {
            if (value.Equals(_preferredLayoutHeight))
                return;
            _preferredLayoutHeight = value;
            OnPropertyChanged(nameof(PreferredLayoutHeight));
        }
    }

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// The propertyName default applies only when a caller omits the argument; every setter here
    /// passes nameof explicitly.
    /// </summary>
    protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
