/*
 * Holds one decoded class record: its type name and a member dictionary, which the deserializer
 * reads by member name when binding onto target types.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace BelveTix.AutocadDrawing.Helpers.LegacyBinary;

/// <summary>
/// A decoded MS-NRBF class record: its type name and its members by name.
/// </summary>
internal sealed class NrbfClass
{
    [DebuggerBrowsable(DebuggerBrowsableState.Never)] private readonly string _typeName;
    /// <summary>
    /// Keys are serialized field names; the binder looks up "&lt;Name&gt;k__BackingField" first,
    /// then "Name".
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)] private readonly Dictionary<string, object?> _members;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool _resolved;

    public NrbfClass(string typeName, Dictionary<string, object?> members)
    {
        _typeName = typeName;
        _members = members;
    }

    public string TypeName => _typeName;

    /// <summary>
    /// Returns the constructor's dictionary itself, so edits made through it are visible to every
    /// holder of this record.
    /// </summary>
    public Dictionary<string, object?> Members => _members;

    public bool Resolved
    {
        get => _resolved;
        set => _resolved = value;
    }
}
