/*
 * Pairs a drawing with a point in an immutable generic record whose equality, hash and text form
 * use both values, drawing first.
 */
using System.Collections.Generic;

internal sealed class DrawingPoint<T0, T1>
{
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private readonly T0 _drawing;

    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private readonly T1 _point;

    [System.Diagnostics.DebuggerHidden]
    public DrawingPoint(T0 drawing, T1 point)
    {
        _drawing = drawing;
        _point = point;
    }

    public T0 drawing
    {
        get
        {
            return _drawing;
        }
    }

    public T1 point
    {
        get
        {
            return _point;
        }
    }

    [System.Diagnostics.DebuggerHidden]
    public override bool Equals(object obj)
    {
        DrawingPoint<T0, T1> other = obj as DrawingPoint<T0, T1>;
        // Equal when both drawing and point match under their default comparers. If the point type
        // is a struct without an Equals override, the runtime compares every field of it.
        return object.ReferenceEquals(this, other) ||
               (other != null &&
                EqualityComparer<T0>.Default.Equals(_drawing, other._drawing) &&
                EqualityComparer<T1>.Default.Equals(_point, other._point));
    }

    [System.Diagnostics.DebuggerHidden]
    public override int GetHashCode()
    {
        // The drawing hash is multiplied and the point hash is not, so swapping the two values
        // usually changes the hash.
        int hash = -441735828 + EqualityComparer<T0>.Default.GetHashCode(_drawing);
        hash = hash * -1521134295 + EqualityComparer<T1>.Default.GetHashCode(_point);
        return hash;
    }

    [System.Diagnostics.DebuggerHidden]
    public override string ToString()
    {
        // The looked-up format receives two entries, at indexes 0 and 1.
        string format = StringLookup.LookupString(735485231);
        object[] values = new object[2];
        values[0] = _drawing != null ? _drawing.ToString() : null;
        values[1] = _point != null ? _point.ToString() : null;
        return string.Format(null, format, values);
    }
}
