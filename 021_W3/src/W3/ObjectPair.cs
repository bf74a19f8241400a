using System;

namespace W3
{
	/// <summary>
	/// Immutable, serializable pair of two objects.
	/// Pairs can be nested to combine more than two objects into a single value.
	/// </summary>
	[Serializable]
	internal sealed class ObjectPair
	{
		/// <summary>
		/// Create a new pair instance of the objects <paramref name="key"/> and <paramref name="value"/>.
		/// </summary>
		/// <param name="key">The key.</param>
		/// <param name="value">The value.</param>
		public ObjectPair(object key, object value)
		{
			Key = key;
			Value = value;
		}

		public readonly object Key; //key
		public readonly object Value; //value

		public override bool Equals(object other)
		{
			// Reference equality comes first as a shortcut; otherwise both components are compared
			// with the static Equals, so null components are allowed.
			return this == other || other is ObjectPair && EqualsPair((ObjectPair)other);
		}

		private bool EqualsPair(ObjectPair other)
		{
			return Equals(Key, other.Key) && Equals(Value, other.Value);
		}

		public override int GetHashCode()
		{
			// Built from the same two components as Equals, so equal pairs always hash alike.
			return HashCode.Combine<object, object>(Key, Value);
		}

		public override string ToString()
		{
			return string.Format("[{0}, {1}]", Key, Value);
		}

		public static object Create(object first, object second)
		{
			return new ObjectPair(first, second);
		}

		public static object Create(object first, object second, object third)
		{
			// Nesting goes to the right: Create(a, b, c) gives [a, [b, c]], so the value holds the
			// second and third objects.
			return new ObjectPair(first, new ObjectPair(second, third));
		}

		public static object Create(object first, object second, object third, object fourth)
		{
			return new ObjectPair(first, new ObjectPair(second, new ObjectPair(third, fourth)));
		}

		public static object Create(object first, object second, object third, object fourth, object fifth)
		{
			return new ObjectPair(first, new ObjectPair(second, new ObjectPair(third, new ObjectPair(fourth, fifth))));
		}
	}
}
