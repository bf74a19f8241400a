/*
 * Immutable generic records that each bundle a fixed set of two, three, five or seven values,
 * every value's type chosen by a type parameter. Each class takes its values once in the
 * constructor and keeps them in readonly fields that only getters read, so an instance never
 * changes after construction. Equality compares the fields pairwise with each type's default
 * comparer, and the hash code folds the same fields in the same order, so equal instances hash
 * alike and can serve as dictionary keys or set members. Text output fetches a composite format
 * from StringLookup by number and fills it with the fields' strings.
 */
using System.Collections.Generic;
using System.Diagnostics;

/// <summary>
/// Because the class is sealed, the cast in Equals matches only this exact closed generic type, so
/// an instance with different type arguments is never equal even when its values print the same.
/// </summary>
internal sealed class DefinedHowNote<T0, T1, T2>
{
	/// <summary>
	/// Stores the arguments exactly as given, with no null checks, so for reference or nullable
	/// types any field may be null; Equals, GetHashCode and ToString all accept null fields.
	/// </summary>
	[DebuggerHidden]
	public DefinedHowNote(T0 defined, T1 how, T2 note)
	{
		this._defined = defined;
		this._how = how;
		this._note = note;
	}

	public T0 defined => this._defined;

	public T1 How => this._how;

	public T2 Note => this._note;

	[DebuggerHidden]
	public override bool Equals(object obj)
	{
		// The as cast yields null both when obj is null and when it is any other type; the null
		// test on the next line turns either case into false instead of an exception.
		DefinedHowNote<T0, T1, T2> other = obj as DefinedHowNote<T0, T1, T2>;
		// No == operator is declared here, so this == other is a reference test that returns true
		// at once for the same instance. The field checks then run in declaration order and stop
		// at the first mismatch; the default comparer treats two nulls as equal and uses
		// IEquatable<T> when the type implements it.
		return this == other || (other != null && EqualityComparer<T0>.Default.Equals(this._defined, other._defined) && EqualityComparer<T1>.Default.Equals(this._how, other._how) && EqualityComparer<T2>.Default.Equals(this._note, other._note));
	}

	[DebuggerHidden]
	public override int GetHashCode()
	{
		// Starts from a seed and, for each later field, multiplies the running value by
		// -1521134295 before adding that field's hash; a null field adds 0. In the default
		// unchecked context the products wrap around instead of throwing.
		return (((-936902183 + EqualityComparer<T0>.Default.GetHashCode(this._defined)) * -1521134295 + EqualityComparer<T1>.Default.GetHashCode(this._how)) * -1521134295 + EqualityComparer<T2>.Default.GetHashCode(this._note));
	}

	[DebuggerHidden]
	public override string ToString()
	{
		// The fetched format may only use placeholder indexes 0 to 2, because string.Format throws
		// FormatException for an index past the end of the three-element array.
		string format = StringLookup.LookupString(735466846);
		object[] array = new object[3];
		// The null-conditional call gives null for a null field instead of throwing, and
		// string.Format writes a null argument as empty text.
		array[0] = this._defined?.ToString();
		array[1] = this._how?.ToString();
		array[2] = this._note?.ToString();
		// A null provider makes string.Format use the current culture; the arguments are already
		// strings, so that culture only affects the format text itself.
		return string.Format(null, format, array);
	}

	/// <summary>
	/// Hidden from debugger variable windows, so each value appears once, through its property,
	/// rather than twice.
	/// </summary>
	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private readonly T0 _defined;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private readonly T1 _how;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private readonly T2 _note;
}

/// <summary>
/// Has the same two-value shape as several classes below, but Equals never matches across them,
/// since the cast fails on a different class.
/// </summary>
internal sealed class FirstSecondPair3<T0, T1>
{
	[DebuggerHidden]
	public FirstSecondPair3(T0 first, T1 second)
	{
		this._first = first;
		this._second = second;
	}

	public T0 First => this._first;

	public T1 Second => this._second;

	[DebuggerHidden]
	public override bool Equals(object obj)
	{
		FirstSecondPair3<T0, T1> other = obj as FirstSecondPair3<T0, T1>;
		return this == other || (other != null && EqualityComparer<T0>.Default.Equals(this._first, other._first) && EqualityComparer<T1>.Default.Equals(this._second, other._second));
	}

	[DebuggerHidden]
	public override int GetHashCode()
	{
		// Order matters. With field hashes 1 and 2 the result is (s+1)m+2; swapped, it is
		// (s+2)m+1. The difference is 1-m = 1521134296, which is not zero modulo 2^32, so swapped
		// values give different hashes.
		return ((-222844871 + EqualityComparer<T0>.Default.GetHashCode(this._first)) * -1521134295 + EqualityComparer<T1>.Default.GetHashCode(this._second));
	}

	[DebuggerHidden]
	public override string ToString()
	{
		// The format must use only indexes 0 and 1, matching the two-element array.
		string format = StringLookup.LookupString(735493518);
		object[] array = new object[2];
		array[0] = this._first?.ToString();
		array[1] = this._second?.ToString();
		return string.Format(null, format, array);
	}

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private readonly T0 _first;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private readonly T1 _second;
}

/// <summary>
/// All three values take part in equality and hashing, so two instances that differ only in their
/// third value are unequal.
/// </summary>
internal sealed class HandlePartAddress<T0, T1, T2>
{
	[DebuggerHidden]
	public HandlePartAddress(T0 handle, T1 part, T2 fixedAddress)
	{
		this._handle = handle;
		this._part = part;
		this._fixedAddress = fixedAddress;
	}

	public T0 handle => this._handle;

	public T1 part => this._part;

	public T2 fixedAddress => this._fixedAddress;

	[DebuggerHidden]
	public override bool Equals(object obj)
	{
		HandlePartAddress<T0, T1, T2> other = obj as HandlePartAddress<T0, T1, T2>;
		return this == other || (other != null && EqualityComparer<T0>.Default.Equals(this._handle, other._handle) && EqualityComparer<T1>.Default.Equals(this._part, other._part) && EqualityComparer<T2>.Default.Equals(this._fixedAddress, other._fixedAddress));
	}

	[DebuggerHidden]
	public override int GetHashCode()
	{
		// For equal field hashes, two three-field classes with different seeds always hash
		// differently: their results differ by (seed difference) times m squared, and m is odd, so
		// that product is nonzero modulo 2^32.
		return (((-1273935529 + EqualityComparer<T0>.Default.GetHashCode(this._handle)) * -1521134295 + EqualityComparer<T1>.Default.GetHashCode(this._part)) * -1521134295 + EqualityComparer<T2>.Default.GetHashCode(this._fixedAddress));
	}

	[DebuggerHidden]
	public override string ToString()
	{
		string format = StringLookup.LookupString(735465941);
		object[] array = new object[3];
		array[0] = this._handle?.ToString();
		array[1] = this._part?.ToString();
		array[2] = this._fixedAddress?.ToString();
		return string.Format(null, format, array);
	}

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private readonly T0 _handle;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private readonly T1 _part;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private readonly T2 _fixedAddress;
}

/// <summary>
/// The two flag-like values are plain type parameters with no constraint, so nothing here requires
/// them to be bool.
/// </summary>
internal sealed class CircuitDrawingState<T0, T1, T2, T3, T4>
{
	[DebuggerHidden]
	public CircuitDrawingState(T0 circuitId, T1 drawingId, T2 entityHandle, T3 isErased, T4 isMissing)
	{
		this._circuitId = circuitId;
		this._drawingId = drawingId;
		this._entityHandle = entityHandle;
		this._isErased = isErased;
		this._isMissing = isMissing;
	}

	public T0 CircuitId => this._circuitId;

	public T1 DrawingId => this._drawingId;

	public T2 EntityHandle => this._entityHandle;

	public T3 IsErased => this._isErased;

	public T4 IsMissing => this._isMissing;

	[DebuggerHidden]
	public override bool Equals(object obj)
	{
		CircuitDrawingState<T0, T1, T2, T3, T4> other = obj as CircuitDrawingState<T0, T1, T2, T3, T4>;
		// The comparison stops at the first differing field, so a mismatch in the first value
		// skips the remaining four comparisons.
		return this == other || (other != null && EqualityComparer<T0>.Default.Equals(this._circuitId, other._circuitId) && EqualityComparer<T1>.Default.Equals(this._drawingId, other._drawingId) && EqualityComparer<T2>.Default.Equals(this._entityHandle, other._entityHandle) && EqualityComparer<T3>.Default.Equals(this._isErased, other._isErased) && EqualityComparer<T4>.Default.Equals(this._isMissing, other._isMissing));
	}

	[DebuggerHidden]
	public override int GetHashCode()
	{
		// Each field's hash ends up multiplied by m once for every field after it: the first by m
		// to the fourth power, the last not at all.
		return ((((((290330442 + EqualityComparer<T0>.Default.GetHashCode(this._circuitId)) * -1521134295 + EqualityComparer<T1>.Default.GetHashCode(this._drawingId)) * -1521134295 + EqualityComparer<T2>.Default.GetHashCode(this._entityHandle)) * -1521134295 + EqualityComparer<T3>.Default.GetHashCode(this._isErased)) * -1521134295 + EqualityComparer<T4>.Default.GetHashCode(this._isMissing)));
	}

	[DebuggerHidden]
	public override string ToString()
	{
		string format = StringLookup.LookupString(735463018);
		object[] array = new object[5];
		array[0] = this._circuitId?.ToString();
		array[1] = this._drawingId?.ToString();
		array[2] = this._entityHandle?.ToString();
		// For a non-nullable value type the null-conditional call always runs ToString; only a
		// null reference or an empty nullable yields empty text.
		array[3] = this._isErased?.ToString();
		array[4] = this._isMissing?.ToString();
		return string.Format(null, format, array);
	}

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private readonly T0 _circuitId;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private readonly T1 _drawingId;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private readonly T2 _entityHandle;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private readonly T3 _isErased;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private readonly T4 _isMissing;
}

/// <summary>
/// Equality is positional, so for LeftRightPair3&lt;int,int&gt; the values (1,2) and (2,1) are
/// unequal.
/// </summary>
internal sealed class LeftRightPair3<T0, T1>
{
	[DebuggerHidden]
	public LeftRightPair3(T0 left, T1 right)
	{
		this._left = left;
		this._right = right;
	}

	public T0 Left => this._left;

	public T1 Right => this._right;

	[DebuggerHidden]
	public override bool Equals(object obj)
	{
		LeftRightPair3<T0, T1> other = obj as LeftRightPair3<T0, T1>;
		return this == other || (other != null && EqualityComparer<T0>.Default.Equals(this._left, other._left) && EqualityComparer<T1>.Default.Equals(this._right, other._right));
	}

	[DebuggerHidden]
	public override int GetHashCode()
	{
		// Folds the left hash first, so the left value's hash is multiplied by m and the right
		// value's hash is added as it is.
		return ((-1978133826 + EqualityComparer<T0>.Default.GetHashCode(this._left)) * -1521134295 + EqualityComparer<T1>.Default.GetHashCode(this._right));
	}

	[DebuggerHidden]
	public override string ToString()
	{
		string format = StringLookup.LookupString(735462876);
		object[] array = new object[2];
		array[0] = this._left?.ToString();
		array[1] = this._right?.ToString();
		return string.Format(null, format, array);
	}

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private readonly T0 _left;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private readonly T1 _right;
}

/// <summary>
/// The largest record here: all seven values count toward equality and hashing.
/// </summary>
internal sealed class FixAddressRequest<T0, T1, T2, T3, T4, T5, T6>
{
	[DebuggerHidden]
	public FixAddressRequest(T0 dryRun, T1 circuit, T2 handle, T3 part, T4 wouldFixAddress, T5 before, T6 note)
	{
		this._dryRun = dryRun;
		this._circuit = circuit;
		this._handle = handle;
		this._part = part;
		this._wouldFixAddress = wouldFixAddress;
		this._before = before;
		this._note = note;
	}

	public T0 dryRun => this._dryRun;

	public T1 circuit => this._circuit;

	public T2 handle => this._handle;

	public T3 part => this._part;

	public T4 wouldFixAddress => this._wouldFixAddress;

	public T5 before => this._before;

	public T6 note => this._note;

	[DebuggerHidden]
	public override bool Equals(object obj)
	{
		FixAddressRequest<T0, T1, T2, T3, T4, T5, T6> other = obj as FixAddressRequest<T0, T1, T2, T3, T4, T5, T6>;
		// Every one of the seven values must match, including the first flag and the note, so two
		// requests for the same target with different note text are unequal.
		return this == other || (other != null && EqualityComparer<T0>.Default.Equals(this._dryRun, other._dryRun) && EqualityComparer<T1>.Default.Equals(this._circuit, other._circuit) && EqualityComparer<T2>.Default.Equals(this._handle, other._handle) && EqualityComparer<T3>.Default.Equals(this._part, other._part) && EqualityComparer<T4>.Default.Equals(this._wouldFixAddress, other._wouldFixAddress) && EqualityComparer<T5>.Default.Equals(this._before, other._before) && EqualityComparer<T6>.Default.Equals(this._note, other._note));
	}

	[DebuggerHidden]
	public override int GetHashCode()
	{
		// Six multiply-add steps follow the seed, so the first field's hash is scaled by m to the
		// sixth power and the note's hash is added unscaled.
		return (((((((3268221 + EqualityComparer<T0>.Default.GetHashCode(this._dryRun)) * -1521134295 + EqualityComparer<T1>.Default.GetHashCode(this._circuit)) * -1521134295 + EqualityComparer<T2>.Default.GetHashCode(this._handle)) * -1521134295 + EqualityComparer<T3>.Default.GetHashCode(this._part)) * -1521134295 + EqualityComparer<T4>.Default.GetHashCode(this._wouldFixAddress)) * -1521134295 + EqualityComparer<T5>.Default.GetHashCode(this._before)) * -1521134295 + EqualityComparer<T6>.Default.GetHashCode(this._note));
	}

	[DebuggerHidden]
	public override string ToString()
	{
		// The format may use only indexes 0 to 6; a higher placeholder makes string.Format throw.
		string format = StringLookup.LookupString(735464512);
		object[] array = new object[7];
		array[0] = this._dryRun?.ToString();
		array[1] = this._circuit?.ToString();
		array[2] = this._handle?.ToString();
		array[3] = this._part?.ToString();
		array[4] = this._wouldFixAddress?.ToString();
		array[5] = this._before?.ToString();
		array[6] = this._note?.ToString();
		return string.Format(null, format, array);
	}

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private readonly T0 _dryRun;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private readonly T1 _circuit;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private readonly T2 _handle;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private readonly T3 _part;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private readonly T4 _wouldFixAddress;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private readonly T5 _before;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private readonly T6 _note;
}

/// <summary>
/// An ordered pair, so the same two handles in the other order form a different, unequal value
/// with, in general, a different hash.
/// </summary>
internal sealed class EntityHandlePair<T0, T1>
{
	[DebuggerHidden]
	public EntityHandlePair(T0 entityHandle1, T1 entityHandle2)
	{
		this._entityHandle1 = entityHandle1;
		this._entityHandle2 = entityHandle2;
	}

	public T0 EntityHandle1 => this._entityHandle1;

	public T1 EntityHandle2 => this._entityHandle2;

	[DebuggerHidden]
	public override bool Equals(object obj)
	{
		EntityHandlePair<T0, T1> other = obj as EntityHandlePair<T0, T1>;
		return this == other || (other != null && EqualityComparer<T0>.Default.Equals(this._entityHandle1, other._entityHandle1) && EqualityComparer<T1>.Default.Equals(this._entityHandle2, other._entityHandle2));
	}

	[DebuggerHidden]
	public override int GetHashCode()
	{
		// The same two-step fold as the other pairs, with its own seed.
		return ((-1634393985 + EqualityComparer<T0>.Default.GetHashCode(this._entityHandle1)) * -1521134295 + EqualityComparer<T1>.Default.GetHashCode(this._entityHandle2));
	}

	[DebuggerHidden]
	public override string ToString()
	{
		string format = StringLookup.LookupString(735462201);
		object[] array = new object[2];
		array[0] = this._entityHandle1?.ToString();
		array[1] = this._entityHandle2?.ToString();
		return string.Format(null, format, array);
	}

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private readonly T0 _entityHandle1;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private readonly T1 _entityHandle2;
}

/// <summary>
/// Compares and hashes three positional values, in the order the constructor receives them.
/// </summary>
internal sealed class FirstSecondThirdTriple<T0, T1, T2>
{
	[DebuggerHidden]
	public FirstSecondThirdTriple(T0 first, T1 second, T2 third)
	{
		this._first = first;
		this._second = second;
		this._third = third;
	}

	public T0 First => this._first;

	public T1 Second => this._second;

	public T2 Third => this._third;

	[DebuggerHidden]
	public override bool Equals(object obj)
	{
		FirstSecondThirdTriple<T0, T1, T2> other = obj as FirstSecondThirdTriple<T0, T1, T2>;
		return this == other || (other != null && EqualityComparer<T0>.Default.Equals(this._first, other._first) && EqualityComparer<T1>.Default.Equals(this._second, other._second) && EqualityComparer<T2>.Default.Equals(this._third, other._third));
	}

	[DebuggerHidden]
	public override int GetHashCode()
	{
		// The hash is consistent with Equals because both use the same default comparer for each
		// type.
		return (((-856453361 + EqualityComparer<T0>.Default.GetHashCode(this._first)) * -1521134295 + EqualityComparer<T1>.Default.GetHashCode(this._second)) * -1521134295 + EqualityComparer<T2>.Default.GetHashCode(this._third));
	}

	[DebuggerHidden]
	public override string ToString()
	{
		string format = StringLookup.LookupString(735462422);
		object[] array = new object[3];
		array[0] = this._first?.ToString();
		array[1] = this._second?.ToString();
		array[2] = this._third?.ToString();
		return string.Format(null, format, array);
	}

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private readonly T0 _first;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private readonly T1 _second;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private readonly T2 _third;
}

/// <summary>
/// The first value is read through a method rather than a property, but it still takes part in
/// equality, hashing and text output.
/// </summary>
internal sealed class FirstSecondHolder<T0, T1>
{
	[DebuggerHidden]
	public FirstSecondHolder(T0 first, T1 second)
	{
		this._first = first;
		this._second = second;
	}

	/// <summary>
	/// Returns the stored field: for a value type the caller gets a copy, and for a reference type
	/// the same instance that was passed in.
	/// </summary>
	public T0 GetFirst()
	{
		return this._first;
	}

	public T1 Second => this._second;

	[DebuggerHidden]
	public override bool Equals(object obj)
	{
		FirstSecondHolder<T0, T1> other = obj as FirstSecondHolder<T0, T1>;
		return this == other || (other != null && EqualityComparer<T0>.Default.Equals(this._first, other._first) && EqualityComparer<T1>.Default.Equals(this._second, other._second));
	}

	[DebuggerHidden]
	public override int GetHashCode()
	{
		return ((-1781284247 + EqualityComparer<T0>.Default.GetHashCode(this._first)) * -1521134295 + EqualityComparer<T1>.Default.GetHashCode(this._second));
	}

	[DebuggerHidden]
	public override string ToString()
	{
		string format = StringLookup.LookupString(735461836);
		object[] array = new object[2];
		array[0] = this._first?.ToString();
		array[1] = this._second?.ToString();
		return string.Format(null, format, array);
	}

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private readonly T0 _first;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private readonly T1 _second;
}

/// <summary>
/// Three positional values with the same equality and hashing rules as FirstSecondThirdTriple, but
/// the two classes never compare equal to each other.
/// </summary>
internal sealed class ThreePartItem<T0, T1, T2>
{
	[DebuggerHidden]
	public ThreePartItem(T0 first, T1 second, T2 third)
	{
		this._first = first;
		this._second = second;
		this._third = third;
	}

	public T0 First => this._first;

	public T1 Second => this._second;

	public T2 Third => this._third;

	[DebuggerHidden]
	public override bool Equals(object obj)
	{
		ThreePartItem<T0, T1, T2> other = obj as ThreePartItem<T0, T1, T2>;
		return this == other || (other != null && EqualityComparer<T0>.Default.Equals(this._first, other._first) && EqualityComparer<T1>.Default.Equals(this._second, other._second) && EqualityComparer<T2>.Default.Equals(this._third, other._third));
	}

	[DebuggerHidden]
	public override int GetHashCode()
	{
		// If a field holds a mutable object whose own hash changes, this hash changes too, so such
		// an instance should not be changed while it is a dictionary key.
		return (((574605537 + EqualityComparer<T0>.Default.GetHashCode(this._first)) * -1521134295 + EqualityComparer<T1>.Default.GetHashCode(this._second)) * -1521134295 + EqualityComparer<T2>.Default.GetHashCode(this._third));
	}

	[DebuggerHidden]
	public override string ToString()
	{
		string format = StringLookup.LookupString(735464158);
		object[] array = new object[3];
		array[0] = this._first?.ToString();
		array[1] = this._second?.ToString();
		array[2] = this._third?.ToString();
		return string.Format(null, format, array);
	}

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private readonly T0 _first;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private readonly T1 _second;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private readonly T2 _third;
}

/// <summary>
/// Two values compared by position; the first value's type decides how names are compared, for
/// example case-sensitive ordinal comparison for string.
/// </summary>
internal sealed class NamedValuePair<T0, T1>
{
	[DebuggerHidden]
	public NamedValuePair(T0 first, T1 second)
	{
		this._first = first;
		this._second = second;
	}

	public T0 First => this._first;

	public T1 Second => this._second;

	[DebuggerHidden]
	public override bool Equals(object obj)
	{
		NamedValuePair<T0, T1> other = obj as NamedValuePair<T0, T1>;
		return this == other || (other != null && EqualityComparer<T0>.Default.Equals(this._first, other._first) && EqualityComparer<T1>.Default.Equals(this._second, other._second));
	}

	[DebuggerHidden]
	public override int GetHashCode()
	{
		return ((1409027020 + EqualityComparer<T0>.Default.GetHashCode(this._first)) * -1521134295 + EqualityComparer<T1>.Default.GetHashCode(this._second));
	}

	[DebuggerHidden]
	public override string ToString()
	{
		string format = StringLookup.LookupString(735497262);
		object[] array = new object[2];
		array[0] = this._first?.ToString();
		array[1] = this._second?.ToString();
		return string.Format(null, format, array);
	}

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private readonly T0 _first;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private readonly T1 _second;
}

/// <summary>
/// Groups three result values; any of them may be null, and two results are equal only when all
/// three match.
/// </summary>
internal sealed class RemovalResult<T0, T1, T2>
{
	[DebuggerHidden]
	public RemovalResult(T0 removed, T1 refused, T2 next)
	{
		this._removed = removed;
		this._refused = refused;
		this._next = next;
	}

	public T0 removed => this._removed;

	public T1 refused => this._refused;

	public T2 next => this._next;

	[DebuggerHidden]
	public override bool Equals(object obj)
	{
		RemovalResult<T0, T1, T2> other = obj as RemovalResult<T0, T1, T2>;
		// When the type arguments are reference types without their own Equals, the default
		// comparer falls back to reference equality for those fields.
		return this == other || (other != null && EqualityComparer<T0>.Default.Equals(this._removed, other._removed) && EqualityComparer<T1>.Default.Equals(this._refused, other._refused) && EqualityComparer<T2>.Default.Equals(this._next, other._next));
	}

	[DebuggerHidden]
	public override int GetHashCode()
	{
		return (((521399027 + EqualityComparer<T0>.Default.GetHashCode(this._removed)) * -1521134295 + EqualityComparer<T1>.Default.GetHashCode(this._refused)) * -1521134295 + EqualityComparer<T2>.Default.GetHashCode(this._next));
	}

	[DebuggerHidden]
	public override string ToString()
	{
		string format = StringLookup.LookupString(735491625);
		object[] array = new object[3];
		array[0] = this._removed?.ToString();
		array[1] = this._refused?.ToString();
		array[2] = this._next?.ToString();
		return string.Format(null, format, array);
	}

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private readonly T0 _removed;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private readonly T1 _refused;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private readonly T2 _next;
}

/// <summary>
/// An identifier paired with a display name; equality includes the name, so the same identifier
/// under two names gives two unequal labels.
/// </summary>
internal sealed class CircuitLabel<T0, T1>
{
	[DebuggerHidden]
	public CircuitLabel(T0 circuitId, T1 displayName)
	{
		this._circuitId = circuitId;
		this._displayName = displayName;
	}

	public T0 CircuitId => this._circuitId;

	public T1 DisplayName => this._displayName;

	[DebuggerHidden]
	public override bool Equals(object obj)
	{
		CircuitLabel<T0, T1> other = obj as CircuitLabel<T0, T1>;
		// For string type arguments the default comparer is ordinal and case-sensitive, so names
		// that differ only in letter case are unequal.
		return this == other || (other != null && EqualityComparer<T0>.Default.Equals(this._circuitId, other._circuitId) && EqualityComparer<T1>.Default.Equals(this._displayName, other._displayName));
	}

	[DebuggerHidden]
	public override int GetHashCode()
	{
		return ((-870818167 + EqualityComparer<T0>.Default.GetHashCode(this._circuitId)) * -1521134295 + EqualityComparer<T1>.Default.GetHashCode(this._displayName));
	}

	[DebuggerHidden]
	public override string ToString()
	{
		// The format must use only indexes 0 and 1; a null display name is written as empty text.
		string format = StringLookup.LookupString(735486709);
		object[] array = new object[2];
		array[0] = this._circuitId?.ToString();
		array[1] = this._displayName?.ToString();
		return string.Format(null, format, array);
	}

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private readonly T0 _circuitId;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private readonly T1 _displayName;
}
