/*
 * Holds four values for one component in an immutable generic record with value equality. The
 * properties return the stored fields, Equals and GetHashCode compare and combine all four fields
 * in order, and ToString renders them through a looked-up format string.
 */
using System.Collections.Generic;

internal sealed class ComponentRecord<T0, T1, T2, T3>
{
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private readonly T0 _handle;

    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private readonly T1 _part;

    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private readonly T2 _label;

    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private readonly T3 _onCircuits;

    /// <summary>
    /// Arguments are stored without checks. The parameters Handle and Part are capitalized like
    /// their properties, while label and onCircuits are not.
    /// </summary>
    [System.Diagnostics.DebuggerHidden]
    public ComponentRecord(T0 Handle, T1 Part, T2 label, T3 onCircuits)
    {
        _handle = Handle;
        _part = Part;
        _label = label;
        _onCircuits = onCircuits;
    }

    public T0 Handle
    {
        get
        {
            return _handle;
        }
    }

    public T1 Part
    {
        get
        {
            return _part;
        }
    }

    public T2 label
    {
        get
        {
            return _label;
        }
    }

    public T3 onCircuits
    {
        get
        {
            return _onCircuits;
        }
    }

    [System.Diagnostics.DebuggerHidden]
    public override bool Equals(object obj)
    {
        ComponentRecord<T0, T1, T2, T3> other = obj as ComponentRecord<T0, T1, T2, T3>;
        // Equal only for the same type arguments and all four fields equal under the default
        // comparers. Two null fields count as equal, and collection fields without an Equals
        // override compare by reference.
        return object.ReferenceEquals(this, other) ||
               (other != null &&
                EqualityComparer<T0>.Default.Equals(_handle, other._handle) &&
                EqualityComparer<T1>.Default.Equals(_part, other._part) &&
                EqualityComparer<T2>.Default.Equals(_label, other._label) &&
                EqualityComparer<T3>.Default.Equals(_onCircuits, other._onCircuits));
    }

    [System.Diagnostics.DebuggerHidden]
    public override int GetHashCode()
    {
        // The hash starts from a fixed seed plus the first field's hash, then multiplies by the
        // constant and adds for each further field. Overflow wraps silently, and a null field adds
        // 0.
        int hash = 2116708812 + EqualityComparer<T0>.Default.GetHashCode(_handle);
        hash = hash * -1521134295 + EqualityComparer<T1>.Default.GetHashCode(_part);
        hash = hash * -1521134295 + EqualityComparer<T2>.Default.GetHashCode(_label);
        hash = hash * -1521134295 + EqualityComparer<T3>.Default.GetHashCode(_onCircuits);
        return hash;
    }

    [System.Diagnostics.DebuggerHidden]
    public override string ToString()
    {
        // The looked-up format gets four entries at indexes 0 to 3, and null fields print as empty
        // text.
        string format = StringLookup.LookupString(735485609);
        object[] values = new object[4];
        values[0] = _handle != null ? _handle.ToString() : null;
        values[1] = _part != null ? _part.ToString() : null;
        values[2] = _label != null ? _label.ToString() : null;
        values[3] = _onCircuits != null ? _onCircuits.ToString() : null;
        return string.Format(null, format, values);
    }
}
