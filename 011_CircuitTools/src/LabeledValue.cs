/*
 * Pairs a label with a value in an immutable generic record with field-wise equality, hashing and
 * formatting.
 */
using System.Collections.Generic;

internal sealed class LabeledValue<T0, T1>
{
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private readonly T0 _label;

    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private readonly T1 _value;

    [System.Diagnostics.DebuggerHidden]
    public LabeledValue(T0 label, T1 value)
    {
        _label = label;
        _value = value;
    }

    /// <summary>
    /// Label is a method, not a property like Value, so callers must write Label(). The SpecialName
    /// attribute only sets a metadata flag and does not turn it into a property.
    /// </summary>
    [System.Runtime.CompilerServices.SpecialName]
    public T0 Label()
    {
        return _label;
    }

    public T1 Value
    {
        get
        {
            return _value;
        }
    }

    [System.Diagnostics.DebuggerHidden]
    public override bool Equals(object obj)
    {
        LabeledValue<T0, T1> other = obj as LabeledValue<T0, T1>;
        // Equal only if label and value both match, so the same value under another label is a
        // different key in a dictionary or set.
        return object.ReferenceEquals(this, other) ||
               (other != null &&
                EqualityComparer<T0>.Default.Equals(_label, other._label) &&
                EqualityComparer<T1>.Default.Equals(_value, other._value));
    }

    [System.Diagnostics.DebuggerHidden]
    public override int GetHashCode()
    {
        int hash = -1442631194 + EqualityComparer<T0>.Default.GetHashCode(_label);
        hash = hash * -1521134295 + EqualityComparer<T1>.Default.GetHashCode(_value);
        return hash;
    }

    [System.Diagnostics.DebuggerHidden]
    public override string ToString()
    {
        string format = StringLookup.LookupString(735478350);
        object[] values = new object[2];
        values[0] = _label != null ? _label.ToString() : null;
        values[1] = _value != null ? _value.ToString() : null;
        return string.Format(null, format, values);
    }
}
