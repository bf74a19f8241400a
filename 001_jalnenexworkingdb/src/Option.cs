/*
 * Plain settings holder: every property reads and writes its own private field with no checks or
 * side effects, so any value, including a negative decimal or a null font, is kept exactly as
 * given. Nullable settings start as null, while the non-nullable ones start at zero or false.
 */
namespace jalnenex.workingdb;
public class Option
{
    #region Instance Variables (14) 
	private int _optionId;
	private decimal _textSize;
	private string? _font;
	private bool _isBold;
	private bool _isNumeric;
	private decimal _wireOveragePercent;
	private decimal _tableWidth;
	private int? _units;
	private bool? _calculateWirefill;
	private string? _delimiter;
	private bool? _showWirepathLabelAtDevices;
	private bool? _showPropertiesOnSingleLine;
	private bool? _showQtyInWireLabel;
	private bool? _ignoreWattsForCurrent;
	private Guid _optionsId;
	#endregion Instance Variables 

    #region Constructors (1) 
    public Option()
    {
        // Both decimals are set to zero here, which is also the value TextSize gets by default, so
        // a new instance has every decimal at zero.
        WireOveragePercent = 0.0M;
        TableWidth = 0.0M;
    }
    #endregion Constructors 

    #region Properties (14) 
    public int OptionId
    {
        get
        { return _optionId; }
        set
        { _optionId = value; }
    }

    public decimal TextSize
    {
        get
        { return _textSize; }
        set
        { _textSize = value; }
    }

    public string? Font
    {
        get
        { return _font; }
        set
        { _font = value; }
    }

    public bool IsBold
    {
        get
        { return _isBold; }
        set
        { _isBold = value; }
    }

    public bool IsNumeric
    {
        get
        { return _isNumeric; }
        set
        { _isNumeric = value; }
    }

    public decimal WireOveragePercent
    {
        get
        { return _wireOveragePercent; }
        set
        { _wireOveragePercent = value; }
    }

    public decimal TableWidth
    {
        get
        { return _tableWidth; }
        set
        { _tableWidth = value; }
    }

    /// <summary>
    /// Units is nullable, so callers must handle a null result when it was never set.
    /// </summary>
    public int? Units
    {
        get { return _units; }
        set { _units = value; }
    }

    public bool? CalculateWirefill
    {
        get { return _calculateWirefill; }
        set { _calculateWirefill = value; }
    }

    /// <summary>
    /// Delimiter has no default and may be null or empty; nothing here checks its length or
    /// content.
    /// </summary>
    public string? Delimiter
    {
        get { return _delimiter; }
        set { _delimiter = value; }
    }

    /// <summary>
    /// Like the other nullable flags below, null here is a third state separate from false.
    /// </summary>
    public bool? ShowWirepathLabelAtDevices
    {
        get { return _showWirepathLabelAtDevices; }
        set { _showWirepathLabelAtDevices = value; }
    }

    public bool? ShowPropertiesOnSingleLine
    {
        get { return _showPropertiesOnSingleLine; }
        set { _showPropertiesOnSingleLine = value; }
    }

    public bool? ShowQtyInWireLabel
    {
        get { return _showQtyInWireLabel; }
        set { _showQtyInWireLabel = value; }
    }

    public bool? IgnoreWattsForCurrent
    {
        get { return _ignoreWattsForCurrent; }
        set { _ignoreWattsForCurrent = value; }
    }

    /// <summary>
    /// OptionsId is a Guid distinct from the integer OptionId and stays Guid.Empty until assigned.
    /// </summary>
    public Guid OptionsId
    {
        get { return _optionsId; }
        set { _optionsId = value; }
    }
    #endregion Properties 
}
