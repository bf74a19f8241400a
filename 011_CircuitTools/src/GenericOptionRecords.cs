/*
 * Bundles option details, a fault tied to a part and device, and a twelve-field ordered entry into
 * three sealed, immutable generic holders. Each holder's values are set once by its constructor
 * and read through get-only properties, so an instance never changes after creation. Equals,
 * GetHashCode and ToString all walk the fields in the same declaration order. Equals compares
 * fields pairwise, GetHashCode folds them into one number, and ToString prints them as name =
 * value pairs. Instances can therefore serve as dictionary keys or set members as long as each
 * field's own hash stays stable.
 */
using System;
using System.Collections.Generic;

internal sealed class OptionSpec<T0, T1, T2, T3>
{
	/// <summary>
	/// The type parameters are unconstrained, so a property may hold null when its type argument is
	/// a reference or nullable type, and Equals, GetHashCode and ToString all accept that.
	/// </summary>
	public T0 name { get; }

	public T1 value { get; }

	public T2 hint { get; }

	public T3 allowed { get; }

	public OptionSpec(T0 name, T1 value, T2 hint, T3 allowed)
	{
		this.name = name;
		this.value = value;
		this.hint = hint;
		this.allowed = allowed;
	}

	public override bool Equals(object obj)
	{
		// The as-cast yields null for a null argument or for any object that is not this exact
		// generic instantiation, so an OptionSpec with different type arguments never compares
		// equal.
		OptionSpec<T0, T1, T2, T3> other = obj as OptionSpec<T0, T1, T2, T3>;
		// No operator overload is declared, so != compares references; the same instance returns
		// true without inspecting any field.
		if (this != other)
		{
			// The && chain stops at the first mismatch. The default comparer treats two nulls as
			// equal, and for a field type without its own Equals it compares references, so two
			// holders with distinct but identical lists are unequal.
			if (other != null && EqualityComparer<T0>.Default.Equals(name, other.name) && EqualityComparer<T1>.Default.Equals(value, other.value) && EqualityComparer<T2>.Default.Equals(hint, other.hint))
			{
				return EqualityComparer<T3>.Default.Equals(allowed, other.allowed);
			}
			return false;
		}
		return true;
	}

	public override int GetHashCode()
	{
		// Starts from a per-class seed, then for each field in order multiplies the running value
		// by -1521134295 and adds that field's hash, with null fields adding 0. Multiplying before
		// each add means swapping two field values usually changes the result. The products rely
		// on C#'s default unchecked arithmetic to wrap rather than throw.
		return (((1342188259 + EqualityComparer<T0>.Default.GetHashCode(name)) * -1521134295 + EqualityComparer<T1>.Default.GetHashCode(value)) * -1521134295 + EqualityComparer<T2>.Default.GetHashCode(hint)) * -1521134295 + EqualityComparer<T3>.Default.GetHashCode(allowed);
	}

	public override string ToString()
	{
		// Doubled braces emit literal braces, so name "a", value 1, hint null and allowed null
		// print as { name = a, value = 1, hint = , allowed = }.
		return $"{{ {"name"} = {name}, {"value"} = {value}, {"hint"} = {hint}, {"allowed"} = {allowed} }}";
	}
}
internal sealed class PartFault<T0, T1, T2>
{
	public T0 part { get; }

	public T1 device_id { get; }

	public T2 reason { get; }

	public PartFault(T0 part, T1 device_id, T2 reason)
	{
		this.part = part;
		this.device_id = device_id;
		this.reason = reason;
	}

	public override bool Equals(object obj)
	{
		PartFault<T0, T1, T2> other = obj as PartFault<T0, T1, T2>;
		if (this != other)
		{
			// Uses the same pairwise scheme as OptionSpec: part, then device_id, then reason, each
			// checked with its own type's default comparer.
			if (other != null && EqualityComparer<T0>.Default.Equals(part, other.part) && EqualityComparer<T1>.Default.Equals(device_id, other.device_id))
			{
				return EqualityComparer<T2>.Default.Equals(reason, other.reason);
			}
			return false;
		}
		return true;
	}

	public override int GetHashCode()
	{
		// The same seed-multiply-add fold over three fields, with a seed constant of its own.
		return ((-1434542485 + EqualityComparer<T0>.Default.GetHashCode(part)) * -1521134295 + EqualityComparer<T1>.Default.GetHashCode(device_id)) * -1521134295 + EqualityComparer<T2>.Default.GetHashCode(reason);
	}

	public override string ToString()
	{
		return $"{{ {"part"} = {part}, {"device_id"} = {device_id}, {"reason"} = {reason} }}";
	}
}
internal sealed class OrderRecord<T0, T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11>
{
	public T0 order { get; }

	public T1 handle { get; }

	public T2 part { get; }

	public T3 branch { get; }

	public T4 length { get; }

	public T5 load { get; }

	public T6 loadThroughRun { get; }

	public T7 dropFromPrevious { get; }

	public T8 voltage { get; }

	public T9 reverseVoltage { get; }

	public T10 watts { get; }

	public T11 otherDrawing { get; }

	public OrderRecord(T0 order, T1 handle, T2 part, T3 branch, T4 length, T5 load, T6 loadThroughRun, T7 dropFromPrevious, T8 voltage, T9 reverseVoltage, T10 watts, T11 otherDrawing)
	{
		this.order = order;
		this.handle = handle;
		this.part = part;
		this.branch = branch;
		this.length = length;
		this.load = load;
		this.loadThroughRun = loadThroughRun;
		this.dropFromPrevious = dropFromPrevious;
		this.voltage = voltage;
		this.reverseVoltage = reverseVoltage;
		this.watts = watts;
		this.otherDrawing = otherDrawing;
	}

	public override bool Equals(object obj)
	{
		OrderRecord<T0, T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11> other = obj as OrderRecord<T0, T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11>;
		if (this != other)
		{
			// All eleven leading fields must match before otherDrawing is checked; a difference in
			// order, the first field, ends the comparison at once.
			if (other != null && EqualityComparer<T0>.Default.Equals(order, other.order) && EqualityComparer<T1>.Default.Equals(handle, other.handle) && EqualityComparer<T2>.Default.Equals(part, other.part) && EqualityComparer<T3>.Default.Equals(branch, other.branch) && EqualityComparer<T4>.Default.Equals(length, other.length) && EqualityComparer<T5>.Default.Equals(load, other.load) && EqualityComparer<T6>.Default.Equals(loadThroughRun, other.loadThroughRun) && EqualityComparer<T7>.Default.Equals(dropFromPrevious, other.dropFromPrevious) && EqualityComparer<T8>.Default.Equals(voltage, other.voltage) && EqualityComparer<T9>.Default.Equals(reverseVoltage, other.reverseVoltage) && EqualityComparer<T10>.Default.Equals(watts, other.watts))
			{
				return EqualityComparer<T11>.Default.Equals(otherDrawing, other.otherDrawing);
			}
			return false;
		}
		return true;
	}

	public override int GetHashCode()
	{
		// Eleven multiply-add steps follow the seed, one for each field from handle through
		// otherDrawing, matching the order Equals uses so equal records hash alike.
		return (((((((((((-700936954 + EqualityComparer<T0>.Default.GetHashCode(order)) * -1521134295 + EqualityComparer<T1>.Default.GetHashCode(handle)) * -1521134295 + EqualityComparer<T2>.Default.GetHashCode(part)) * -1521134295 + EqualityComparer<T3>.Default.GetHashCode(branch)) * -1521134295 + EqualityComparer<T4>.Default.GetHashCode(length)) * -1521134295 + EqualityComparer<T5>.Default.GetHashCode(load)) * -1521134295 + EqualityComparer<T6>.Default.GetHashCode(loadThroughRun)) * -1521134295 + EqualityComparer<T7>.Default.GetHashCode(dropFromPrevious)) * -1521134295 + EqualityComparer<T8>.Default.GetHashCode(voltage)) * -1521134295 + EqualityComparer<T9>.Default.GetHashCode(reverseVoltage)) * -1521134295 + EqualityComparer<T10>.Default.GetHashCode(watts)) * -1521134295 + EqualityComparer<T11>.Default.GetHashCode(otherDrawing);
	}

	public override string ToString()
	{
		// Prints all twelve fields in constructor order, the same order used by Equals and
		// GetHashCode.
		return $"{{ {"order"} = {order}, {"handle"} = {handle}, {"part"} = {part}, {"branch"} = {branch}, {"length"} = {length}, {"load"} = {load}, {"loadThroughRun"} = {loadThroughRun}, {"dropFromPrevious"} = {dropFromPrevious}, {"voltage"} = {voltage}, {"reverseVoltage"} = {reverseVoltage}, {"watts"} = {watts}, {"otherDrawing"} = {otherDrawing} }}";
	}
}
