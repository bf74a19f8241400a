/*
 * Builds a fixed list of ReportColumn entries: the constructor appends one entry after another to
 * AvailableColumns. Each entry gives a display name, the query column it reads, a width and a
 * place in the default order; some also get a format string, the IsDefault flag or an ascending
 * sort. Several format strings take their decimal count from SettingsHelper.CurrentProjectSettings
 * while the constructor runs. Replacing the whole collection goes through SetField, which raises
 * PropertyChanged only when the reference differs. The ObservableCollection reports items added or
 * removed, not this class.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace zalrora.Settings;

[Serializable]
public class DbLossColumns : INotifyPropertyChanged
{
    #region Fields

    /// <summary>
    /// Initialized before the constructor body runs, so each Add below finds a collection, and a
    /// new instance starts with every entry listed in the constructor.
    /// </summary>
    private ObservableCollection<ReportColumn> _availableColumns = new();

    #endregion

    #region Constructors

    /// <summary>
    /// Each construction creates fresh ReportColumn objects, so two instances do not share entries,
    /// and each instance's formats reflect the precision settings in force when it was built.
    /// </summary>
    public DbLossColumns()
    {
        // Entries go in with rising DefaultListDisplayColumnOrder, mostly in steps of 10, so
        // insertion order and that number agree; ColumnWidth ranges from 10 to 35. The first four
        // entries all read CircuitElementId, so a QueryColumnName can back several columns and
        // does not identify a column on its own.
        AvailableColumns.Add(new()
        {
            ColumnName = "Id",
            QueryColumnName = "CircuitElementId",
            DefaultListDisplayColumnOrder = 10,
            ColumnWidth = 10
        });

        AvailableColumns.Add(new()
        {
            ColumnName = "Line",
            QueryColumnName = "CircuitElementId",
            DefaultListDisplayColumnOrder = 20,
            ColumnWidth = 25
        });

        AvailableColumns.Add(new()
        {
            ColumnName = "Rel. Id",
            QueryColumnName = "CircuitElementId",
            DefaultListDisplayColumnOrder = 30,
            ColumnWidth = 25
        });

        AvailableColumns.Add(new()
        {
            ColumnName = "Panel Name",
            QueryColumnName = "CircuitElementId",
            DefaultListDisplayColumnOrder = 40,
            ColumnWidth = 25
        });

        AvailableColumns.Add(new()
        {
            ColumnName = "Fromr'r r'r122r22r29odev",
            QueryColumnName = "CableEngineerTag",
            DefaultListDisplayColumnOrder = 50,
            ColumnWidth = 25
        });

        AvailableColumns.Add(new()
        {
            ColumnName = "From",
            QueryColumnName = "TagDec",
            DefaultListDisplayColumnOrder = 60,
            ColumnWidth = 20
        });

        // IsDefault is set only on some entries; the rest keep whatever value ReportColumn has
        // when it is not assigned.
        AvailableColumns.Add(new()
        {
            ColumnName = "Odev",
            IsDefault = true,
            QueryColumnName = "SiteSizeSourceSideSC",
            DefaultListDisplayColumnOrder = 70,
            ColumnWidth = 20
        });

        // Reads CableEngineerTag, the same query column as the entry at order 50.
        AvailableColumns.Add(new()
        {
            ColumnName = "Sayac",
            QueryColumnName = "CableEngineerTag",
            DefaultListDisplayColumnOrder = 80,
            ColumnWidth = 15
        });

        AvailableColumns.Add(new()
        {
            ColumnName = "Tag Tag",
            QueryColumnName = "NumberOfCores",
            DefaultListDisplayColumnOrder = 90,
            ColumnWidth = 20
        });

        AvailableColumns.Add(new()
        {
            ColumnName = "Toodev",
            IsDefault = true,
            QueryColumnName = "SiteSizeTargetSideSC",
            DefaultListDisplayColumnOrder = 100,
            ColumnWidth = 20
        });

        AvailableColumns.Add(new()
        {
            ColumnName = "To",
            QueryColumnName = "HotSpotTemp",
            DefaultListDisplayColumnOrder = 110,
            ColumnWidth = 20
        });

        AvailableColumns.Add(new()
        {
            ColumnName = "flq. UL",
            QueryColumnName = "GroundingType",
            DefaultListDisplayColumnOrder = 120,
            ColumnWidth = 20
        });

        AvailableColumns.Add(new()
        {
            ColumnName = "KVa",
            QueryColumnName = "VoltageClass",
            DefaultListDisplayColumnOrder = 130,
            ColumnWidth = 20
        });

        AvailableColumns.Add(new()
        {
            ColumnName = "Degree",
            QueryColumnName = "Degree",
            DefaultListDisplayColumnOrder = 140,
            ColumnWidth = 20
        });

        AvailableColumns.Add(new()
        {
            ColumnName = "Freq.",
            IsDefault = true,
            QueryColumnName = "Frequency",
            DefaultListDisplayColumnOrder = 150,
            ColumnWidth = 20
        });

        // This entry and the next share one ColumnName but read different query columns, so the
        // displayed name alone does not tell them apart.
        AvailableColumns.Add(new()
        {
            ColumnName = "Kisa D nit",
            QueryColumnName = "ElectricFieldStrength",
            DefaultListDisplayColumnOrder = 160,
            ColumnWidth = 20
        });

        AvailableColumns.Add(new()
        {
            ColumnName = "Kisa D nit",
            QueryColumnName = "NoOfCabelesPhase",
            DefaultListDisplayColumnOrder = 170,
            ColumnWidth = 20
        });

        AvailableColumns.Add(new()
        {
            ColumnName = "Gerilim",
            QueryColumnName = "EmfInducedVoltage",
            DefaultListDisplayColumnOrder = 180,
            ColumnWidth = 15
        });

        AvailableColumns.Add(new()
        {
            ColumnName = "Section",
            QueryColumnName = "MaximumGroundingVoltage",
            DefaultListDisplayColumnOrder = 190,
            ColumnWidth = 15
        });

        AvailableColumns.Add(new()
        {
            ColumnName = "Oran",
            QueryColumnName = "MotorizedVoltage",
            DefaultListDisplayColumnOrder = 200,
            ColumnWidth = 20
        });

        AvailableColumns.Add(new()
        {
            ColumnName = "In Ism",
            QueryColumnName = "CirculatingCurrent",
            DefaultListDisplayColumnOrder = 210,
            ColumnWidth = 20
        });

        AvailableColumns.Add(new()
        {
            ColumnName = "Out Ism",
            QueryColumnName = "EMFInducedCurrent",
            DefaultListDisplayColumnOrder = 220,
            ColumnWidth = 20
        });

        AvailableColumns.Add(new()
        {
            ColumnName = "Akm",
            QueryColumnName = "CalculationVoltageOfEarthFlt",
            DefaultListDisplayColumnOrder = 230,
            ColumnWidth = 20
        });

        // The format is N followed by CurrentPrecision, so a precision of 2 gives "N2".
        // This reads the current project settings when the object is built, so a later change of
        // precision does not affect columns already created, and the constructor depends on
        // SettingsHelper.CurrentProjectSettings being set by then.
        AvailableColumns.Add(new()
        {
            ColumnName = "Length",
            QueryColumnName = "min_between_ij_Pk",
            DefaultListDisplayColumnOrder = 240,
            ColumnWidth = 15,
            FormatString = "N" + SettingsHelper.CurrentProjectSettings.CurrentPrecision
        });

        AvailableColumns.Add(new()
        {
            ColumnName = "ParallelCable",
            QueryColumnName = "SocaSolidBondedIJ",
            DefaultListDisplayColumnOrder = 250,
            ColumnWidth = 15
        });

        // Orders 255 and 257 sit between 250 and 260, so sorting by DefaultListDisplayColumnOrder
        // places these two entries between ParallelCable and the order-260 entry without any
        // renumbering.
        AvailableColumns.Add(new()
        {
            ColumnName = "Ez",
            IsDefault = true,
            QueryColumnName = "PsiTotalSocaBondedDX",
            DefaultListDisplayColumnOrder = 255,
            ColumnWidth = 15
        });

        // Like Length, this format is fixed at construction; with CurrentPrecision 3 it is "N3",
        // so 12.3456 shows as 12.346 in a culture that uses '.' for decimals.
        AvailableColumns.Add(new()
        {
            ColumnName = "Xm",
            IsDefault = true,
            QueryColumnName = "PsiTotalSocaBondedDXProject",
            DefaultListDisplayColumnOrder = 257,
            ColumnWidth = 15,
            FormatString = "N" + SettingsHelper.CurrentProjectSettings.CurrentPrecision
        });

        AvailableColumns.Add(new()
        {
            ColumnName = "X I / 1 mA",
            QueryColumnName = "FieldLocation",
            DefaultListDisplayColumnOrder = 260,
            ColumnWidth = 15,
            FormatString = "N" + SettingsHelper.CurrentProjectSettings.CurrentPrecision
        });

        AvailableColumns.Add(new()
        {
            ColumnName = "Max I to Z",
            QueryColumnName = "CableFormSpatiallyOscilated",
            DefaultListDisplayColumnOrder = 280,
            ColumnWidth = 15
        });

        AvailableColumns.Add(new()
        {
            ColumnName = "Max E to X",
            QueryColumnName = "LayingCondition",
            DefaultListDisplayColumnOrder = 290,
            ColumnWidth = 15
        });

        AvailableColumns.Add(new()
        {
            ColumnName = "Form",
            QueryColumnName = "SpacingsBetweenDifferentCircuits",
            DefaultListDisplayColumnOrder = 300,
            ColumnWidth = 15
        });

        AvailableColumns.Add(new()
        {
            ColumnName = "Sp (mm2)",
            QueryColumnName = "NumberOfCablePerPhase",
            DefaultListDisplayColumnOrder = 310,
            ColumnWidth = 15
        });

        // Uses WattsPrecision rather than CurrentPrecision; with WattsPrecision 0 the format is
        // "N0", and 1234.4 shows as 1,234 where ',' groups thousands.
        AvailableColumns.Add(new()
        {
            ColumnName = "Toe",
            IsDefault = true,
            QueryColumnName = "ArcSpacings",
            DefaultListDisplayColumnOrder = 320,
            ColumnWidth = 15,
            FormatString = "N" + SettingsHelper.CurrentProjectSettings.WattsPrecision
        });

        // LengthPrecision sets the decimals here; for example, 2 gives "N2".
        AvailableColumns.Add(new()
        {
            ColumnName = "L1",
            IsDefault = true,
            QueryColumnName = "E3projekte2018_MaxTotalDistance",
            DefaultListDisplayColumnOrder = 350,
            ColumnWidth = 15,
            FormatString = "N" + SettingsHelper.CurrentProjectSettings.LengthPrecision
        });

        AvailableColumns.Add(new()
        {
            ColumnName = "lq. idami mf(\") &\"ou",
            IsDefault = true,
            QueryColumnName = "E3projekte2018_TemperatureCorrectionFactor",
            DefaultListDisplayColumnOrder = 360,
            ColumnWidth = 15,
            FormatString = "N" + SettingsHelper.CurrentProjectSettings.CurrentPrecision
        });

        // This entry and the next two format with VoltagePrecision, which is also read once in the
        // constructor.
        AvailableColumns.Add(new()
        {
            ColumnName = "I1,",
            IsDefault = true,
            QueryColumnName = "E3projekte2018_OvercurrentProtSetting",
            DefaultListDisplayColumnOrder = 370,
            ColumnWidth = 15,
            FormatString = "N" + SettingsHelper.CurrentProjectSettings.VoltagePrecision
        });

        AvailableColumns.Add(new()
        {
            ColumnName = "Io",
            IsDefault = true,
            QueryColumnName = "E3projekte2018_OC_OperatingTime",
            DefaultListDisplayColumnOrder = 380,
            ColumnWidth = 15,
            FormatString = "N" + SettingsHelper.CurrentProjectSettings.VoltagePrecision
        });

        AvailableColumns.Add(new()
        {
            ColumnName = "I1,I0",
            IsDefault = true,
            QueryColumnName = "E3projekte2018_TotalTripTime",
            DefaultListDisplayColumnOrder = 390,
            ColumnWidth = 15,
            FormatString = "N" + SettingsHelper.CurrentProjectSettings.VoltagePrecision
        });

        // "P0" is the standard percent format with no decimals: the value is multiplied by 100, so
        // 0.256 shows as about 26 with a percent sign whose placement depends on the culture.
        AvailableColumns.Add(new()
        {
            ColumnName = "Is",
            QueryColumnName = "AmorfiPeriyot",
            DefaultListDisplayColumnOrder = 400,
            ColumnWidth = 15,
            FormatString = "P0"
        });

        // Orders 402 and 404 fall between 400 and 410; both entries use CurrentPrecision, like the
        // earlier formatted columns.
        AvailableColumns.Add(new()
        {
            ColumnName = "Ng42| 2",
            IsDefault = true,
            QueryColumnName = "B_MediyumVoltageConductorMaterial",
            DefaultListDisplayColumnOrder = 402,
            ColumnWidth = 15,
            FormatString = "N" + SettingsHelper.CurrentProjectSettings.CurrentPrecision
        });

        AvailableColumns.Add(new()
        {
            ColumnName = "quLe a2",
            IsDefault = true,
            QueryColumnName = "B_MediyumVoltageCableInsulationMaterial",
            DefaultListDisplayColumnOrder = 404,
            ColumnWidth = 15,
            FormatString = "N" + SettingsHelper.CurrentProjectSettings.CurrentPrecision
        });

        AvailableColumns.Add(new()
        {
            ColumnName = "Od",
            QueryColumnName = "B_MediyumVoltageCableDuctDiameter",
            DefaultListDisplayColumnOrder = 410,
            ColumnWidth = 15
        });

        // SortAscending is set only on this entry and the next; the others keep ReportColumn's
        // unassigned value.
        AvailableColumns.Add(new()
        {
            ColumnName = "faz",
            QueryColumnName = "NumberOfPhases",
            DefaultListDisplayColumnOrder = 420,
            ColumnWidth = 10,
            SortAscending = true
        });

        AvailableColumns.Add(new()
        {
            ColumnName = "OrderDate",
            QueryColumnName = "HighestNearbyVoltage",
            DefaultListDisplayColumnOrder = 430,
            ColumnWidth = 10,
            SortAscending = true
        });

        AvailableColumns.Add(new()
        {
            ColumnName = "14kve.2",
            QueryColumnName = "MinSpacingBetweenCable",
            DefaultListDisplayColumnOrder = 440,
            ColumnWidth = 10
        });

        AvailableColumns.Add(new()
        {
            ColumnName = "dayan_cap",
            QueryColumnName = "TapExistence",
            DefaultListDisplayColumnOrder = 450,
            ColumnWidth = 10
        });

        AvailableColumns.Add(new()
        {
            ColumnName = "kesit_12",
            QueryColumnName = "E3Offshore_NoOfPhases",
            DefaultListDisplayColumnOrder = 460,
            ColumnWidth = 10
        });

        AvailableColumns.Add(new()
        {
            ColumnName = "Fp",
            QueryColumnName = "E3Offshore_RPF2",
            DefaultListDisplayColumnOrder = 470,
            ColumnWidth = 10
        });

        // No entry uses order 480, so the order numbers are not contiguous, and code that looks up
        // columns by order value cannot assume every multiple of 10 is present.
        AvailableColumns.Add(new()
        {
            ColumnName = "IndexName",
            QueryColumnName = "ArmorWireCSA",
            DefaultListDisplayColumnOrder = 490,
            ColumnWidth = 35
        });

        AvailableColumns.Add(new()
        {
            ColumnName = "SonMarket",
            QueryColumnName = "OuterDiameter",
            DefaultListDisplayColumnOrder = 500,
            ColumnWidth = 20
        });

        AvailableColumns.Add(new()
        {
            ColumnName = "I-q",
            QueryColumnName = "PrincipalXLPE",
            DefaultListDisplayColumnOrder = 510,
            ColumnWidth = 20
        });

        #endregion
    }

    #region Properties

    /// <summary>
    /// The setter goes through SetField, so assigning the same collection instance raises nothing.
    /// ObservableCollection does not override Equals, so the check is by reference even when two
    /// collections hold equal items. Assigning a different collection, or null, raises
    /// PropertyChanged for AvailableColumns, and this object no longer refers to the entries the
    /// constructor built.
    /// </summary>
    public ObservableCollection<ReportColumn> AvailableColumns
    {
        get => _availableColumns;
        set => SetField(ref _availableColumns, value);
    }

    #endregion

    #region Events

    public event PropertyChangedEventHandler PropertyChanged;

    #endregion

    #region Methods

    /// <summary>
    /// Target-typed new builds a PropertyChangedEventArgs from the name; with no subscribers,
    /// nothing runs.
    /// </summary>
    protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new(propertyName));
    }

    /// <summary>
    /// Returns true only when the value differed, was stored and PropertyChanged was raised; false
    /// leaves the field and the listeners untouched. EqualityComparer&lt;T&gt;.Default uses T's
    /// Equals, so for a reference type without an override this is a reference check, and null
    /// equals null.
    /// </summary>
    protected bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    #endregion
}
