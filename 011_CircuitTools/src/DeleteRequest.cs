/*
 * Carries four values for a delete request in an immutable generic record: a dry-run value, the
 * entities to delete, a digest of the targets and a note. Equality and hashing cover all four
 * fields, so two requests that differ only in the note are unequal.
 */
using System.Collections.Generic;

internal sealed class DeleteRequest<T0, T1, T2, T3>
{
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private readonly T0 _dryRun;

    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private readonly T1 _entitiesToDelete;

    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private readonly T2 _targetsDigest;

    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private readonly T3 _note;

    /// <summary>
    /// No field is validated. A null entitiesToDelete or note is stored as is and shows up as empty
    /// text in ToString.
    /// </summary>
    [System.Diagnostics.DebuggerHidden]
    public DeleteRequest(T0 dryRun, T1 entitiesToDelete, T2 targetsDigest, T3 note)
    {
        _dryRun = dryRun;
        _entitiesToDelete = entitiesToDelete;
        _targetsDigest = targetsDigest;
        _note = note;
    }

    public T0 dryRun
    {
        get
        {
            return _dryRun;
        }
    }

    public T1 entitiesToDelete
    {
        get
        {
            return _entitiesToDelete;
        }
    }

    public T2 targetsDigest
    {
        get
        {
            return _targetsDigest;
        }
    }

    public T3 note
    {
        get
        {
            return _note;
        }
    }

    [System.Diagnostics.DebuggerHidden]
    public override bool Equals(object obj)
    {
        // var infers the same closed type. An obj of any other type, including a DeleteRequest
        // with different type arguments, becomes null and compares unequal.
        var other = obj as DeleteRequest<T0, T1, T2, T3>;
        return object.ReferenceEquals(this, other) ||
               (other != null &&
                EqualityComparer<T0>.Default.Equals(_dryRun, other._dryRun) &&
                EqualityComparer<T1>.Default.Equals(_entitiesToDelete, other._entitiesToDelete) &&
                EqualityComparer<T2>.Default.Equals(_targetsDigest, other._targetsDigest) &&
                EqualityComparer<T3>.Default.Equals(_note, other._note));
    }

    [System.Diagnostics.DebuggerHidden]
    public override int GetHashCode()
    {
        // Starts from this type's own seed plus the dryRun hash, then multiplies and adds for each
        // field, with int overflow wrapping silently. A null field contributes 0.
        int hash = 852132205 + EqualityComparer<T0>.Default.GetHashCode(_dryRun);
        hash = hash * -1521134295 + EqualityComparer<T1>.Default.GetHashCode(_entitiesToDelete);
        hash = hash * -1521134295 + EqualityComparer<T2>.Default.GetHashCode(_targetsDigest);
        hash = hash * -1521134295 + EqualityComparer<T3>.Default.GetHashCode(_note);
        return hash;
    }

    [System.Diagnostics.DebuggerHidden]
    public override string ToString()
    {
        // Placeholders in the looked-up format can only reference indexes 0 to 3; a higher index
        // throws FormatException.
        string format = StringLookup.LookupString(735502586);
        object[] values = new object[4];
        values[0] = _dryRun != null ? _dryRun.ToString() : null;
        values[1] = _entitiesToDelete != null ? _entitiesToDelete.ToString() : null;
        values[2] = _targetsDigest != null ? _targetsDigest.ToString() : null;
        values[3] = _note != null ? _note.ToString() : null;
        return string.Format(null, format, values);
    }
}
