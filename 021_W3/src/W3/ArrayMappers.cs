/*
 * Exposes a caller-supplied array as an IMapper keyed by graph nodes or edges, reading and writing
 * the slot at the node's GetRawIndex() or the edge's RawIndex. The factories wrap the given array
 * itself rather than a copy, so writes through the mapper change the caller's array, and the array
 * must be long enough for every index that is used. A NullReferenceException during a lookup is
 * turned into an ArgumentException when the key is null or has no Graph, and into a
 * NotSupportedException otherwise.
 */
using System;
using zaldaNia.Annotations;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
	/// <summary>
	/// Helper class for faster mappers
	/// </summary>
	internal static class ArrayMappers
	{
		/// <summary>
		/// Creates an <see cref="IMapper{TKey,TValue}"/> instance to access node data.
		/// </summary>
		/// <typeparam name="TValue">The value type of the map.</typeparam>
		/// <param name="data">The data to back the map.</param>
		[NotNull]
		public static IMapper<Node, TValue> CreateNodeMapper<TValue>([NotNull] TValue[] data)
		{
			// The array is not null-checked here, so a null array only shows up on first access:
			// with a non-null key that has a Graph, the access throws NotSupportedException.
			return new NodeArrayMapper<TValue>(data);
		}

		/// <summary>
		/// Creates an <see cref="IMapper{TKey,TValue}"/> instance to access edge data.
		/// </summary>
		/// <typeparam name="TValue">The value type of the map.</typeparam>
		/// <param name="data">The data to back the map.</param>
		[NotNull]
		public static IMapper<Edge, TValue> CreateEdgeMapper<TValue>([NotNull] TValue[] data)
		{
			return new EdgeArrayMapper<TValue>(data);
		}

		private sealed class NodeArrayMapper<TValue> : IMapper<Node, TValue>
		{
			private readonly TValue[] values;

			public NodeArrayMapper(TValue[] values)
			{
				this.values = values;
			}

			public TValue this[Node key]
			{
				get
				{
					try
					{
						// An index outside the array raises IndexOutOfRangeException, which is not
						// caught and reaches the caller unchanged.
						return values[key.GetRawIndex()];
					}
					catch (NullReferenceException)
					{
						// The null test comes first, so the key is only dereferenced for its Graph
						// once it is known to be non-null.
						if (key == null)
						{
							throw new ArgumentException("Argument must be non-null.");
						}
						if (key.Graph == null)
						{
							throw new ArgumentException("Argument is not in graph");
						}
						throw new NotSupportedException("Cannot get Object from this type of Map!");
					}
				}
				set
				{
					try
					{
						values[key.GetRawIndex()] = value;
					}
					catch (NullReferenceException)
					{
						if (key == null)
						{
							throw new ArgumentException("Key must be non-null.");
						}
						if (key.Graph == null)
						{
							throw new ArgumentException("Key is not in graph");
						}
						throw new NotSupportedException("Cannot set Object in this type of Map!");
					}
				}
			}
		}

		private sealed class EdgeArrayMapper<TValue> : IMapper<Edge, TValue>
		{
			private readonly TValue[] values;

			internal EdgeArrayMapper(TValue[] values)
			{
				this.values = values;
			}

			public TValue this[Edge edge]
			{
				get
				{
					try
					{
						// This uses the same lookup and error translation as the node mapper, but
						// reads the edge's RawIndex property instead of calling a method.
						return values[edge.RawIndex];
					}
					catch (NullReferenceException)
					{
						if (edge == null)
						{
							throw new ArgumentException("Argument must be non-null.");
						}
						if (edge.Graph == null)
						{
							throw new ArgumentException("Argument is not in graph");
						}
						throw new NotSupportedException("Cannot get Object from this type of Map!");
					}
				}
				set
				{
					try
					{
						values[edge.RawIndex] = value;
					}
					catch (NullReferenceException)
					{
						if (edge == null)
						{
							throw new ArgumentException("Key must be non-null.");
						}
						if (edge.Graph == null)
						{
							throw new ArgumentException("Key is not in graph");
						}
						throw new NotSupportedException("Cannot set Object in this type of Map!");
					}
				}
			}
		}
	}
}
