/*
 * Holds the settings of one project as a change-notifying object: nearly every property pairs a
 * private field, whose initializer gives the default, with a setter that returns early when the
 * new value equals the stored one and otherwise stores it and raises PropertyChanged. ShallowCopy
 * clones the fields and shares every nested object, while DeepCopy clones and then swaps in fresh
 * nested settings objects and a new pattern array through the public setters. The GetScaled
 * methods multiply a stored inch-based size by a unit factor chosen from the UnitsValueEnum of
 * SettingsHelper.CurrentProjectSettings, not from the instance they are called on.
 */
using zalrora.Enums;
using AlriMex.EntityCache.Core;
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace zalrora.Settings
{
    /// <summary>
    /// Marked Serializable and raising INotifyPropertyChanged so that bound views refresh when a
    /// setting changes. All state lives in instance fields except the static SuspendEvents flag,
    /// and nested settings such as the report, layout, title block, submittal and area settings are
    /// separate objects held by reference.
    /// </summary>
    [Serializable]
    public class ProjectSettings : INotifyPropertyChanged
    {
        /// <summary>
        /// Each initializer below sets the default a newly constructed instance starts with. Most
        /// fields back a property of matching name, but _scale backs ReplaceBlockScale and
        /// _insertReportsOnActiveDocument backs AddReportsToCurrentDrawing.
        /// </summary>
        private AlignmentMode _alignment = AlignmentMode.Origin;
        private bool _addMissingWirepaths;
        /// <summary>
        /// Default of 24 for AmpHours; the setter applies no range check, so zero or negative
        /// values are stored as given.
        /// </summary>
        private double _ampHours = 24;
        private int _batteryCalcAlarmMinutes = 5;
        private BlockRotationMode _blockRotation = BlockRotationMode.Auto;
        private double _batterySpareCapacityPercent;
        private bool _drawPaths;
        private bool _drawPolyOnConnection;
        private bool _drawSplineOnConnection;
        private ComponentLayoutSettings _componentLayoutSettings = new ComponentLayoutSettings();
        private string _delimiter = Defaults.DefaultDelimiter;
        /// <summary>
        /// Default of 1.25 for DeratingFactor; like the other doubles it is compared exactly in its
        /// setter, so 1.25 and 1.2500000001 count as a change and raise PropertyChanged.
        /// </summary>
        private double _deratingFactor = 1.25;
        private bool _insertReportsOnActiveDocument = true;
        private bool _rotateAfterInsert;
        private bool _keepAttributesLevel = true;
        private bool _maskDeviceLabels;
        private bool _maskWirepathLabels;
        private bool _multiplyTextHeightByBlockScale = true;
        private string _plineComponentLayer = Defaults.PolylineLayer;
        private string _reportComponentLayer = Defaults.DefaultReportLayer;
        private string _riserComponentLayer = Defaults.RiserLayerDefaultLayer;
        private RotationMode _rotation = RotationMode.DynamicProperty;
        private bool _showConnectedStatusIcons = true;
        private TreeLayoutSettings _treeLayoutSettings = new TreeLayoutSettings();
        private bool _updateWirefill;
        private bool _useExistingWirepathLayers = true;
        private string _wireLabelLayer = Defaults.DefaultWireLabelLayer;
        private bool _showWirepathStatus = true;
        private bool _usePointToPointCalcInPanelSummary = true;
        private bool _reportIgnoreEmptyCircuits = true;
        /// <summary>
        /// UnitsValueEnum starts as Inches, whose conversion factor in the GetScaled methods is 1,
        /// so a default project gets stored sizes back unchanged.
        /// </summary>
        private UnitsValueEnum _unitsValueEnum = UnitsValueEnum.Inches;
        private bool _automaticWirepathsConjoinedDevices = true;
        private CopyDeviceConnectionsMode _copyDeviceConnectionsMode = CopyDeviceConnectionsMode.Ask;
        private MovedDeviceUserWiresMode _movedDeviceUserWiresMode = MovedDeviceUserWiresMode.Ask;
        /// <summary>
        /// Stored as a byte, so Transparency can only hold 0 to 255 and the default of 125 sits
        /// near the middle of that range.
        /// </summary>
        private byte _transparency = 125;
        private string _wirepathLabelFormat = "cc";
        private int _lengthPrecision;
        /// <summary>
        /// Precision defaults are 0 for length, 6 for current, 2 for voltage and 3 for watts; their
        /// setters take any int without a range check.
        /// </summary>
        private int _currentPrecision = 6;
        private int _voltagePrecision = 2;
        private int _wattsPrecision = 3;
        private bool _generateLineTypeLabels = true;
        private bool _showQtyInWireLabel = true;
        /// <summary>
        /// WireOveragePercent is a decimal rather than a double, so the default of 10 is held
        /// exactly and compared exactly in its setter.
        /// </summary>
        private decimal _wireOveragePercent = 10;
        private bool _suspendCalcs;
        private double _labelHeight = 6;
        private double _filletRadius = 4;
        private bool _recognizeRefeditRenamedBlocks = true;
        private double _textHeight = 9;
        private double _lineTypeLabelDistance = 100;
        /// <summary>
        /// Static, so this is one flag shared by every ProjectSettings instance in the process
        /// rather than a per-instance setting; MemberwiseClone copies instance fields only, so
        /// copies neither carry nor reset it, and OnPropertyChanged in this class raises
        /// PropertyChanged without reading it.
        /// </summary>
        internal static bool SuspendEvents { get; set; }
        private double _connectionStatusIconSize = 10;
        private double _deviceHighlightPadding = 2;
        private double _wirepathIntersectionTolerance = 2;
        /// <summary>
        /// Backs ReplaceBlockScale and is the value GetScaledReplaceDeviceScale converts; with the
        /// default of 1 and Millimeters units that method returns 25.4.
        /// </summary>
        private double _scale = 1;
        private double _wirepathStatusIconSize = 10;
        private double _wirepathLabelAlternateLayerLength = 120;
        private double _reportTextHeight = 9;
        private double _riserBlockScale = 1;
        private double _riserTextHeight = 9;
        private int _edgeLayoutMaximumDuration = 5;
        private int _edgeLayoutReroutePaths = 1;
        private int _edgeLayoutSpline = 0;
        /// <summary>
        /// Nullable: null means no insert scale is set, and GetScaledInsertDeviceScale then returns
        /// null instead of a number.
        /// </summary>
        private double? _insertScale;

        private bool _circuitLinesRouter = false;
        /// <summary>
        /// Boundary and keep-out layer strings start from the CircuitLinesDefaults constants, while
        /// the obstacle layer list starts empty.
        /// </summary>
        private string _circuitLinesBoundaryLayers = zalrora.Helpers.CircuitLines.CircuitLinesDefaults.BoundaryLayers;
        private string _circuitLinesKeepOutLayers = zalrora.Helpers.CircuitLines.CircuitLinesDefaults.KeepOutLayers;
        private string _circuitLinesObstacleLayers = string.Empty;
        private int _circuitLinesStyle = 0;
        private bool _circuitLinesKeepInSync = false;
        private bool _circuitLinesUseDrawingOrthoPolar = true;
        private double _circuitLinesDeviceClearance = 1.0;
        private double _circuitLinesWireSpacing = 0.0;
        private bool _setEntityPropertiesOnInsert = true;

        /// <summary>
        /// Each report gets its own ReportSettings instance, so after construction no two report
        /// properties share an object; ShallowCopy breaks that between the original and the copy,
        /// DeepCopy restores it.
        /// </summary>
        private ReportSettings _legendReportSettings = new ReportSettings();
        private ReportSettings _bomReportSettings = new ReportSettings();
        private ReportSettings _cableReportSettings = new ReportSettings();

        #region Additons

        private double _symbolScale = 1.0;

        /// <summary>
        /// Three pattern strings kept as an array; the third uses regular-expression syntax with a
        /// whitespace class and a captured digit run. In this class the array is only stored,
        /// replaced and copied element by element in DeepCopy.
        /// </summary>
        private string[] _circuitLabelOrderPatterns = {
        "Line #|Channel #|Circuit #",
        "Qty|Amperage",
        @"Addresses,\s(\d+)"
    };

        /// <summary>
        /// Display modes for address ranges and wirepath label lines start at their Range and
        /// Default members.
        /// </summary>
        private AddressRangeDisplayMode _addressRangeDisplay = AddressRangeDisplayMode.Range;
        private WirepathLabelLineMode _wirepathLabelLines = WirepathLabelLineMode.Default;

        private bool _frameWirepathLabels = true;

        /// <summary>
        /// The remaining report settings follow, one ReportSettings per report, each later cloned
        /// on its own in DeepCopy.
        /// </summary>
        private ReportSettings _deviceScheduleReportSettings = new ReportSettings();

        private ReportSettings _ptpReportSettings = new ReportSettings();
        private ReportSettings _dbLossReportSettings = new ReportSettings();
        private ReportSettings _lumpSumReportSettings = new ReportSettings();
        private ReportSettings _lumpSumDbLossSettings = new ReportSettings();
        private ReportSettings _condiutFillScheduleSettings = new ReportSettings();
        private ReportSettings _batteryCalcSettings = new ReportSettings();
        private ReportSettings _panelSummarySettings = new ReportSettings();
        private ReportSettings _speakerSummarySettings = new ReportSettings();
        private ReportSettings _ptpSummarySettings = new ReportSettings();

        /// <summary>
        /// Title block, submittal and area settings start as fresh objects; Submittal and
        /// AreaSettings also rebuild themselves in their getters if the field is ever null.
        /// </summary>
        private TitleBlockSettings _titleBlockSettings = new TitleBlockSettings();
        private SubmittalSettings _submittal = new SubmittalSettings();
        private AreaSettings _areaSettings = new AreaSettings();

        /// <summary>
        /// Default of 15 for BackupFileSaveQty; any int, including zero or a negative number, is
        /// accepted by the setter.
        /// </summary>
        private int _backupFileSaveQty = 15;

        /// <summary>
        /// The parameterless constructor adds nothing beyond the field initializers, so a new
        /// instance holds exactly the defaults listed above.
        /// </summary>
        public ProjectSettings() { }

        /// <summary>
        /// Perform a shallow copy of an object
        /// </summary>
        public ProjectSettings ShallowCopy()
        {
            // MemberwiseClone copies every instance field, so the copy shares the nested settings
            // objects, the pattern array and the PropertyChanged delegate with this instance:
            // editing a nested object through either one is seen by both, and subscribers of the
            // original also hear property changes made on the copy, with the copy as sender.
            ProjectSettings newCopy = (ProjectSettings)MemberwiseClone();
            return newCopy;
        }
        /// <summary>
        /// Starts from a memberwise clone and then assigns fresh nested objects through the public
        /// setters. The copy starts with no PropertyChanged subscribers, so those assignments reach
        /// none of this instance's listeners.
        /// </summary>
        public ProjectSettings DeepCopy()
        {
            // The clone begins sharing everything with this instance; the steps below replace the
            // shared parts one by one.
            ProjectSettings newCopy = (ProjectSettings)MemberwiseClone();
            // Clearing the copied delegate must come before the setter calls below, otherwise each
            // assignment would notify this instance's subscribers with the copy as sender.
            newCopy.PropertyChanged = null;

            if (Delimiter != null)
            {
                newCopy.Delimiter = string.Copy(Delimiter);
            }
            if (PlineComponentLayer != null)
            {
                newCopy.PlineComponentLayer = string.Copy(PlineComponentLayer);
            }
            if (ReportComponentLayer != null)
            {
                newCopy.ReportComponentLayer = string.Copy(ReportComponentLayer);
            }
            if (RiserComponentLayer != null)
            {
                newCopy.RiserComponentLayer = string.Copy(RiserComponentLayer);
            }
            if (WireLabelLayer != null)
            {
                newCopy.WireLabelLayer = string.Copy(WireLabelLayer);
            }
            if (WirepathLabelFormat != null)
            {
                newCopy.WirepathLabelFormat = string.Copy(WirepathLabelFormat);
            }

            // ToArray builds a new array, so replacing an element in the copy's patterns leaves
            // this instance's array unchanged; a null array becomes an empty one through the
            // setter.
            newCopy.CircuitLabelOrderPatterns = this.CircuitLabelOrderPatterns?.ToArray();
            // Each nested DeepCopy is called directly on the getter's result, so the
            // TreeLayoutSettings, ComponentLayoutSettings and report settings must be non-null
            // here or the call throws NullReferenceException.
            newCopy.TreeLayoutSettings = this.TreeLayoutSettings.DeepCopy();
            newCopy.ComponentLayoutSettings = this.ComponentLayoutSettings.DeepCopy();

            // Legend, BOM and cable report settings are each cloned by their own DeepCopy and
            // assigned through the setters, which raise PropertyChanged on the copy but reach no
            // subscriber because the delegate was cleared.
            newCopy.LegendReportSettings = this.LegendReportSettings.DeepCopy();
            newCopy.BOMReportSettings = this.BOMReportSettings.DeepCopy();
            newCopy.CableReportSettings = this.CableReportSettings.DeepCopy();

            // The remaining report settings are cloned the same way, one DeepCopy per
            // ReportSettings, so the copy ends up with no ReportSettings object in common with
            // this instance.
            newCopy.DeviceScheduleReportSettings = this.DeviceScheduleReportSettings.DeepCopy();
            newCopy.PTPReportSettings = this.PTPReportSettings.DeepCopy();
            newCopy.DbLossReportSettings = this.DbLossReportSettings.DeepCopy();
            newCopy.LumpSumReportSettings = this.LumpSumReportSettings.DeepCopy();
            newCopy.LumpSumDbLossSettings = this.LumpSumDbLossSettings.DeepCopy();
            newCopy.CondiutFillScheduleSettings = this.CondiutFillScheduleSettings.DeepCopy();
            newCopy.BatteryCalcSettings = this.BatteryCalcSettings.DeepCopy();
            newCopy.PanelSummarySettings = this.PanelSummarySettings.DeepCopy();
            newCopy.SpeakerSummarySettings = this.SpeakerSummarySettings.DeepCopy();
            newCopy.PTPSummarySettings = this.PTPSummarySettings.DeepCopy();

            // Submittal and AreaSettings create a fresh object in their getters when their field
            // is null, so these two calls always have an object to copy.
            newCopy.TitleBlockSettings = this.TitleBlockSettings.DeepCopy();
            newCopy.Submittal = this.Submittal.DeepCopy();
            newCopy.AreaSettings = this.AreaSettings.DeepCopy();
            return newCopy;
        }

        /// <summary>
        /// Never returns null: the getter fills a null field with a new AreaSettings and the setter
        /// turns a null value into a new AreaSettings.
        /// </summary>
        public AreaSettings AreaSettings
        {
            get => _areaSettings ??=  new AreaSettings();
            set
            {
                // object.Equals returns true for the same instance or for two nulls and otherwise
                // defers to the type's Equals, so assigning the current object again raises no
                // event.
                if (Equals(value, _areaSettings))
                {
                    return;
                }

                // Assigning null while an AreaSettings is stored is not equal, so it stores a
                // fresh default AreaSettings and raises PropertyChanged.
                _areaSettings = value ?? new AreaSettings();
                OnPropertyChanged(nameof(AreaSettings));
            }
        }

        /// <summary>
        /// Plain int setting; the equality check means only a different number raises
        /// PropertyChanged.
        /// </summary>
        public int BackupFileSaveQty
        {
            get => _backupFileSaveQty;
            set
            {
                if (value == _backupFileSaveQty)
                {
                    return;
                }

                _backupFileSaveQty = value;
                OnPropertyChanged(nameof(BackupFileSaveQty));
            }
        }

        #endregion

        /// <summary>
        /// Field declared next to its property; defaults to true, so a new project embeds the
        /// drawing backup unless turned off.
        /// </summary>
        private bool _embedDrawingBackup = true;
        public bool EmbedDrawingBackup
        {
            get => _embedDrawingBackup;
            set
            {
                if (value == _embedDrawingBackup)
                {
                    return;
                }

                _embedDrawingBackup = value;
                OnPropertyChanged(nameof(EmbedDrawingBackup));
            }
        }

        /// <summary>
        /// Unlike AreaSettings and Submittal, the ReportSettings properties store a null value as
        /// given and their getters return it unchanged, so a later DeepCopy on this instance would
        /// throw on that null.
        /// </summary>
        public ReportSettings LumpSumDbLossSettings
        {
            get => _lumpSumDbLossSettings;
            set
            {
                if (Equals(value, _lumpSumDbLossSettings))
                {
                    return;
                }

                _lumpSumDbLossSettings = value;
                OnPropertyChanged(nameof(LumpSumDbLossSettings));
            }
        }

        public ReportSettings CondiutFillScheduleSettings
        {
            get => _condiutFillScheduleSettings;
            set
            {
                if (Equals(value, _condiutFillScheduleSettings))
                {
                    return;
                }

                _condiutFillScheduleSettings = value;
                OnPropertyChanged(nameof(CondiutFillScheduleSettings));
            }
        }

        public ReportSettings BatteryCalcSettings
        {
            get => _batteryCalcSettings;
            set
            {
                if (Equals(value, _batteryCalcSettings))
                {
                    return;
                }

                _batteryCalcSettings = value;
                OnPropertyChanged(nameof(BatteryCalcSettings));
            }
        }

        public ReportSettings PanelSummarySettings
        {
            get => _panelSummarySettings;
            set
            {
                if (Equals(value, _panelSummarySettings))
                {
                    return;
                }

                _panelSummarySettings = value;
                OnPropertyChanged(nameof(PanelSummarySettings));
            }
        }

        public ReportSettings SpeakerSummarySettings
        {
            get => _speakerSummarySettings;
            set
            {
                if (Equals(value, _speakerSummarySettings))
                {
                    return;
                }

                _speakerSummarySettings = value;
                OnPropertyChanged(nameof(SpeakerSummarySettings));
            }
        }

        public ReportSettings PTPSummarySettings
        {
            get => _ptpSummarySettings;
            set
            {
                if (Equals(value, _ptpSummarySettings))
                {
                    return;
                }

                _ptpSummarySettings = value;
                OnPropertyChanged(nameof(PTPSummarySettings));
            }
        }

        public ReportSettings LumpSumReportSettings
        {
            get => _lumpSumReportSettings;
            set
            {
                if (Equals(value, _lumpSumReportSettings))
                {
                    return;
                }

                _lumpSumReportSettings = value;
                OnPropertyChanged(nameof(LumpSumReportSettings));
            }
        }

        public ReportSettings DbLossReportSettings
        {
            get => _dbLossReportSettings;
            set
            {
                if (Equals(value, _dbLossReportSettings))
                {
                    return;
                }

                _dbLossReportSettings = value;
                OnPropertyChanged(nameof(DbLossReportSettings));
            }
        }

        public ReportSettings PTPReportSettings
        {
            get => _ptpReportSettings;
            set
            {
                if (Equals(value, _ptpReportSettings))
                {
                    return;
                }

                _ptpReportSettings = value;
                OnPropertyChanged(nameof(PTPReportSettings));
            }
        }

        /// <summary>
        /// Its backing field is declared after the property; field order has no effect, the
        /// initializer still sets false before the constructor body runs.
        /// </summary>
        public bool CreateMultipleDeviceAttributes
        {
            get => _createMultipleDeviceAttributes;
            set
            {
                if (value == _createMultipleDeviceAttributes)
                {
                    return;
                }

                _createMultipleDeviceAttributes = value;
                OnPropertyChanged(nameof(CreateMultipleDeviceAttributes));
            }
        }

        private bool _createMultipleDeviceAttributes = false;

        /// <summary>
        /// Defaults to false through the field declared below; setter follows the compare, store,
        /// notify pattern.
        /// </summary>
        public bool SplitRatingsAroundAddress
        {
            get => _splitRatingsAroundAddress;
            set
            {
                if (value == _splitRatingsAroundAddress)
                {
                    return;
                }

                _splitRatingsAroundAddress = value;
                OnPropertyChanged(nameof(SplitRatingsAroundAddress));
            }
        }

        private bool _splitRatingsAroundAddress = false;

        /// <summary>
        /// Arrays do not override Equals, so the setter compares by reference: a new array with the
        /// same strings still counts as a change and raises PropertyChanged.
        /// </summary>
        public string[] CircuitLabelOrderPatterns
        {
            get => _circuitLabelOrderPatterns;
            set
            {
                if (Equals(value, _circuitLabelOrderPatterns))
                {
                    return;
                }

                // Null is stored as Array.Empty, so readers of this property get an array to
                // enumerate, possibly with zero entries, except when the setter was never called
                // with null and deserialization left the field null.
                _circuitLabelOrderPatterns = value ?? Array.Empty<string>();
                OnPropertyChanged(nameof(CircuitLabelOrderPatterns));
            }
        }

        /// <summary>
        /// Enum properties compare with ==, so only a different member raises PropertyChanged.
        /// </summary>
        public AddressRangeDisplayMode AddressRangeDisplay
        {
            get => _addressRangeDisplay;
            set
            {
                if (value == _addressRangeDisplay)
                {
                    return;
                }

                _addressRangeDisplay = value;
                OnPropertyChanged(nameof(AddressRangeDisplay));
            }
        }

        public WirepathLabelLineMode WirepathLabelLines
        {
            get => _wirepathLabelLines;
            set
            {
                if (value == _wirepathLabelLines)
                {
                    return;
                }

                _wirepathLabelLines = value;
                OnPropertyChanged(nameof(WirepathLabelLines));
            }
        }

        public bool FrameWirepathLabels
        {
            get => _frameWirepathLabels;
            set
            {
                if (value == _frameWirepathLabels)
                {
                    return;
                }

                _frameWirepathLabels = value;
                OnPropertyChanged(nameof(FrameWirepathLabels));
            }
        }


        public ReportSettings CableReportSettings
        {
            get => _cableReportSettings;
            set
            {
                if (Equals(value, _cableReportSettings))
                {
                    return;
                }

                _cableReportSettings = value;
                OnPropertyChanged(nameof(CableReportSettings));
            }
        }

        /// <summary>
        /// Same null handling as AreaSettings: the getter creates a SubmittalSettings for a null
        /// field and the setter replaces null with a new one.
        /// </summary>
        public SubmittalSettings Submittal
        {
            get => _submittal ??= new SubmittalSettings();
            set
            {
                if (Equals(value, _submittal))
                {
                    return;
                }

                _submittal = value ?? new SubmittalSettings();
                OnPropertyChanged(nameof(Submittal));
            }
        }

        /// <summary>
        /// Starts empty; the property keeps it non-null on write and guards against a null field on
        /// read.
        /// </summary>
        private string _devicePaletteFilter = string.Empty;

        public string DevicePaletteFilter
        {
            // The null-coalescing read covers a field that is null despite the initializer, such
            // as after a deserializer wrote null into it.
            get => _devicePaletteFilter ?? string.Empty;
            set
            {
                // Null is normalized to empty before comparing, so setting null when the filter is
                // already empty raises no event.
                var normalized = value ?? string.Empty;
                if (normalized == _devicePaletteFilter)
                {
                    return;
                }

                _devicePaletteFilter = normalized;
                OnPropertyChanged(nameof(DevicePaletteFilter));
            }
        }

        /// <summary>
        /// Default export scope; the property treats null, empty and whitespace-only values as this
        /// same default.
        /// </summary>
        private string _fireworksExportScope = "FloorPlans";

        public string FireworksExportScope
        {
            // A null or blank field reads back as "FloorPlans", so callers never see a blank
            // scope.
            get => string.IsNullOrWhiteSpace(_fireworksExportScope) ? "FloorPlans" : _fireworksExportScope;
            set
            {
                // Blank input becomes "FloorPlans" and other input is trimmed, so "  Layouts " is
                // stored as "Layouts" and a later "Layouts" raises no event.
                var normalized = string.IsNullOrWhiteSpace(value) ? "FloorPlans" : value.Trim();
                // The comparison is against the raw field, so when the field holds a blank string,
                // setting "FloorPlans" stores it and raises PropertyChanged even though the getter
                // already returned that value.
                if (normalized == _fireworksExportScope)
                {
                    return;
                }

                _fireworksExportScope = normalized;
                OnPropertyChanged(nameof(FireworksExportScope));
            }
        }

        private bool _fireworksExportKeepSymbolBlocks = false;

        public bool FireworksExportKeepSymbolBlocks
        {
            get => _fireworksExportKeepSymbolBlocks;
            set
            {
                if (value == _fireworksExportKeepSymbolBlocks)
                {
                    return;
                }

                _fireworksExportKeepSymbolBlocks = value;
                OnPropertyChanged(nameof(FireworksExportKeepSymbolBlocks));
            }
        }

        /// <summary>
        /// Like the other ReportSettings properties, the setter accepts null and the getter applies
        /// no default.
        /// </summary>
        public ReportSettings BOMReportSettings
        {
            get => _bomReportSettings;
            set
            {
                if (Equals(value, _bomReportSettings))
                {
                    return;
                }

                _bomReportSettings = value;
                OnPropertyChanged(nameof(BOMReportSettings));
            }
        }
        public ReportSettings LegendReportSettings
        {
            get => _legendReportSettings;
            set
            {
                if (Equals(value, _legendReportSettings))
                {
                    return;
                }

                _legendReportSettings = value;
                OnPropertyChanged(nameof(LegendReportSettings));
            }
        }

        public ReportSettings DeviceScheduleReportSettings
        {
            get => _deviceScheduleReportSettings;
            set
            {
                if (Equals(value, _deviceScheduleReportSettings))
                {
                    return;
                }

                _deviceScheduleReportSettings = value;
                OnPropertyChanged(nameof(DeviceScheduleReportSettings));
            }
        }
        /// <summary>
        /// Accepts null like the report settings; DeepCopy calls DeepCopy on this value without a
        /// null check.
        /// </summary>
        public TitleBlockSettings TitleBlockSettings
        {
            get => _titleBlockSettings;
            set
            {
                if (Equals(value, _titleBlockSettings))
                {
                    return;
                }

                _titleBlockSettings = value;
                OnPropertyChanged(nameof(TitleBlockSettings));
            }
        }
        public bool SetEntityPropertiesOnInsert
        {
            get => _setEntityPropertiesOnInsert;
            set
            {
                if (value == _setEntityPropertiesOnInsert)
                {
                    return;
                }

                _setEntityPropertiesOnInsert = value;
                OnPropertyChanged(nameof(SetEntityPropertiesOnInsert));
            }
        }

        /// <summary>
        /// The three edge-layout settings are ints with defaults 5, 1 and 0, stored without range
        /// checks.
        /// </summary>
        public int EdgeLayoutMaximumDuration
        {
            get => _edgeLayoutMaximumDuration;
            set
            {
                if (value == _edgeLayoutMaximumDuration)
                {
                    return;
                }

                _edgeLayoutMaximumDuration = value;
                OnPropertyChanged(nameof(EdgeLayoutMaximumDuration));
            }
        }

        public int EdgeLayoutReroutePaths
        {
            get => _edgeLayoutReroutePaths;
            set
            {
                if (value == _edgeLayoutReroutePaths)
                {
                    return;
                }

                _edgeLayoutReroutePaths = value;
                OnPropertyChanged(nameof(EdgeLayoutReroutePaths));
            }
        }

        public int EdgeLayoutSpline
        {
            get => _edgeLayoutSpline;
            set
            {
                if (value == _edgeLayoutSpline)
                {
                    return;
                }

                _edgeLayoutSpline = value;
                OnPropertyChanged(nameof(EdgeLayoutSpline));
            }
        }

        /// <summary>
        /// Circuit-line settings start with the router off, style 0, sync off, drawing ortho and
        /// polar on, device clearance 1.0 and wire spacing 0.0.
        /// </summary>
        public bool CircuitLinesRouter
        {
            get => _circuitLinesRouter;
            set
            {
                if (value == _circuitLinesRouter)
                {
                    return;
                }

                _circuitLinesRouter = value;
                OnPropertyChanged(nameof(CircuitLinesRouter));
            }
        }

        /// <summary>
        /// Layer-list strings compare with string ==, which is ordinal and case-sensitive, so
        /// changing only the case of a layer name counts as a change; null is stored as given.
        /// </summary>
        public string CircuitLinesBoundaryLayers
        {
            get => _circuitLinesBoundaryLayers;
            set
            {
                if (value == _circuitLinesBoundaryLayers)
                {
                    return;
                }

                _circuitLinesBoundaryLayers = value;
                OnPropertyChanged(nameof(CircuitLinesBoundaryLayers));
            }
        }

        public string CircuitLinesKeepOutLayers
        {
            get => _circuitLinesKeepOutLayers;
            set
            {
                if (value == _circuitLinesKeepOutLayers)
                {
                    return;
                }

                _circuitLinesKeepOutLayers = value;
                OnPropertyChanged(nameof(CircuitLinesKeepOutLayers));
            }
        }

        public string CircuitLinesObstacleLayers
        {
            get => _circuitLinesObstacleLayers;
            set
            {
                if (value == _circuitLinesObstacleLayers)
                {
                    return;
                }

                _circuitLinesObstacleLayers = value;
                OnPropertyChanged(nameof(CircuitLinesObstacleLayers));
            }
        }

        public int CircuitLinesStyle
        {
            get => _circuitLinesStyle;
            set
            {
                if (value == _circuitLinesStyle)
                {
                    return;
                }

                _circuitLinesStyle = value;
                OnPropertyChanged(nameof(CircuitLinesStyle));
            }
        }

        public bool CircuitLinesKeepInSync
        {
            get => _circuitLinesKeepInSync;
            set
            {
                if (value == _circuitLinesKeepInSync)
                {
                    return;
                }

                _circuitLinesKeepInSync = value;
                OnPropertyChanged(nameof(CircuitLinesKeepInSync));
            }
        }

        public bool CircuitLinesUseDrawingOrthoPolar
        {
            get => _circuitLinesUseDrawingOrthoPolar;
            set
            {
                if (value == _circuitLinesUseDrawingOrthoPolar)
                {
                    return;
                }

                _circuitLinesUseDrawingOrthoPolar = value;
                OnPropertyChanged(nameof(CircuitLinesUseDrawingOrthoPolar));
            }
        }

        /// <summary>
        /// Doubles compare exactly; a NaN never equals the stored value, so assigning NaN raises
        /// PropertyChanged every time.
        /// </summary>
        public double CircuitLinesDeviceClearance
        {
            get => _circuitLinesDeviceClearance;
            set
            {
                if (value == _circuitLinesDeviceClearance)
                {
                    return;
                }

                _circuitLinesDeviceClearance = value;
                OnPropertyChanged(nameof(CircuitLinesDeviceClearance));
            }
        }

        public double CircuitLinesWireSpacing
        {
            get => _circuitLinesWireSpacing;
            set
            {
                if (value == _circuitLinesWireSpacing)
                {
                    return;
                }

                _circuitLinesWireSpacing = value;
                OnPropertyChanged(nameof(CircuitLinesWireSpacing));
            }
        }
        /// <summary>
        /// Default 1.0; stored as given and not passed through the unit conversion used by the
        /// GetScaled methods.
        /// </summary>
        public double SymbolScale
        {
            get => _symbolScale;
            set
            {
                if (value == _symbolScale)
                {
                    return;
                }

                _symbolScale = value;
                OnPropertyChanged(nameof(SymbolScale));
            }
        }

        public bool ApplyDimscaleToAttributeHeight
        {
            get => _applyDimscaleToAttributeHeight;
            set
            {
                if (value == _applyDimscaleToAttributeHeight)
                {
                    return;
                }

                _applyDimscaleToAttributeHeight = value;
                OnPropertyChanged(nameof(ApplyDimscaleToAttributeHeight));
            }
        }

        private bool _applyDimscaleToAttributeHeight = false;

        /// <summary>
        /// Converts InsertScale into the current units; the factor switch is the same in every
        /// GetScaled method and only the stored field differs.
        /// </summary>
        public double? GetScaledInsertDeviceScale()
        {
            double scaleFromHost = 1;
            // Units come from SettingsHelper.CurrentProjectSettings, not from this instance, so on
            // a copy with other units the factor still follows the current project settings.
            switch (SettingsHelper.CurrentProjectSettings.UnitsValueEnum)
            {
                // Undefined and Inches both use factor 1, leaving the stored value as it is.
                case UnitsValueEnum.Undefined:
                    scaleFromHost = 1;
                    break;
                case UnitsValueEnum.Inches:
                    scaleFromHost = 1;
                    break;
                case UnitsValueEnum.Feet:
                    // Twelve inches to a foot, so an inch value divided by 12: a stored 6 becomes
                    // 0.5.
                    scaleFromHost = 1.0 / 12;
                    break;
                case UnitsValueEnum.Miles:
                    // 63360 inches to a mile (12 × 5280), so a stored 100 becomes about 0.00158.
                    scaleFromHost = 1.0 / 63360;
                    break;
                case UnitsValueEnum.Millimeters:
                    // 25.4 millimeters to an inch, so a stored 2 becomes 50.8.
                    scaleFromHost = 25.4;
                    break;
                case UnitsValueEnum.Centimeters:
                    // 2.54 centimeters to an inch, so a stored 10 becomes 25.4.
                    scaleFromHost = 2.54;
                    break;
                case UnitsValueEnum.Meters:
                    // 39.370078740157 inches to a meter, so this factor is about 0.0254 and a
                    // stored 100 becomes about 2.54.
                    scaleFromHost = 1.0 / 39.370078740157;
                    break;
                // Any enum value outside the listed members falls back to factor 1, like
                // Undefined.
                default:
                    scaleFromHost = 1.0;
                    break;
            }
            // A null insert scale stays null whatever the units; otherwise the scale is
            // multiplied, so 2 in Feet gives about 0.1667.
            return _insertScale == null ? null : (_insertScale.Value * scaleFromHost);
        }

        /// <summary>
        /// Converts ReplaceBlockScale (the _scale field); with the default of 1 the result equals
        /// the factor itself, such as 2.54 in Centimeters.
        /// </summary>
        public double GetScaledReplaceDeviceScale()
        {
            double scaleFromHost = 1;
            switch (SettingsHelper.CurrentProjectSettings.UnitsValueEnum)
            {
                case UnitsValueEnum.Undefined:
                    scaleFromHost = 1;
                    break;
                case UnitsValueEnum.Inches:
                    scaleFromHost = 1;
                    break;
                case UnitsValueEnum.Feet:
                    scaleFromHost = 1.0 / 12;
                    break;
                case UnitsValueEnum.Miles:
                    scaleFromHost = 1.0 / 63360;
                    break;
                case UnitsValueEnum.Millimeters:
                    scaleFromHost = 25.4;
                    break;
                case UnitsValueEnum.Centimeters:
                    scaleFromHost = 2.54;
                    break;
                case UnitsValueEnum.Meters:
                    scaleFromHost = 1.0 / 39.370078740157;
                    break;
                default:
                    scaleFromHost = 1.0;
                    break;
            }
            // Never null, since _scale is a plain double.
            return _scale * scaleFromHost;
        }

        /// <summary>
        /// Converts DeviceHighlightPadding, default 2, which gives 50.8 in Millimeters and about
        /// 0.1667 in Feet.
        /// </summary>
        public double GetScaledDeviceHighlightPadding()
        {
            double scaleFromHost = 1;
            switch (SettingsHelper.CurrentProjectSettings.UnitsValueEnum)
            {
                case UnitsValueEnum.Undefined:
                    scaleFromHost = 1;
                    break;
                case UnitsValueEnum.Inches:
                    scaleFromHost = 1;
                    break;
                case UnitsValueEnum.Feet:
                    scaleFromHost = 1.0 / 12;
                    break;
                case UnitsValueEnum.Miles:
                    scaleFromHost = 1.0 / 63360;
                    break;
                case UnitsValueEnum.Millimeters:
                    scaleFromHost = 25.4;
                    break;
                case UnitsValueEnum.Centimeters:
                    scaleFromHost = 2.54;
                    break;
                case UnitsValueEnum.Meters:
                    scaleFromHost = 1.0 / 39.370078740157;
                    break;
                default:
                    scaleFromHost = 1.0;
                    break;
            }
            return _deviceHighlightPadding * scaleFromHost;
        }

        /// <summary>
        /// Converts WirepathLabelAlternateLayerLength; the default 120 gives 10 in Feet and 3048 in
        /// Millimeters.
        /// </summary>
        public double GetScaledWirePathAlternateLayerLength()
        {
            double scaleFromHost = 1;
            switch (SettingsHelper.CurrentProjectSettings.UnitsValueEnum)
            {
                case UnitsValueEnum.Undefined:
                    scaleFromHost = 1;
                    break;
                case UnitsValueEnum.Inches:
                    scaleFromHost = 1;
                    break;
                case UnitsValueEnum.Feet:
                    scaleFromHost = 1.0 / 12;
                    break;
                case UnitsValueEnum.Miles:
                    scaleFromHost = 1.0 / 63360;
                    break;
                case UnitsValueEnum.Millimeters:
                    scaleFromHost = 25.4;
                    break;
                case UnitsValueEnum.Centimeters:
                    scaleFromHost = 2.54;
                    break;
                case UnitsValueEnum.Meters:
                    scaleFromHost = 1.0 / 39.370078740157;
                    break;
                default:
                    scaleFromHost = 1.0;
                    break;
            }
            return _wirepathLabelAlternateLayerLength * scaleFromHost;
        }

        /// <summary>
        /// Converts LabelHeight rather than TextHeight; the default 6 gives 0.5 in Feet and 152.4
        /// in Millimeters.
        /// </summary>
        public double GetScaledWireLabelHeight()
        {
            double scaleFromHost = 1;
            switch (SettingsHelper.CurrentProjectSettings.UnitsValueEnum)
            {
                case UnitsValueEnum.Undefined:
                    scaleFromHost = 1;
                    break;
                case UnitsValueEnum.Inches:
                    scaleFromHost = 1;
                    break;
                case UnitsValueEnum.Feet:
                    scaleFromHost = 1.0 / 12;
                    break;
                case UnitsValueEnum.Miles:
                    scaleFromHost = 1.0 / 63360;
                    break;
                case UnitsValueEnum.Millimeters:
                    scaleFromHost = 25.4;
                    break;
                case UnitsValueEnum.Centimeters:
                    scaleFromHost = 2.54;
                    break;
                case UnitsValueEnum.Meters:
                    scaleFromHost = 1.0 / 39.370078740157;
                    break;
                default:
                    scaleFromHost = 1.0;
                    break;
            }
            return _labelHeight * scaleFromHost;
        }

        /// <summary>
        /// Converts WirepathIntersectionTolerance, default 2, to 0.0508 in Meters and 5.08 in
        /// Centimeters.
        /// </summary>
        public double GetScaledWirePathIntersectionTolerance()
        {
            double scaleFromHost = 1;
            switch (SettingsHelper.CurrentProjectSettings.UnitsValueEnum)
            {
                case UnitsValueEnum.Undefined:
                    scaleFromHost = 1;
                    break;
                case UnitsValueEnum.Inches:
                    scaleFromHost = 1;
                    break;
                case UnitsValueEnum.Feet:
                    scaleFromHost = 1.0 / 12;
                    break;
                case UnitsValueEnum.Miles:
                    scaleFromHost = 1.0 / 63360;
                    break;
                case UnitsValueEnum.Millimeters:
                    scaleFromHost = 25.4;
                    break;
                case UnitsValueEnum.Centimeters:
                    scaleFromHost = 2.54;
                    break;
                case UnitsValueEnum.Meters:
                    scaleFromHost = 1.0 / 39.370078740157;
                    break;
                default:
                    scaleFromHost = 1.0;
                    break;
            }
            return _wirepathIntersectionTolerance * scaleFromHost;
        }

        /// <summary>
        /// Converts ConnectionStatusIconSize; the default 10 becomes 254 in Millimeters.
        /// </summary>
        public double GetScaledConnectionStatusIconSize()
        {
            double scaleFromHost = 1;
            switch (SettingsHelper.CurrentProjectSettings.UnitsValueEnum)
            {
                case UnitsValueEnum.Undefined:
                    scaleFromHost = 1;
                    break;
                case UnitsValueEnum.Inches:
                    scaleFromHost = 1;
                    break;
                case UnitsValueEnum.Feet:
                    scaleFromHost = 1.0 / 12;
                    break;
                case UnitsValueEnum.Miles:
                    scaleFromHost = 1.0 / 63360;
                    break;
                case UnitsValueEnum.Millimeters:
                    scaleFromHost = 25.4;
                    break;
                case UnitsValueEnum.Centimeters:
                    scaleFromHost = 2.54;
                    break;
                case UnitsValueEnum.Meters:
                    scaleFromHost = 1.0 / 39.370078740157;
                    break;
                default:
                    scaleFromHost = 1.0;
                    break;
            }
            return _connectionStatusIconSize * scaleFromHost;
        }

        /// <summary>
        /// Converts WirepathStatusIconSize, also default 10, by the same factor as the connection
        /// icon size.
        /// </summary>
        public double GetScaledWirePathStatusIconSize()
        {
            double scaleFromHost = 1;
            switch (SettingsHelper.CurrentProjectSettings.UnitsValueEnum)
            {
                case UnitsValueEnum.Undefined:
                    scaleFromHost = 1;
                    break;
                case UnitsValueEnum.Inches:
                    scaleFromHost = 1;
                    break;
                case UnitsValueEnum.Feet:
                    scaleFromHost = 1.0 / 12;
                    break;
                case UnitsValueEnum.Miles:
                    scaleFromHost = 1.0 / 63360;
                    break;
                case UnitsValueEnum.Millimeters:
                    scaleFromHost = 25.4;
                    break;
                case UnitsValueEnum.Centimeters:
                    scaleFromHost = 2.54;
                    break;
                case UnitsValueEnum.Meters:
                    scaleFromHost = 1.0 / 39.370078740157;
                    break;
                default:
                    scaleFromHost = 1.0;
                    break;
            }
            return _wirepathStatusIconSize * scaleFromHost;
        }

        /// <summary>
        /// Returns TextHeight, converted only when MultiplyTextHeightByBlockScale is false.
        /// </summary>
        public double GetScaledAttributeHeight()
        {
            double scaleFromHost = 1;
            switch (SettingsHelper.CurrentProjectSettings.UnitsValueEnum)
            {
                case UnitsValueEnum.Undefined:
                    scaleFromHost = 1;
                    break;
                case UnitsValueEnum.Inches:
                    scaleFromHost = 1;
                    break;
                case UnitsValueEnum.Feet:
                    scaleFromHost = 1.0 / 12;
                    break;
                case UnitsValueEnum.Miles:
                    scaleFromHost = 1.0 / 63360;
                    break;
                case UnitsValueEnum.Millimeters:
                    scaleFromHost = 25.4;
                    break;
                case UnitsValueEnum.Centimeters:
                    scaleFromHost = 2.54;
                    break;
                case UnitsValueEnum.Meters:
                    scaleFromHost = 1.0 / 39.370078740157;
                    break;
                default:
                    scaleFromHost = 1.0;
                    break;
            }
            // With the default TextHeight of 9 in Millimeters this returns 9 when
            // MultiplyTextHeightByBlockScale is true and 9 × 25.4 = 228.6 when it is false.
            return _multiplyTextHeightByBlockScale ? _textHeight : _textHeight * scaleFromHost;
        }

        /// <summary>
        /// Converts LineTypeLabelDistance; the default 100 becomes 2540 in Millimeters.
        /// </summary>
        public double GetScaledLineTypeLabelDistance()
        {
            double scaleFromHost = 1;
            switch (SettingsHelper.CurrentProjectSettings.UnitsValueEnum)
            {
                case UnitsValueEnum.Undefined:
                    scaleFromHost = 1;
                    break;
                case UnitsValueEnum.Inches:
                    scaleFromHost = 1;
                    break;
                case UnitsValueEnum.Feet:
                    scaleFromHost = 1.0 / 12;
                    break;
                case UnitsValueEnum.Miles:
                    scaleFromHost = 1.0 / 63360;
                    break;
                case UnitsValueEnum.Millimeters:
                    scaleFromHost = 25.4;
                    break;
                case UnitsValueEnum.Centimeters:
                    scaleFromHost = 2.54;
                    break;
                case UnitsValueEnum.Meters:
                    scaleFromHost = 1.0 / 39.370078740157;
                    break;
                default:
                    scaleFromHost = 1.0;
                    break;
            }
            return _lineTypeLabelDistance * scaleFromHost;
        }

        /// <summary>
        /// Converts FilletRadius; the default 4 becomes about 0.3333 in Feet and 10.16 in
        /// Centimeters.
        /// </summary>
        public double GetScaledFilletRadius()
        {
            double scaleFromHost = 1;
            switch (SettingsHelper.CurrentProjectSettings.UnitsValueEnum)
            {
                case UnitsValueEnum.Undefined:
                    scaleFromHost = 1;
                    break;
                case UnitsValueEnum.Inches:
                    scaleFromHost = 1;
                    break;
                case UnitsValueEnum.Feet:
                    scaleFromHost = 1.0 / 12;
                    break;
                case UnitsValueEnum.Miles:
                    scaleFromHost = 1.0 / 63360;
                    break;
                case UnitsValueEnum.Millimeters:
                    scaleFromHost = 25.4;
                    break;
                case UnitsValueEnum.Centimeters:
                    scaleFromHost = 2.54;
                    break;
                case UnitsValueEnum.Meters:
                    scaleFromHost = 1.0 / 39.370078740157;
                    break;
                default:
                    scaleFromHost = 1.0;
                    break;
            }
            return _filletRadius * scaleFromHost;
        }

        /// <summary>
        /// Defaults to false; stored and announced like the other booleans, with no link to the
        /// GetScaled factors.
        /// </summary>
        private bool _useDimScale;
        public bool UseDimScale
        {
            get => _useDimScale;
            set
            {
                if (value == _useDimScale)
                {
                    return;
                }

                _useDimScale = value;
                OnPropertyChanged(nameof(UseDimScale));
            }
        }

        /// <summary>
        /// The backing field's name spells For differently from the property; only the property
        /// name appears in PropertyChanged.
        /// </summary>
        private bool _useTrueColorFOrDeviceLayers;
        public bool UseTrueColorForDeviceLayers
        {
            get => _useTrueColorFOrDeviceLayers;
            set
            {
                if (value == _useTrueColorFOrDeviceLayers)
                {
                    return;
                }

                _useTrueColorFOrDeviceLayers = value;
                OnPropertyChanged(nameof(UseTrueColorForDeviceLayers));
            }
        }

        /// <summary>
        /// An instance setting that is raised through PropertyChanged, separate from the static
        /// SuspendEvents flag.
        /// </summary>
        public bool SuspendCalculations
        {
            get
            {
                return _suspendCalcs;
            }
            set
            {
                if (value == _suspendCalcs)
                {
                    return;
                }

                _suspendCalcs = value;
                OnPropertyChanged(nameof(SuspendCalculations));
            }
        }
        /// <summary>
        /// Default 0; the other precision properties below omit the name argument and rely on
        /// CallerMemberName to supply it.
        /// </summary>
        public int LengthPrecision
        {
            get => _lengthPrecision;
            set
            {
                if (value == _lengthPrecision)
                {
                    return;
                }

                _lengthPrecision = value;
                OnPropertyChanged(nameof(LengthPrecision));
            }
        }

        public int CurrentPrecision
        {
            get => _currentPrecision;
            set
            {
                if (value == _currentPrecision)
                {
                    return;
                }

                _currentPrecision = value;
                // CallerMemberName fills in "CurrentPrecision", because OnPropertyChanged is
                // called from this setter.
                OnPropertyChanged();
            }
        }

        public int VoltagePrecision
        {
            get => _voltagePrecision;
            set
            {
                if (value == _voltagePrecision)
                {
                    return;
                }

                _voltagePrecision = value;
                OnPropertyChanged();
            }
        }

        public int WattsPrecision
        {
            get => _wattsPrecision;
            set
            {
                if (value == _wattsPrecision)
                {
                    return;
                }

                _wattsPrecision = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Null is stored as given; DeepCopy only copies the format when it is non-null.
        /// </summary>
        public string WirepathLabelFormat
        {
            get => _wirepathLabelFormat;
            set
            {
                if (value == _wirepathLabelFormat)
                {
                    return;
                }
                _wirepathLabelFormat = value;

                OnPropertyChanged();
            }
        }

        /// <summary>
        /// A byte, so values outside 0 to 255 cannot reach this setter without an explicit
        /// conversion by the caller.
        /// </summary>
        public byte Transparency
        {
            get => _transparency;
            set
            {
                if (value == _transparency)
                    return;
                _transparency = value;
                OnPropertyChanged();
            }
        }

        #region Entity Cache Settings
        /// <summary>
        /// Defaults to false through the field declared right after the property.
        /// </summary>
        public bool ShowConduitIds
        {
            get
            {
                return _showConduitIds;
            }
            set
            {
                if (value == _showConduitIds)
                {
                    return;
                }

                _showConduitIds = value;
                OnPropertyChanged(nameof(ShowConduitIds));
            }
        }
        private bool _showConduitIds;
        public bool AutomaticWirepathsConjoinedDevices
        {
            get
            {
                return _automaticWirepathsConjoinedDevices;
            }
            set
            {
                if(value == _automaticWirepathsConjoinedDevices)
                {
                    return;
                }

                _automaticWirepathsConjoinedDevices = value;
                OnPropertyChanged(nameof(AutomaticWirepathsConjoinedDevices));
            }
        }

        /// <summary>
        /// Raw padding as stored; GetScaledDeviceHighlightPadding returns it converted to the
        /// current units.
        /// </summary>
        public double DeviceHighlightPadding
        {
            get
            {
                return _deviceHighlightPadding;
            }
            set
            {
                if (value == _deviceHighlightPadding)
                {
                    return;
                }

                _deviceHighlightPadding = value;
                OnPropertyChanged(nameof(DeviceHighlightPadding));
            }
        }

        public bool GenerateLineTypeLabels
        {
            get => _generateLineTypeLabels;
            set
            {
                if (value == _generateLineTypeLabels)
                {
                    return;
                }

                _generateLineTypeLabels = value;
                OnPropertyChanged(nameof(GenerateLineTypeLabels));
            }
        }

        /// <summary>
        /// Raw distance; GetScaledLineTypeLabelDistance gives the converted value.
        /// </summary>
        public double LineTypeLabelDistance
        {
            get => _lineTypeLabelDistance;
            set
            {
                if (value == _lineTypeLabelDistance)
                {
                    return;
                }

                _lineTypeLabelDistance = value;
                OnPropertyChanged(nameof(LineTypeLabelDistance));
            }
        }

        /// <summary>
        /// Raw tolerance in stored units; GetScaledWirePathIntersectionTolerance converts it.
        /// </summary>
        public double WirepathIntersectionTolerance
        {
            get
            {
                return _wirepathIntersectionTolerance;
            }
            set
            {
                if (value == _wirepathIntersectionTolerance)
                {
                    return;
                }

                _wirepathIntersectionTolerance = value;
                OnPropertyChanged(nameof(WirepathIntersectionTolerance));
            }
        }

        /// <summary>
        /// Raw icon size; GetScaledConnectionStatusIconSize converts it.
        /// </summary>
        public double ConnectionStatusIconSize
        {
            get
            {
                return _connectionStatusIconSize;
            }
            set
            {
                if (value == _connectionStatusIconSize)
                {
                    return;
                }

                _connectionStatusIconSize = value;
                OnPropertyChanged(nameof(ConnectionStatusIconSize));
            }
        }

        /// <summary>
        /// When this is the instance returned by SettingsHelper.CurrentProjectSettings, changing it
        /// changes the factor every GetScaled method uses, on this and on every other instance.
        /// </summary>
        public UnitsValueEnum UnitsValueEnum
        {
            get
            {
                return _unitsValueEnum;
            }
            set
            {
                if (value == _unitsValueEnum)
                {
                    return;
                }

                _unitsValueEnum = value;
                OnPropertyChanged(nameof(UnitsValueEnum));
            }
        }

        /// <summary>
        /// Defaults to false through the field declared below it.
        /// </summary>
        public bool CompactBatteryCalcCircuits
        {
            get
            {
                return _compactBatteryCalcCircuits;
            }
            set
            {
                if(value == _compactBatteryCalcCircuits)
                {
                    return;
                }
                _compactBatteryCalcCircuits = value;
                OnPropertyChanged(nameof(CompactBatteryCalcCircuits));
            }
        }
        

        private bool _compactBatteryCalcCircuits;

        public bool UsePointToPointCalcInPanelSummary
        {
            get => _usePointToPointCalcInPanelSummary;
            set
            {
                if (value == _usePointToPointCalcInPanelSummary)
                {
                    return;
                }

                _usePointToPointCalcInPanelSummary = value;
                OnPropertyChanged(nameof(UsePointToPointCalcInPanelSummary));
            }
        }

        public bool ShowWirepathStatus
        {
            get => _showWirepathStatus;
            set
            {
                if (value == _showWirepathStatus)
                {
                    return;
                }

                _showWirepathStatus = value;
                OnPropertyChanged(nameof(ShowWirepathStatus));
            }
        }

        /// <summary>
        /// Raw icon size; GetScaledWirePathStatusIconSize converts it.
        /// </summary>
        public double WirepathStatusIconSize
        {
            get => _wirepathStatusIconSize;
            set
            {
                if (value == _wirepathStatusIconSize)
                {
                    return;
                }

                _wirepathStatusIconSize = value;
                OnPropertyChanged(nameof(WirepathStatusIconSize));
            }
        }

        public string WireLabelLayer
        {
            get => _wireLabelLayer;
            set
            {
                if (value == _wireLabelLayer)
                {
                    return;
                }

                _wireLabelLayer = value;
                OnPropertyChanged(nameof(WireLabelLayer));
            }
        }

        /// <summary>
        /// Lifted == on double? treats two nulls as equal and null versus a number as different, so
        /// clearing a set scale raises PropertyChanged and clearing an already null one does not.
        /// </summary>
        public double? InsertScale
        {
            get => _insertScale;
            set
            {
                if (value == _insertScale)
                {
                    return;
                }

                _insertScale = value;
                OnPropertyChanged(nameof(InsertScale));
            }
        }

        /// <summary>
        /// Riser scale and text heights are stored as given and never pass through the unit
        /// conversion in this class.
        /// </summary>
        public double RiserBlockScale
        {
            get => _riserBlockScale;
            set
            {
                if (value == _riserBlockScale)
                {
                    return;
                }

                _riserBlockScale = value;
                OnPropertyChanged(nameof(RiserBlockScale));
            }
        }

        public double RiserTextHeight
        {
            get => _riserTextHeight;
            set
            {
                if (value == _riserTextHeight)
                {
                    return;
                }

                _riserTextHeight = value;
                OnPropertyChanged(nameof(RiserTextHeight));
            }
        }

        public double ReportTextHeight
        {
            get => _reportTextHeight;
            set
            {
                if (value == _reportTextHeight)
                {
                    return;
                }

                _reportTextHeight = value;
                OnPropertyChanged(nameof(ReportTextHeight));
            }
        }

        /// <summary>
        /// Backed by _insertReportsOnActiveDocument, default true; the event carries the property
        /// name AddReportsToCurrentDrawing, not the field's.
        /// </summary>
        public bool AddReportsToCurrentDrawing
        {
            get => _insertReportsOnActiveDocument;
            set
            {
                if (value == _insertReportsOnActiveDocument)
                {
                    return;
                }

                _insertReportsOnActiveDocument = value;
                OnPropertyChanged(nameof(AddReportsToCurrentDrawing));
            }
        }
        #endregion

        #region Designation Settings

        /// <summary>
        /// Accepts null like the report settings, and DeepCopy calls DeepCopy on this value without
        /// a null check.
        /// </summary>
        public ComponentLayoutSettings ComponentLayoutSettings
        {
            get => _componentLayoutSettings;
            set
            {
                if (Equals(value, _componentLayoutSettings))
                {
                    return;
                }

                _componentLayoutSettings = value;
                OnPropertyChanged(nameof(ComponentLayoutSettings));
            }
        }
        public TreeLayoutSettings TreeLayoutSettings
        {
            get => _treeLayoutSettings;
            set
            {
                if (Equals(value, _treeLayoutSettings))
                {
                    return;
                }

                _treeLayoutSettings = value;
                OnPropertyChanged(nameof(TreeLayoutSettings));
            }
        }
        #endregion

        #region Archived Settings
        /// <summary>
        /// Default true through its field initializer; it is stored and announced the same way as
        /// the other booleans.
        /// </summary>
        public bool ReportIgnoreEmptyCircuits
        {
            get => _reportIgnoreEmptyCircuits;
            set
            {
                if (value == _reportIgnoreEmptyCircuits)
                {
                    return;
                }

                _reportIgnoreEmptyCircuits = value;
                OnPropertyChanged(nameof(ReportIgnoreEmptyCircuits));
            }
        }

        /// <summary>
        /// Defaults to true; the same compare, store, notify pattern as the other boolean settings.
        /// </summary>
        public bool ShowConnectedStatusIcons
        {
            get => _showConnectedStatusIcons;
            set
            {
                if (value == _showConnectedStatusIcons)
                {
                    return;
                }

                _showConnectedStatusIcons = value;
                OnPropertyChanged(nameof(ShowConnectedStatusIcons));
            }
        }

        public bool RotateAfterInsert
        {
            get => _rotateAfterInsert;
            set
            {
                if (value == _rotateAfterInsert)
                {
                    return;
                }

                _rotateAfterInsert = value;
                OnPropertyChanged(nameof(RotateAfterInsert));
            }
        }

        public bool DrawPolyOnConnection
        {
            get => _drawPolyOnConnection;
            set
            {
                if (value == _drawPolyOnConnection)
                {
                    return;
                }

                _drawPolyOnConnection = value;
                OnPropertyChanged(nameof(DrawPolyOnConnection));
            }
        }

        public bool DrawSplineOnConnection
        {
            get => _drawSplineOnConnection;
            set
            {
                if (value == _drawSplineOnConnection)
                {
                    return;
                }

                _drawSplineOnConnection = value;
                OnPropertyChanged(nameof(DrawSplineOnConnection));
            }
        }

        public bool MaskWirepathLabels
        {
            get => _maskWirepathLabels;
            set
            {
                if (value == _maskWirepathLabels)
                {
                    return;
                }

                _maskWirepathLabels = value;
                OnPropertyChanged(nameof(MaskWirepathLabels));
            }
        }

        public bool MaskDeviceLabels
        {
            get => _maskDeviceLabels;
            set
            {
                if (value == _maskDeviceLabels)
                {
                    return;
                }

                _maskDeviceLabels = value;
                OnPropertyChanged(nameof(MaskDeviceLabels));
            }
        }

        public bool ShowQtyInWireLabel
        {
            get => _showQtyInWireLabel;
            set
            {
                if (value == _showQtyInWireLabel)
                {
                    return;
                }

                _showQtyInWireLabel = value;
                OnPropertyChanged(nameof(ShowQtyInWireLabel));
            }
        }

        public bool AddMissingWirepaths
        {
            get => _addMissingWirepaths;
            set
            {
                if (value == _addMissingWirepaths)
                {
                    return;
                }

                _addMissingWirepaths = value;
                OnPropertyChanged(nameof(AddMissingWirepaths));
            }
        }

        public bool UseExistingWirepathLayers
        {
            get => _useExistingWirepathLayers;
            set
            {
                if (value == _useExistingWirepathLayers)
                {
                    return;
                }

                _useExistingWirepathLayers = value;
                OnPropertyChanged(nameof(UseExistingWirepathLayers));
            }
        }

        /// <summary>
        /// The component layer strings start from the Defaults constants and accept null in the
        /// setter.
        /// </summary>
        public string RiserComponentLayer
        {
            get => _riserComponentLayer;
            set
            {
                if (value == _riserComponentLayer)
                {
                    return;
                }

                _riserComponentLayer = value;
                OnPropertyChanged(nameof(RiserComponentLayer));
            }
        }

        public string ReportComponentLayer
        {
            get => _reportComponentLayer;
            set
            {
                if (value == _reportComponentLayer)
                {
                    return;
                }

                _reportComponentLayer = value;
                OnPropertyChanged(nameof(ReportComponentLayer));
            }
        }

        public string PlineComponentLayer
        {
            get => _plineComponentLayer;
            set
            {
                if (value == _plineComponentLayer)
                {
                    return;
                }

                _plineComponentLayer = value;
                OnPropertyChanged(nameof(PlineComponentLayer));
            }
        }

        public AlignmentMode Alignment
        {
            get => _alignment;
            set
            {
                if (value == _alignment)
                {
                    return;
                }

                _alignment = value;
                OnPropertyChanged(nameof(Alignment));
            }
        }

        public BlockRotationMode BlockRotation
        {
            get => _blockRotation;
            set
            {
                if (value == _blockRotation)
                {
                    return;
                }

                _blockRotation = value;
                OnPropertyChanged(nameof(BlockRotation));
            }
        }

        /// <summary>
        /// Backed by _scale, which GetScaledReplaceDeviceScale multiplies by the unit factor.
        /// </summary>
        public double ReplaceBlockScale
        {
            get => _scale;
            set
            {
                if (value == _scale)
                {
                    return;
                }

                _scale = value;
                OnPropertyChanged(nameof(ReplaceBlockScale));
            }
        }

        public RotationMode Rotation
        {
            get => _rotation;
            set
            {
                if (value == _rotation)
                {
                    return;
                }

                _rotation = value;
                OnPropertyChanged(nameof(Rotation));
            }
        }

        /// <summary>
        /// Decides whether GetScaledAttributeHeight returns TextHeight unconverted (true) or
        /// multiplied by the unit factor (false).
        /// </summary>
        public bool MultiplyTextHeightByBlockScale
        {
            get => _multiplyTextHeightByBlockScale;
            set
            {
                if (value == _multiplyTextHeightByBlockScale)
                {
                    return;
                }

                _multiplyTextHeightByBlockScale = value;
                OnPropertyChanged(nameof(MultiplyTextHeightByBlockScale));
            }
        }

        /// <summary>
        /// Raw text height, default 9, read by GetScaledAttributeHeight.
        /// </summary>
        public double TextHeight
        {
            get => _textHeight;
            set
            {
                if (Math.Abs(_textHeight - value) < 0)
                {
                    return;
                }

                _textHeight = value;
                OnPropertyChanged(nameof(TextHeight));
            }
        }

        public bool KeepAttributesLevel
        {
            get => _keepAttributesLevel;
            set
            {
                if (value == _keepAttributesLevel)
                {
                    return;
                }

                _keepAttributesLevel = value;
                OnPropertyChanged(nameof(KeepAttributesLevel));
            }
        }

        /// <summary>
        /// Backs GetScaledWireLabelHeight, which multiplies this value by the unit factor.
        /// </summary>
        public double LabelHeight
        {
            get => _labelHeight;
            set
            {
                if (value == _labelHeight)
                {
                    return;
                }

                _labelHeight = value;
                OnPropertyChanged(nameof(LabelHeight));
            }
        }

        /// <summary>
        /// Backs GetScaledFilletRadius; the default of 4 is in stored units before conversion.
        /// </summary>
        public double FilletRadius
        {
            get => _filletRadius;
            set
            {
                if (value == _filletRadius)
                {
                    return;
                }

                _filletRadius = value;
                OnPropertyChanged(nameof(FilletRadius));
            }
        }

        public bool RecognizeRefeditRenamedBlocks
        {
            get => _recognizeRefeditRenamedBlocks;
            set
            {
                if (value == _recognizeRefeditRenamedBlocks)
                {
                    return;
                }

                _recognizeRefeditRenamedBlocks = value;
                OnPropertyChanged(nameof(RecognizeRefeditRenamedBlocks));
            }
        }

        /// <summary>
        /// Default 1.25, compared exactly like the other doubles.
        /// </summary>
        public double DeratingFactor
        {
            get => _deratingFactor;
            set
            {
                if (value == _deratingFactor)
                {
                    return;
                }

                _deratingFactor = value;
                OnPropertyChanged(nameof(DeratingFactor));
            }
        }

        /// <summary>
        /// Defaults to 0 percent; the setter does not check the value against any range.
        /// </summary>
        public double BatterySpareCapacityPercent
        {
            get => _batterySpareCapacityPercent;
            set
            {
                if (value == _batterySpareCapacityPercent)
                {
                    return;
                }

                _batterySpareCapacityPercent = value;
                OnPropertyChanged(nameof(BatterySpareCapacityPercent));
            }
        }
        /// <summary>
        /// Default 24; the setter does not check for zero or negative values.
        /// </summary>
        public double AmpHours
        {
            get => _ampHours;
            set
            {
                if (value == _ampHours)
                {
                    return;
                }

                _ampHours = value;
                OnPropertyChanged(nameof(AmpHours));
            }
        }

        /// <summary>
        /// Default 5 minutes, stored as any int.
        /// </summary>
        public int BatteryCalcAlarmMinutes
        {
            get => _batteryCalcAlarmMinutes;
            set
            {
                if (value == _batteryCalcAlarmMinutes)
                {
                    return;
                }

                _batteryCalcAlarmMinutes = value;
                OnPropertyChanged(nameof(BatteryCalcAlarmMinutes));
            }
        }

        /// <summary>
        /// Backs GetScaledWirePathAlternateLayerLength, default 120 before conversion.
        /// </summary>
        public double WirepathLabelAlternateLayerLength
        {
            get => _wirepathLabelAlternateLayerLength;
            set
            {
                if (value == _wirepathLabelAlternateLayerLength)
                {
                    return;
                }

                _wirepathLabelAlternateLayerLength = value;
                OnPropertyChanged(nameof(WirepathLabelAlternateLayerLength));
            }
        }

        public bool DrawPaths
        {
            get => _drawPaths;
            set
            {
                if (value == _drawPaths)
                {
                    return;
                }

                _drawPaths = value;
                OnPropertyChanged(nameof(DrawPaths));
            }
        }

        /// <summary>
        /// Starts from Defaults.DefaultDelimiter; null is stored as given and DeepCopy only copies
        /// a non-null delimiter.
        /// </summary>
        public string Delimiter
        {
            get
            {
                return _delimiter;
            }
            set
            {
                if (value == _delimiter)
                {
                    return;
                }

                _delimiter = value;
                OnPropertyChanged(nameof(Delimiter));
            }
        }

        public bool UpdateWirefill
        {
            get => _updateWirefill;
            set
            {
                if (value == _updateWirefill)
                {
                    return;
                }

                _updateWirefill = value;
                OnPropertyChanged(nameof(UpdateWirefill));
            }
        }

        /// <summary>
        /// Decimal equality is exact, so 10 and 10.0 are equal and setting one after the other
        /// raises no event.
        /// </summary>
        public decimal WireOveragePercent
        {
            get => _wireOveragePercent;
            set
            {
                if (value == _wireOveragePercent)
                {
                    return;
                }

                _wireOveragePercent = value;
                OnPropertyChanged(nameof(WireOveragePercent));
            }
        }

        /// <summary>
        /// Both connection modes default to Ask and are compared by enum value.
        /// </summary>
        public CopyDeviceConnectionsMode CopyDeviceConnectionsMode
        {
            get => _copyDeviceConnectionsMode;
            set
            {
                if (value == _copyDeviceConnectionsMode)
                {
                    return;
                }

                _copyDeviceConnectionsMode = value;
                OnPropertyChanged(nameof(CopyDeviceConnectionsMode));
            }
        }

        public MovedDeviceUserWiresMode MovedDeviceUserWiresMode
        {
            get => _movedDeviceUserWiresMode;
            set
            {
                if (value == _movedDeviceUserWiresMode)
                {
                    return;
                }

                _movedDeviceUserWiresMode = value;
                OnPropertyChanged(nameof(MovedDeviceUserWiresMode));
            }
        }

        public bool IncrementDeviceNames
        {
            get => _incrementDeviceNames;
            set
            {
                if (value == _incrementDeviceNames)
                {
                    return;
                }

                _incrementDeviceNames = value;
                OnPropertyChanged(nameof(IncrementDeviceNames));
            }
        }

        private bool _incrementDeviceNames = false;

        /// <summary>
        /// Defaults to false through the field declared below it.
        /// </summary>
        public bool AutoRefreshDesignAssistantOnSave
        {
            get => _autoRefreshDesignAssistantOnSave;
            set
            {
                if (value == _autoRefreshDesignAssistantOnSave)
                {
                    return;
                }

                _autoRefreshDesignAssistantOnSave = value;
                OnPropertyChanged(nameof(AutoRefreshDesignAssistantOnSave));
            }
        }

        private bool _autoRefreshDesignAssistantOnSave = false;
        #endregion

        /// <summary>
        /// A field-like event: its delegate is an instance field, so MemberwiseClone copies it and
        /// DeepCopy clears it on the copy.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Virtual so a subclass can hook notifications; when called with no argument
        /// CallerMemberName supplies the calling property's name.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // The null-conditional call makes raising safe when nobody is subscribed; subscribers
            // run synchronously on the thread that set the property.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
