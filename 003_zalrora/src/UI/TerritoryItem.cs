/*
 * Holds a single name string behind a plain property with no validation.
 */
using System.Diagnostics;

namespace zalrora.UI;

public class TerritoryItem
{
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private string _name = string.Empty;

    public string Name
    {
        get => _name;
        set => _name = value;
    }
}
