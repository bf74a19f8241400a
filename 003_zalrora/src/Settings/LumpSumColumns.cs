/*
 * Holds the catalogue of report columns offered for a lump-sum listing. It is built like the
 * legend catalogue but has more entries, positions spaced in tens, and format strings on some
 * numeric columns. Each instance constructs its own collection, and the format strings are
 * assembled at that moment from the precision values in SettingsHelper.CurrentProjectSettings.
 * Construction therefore depends on those settings being available, and later precision changes do
 * not reach an existing instance. AvailableColumns exposes the collection, replacing it raises
 * PropertyChanged through SetField, and changes inside it surface only through the collection's
 * own events.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace zalrora.Settings;

/// <summary>
/// Like the legend catalogue, the attribute matters only to serializers that look for it; the class
/// itself does nothing with it.
/// </summary>
[Serializable]
public class LumpSumColumns : INotifyPropertyChanged
{
    /// <summary>
    /// Forty-seven entries are created per instance. Orders start at 10 and mostly step by 10, and
    /// the values 15 and 205 fall between those steps. Gaps at 160, 330, 380 to 400 and 480 mean an
    /// order is not a list index. Seven entries set IsDefault (orders 10, 15, 100, 150, 170, 205
    /// and 210), and five set SortAscending (100, 180, 205, 420 and 430). Seven entries also carry
    /// a FormatString, built as ar.ys(-2141187569) followed by ar.ys(-2141187527) repeated once per
    /// unit of precision.
    /// </summary>
    private ObservableCollection<ReportColumn> _availableColumns =
        new ObservableCollection<ReportColumn>
        {
            new ()
            {
                // For the formatted entries, a precision of 3 yields the first piece plus three
                // copies of the second, and 0 yields the first piece alone. The order-360 entry
                // counts with LengthPrecision and the other six with CurrentPrecision. If
                // CurrentProjectSettings is null, construction throws NullReferenceException; a
                // negative precision makes Enumerable.Repeat throw ArgumentOutOfRangeException. In
                // either case no instance is produced. The query argument here is reused by the
                // order-30 entry, and the order-20 and order-40 entries share one as well.
                ColumnName = ar.ys(-2141161546),
                IsDefault = true,
                QueryColumnName = ar.ys(-2141161567),
                DefaultListDisplayColumnOrder = 10,
                ColumnWidth = 10
            },
            new ()
            {
                ColumnName = ar.ys(-2141167422),
                IsDefault = true,
                QueryColumnName = ar.ys(-2141167373),
                DefaultListDisplayColumnOrder = 15,
                ColumnWidth = 10
            },
            new ()
            {
                ColumnName = ar.ys(-2141161643),
                QueryColumnName = ar.ys(-2141161660), DefaultListDisplayColumnOrder = 20, ColumnWidth = 25
            },
            new ()
            {
                ColumnName = ar.ys(-2141160504),
                QueryColumnName = ar.ys(-2141161567),
                DefaultListDisplayColumnOrder = 30,
                ColumnWidth = 25
            },
            new ()
            {
                ColumnName = ar.ys(-2141161601),
                QueryColumnName = ar.ys(-2141161660),
                DefaultListDisplayColumnOrder = 40, ColumnWidth = 25
            },
            new ()
            {
                ColumnName = ar.ys(-2141161709),
                QueryColumnName = ar.ys(-2141161717),
                DefaultListDisplayColumnOrder = 50, ColumnWidth = 25
            },
            new ()
            {
                ColumnName = ar.ys(-2141160466),
                QueryColumnName = ar.ys(-2141161696),
                DefaultListDisplayColumnOrder = 60, ColumnWidth = 20
            },
            new ()
            {
                ColumnName = ar.ys(-2141161772),
                QueryColumnName = ar.ys(-2141161783),
                DefaultListDisplayColumnOrder = 70, ColumnWidth = 20
            },
            new ()
            {
                ColumnName = ar.ys(-2141167436),
                QueryColumnName = ar.ys(-2141161745),
                DefaultListDisplayColumnOrder = 80, ColumnWidth = 15
            },
            new ()
            {
                ColumnName = ar.ys(-2141167384),
                QueryColumnName = ar.ys(-2141161851),
                DefaultListDisplayColumnOrder = 90, ColumnWidth = 20
            },
            new ()
            {
                ColumnName = ar.ys(-2141167523),
                SortAscending = true,
                IsDefault = true,
                QueryColumnName = ar.ys(-2141161823),
                DefaultListDisplayColumnOrder = 100,
                ColumnWidth = 20
            },
            new ()
            {
                ColumnName = ar.ys(-2141167489),
                QueryColumnName = ar.ys(-2141167509),
                DefaultListDisplayColumnOrder = 110,
                ColumnWidth = 20
            },
            new ()
            {
                ColumnName = ar.ys(-2141188673),
                QueryColumnName = ar.ys(-2141161893),
                DefaultListDisplayColumnOrder = 120, ColumnWidth = 20
            },
            new ()
            {
                ColumnName = ar.ys(-2141161867),
                QueryColumnName = ar.ys(-2141161887),
                DefaultListDisplayColumnOrder = 130, ColumnWidth = 20
            },
            new ()
            {
                ColumnName = ar.ys(-2141161954),
                QueryColumnName = ar.ys(-2141161969),
                DefaultListDisplayColumnOrder = 140, ColumnWidth = 20
            },
            new ()
            {
                ColumnName = ar.ys(-2141167596),
                IsDefault = true,
                QueryColumnName = ar.ys(-2141161943),
                DefaultListDisplayColumnOrder = 150,
                ColumnWidth = 20
            },
            new ()
            {
                ColumnName = ar.ys(-2141159759),
                IsDefault = true,
                QueryColumnName = ar.ys(-2141159774),
                DefaultListDisplayColumnOrder = 170,
                ColumnWidth = 20
            },
            new ()
            {
                ColumnName = ar.ys(-2141159842),
                SortAscending = true,
                QueryColumnName = ar.ys(-2141159862),
                DefaultListDisplayColumnOrder = 180,
                ColumnWidth = 15
            },
            new ()
            {
                ColumnName = ar.ys(-2141159839),
                QueryColumnName = ar.ys(-2141159918),
                DefaultListDisplayColumnOrder = 190, ColumnWidth = 15
            },
            new ()
            {
                ColumnName = ar.ys(-2141161993),
                QueryColumnName = ar.ys(-2141162003),
                DefaultListDisplayColumnOrder = 200, ColumnWidth = 15,
                FormatString = ar.ys(-2141187569) + string.Concat(Enumerable.Repeat(ar.ys(-2141187527), SettingsHelper.CurrentProjectSettings.CurrentPrecision))
            },
            new ()
            {
                ColumnName = ar.ys(-2141162183),
                SortAscending = true,
                IsDefault = true,
                QueryColumnName = ar.ys(-2141162287),
                DefaultListDisplayColumnOrder = 205,
                ColumnWidth = 20,
                FormatString = ar.ys(-2141187569) + string.Concat(Enumerable.Repeat(ar.ys(-2141187527), SettingsHelper.CurrentProjectSettings.CurrentPrecision))
            },
            new ()
            {
                ColumnName = ar.ys(-2141174193),
                IsDefault = true,
                QueryColumnName = ar.ys(-2141174169),
                DefaultListDisplayColumnOrder = 210,
                ColumnWidth = 20,
                FormatString = ar.ys(-2141187569) + string.Concat(Enumerable.Repeat(ar.ys(-2141187527), SettingsHelper.CurrentProjectSettings.CurrentPrecision))
            },
            new ()
            {
                ColumnName = ar.ys(-2141167555),
                QueryColumnName = ar.ys(-2141167570), DefaultListDisplayColumnOrder = 220, ColumnWidth = 20
            },
            new ()
            {
                ColumnName = ar.ys(-2141159487),
                QueryColumnName = ar.ys(-2141159434), DefaultListDisplayColumnOrder = 230, ColumnWidth = 20
            },
            new ()
            {
                ColumnName = ar.ys(-2141159443),
                QueryColumnName = ar.ys(-2141159526), DefaultListDisplayColumnOrder = 240, ColumnWidth = 15
            },
            new ()
            {
                ColumnName = ar.ys(-2141159548),
                QueryColumnName = ar.ys(-2141159500), DefaultListDisplayColumnOrder = 250, ColumnWidth = 15
            },
            new ()
            {
                ColumnName = ar.ys(-2141159511),
                QueryColumnName = ar.ys(-2141162042), DefaultListDisplayColumnOrder = 260, ColumnWidth = 20
            },
            new ()
            {
                ColumnName = ar.ys(-2141159616),
                QueryColumnName = ar.ys(-2141159567), DefaultListDisplayColumnOrder = 270, ColumnWidth = 20
            },
            new ()
            {
                ColumnName = ar.ys(-2141159577),
                QueryColumnName = ar.ys(-2141159572), DefaultListDisplayColumnOrder = 280, ColumnWidth = 20
            },
            new ()
            {
                ColumnName = ar.ys(-2141159650),
                QueryColumnName = ar.ys(-2141159676), DefaultListDisplayColumnOrder = 290, ColumnWidth = 20
            },
            new ()
            {
                ColumnName = ar.ys(-2141160156),
                QueryColumnName = ar.ys(-2141160226), DefaultListDisplayColumnOrder = 300, ColumnWidth = 15
            },
            new ()
            {
                ColumnName = ar.ys(-2141160203),
                QueryColumnName = ar.ys(-2141160209), DefaultListDisplayColumnOrder = 310, ColumnWidth = 15
            },
            new ()
            {
                ColumnName = ar.ys(-2141160313),
                QueryColumnName = ar.ys(-2141160266), DefaultListDisplayColumnOrder = 320, ColumnWidth = 15
            },
            new ()
            {
                ColumnName = ar.ys(-2141163406),
                QueryColumnName = ar.ys(-2141163498), DefaultListDisplayColumnOrder = 340, ColumnWidth = 15,
                FormatString = ar.ys(-2141187569) + string.Concat(Enumerable.Repeat(ar.ys(-2141187527), SettingsHelper.CurrentProjectSettings.CurrentPrecision))
            },
            new ()
            {
                ColumnName = ar.ys(-2141163464),
                QueryColumnName = ar.ys(-2141171746), DefaultListDisplayColumnOrder = 350, ColumnWidth = 15,
                FormatString = ar.ys(-2141187569) + string.Concat(Enumerable.Repeat(ar.ys(-2141187527), SettingsHelper.CurrentProjectSettings.CurrentPrecision))
            },
            new ()
            {
                ColumnName = ar.ys(-2141162361),
                QueryColumnName = ar.ys(-2141162334), DefaultListDisplayColumnOrder = 360, ColumnWidth = 15,
                FormatString = ar.ys(-2141187569) + string.Concat(Enumerable.Repeat(ar.ys(-2141187527), SettingsHelper.CurrentProjectSettings.LengthPrecision))
            },
            new ()
            {
                ColumnName = ar.ys(-2141162432),
                QueryColumnName = ar.ys(-2141162495),
                DefaultListDisplayColumnOrder = 370, ColumnWidth = 15,
                FormatString = ar.ys(-2141187569) + string.Concat(Enumerable.Repeat(ar.ys(-2141187527), SettingsHelper.CurrentProjectSettings.CurrentPrecision))
            },
            new ()
            {
                ColumnName = ar.ys(-2141159992),
                QueryColumnName = ar.ys(-2141163030),
                DefaultListDisplayColumnOrder = 410, ColumnWidth = 15
            },
            new ()
            {
                ColumnName = ar.ys(-2141163136),
                QueryColumnName = ar.ys(-2141163088),
                DefaultListDisplayColumnOrder = 420, ColumnWidth = 10, SortAscending = true
            },
            new ()
            {
                ColumnName = ar.ys(-2141163100),
                QueryColumnName = ar.ys(-2141163198),
                DefaultListDisplayColumnOrder = 430, ColumnWidth = 10, SortAscending = true
            },
            new ()
            {
                ColumnName = ar.ys(-2141163144),
                QueryColumnName = ar.ys(-2141163246), DefaultListDisplayColumnOrder = 440, ColumnWidth = 10
            },
            new ()
            {
                ColumnName = ar.ys(-2141163254),
                QueryColumnName = ar.ys(-2141163203), DefaultListDisplayColumnOrder = 450, ColumnWidth = 10
            },
            new ()
            {
                ColumnName = ar.ys(-2141163302),
                QueryColumnName = ar.ys(-2141163280), DefaultListDisplayColumnOrder = 460, ColumnWidth = 10
            },
            new ()
            {
                ColumnName = ar.ys(-2141163282),
                QueryColumnName = ar.ys(-2141163387),
                DefaultListDisplayColumnOrder = 470, ColumnWidth = 10
            },
            new ()
            {
                ColumnName = ar.ys(-2141160277),
                QueryColumnName = ar.ys(-2141160383), DefaultListDisplayColumnOrder = 490, ColumnWidth = 35
            },
            new ()
            {
                ColumnName = ar.ys(-2141160322),
                QueryColumnName = ar.ys(-2141160426), DefaultListDisplayColumnOrder = 500, ColumnWidth = 20
            },
            new ()
            {
                ColumnName = ar.ys(-2141160393),
                QueryColumnName = ar.ys(-2141160401), DefaultListDisplayColumnOrder = 510, ColumnWidth = 20
            },
        };

    /// <summary>
    /// Replacing this collection is the only change this class announces itself. Consumers that
    /// must follow item edits have to subscribe to the collection's CollectionChanged event too.
    /// </summary>
    public ObservableCollection<ReportColumn> AvailableColumns
    {
        // Returns the live collection, so callers that modify it alter this instance's state. The
        // FormatString values keep the precision captured at construction even if the project
        // settings change afterwards.
        get { return _availableColumns; }
        // The setter routes through SetField, and CallerMemberName supplies AvailableColumns as
        // the name in the notification. Assigning null stores it, raises the event, and makes
        // later reads return null.
        set { SetField(ref _availableColumns, value); }
    }

    /// <summary>
    /// Null until a handler subscribes, in which case raising it is a no-op.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// The compiler fills propertyName with the calling member's name when no argument is given.
    /// Because the method is virtual, a derived class can add behaviour that runs on every
    /// notification.
    /// </summary>
    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        // The delegate is read once by the null-conditional call, so unsubscribing concurrently
        // cannot turn this into a NullReferenceException.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// The bool result tells the caller whether anything happened: false means the value matched
    /// and neither the field nor listeners were touched.
    /// </summary>
    protected bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // The default comparer uses reference equality for ObservableCollection, since it does not
        // override Equals. Handing back the same instance is ignored, but a distinct collection
        // with the same items still counts as a change.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        // Stored before notifying, so any handler that reads the property sees the new value.
        field = value;
        OnPropertyChanged(propertyName);
        // True is returned only after both the store and the notification have run.
        return true;
    }
}
