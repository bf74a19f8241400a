/*
 * Holds seventeen values for one placed part in an immutable generic record: placement data much
 * like CadBlockReference's, plus six further part fields. The constructor stores each argument,
 * and the properties return them unchanged. Equals, GetHashCode and ToString walk all seventeen
 * fields in declaration order. Equality needs identical type arguments and every field equal under
 * EqualityComparer<T>.Default. The hash uses the same comparers, so equal instances always hash
 * alike.
 */
using System.Collections.Generic;

internal sealed class PlacedPart<T0, T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12, T13, T14, T15, T16>
{
    /// <summary>
    /// DebuggerBrowsable(Never) hides each backing field from debugger views, leaving only the
    /// PascalCase properties visible.
    /// </summary>
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private readonly T0 _handle;

    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private readonly T1 _kind;

    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private readonly T2 _layer;

    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private readonly T3 _block;

    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private readonly T4 _device;

    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private readonly T5 _xref;

    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private readonly T6 _position;

    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private readonly T7 _rotation;

    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private readonly T8 _scale;

    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private readonly T9 _attributes;

    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private readonly T10 _bounds;

    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private readonly T11 _partNo;

    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private readonly T12 _owner;

    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private readonly T13 _network;

    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private readonly T14 _pins;

    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private readonly T15 _footprint;

    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private readonly T16 _notes;

    /// <summary>
    /// Arguments are stored unchecked, in parameter order. The readonly fields fix only the
    /// references, so a mutable object passed in can still change afterward. That changes Equals
    /// and GetHashCode results, which matters while the instance is a dictionary key.
    /// </summary>
    [System.Diagnostics.DebuggerHidden]
    public PlacedPart(T0 handle, T1 kind, T2 layer, T3 block, T4 device, T5 xref, T6 position, T7 rotation, T8 scale, T9 attributes, T10 bounds, T11 partNo, T12 owner, T13 network, T14 pins, T15 footprint, T16 notes)
    {
        _handle = handle;
        _kind = kind;
        _layer = layer;
        _block = block;
        _device = device;
        _xref = xref;
        _position = position;
        _rotation = rotation;
        _scale = scale;
        _attributes = attributes;
        _bounds = bounds;
        _partNo = partNo;
        _owner = owner;
        _network = network;
        _pins = pins;
        _footprint = footprint;
        _notes = notes;
    }

    /// <summary>
    /// Properties only return their fields. Unlike CadBlockReference they use PascalCase names, and
    /// Kind, Device and Rotation in place of type, fireCadDevice and rotationDegrees.
    /// </summary>
    public T0 Handle
    {
        get
        {
            return _handle;
        }
    }

    public T1 Kind
    {
        get
        {
            return _kind;
        }
    }

    public T2 Layer
    {
        get
        {
            return _layer;
        }
    }

    public T3 Block
    {
        get
        {
            return _block;
        }
    }

    public T4 Device
    {
        get
        {
            return _device;
        }
    }

    public T5 Xref
    {
        get
        {
            return _xref;
        }
    }

    public T6 Position
    {
        get
        {
            return _position;
        }
    }

    public T7 Rotation
    {
        get
        {
            return _rotation;
        }
    }

    public T8 Scale
    {
        get
        {
            return _scale;
        }
    }

    public T9 Attributes
    {
        get
        {
            return _attributes;
        }
    }

    public T10 Bounds
    {
        get
        {
            return _bounds;
        }
    }

    /// <summary>
    /// PartNo through Notes are the six fields CadBlockReference lacks. They take part in equality,
    /// hashing and text like the first eleven.
    /// </summary>
    public T11 PartNo
    {
        get
        {
            return _partNo;
        }
    }

    public T12 Owner
    {
        get
        {
            return _owner;
        }
    }

    public T13 Network
    {
        get
        {
            return _network;
        }
    }

    public T14 Pins
    {
        get
        {
            return _pins;
        }
    }

    public T15 Footprint
    {
        get
        {
            return _footprint;
        }
    }

    public T16 Notes
    {
        get
        {
            return _notes;
        }
    }

    [System.Diagnostics.DebuggerHidden]
    public override bool Equals(object obj)
    {
        // The as cast yields null for a PlacedPart with other type arguments and for a
        // CadBlockReference, even one whose first eleven values match, so both compare unequal.
        PlacedPart<T0, T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12, T13, T14, T15, T16> other = obj as PlacedPart<T0, T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12, T13, T14, T15, T16>;
        // After the same-instance shortcut, fields are compared from _handle to _notes, and the
        // chain stops at the first mismatch. Two null fields are equal. Fields whose type has no
        // Equals override, for example List<T>, compare by reference, so two parts holding
        // separate but identical pin lists are unequal.
        return object.ReferenceEquals(this, other) ||
               (other != null &&
                EqualityComparer<T0>.Default.Equals(_handle, other._handle) &&
                EqualityComparer<T1>.Default.Equals(_kind, other._kind) &&
                EqualityComparer<T2>.Default.Equals(_layer, other._layer) &&
                EqualityComparer<T3>.Default.Equals(_block, other._block) &&
                EqualityComparer<T4>.Default.Equals(_device, other._device) &&
                EqualityComparer<T5>.Default.Equals(_xref, other._xref) &&
                EqualityComparer<T6>.Default.Equals(_position, other._position) &&
                EqualityComparer<T7>.Default.Equals(_rotation, other._rotation) &&
                EqualityComparer<T8>.Default.Equals(_scale, other._scale) &&
                EqualityComparer<T9>.Default.Equals(_attributes, other._attributes) &&
                EqualityComparer<T10>.Default.Equals(_bounds, other._bounds) &&
                EqualityComparer<T11>.Default.Equals(_partNo, other._partNo) &&
                EqualityComparer<T12>.Default.Equals(_owner, other._owner) &&
                EqualityComparer<T13>.Default.Equals(_network, other._network) &&
                EqualityComparer<T14>.Default.Equals(_pins, other._pins) &&
                EqualityComparer<T15>.Default.Equals(_footprint, other._footprint) &&
                EqualityComparer<T16>.Default.Equals(_notes, other._notes));
    }

    [System.Diagnostics.DebuggerHidden]
    public override int GetHashCode()
    {
        // Seventeen rounds of multiply-by-constant and add, starting from this type's own seed
        // plus the handle hash. Int overflow wraps silently in the default unchecked context, and
        // null fields contribute 0. Earlier hashes are multiplied more times, so reordering fields
        // changes the result.
        int hash = -1989898742 + EqualityComparer<T0>.Default.GetHashCode(_handle);
        hash = hash * -1521134295 + EqualityComparer<T1>.Default.GetHashCode(_kind);
        hash = hash * -1521134295 + EqualityComparer<T2>.Default.GetHashCode(_layer);
        hash = hash * -1521134295 + EqualityComparer<T3>.Default.GetHashCode(_block);
        hash = hash * -1521134295 + EqualityComparer<T4>.Default.GetHashCode(_device);
        hash = hash * -1521134295 + EqualityComparer<T5>.Default.GetHashCode(_xref);
        hash = hash * -1521134295 + EqualityComparer<T6>.Default.GetHashCode(_position);
        hash = hash * -1521134295 + EqualityComparer<T7>.Default.GetHashCode(_rotation);
        hash = hash * -1521134295 + EqualityComparer<T8>.Default.GetHashCode(_scale);
        hash = hash * -1521134295 + EqualityComparer<T9>.Default.GetHashCode(_attributes);
        hash = hash * -1521134295 + EqualityComparer<T10>.Default.GetHashCode(_bounds);
        hash = hash * -1521134295 + EqualityComparer<T11>.Default.GetHashCode(_partNo);
        hash = hash * -1521134295 + EqualityComparer<T12>.Default.GetHashCode(_owner);
        hash = hash * -1521134295 + EqualityComparer<T13>.Default.GetHashCode(_network);
        hash = hash * -1521134295 + EqualityComparer<T14>.Default.GetHashCode(_pins);
        hash = hash * -1521134295 + EqualityComparer<T15>.Default.GetHashCode(_footprint);
        hash = hash * -1521134295 + EqualityComparer<T16>.Default.GetHashCode(_notes);
        return hash;
    }

    [System.Diagnostics.DebuggerHidden]
    public override string ToString()
    {
        // The looked-up format receives seventeen entries at indexes 0 to 16. A placeholder above
        // {16} throws FormatException, and a placeholder left out simply omits that field.
        string format = StringLookup.LookupString(735483973);
        object[] values = new object[17];
        // Each field is converted with its own ToString first. A null becomes a null entry that
        // prints as empty text, and a non-nullable value type always passes the check.
        values[0] = _handle != null ? _handle.ToString() : null;
        values[1] = _kind != null ? _kind.ToString() : null;
        values[2] = _layer != null ? _layer.ToString() : null;
        values[3] = _block != null ? _block.ToString() : null;
        values[4] = _device != null ? _device.ToString() : null;
        values[5] = _xref != null ? _xref.ToString() : null;
        values[6] = _position != null ? _position.ToString() : null;
        values[7] = _rotation != null ? _rotation.ToString() : null;
        values[8] = _scale != null ? _scale.ToString() : null;
        values[9] = _attributes != null ? _attributes.ToString() : null;
        values[10] = _bounds != null ? _bounds.ToString() : null;
        values[11] = _partNo != null ? _partNo.ToString() : null;
        values[12] = _owner != null ? _owner.ToString() : null;
        values[13] = _network != null ? _network.ToString() : null;
        values[14] = _pins != null ? _pins.ToString() : null;
        values[15] = _footprint != null ? _footprint.ToString() : null;
        values[16] = _notes != null ? _notes.ToString() : null;
        // Every entry is already a string, so the null provider changes nothing about the values.
        // Culture-dependent text, such as the decimal separator in a rotation or scale, comes from
        // each field's own ToString.
        return string.Format(null, format, values);
    }
}
