/// <summary>
/// Six private strings, all null after the empty constructor runs.
/// </summary>
internal sealed class LabelSet
{
    private string _name;
    private string _label;
    private string _type;
    private string _loopName;
    private string _loopType;
    private string _circuitType;
    public LabelSet()
    {
    }
}
