/*
 * Wraps three, four or six values in one immutable object each, set once in the constructor and
 * read through get-only properties. All three classes share one pattern. Equals returns true at
 * once for the same reference, otherwise checks the fields pairwise with each type's default
 * comparer. GetHashCode folds the fields from a class-specific seed with a fixed multiplier, and
 * ToString lists each property name with its value. Whether two holders compare equal depends
 * entirely on how each field's type defines equality.
 */
using System;
using System.Collections.Generic;

internal sealed class Triple3<T0, T1, T2>
{
	public T0 copied { get; }

	/// <summary>
	/// This name also appears in Sextet, but the classes are separate types, so a Triple3 never
	/// equals a Sextet even with matching values.
	/// </summary>
	public T1 notFireCadDevices { get; }

	public T2 note { get; }

	public Triple3(T0 copied, T1 notFireCadDevices, T2 note)
	{
		this.copied = copied;
		this.notFireCadDevices = notFireCadDevices;
		this.note = note;
	}

	public override bool Equals(object obj)
	{
		// Any object other than a Triple3 with identical type arguments becomes null here and so
		// compares unequal.
		Triple3<T0, T1, T2> other = obj as Triple3<T0, T1, T2>;
		if (this != other)
		{
			if (other != null && EqualityComparer<T0>.Default.Equals(copied, other.copied) && EqualityComparer<T1>.Default.Equals(notFireCadDevices, other.notFireCadDevices))
			{
				return EqualityComparer<T2>.Default.Equals(note, other.note);
			}
			return false;
		}
		return true;
	}

	public override int GetHashCode()
	{
		// Folds copied, notFireCadDevices and note in that order from this class's own seed, using
		// the same multiplier as every other holder.
		return ((1708678960 + EqualityComparer<T0>.Default.GetHashCode(copied)) * -1521134295 + EqualityComparer<T1>.Default.GetHashCode(notFireCadDevices)) * -1521134295 + EqualityComparer<T2>.Default.GetHashCode(note);
	}

	public override string ToString()
	{
		return $"{{ {"copied"} = {copied}, {"notFireCadDevices"} = {notFireCadDevices}, {"note"} = {note} }}";
	}
}
internal sealed class Quad<T0, T1, T2, T3>
{
	public T0 project { get; }

	public T1 precheck { get; }

	public T2 billOfMaterials { get; }

	public T3 betweenFloors { get; }

	/// <summary>
	/// Arguments are stored exactly as passed with no null or range checks, so any validation has
	/// to happen before construction.
	/// </summary>
	public Quad(T0 project, T1 precheck, T2 billOfMaterials, T3 betweenFloors)
	{
		this.project = project;
		this.precheck = precheck;
		this.billOfMaterials = billOfMaterials;
		this.betweenFloors = betweenFloors;
	}

	public override bool Equals(object obj)
	{
		Quad<T0, T1, T2, T3> other = obj as Quad<T0, T1, T2, T3>;
		if (this != other)
		{
			// Compares project, precheck and billOfMaterials first; betweenFloors is reached only
			// when all three match.
			if (other != null && EqualityComparer<T0>.Default.Equals(project, other.project) && EqualityComparer<T1>.Default.Equals(precheck, other.precheck) && EqualityComparer<T2>.Default.Equals(billOfMaterials, other.billOfMaterials))
			{
				return EqualityComparer<T3>.Default.Equals(betweenFloors, other.betweenFloors);
			}
			return false;
		}
		return true;
	}

	public override int GetHashCode()
	{
		// Four multiply-add steps; a null field contributes 0 but still triggers the multiply, so
		// its position still affects the result.
		return (((-1804223867 + EqualityComparer<T0>.Default.GetHashCode(project)) * -1521134295 + EqualityComparer<T1>.Default.GetHashCode(precheck)) * -1521134295 + EqualityComparer<T2>.Default.GetHashCode(billOfMaterials)) * -1521134295 + EqualityComparer<T3>.Default.GetHashCode(betweenFloors);
	}

	public override string ToString()
	{
		return $"{{ {"project"} = {project}, {"precheck"} = {precheck}, {"billOfMaterials"} = {billOfMaterials}, {"betweenFloors"} = {betweenFloors} }}";
	}
}
internal sealed class Sextet<T0, T1, T2, T3, T4, T5>
{
	public T0 changed { get; }

	public T1 condense_properties { get; }

	public T2 devices { get; }

	public T3 more { get; }

	public T4 notFireCadDevices { get; }

	public T5 note { get; }

	/// <summary>
	/// Six positional arguments of possibly identical types can be swapped silently, so callers
	/// must keep the declared order.
	/// </summary>
	public Sextet(T0 changed, T1 condense_properties, T2 devices, T3 more, T4 notFireCadDevices, T5 note)
	{
		this.changed = changed;
		this.condense_properties = condense_properties;
		this.devices = devices;
		this.more = more;
		this.notFireCadDevices = notFireCadDevices;
		this.note = note;
	}

	public override bool Equals(object obj)
	{
		Sextet<T0, T1, T2, T3, T4, T5> other = obj as Sextet<T0, T1, T2, T3, T4, T5>;
		if (this != other)
		{
			// All five leading fields must match before note is compared.
			if (other != null && EqualityComparer<T0>.Default.Equals(changed, other.changed) && EqualityComparer<T1>.Default.Equals(condense_properties, other.condense_properties) && EqualityComparer<T2>.Default.Equals(devices, other.devices) && EqualityComparer<T3>.Default.Equals(more, other.more) && EqualityComparer<T4>.Default.Equals(notFireCadDevices, other.notFireCadDevices))
			{
				return EqualityComparer<T5>.Default.Equals(note, other.note);
			}
			return false;
		}
		return true;
	}

	public override int GetHashCode()
	{
		// Six fields are folded from the seed in declaration order, consistent with the pairwise
		// comparison in Equals.
		return (((((-681228615 + EqualityComparer<T0>.Default.GetHashCode(changed)) * -1521134295 + EqualityComparer<T1>.Default.GetHashCode(condense_properties)) * -1521134295 + EqualityComparer<T2>.Default.GetHashCode(devices)) * -1521134295 + EqualityComparer<T3>.Default.GetHashCode(more)) * -1521134295 + EqualityComparer<T4>.Default.GetHashCode(notFireCadDevices)) * -1521134295 + EqualityComparer<T5>.Default.GetHashCode(note);
	}

	public override string ToString()
	{
		// A null field prints as nothing after its equals sign, for example note = when note is
		// null.
		return $"{{ {"changed"} = {changed}, {"condense_properties"} = {condense_properties}, {"devices"} = {devices}, {"more"} = {more}, {"notFireCadDevices"} = {notFireCadDevices}, {"note"} = {note} }}";
	}
}
