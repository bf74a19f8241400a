/*
 * Holds the catalogue of report columns that a legend listing can offer. Each entry carries a
 * display name, a query column name, a default position, a width and flags for default visibility
 * and ascending sort. Every instance builds its own collection in the field initializer, so two
 * instances share ReportColumn objects only if a caller assigns one collection to both.
 * AvailableColumns exposes the collection, and its setter goes through SetField, so replacing the
 * whole collection raises PropertyChanged. Edits made inside the collection are reported only by
 * the collection's own CollectionChanged event.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace zalrora.Settings;

/// <summary>
/// The attribute is read only by serializers that honour it and adds no behaviour inside this
/// class.
/// </summary>
[Serializable]
public class LegendColumns : INotifyPropertyChanged
{
    /// <summary>
    /// Thirty-four entries are created here for each new instance. DefaultListDisplayColumnOrder
    /// runs from 1 to 28 and then from 30 to 35, so 29 is unused and an order value is not the
    /// entry's index: the entry with order 30 sits at index 28. Five entries set IsDefault (orders
    /// 1, 2, 3, 5 and 7), and of these, orders 3 and 5 also set SortAscending. Properties left out
    /// of an initializer keep whatever defaults ReportColumn gives them.
    /// </summary>
    private ObservableCollection<ReportColumn> _availableColumns =
        new ObservableCollection<ReportColumn>
        {
            new ()
            {
                // Both names come from ar.ys with a fixed integer argument. The query argument
                // here is also used by the order-33 entry. Several ColumnName arguments in this
                // list recur in LumpSumColumns, sometimes paired with a different query argument.
                ColumnName = ar.ys(-2141161546),
                QueryColumnName = ar.ys(-2141160456),
                DefaultListDisplayColumnOrder = 1,
                ColumnWidth = 10,
                IsDefault = true
            },
            new ()
            {
                ColumnName = ar.ys(-2141167422),
                QueryColumnName = ar.ys(-2141167373),
                DefaultListDisplayColumnOrder = 2,
                ColumnWidth = 10,
                IsDefault = true
            },
            new ()
            {
                ColumnName = ar.ys(-2141167384),
                QueryColumnName = ar.ys(-2141167459),
                DefaultListDisplayColumnOrder = 3,
                ColumnWidth = 15,
                IsDefault = true,
                SortAscending = true
            },
            new ()
            {
                ColumnName = ar.ys(-2141167436),
                QueryColumnName = ar.ys(-2141167446),
                DefaultListDisplayColumnOrder = 4,
                ColumnWidth = 15
            },
            new ()
            {
                ColumnName = ar.ys(-2141167523),
                QueryColumnName = ar.ys(-2141167537),
                DefaultListDisplayColumnOrder = 5,
                ColumnWidth = 15,
                IsDefault = true,
                SortAscending = true
            },
            new ()
            {
                ColumnName = ar.ys(-2141167489),
                QueryColumnName = ar.ys(-2141167509),
                DefaultListDisplayColumnOrder = 6,
                ColumnWidth = 15
            },
            new ()
            {
                ColumnName = ar.ys(-2141167596),
                QueryColumnName = ar.ys(-2141167606),
                DefaultListDisplayColumnOrder = 7,
                ColumnWidth = 25,
                IsDefault = true
            },
            new ()
            {
                ColumnName = ar.ys(-2141167555),
                QueryColumnName = ar.ys(-2141167570),
                DefaultListDisplayColumnOrder = 8,
                ColumnWidth = 15
            },
            new ()
            {
                ColumnName = ar.ys(-2141159487),
                QueryColumnName = ar.ys(-2141159434),
                DefaultListDisplayColumnOrder = 9,
                ColumnWidth = 15
            },
            new ()
            {
                ColumnName = ar.ys(-2141159443),
                QueryColumnName = ar.ys(-2141159526), DefaultListDisplayColumnOrder = 10, ColumnWidth = 15
            },
            new ()
            {
                ColumnName = ar.ys(-2141159548),
                QueryColumnName = ar.ys(-2141159500), DefaultListDisplayColumnOrder = 11, ColumnWidth = 15
            },
            new ()
            {
                ColumnName = ar.ys(-2141159511),
                QueryColumnName = ar.ys(-2141159594),
                DefaultListDisplayColumnOrder = 12, ColumnWidth = 15
            },
            new ()
            {
                ColumnName = ar.ys(-2141159616),
                QueryColumnName = ar.ys(-2141159567), DefaultListDisplayColumnOrder = 13, ColumnWidth = 15
            },
            new ()
            {
                ColumnName = ar.ys(-2141159577),
                QueryColumnName = ar.ys(-2141159572), DefaultListDisplayColumnOrder = 14, ColumnWidth = 15
            },
            new ()
            {
                ColumnName = ar.ys(-2141159650),
                QueryColumnName = ar.ys(-2141159676), DefaultListDisplayColumnOrder = 15, ColumnWidth = 15
            },
            new ()
            {
                ColumnName = ar.ys(-2141159625),
                QueryColumnName = ar.ys(-2141159728), DefaultListDisplayColumnOrder = 16, ColumnWidth = 15
            },
            new ()
            {
                ColumnName = ar.ys(-2141159689),
                QueryColumnName = ar.ys(-2141159790), DefaultListDisplayColumnOrder = 17, ColumnWidth = 15
            },
            new ()
            {
                ColumnName = ar.ys(-2141159759),
                QueryColumnName = ar.ys(-2141159774), DefaultListDisplayColumnOrder = 18, ColumnWidth = 15
            },
            new ()
            {
                ColumnName = ar.ys(-2141159842),
                QueryColumnName = ar.ys(-2141159862), DefaultListDisplayColumnOrder = 19, ColumnWidth = 15
            },
            new ()
            {
                ColumnName = ar.ys(-2141159839),
                QueryColumnName = ar.ys(-2141159918), DefaultListDisplayColumnOrder = 20, ColumnWidth = 15
            },
            new ()
            {
                ColumnName = ar.ys(-2141159922),
                QueryColumnName = ar.ys(-2141159894), DefaultListDisplayColumnOrder = 21, ColumnWidth = 15
            },
            new ()
            {
                ColumnName = ar.ys(-2141159992),
                QueryColumnName = ar.ys(-2141159967), DefaultListDisplayColumnOrder = 22, ColumnWidth = 15
            },
            new ()
            {
                ColumnName = ar.ys(-2141160040),
                QueryColumnName = ar.ys(-2141160007), DefaultListDisplayColumnOrder = 23, ColumnWidth = 15
            },
            new ()
            {
                ColumnName = ar.ys(-2141160097),
                QueryColumnName = ar.ys(-2141160070), DefaultListDisplayColumnOrder = 24, ColumnWidth = 15
            },
            new ()
            {
                ColumnName = ar.ys(-2141160166),
                QueryColumnName = ar.ys(-2141160179), DefaultListDisplayColumnOrder = 25, ColumnWidth = 15
            },
            new ()
            {
                ColumnName = ar.ys(-2141160156),
                QueryColumnName = ar.ys(-2141160226), DefaultListDisplayColumnOrder = 26, ColumnWidth = 15
            },
            new ()
            {
                ColumnName = ar.ys(-2141160203),
                QueryColumnName = ar.ys(-2141160209), DefaultListDisplayColumnOrder = 27, ColumnWidth = 15
            },
            new ()
            {
                ColumnName = ar.ys(-2141160313),
                QueryColumnName = ar.ys(-2141160266), DefaultListDisplayColumnOrder = 28, ColumnWidth = 15
            },
            new ()
            {
                ColumnName = ar.ys(-2141160277),
                QueryColumnName = ar.ys(-2141160383), DefaultListDisplayColumnOrder = 30, ColumnWidth = 35
            },
            new ()
            {
                ColumnName = ar.ys(-2141160322),
                QueryColumnName = ar.ys(-2141160426), DefaultListDisplayColumnOrder = 31, ColumnWidth = 15
            },
            new ()
            {
                ColumnName = ar.ys(-2141160393),
                QueryColumnName = ar.ys(-2141160401), DefaultListDisplayColumnOrder = 32, ColumnWidth = 15
            },
            new ()
            {
                ColumnName = ar.ys(-2141160504),
                QueryColumnName = ar.ys(-2141160456), DefaultListDisplayColumnOrder = 33, ColumnWidth = 25
            },
            new ()
            {
                ColumnName = ar.ys(-2141160466),
                QueryColumnName = ar.ys(-2141160547), DefaultListDisplayColumnOrder = 34, ColumnWidth = 15
            },
            new ()
            {
                ColumnName = ar.ys(-2141160521),
                QueryColumnName = ar.ys(-2141160535), DefaultListDisplayColumnOrder = 35, ColumnWidth = 15
            },
        };

    public ObservableCollection<ReportColumn> AvailableColumns
    {
        // The getter hands out the live collection, so a caller that adds, removes or reorders
        // items changes this instance directly and raises no PropertyChanged here.
        get { return _availableColumns; }
        // CallerMemberName makes SetField report the change as AvailableColumns. Null can be
        // assigned: it is stored, the event fires, and later reads return null.
        set { SetField(ref _availableColumns, value); }
    }

    /// <summary>
    /// Stays null until a handler subscribes; raising it with no subscribers does nothing.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// When the argument is omitted, the compiler supplies the caller's member name, so a call from
    /// a property setter reports that property. Being virtual, it lets a subclass hook every change
    /// notification.
    /// </summary>
    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        // The null-conditional invocation reads the delegate once, so a handler removed between
        // the check and the call cannot cause a NullReferenceException.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Returns true only when the value differed and was stored, so callers can run follow-up work
    /// only on a real change.
    /// </summary>
    protected bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // ObservableCollection does not override Equals, so for the column list this is a
        // reference test. Re-assigning the same instance is ignored, while a different collection
        // with identical items still counts as a change.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        // The field is written before the event is raised, so handlers that read the property see
        // the new value.
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
