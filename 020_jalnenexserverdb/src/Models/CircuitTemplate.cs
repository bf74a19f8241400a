/*
 * Defines a reusable circuit: its name and label, cable, class, electrical limits and thresholds,
 * report flags, addressing, drawing defaults and battery factors. Each template carries one
 * CircuitTemplateGroup key, may point at one Cable and one CircuitClass, and holds a collection of
 * CircuitLimitTemplate rows with further typed limits. The class only holds values, and no checks
 * run between its fields.
 */
namespace jalnenex.serverdb.Models;

public class CircuitTemplate
{
    private Guid _circuitTemplateId;
    private string _circuitName;
    private string _circuitLabel;
    /// <summary>
    /// Nullable, so a template may have no cable, in which case Cable stays null.
    /// </summary>
    private Guid? _cableId;
    private decimal? _circuitLimit;
    /// <summary>
    /// The class is referenced twice, by int? ClassId and by Guid? ClassGuid, matching the two
    /// identifiers on CircuitClass. Class is the related CircuitClass object, or null.
    /// </summary>
    private int? _classId;
    /// <summary>
    /// CurrentLimit, Voltage and Watts are non-nullable decimals, so an unset template reads 0 for
    /// each rather than null. The thresholds and MinVoltage below are decimal? and can be null.
    /// </summary>
    private decimal _currentLimit;
    private decimal _voltage;
    private decimal _watts;
    private bool _generateCircuitReport;
    private string _panel;
    private string _building;
    /// <summary>
    /// ReportOrder is a plain int, so unset templates sort as 0 alongside any template explicitly
    /// given 0.
    /// </summary>
    private int _reportOrder;
    /// <summary>
    /// These nullable bool flags have three states, and null is distinct from false. Callers must
    /// choose how to treat null, for example by testing == true so that null reads as off.
    /// </summary>
    private bool? _includeInDeviceScheduleReport;
    private bool? _includeInDecibelLossReport;
    private bool? _ttapWirefill;
    private decimal? _maxCircuitLength;
    private decimal? _minVoltage;
    private decimal? _currentThreshhold;
    private decimal? _wattThreshhold;
    private bool? _lockAddresses;
    private bool? _showEol;
    private string _eolvalueString;
    /// <summary>
    /// Non-nullable, so every template carries a group id. CircuitTemplateGroup stays null! until
    /// it is assigned or loaded.
    /// </summary>
    private Guid _circuitTemplateGroupId;
    private Guid? _classGuid;
    private bool? _useSubPointAddressing;
    private Guid? _mainCircuitTypeId;
    private Guid? _circuitCategoryId;
    private string _defaultLayer;
    private int? _defaultColorIndex;
    /// <summary>
    /// Power-limited current and power-limited standby current each come as a bool? switch plus a
    /// decimal? value. Each value is stored separately from its switch.
    /// </summary>
    private bool? _usePowerLimitedCurrent;
    private decimal? _powerLimitedCurrent;
    private decimal? _powerLimitedStandbyCurrent;
    private bool? _usePowerLimitedStandbyCurrent;
    private int? _pnlLoopTypeId;
    /// <summary>
    /// The battery multipliers are double? while the current and voltage fields are decimal. C# has
    /// no implicit conversion between decimal and double, so combining them needs an explicit cast.
    /// </summary>
    private double? _batteryStandbyMultiplier;
    private double? _batteryAlarmMultiplier;
    private decimal? _warnVoltage;
    /// <summary>
    /// MaxBranchLength is double? whereas MaxCircuitLength is decimal?, so the two lengths cannot
    /// be compared without a cast.
    /// </summary>
    private double? _maxBranchLength;
    private string _channelCaps;
    private int? _circuitLinesStyle;

    public Guid CircuitTemplateId { get => _circuitTemplateId; set => _circuitTemplateId = value; }
    public string CircuitName { get => _circuitName; set => _circuitName = value; }
    public string CircuitLabel { get => _circuitLabel; set => _circuitLabel = value; }
    public Guid? CableId { get => _cableId; set => _cableId = value; }
    public decimal? CircuitLimit { get => _circuitLimit; set => _circuitLimit = value; }
    public int? ClassId { get => _classId; set => _classId = value; }
    public decimal CurrentLimit { get => _currentLimit; set => _currentLimit = value; }
    public decimal Voltage { get => _voltage; set => _voltage = value; }
    public decimal Watts { get => _watts; set => _watts = value; }
    public bool GenerateCircuitReport { get => _generateCircuitReport; set => _generateCircuitReport = value; }
    public string Panel { get => _panel; set => _panel = value; }
    public string Building { get => _building; set => _building = value; }
    public int ReportOrder { get => _reportOrder; set => _reportOrder = value; }
    public bool? IncludeInDeviceScheduleReport { get => _includeInDeviceScheduleReport; set => _includeInDeviceScheduleReport = value; }
    public bool? IncludeInDecibelLossReport { get => _includeInDecibelLossReport; set => _includeInDecibelLossReport = value; }
    public bool? TtapWirefill { get => _ttapWirefill; set => _ttapWirefill = value; }
    public decimal? MaxCircuitLength { get => _maxCircuitLength; set => _maxCircuitLength = value; }
    public decimal? MinVoltage { get => _minVoltage; set => _minVoltage = value; }
    public decimal? CurrentThreshhold { get => _currentThreshhold; set => _currentThreshhold = value; }
    public decimal? WattThreshhold { get => _wattThreshhold; set => _wattThreshhold = value; }
    public bool? LockAddresses { get => _lockAddresses; set => _lockAddresses = value; }
    public bool? ShowEol { get => _showEol; set => _showEol = value; }
    public string EolvalueString { get => _eolvalueString; set => _eolvalueString = value; }
    public Guid CircuitTemplateGroupId { get => _circuitTemplateGroupId; set => _circuitTemplateGroupId = value; }
    public Guid? ClassGuid { get => _classGuid; set => _classGuid = value; }
    public bool? UseSubPointAddressing { get => _useSubPointAddressing; set => _useSubPointAddressing = value; }
    public Guid? MainCircuitTypeId { get => _mainCircuitTypeId; set => _mainCircuitTypeId = value; }
    public Guid? CircuitCategoryId { get => _circuitCategoryId; set => _circuitCategoryId = value; }
    public string DefaultLayer { get => _defaultLayer; set => _defaultLayer = value; }
    public int? DefaultColorIndex { get => _defaultColorIndex; set => _defaultColorIndex = value; }
    public bool? UsePowerLimitedCurrent { get => _usePowerLimitedCurrent; set => _usePowerLimitedCurrent = value; }
    public decimal? PowerLimitedCurrent { get => _powerLimitedCurrent; set => _powerLimitedCurrent = value; }
    public decimal? PowerLimitedStandbyCurrent { get => _powerLimitedStandbyCurrent; set => _powerLimitedStandbyCurrent = value; }
    public bool? UsePowerLimitedStandbyCurrent { get => _usePowerLimitedStandbyCurrent; set => _usePowerLimitedStandbyCurrent = value; }
    public int? PnlLoopTypeId { get => _pnlLoopTypeId; set => _pnlLoopTypeId = value; }
    public double? BatteryStandbyMultiplier { get => _batteryStandbyMultiplier; set => _batteryStandbyMultiplier = value; }
    public double? BatteryAlarmMultiplier { get => _batteryAlarmMultiplier; set => _batteryAlarmMultiplier = value; }
    public decimal? WarnVoltage { get => _warnVoltage; set => _warnVoltage = value; }
    public double? MaxBranchLength { get => _maxBranchLength; set => _maxBranchLength = value; }
    public string ChannelCaps { get => _channelCaps; set => _channelCaps = value; }
    public int? CircuitLinesStyle { get => _circuitLinesStyle; set => _circuitLinesStyle = value; }

    public virtual Cable? Cable { get; set; }
    public virtual ICollection<CircuitLimitTemplate> CircuitLimitTemplates { get; set; } = new List<CircuitLimitTemplate>();
    public virtual CircuitTemplateGroup CircuitTemplateGroup { get; set; } = null!;
    public virtual CircuitClass? Class { get; set; }
}
