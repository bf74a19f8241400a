/*
 * Holds eleven values for one block reference in an immutable generic record. The constructor
 * stores each argument once, and the read-only properties return them unchanged. Equals,
 * GetHashCode and ToString all walk the same eleven fields in the same order. Two instances are
 * equal only when they share the exact type arguments and every field compares equal under
 * EqualityComparer<T>.Default. The hash uses those same comparers, so equal instances always hash
 * alike.
 */
using System.Collections.Generic;

internal sealed class CadBlockReference<T0, T1, T2, T3, T4, T5, T6, T7, T8, T9, T10>
{
    /// <summary>
    /// DebuggerBrowsable(Never) hides each backing field from debugger variable views, so only the
    /// matching public property shows.
    /// </summary>
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private readonly T0 _handle;

    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private readonly T1 _type;

    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private readonly T2 _layer;

    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private readonly T3 _block;

    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private readonly T4 _fireCadDevice;

    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private readonly T5 _xref;

    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private readonly T6 _position;

    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private readonly T7 _rotationDegrees;

    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private readonly T8 _scale;

    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private readonly T9 _attributes;

    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private readonly T10 _bounds;

    /// <summary>
    /// Arguments are stored as given, with no null or range checks. The readonly fields only fix
    /// the references, so a mutable object passed in can still be changed elsewhere, and that
    /// changes later Equals and GetHashCode results.
    /// </summary>
    [System.Diagnostics.DebuggerHidden]
    public CadBlockReference(T0 handle, T1 type, T2 layer, T3 block, T4 fireCadDevice, T5 xref, T6 position, T7 rotationDegrees, T8 scale, T9 attributes, T10 bounds)
    {
        _handle = handle;
        _type = type;
        _layer = layer;
        _block = block;
        _fireCadDevice = fireCadDevice;
        _xref = xref;
        _position = position;
        _rotationDegrees = rotationDegrees;
        _scale = scale;
        _attributes = attributes;
        _bounds = bounds;
    }

    public T0 handle
    {
        get
        {
            return _handle;
        }
    }

    public T1 type
    {
        get
        {
            return _type;
        }
    }

    public T2 layer
    {
        get
        {
            return _layer;
        }
    }

    public T3 block
    {
        get
        {
            return _block;
        }
    }

    public T4 fireCadDevice
    {
        get
        {
            return _fireCadDevice;
        }
    }

    public T5 xref
    {
        get
        {
            return _xref;
        }
    }

    public T6 position
    {
        get
        {
            return _position;
        }
    }

    public T7 rotationDegrees
    {
        get
        {
            return _rotationDegrees;
        }
    }

    public T8 scale
    {
        get
        {
            return _scale;
        }
    }

    public T9 attributes
    {
        get
        {
            return _attributes;
        }
    }

    public T10 bounds
    {
        get
        {
            return _bounds;
        }
    }

    [System.Diagnostics.DebuggerHidden]
    public override bool Equals(object obj)
    {
        // The as cast yields null for null, for any other class, and for this class with different
        // type arguments, so all of those compare unequal.
        CadBlockReference<T0, T1, T2, T3, T4, T5, T6, T7, T8, T9, T10> other = obj as CadBlockReference<T0, T1, T2, T3, T4, T5, T6, T7, T8, T9, T10>;
        // The same instance returns true at once. Otherwise fields are compared in declaration
        // order and the && chain stops at the first mismatch. Two null fields count as equal, and
        // a field type without an Equals override, such as List<T>, compares by reference.
        return object.ReferenceEquals(this, other) ||
               (other != null &&
                EqualityComparer<T0>.Default.Equals(_handle, other._handle) &&
                EqualityComparer<T1>.Default.Equals(_type, other._type) &&
                EqualityComparer<T2>.Default.Equals(_layer, other._layer) &&
                EqualityComparer<T3>.Default.Equals(_block, other._block) &&
                EqualityComparer<T4>.Default.Equals(_fireCadDevice, other._fireCadDevice) &&
                EqualityComparer<T5>.Default.Equals(_xref, other._xref) &&
                EqualityComparer<T6>.Default.Equals(_position, other._position) &&
                EqualityComparer<T7>.Default.Equals(_rotationDegrees, other._rotationDegrees) &&
                EqualityComparer<T8>.Default.Equals(_scale, other._scale) &&
                EqualityComparer<T9>.Default.Equals(_attributes, other._attributes) &&
                EqualityComparer<T10>.Default.Equals(_bounds, other._bounds));
    }

    [System.Diagnostics.DebuggerHidden]
    public override int GetHashCode()
    {
        // Each step multiplies the running hash by the same constant and adds the next field's
        // hash, so swapping two differently hashed values changes the result. Int overflow wraps
        // in the default unchecked context, and a null field adds 0.
        int hash = 892260457 + EqualityComparer<T0>.Default.GetHashCode(_handle);
        hash = hash * -1521134295 + EqualityComparer<T1>.Default.GetHashCode(_type);
        hash = hash * -1521134295 + EqualityComparer<T2>.Default.GetHashCode(_layer);
        hash = hash * -1521134295 + EqualityComparer<T3>.Default.GetHashCode(_block);
        hash = hash * -1521134295 + EqualityComparer<T4>.Default.GetHashCode(_fireCadDevice);
        hash = hash * -1521134295 + EqualityComparer<T5>.Default.GetHashCode(_xref);
        hash = hash * -1521134295 + EqualityComparer<T6>.Default.GetHashCode(_position);
        hash = hash * -1521134295 + EqualityComparer<T7>.Default.GetHashCode(_rotationDegrees);
        hash = hash * -1521134295 + EqualityComparer<T8>.Default.GetHashCode(_scale);
        hash = hash * -1521134295 + EqualityComparer<T9>.Default.GetHashCode(_attributes);
        hash = hash * -1521134295 + EqualityComparer<T10>.Default.GetHashCode(_bounds);
        return hash;
    }

    [System.Diagnostics.DebuggerHidden]
    public override string ToString()
    {
        // The format string comes from StringLookup by numeric id. Its placeholders index into the
        // eleven-entry array, so a placeholder above {10} throws FormatException.
        string format = StringLookup.LookupString(735478038);
        object[] values = new object[11];
        // Each field is converted to a string first. A null field becomes a null entry, which
        // string.Format writes as empty text; for a non-nullable value type the check is always
        // true.
        values[0] = _handle != null ? _handle.ToString() : null;
        values[1] = _type != null ? _type.ToString() : null;
        values[2] = _layer != null ? _layer.ToString() : null;
        values[3] = _block != null ? _block.ToString() : null;
        values[4] = _fireCadDevice != null ? _fireCadDevice.ToString() : null;
        values[5] = _xref != null ? _xref.ToString() : null;
        values[6] = _position != null ? _position.ToString() : null;
        values[7] = _rotationDegrees != null ? _rotationDegrees.ToString() : null;
        values[8] = _scale != null ? _scale.ToString() : null;
        values[9] = _attributes != null ? _attributes.ToString() : null;
        values[10] = _bounds != null ? _bounds.ToString() : null;
        // Because every entry is already a string, each field's own ToString decides
        // culture-dependent output such as decimal separators; the null provider only affects the
        // format step.
        return string.Format(null, format, values);
    }
}
