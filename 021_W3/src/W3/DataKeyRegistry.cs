/*
 * Offers one virtual registration method for each kind of data key: plain values, nullable
 * structs, and mappers over nodes, edges, node labels and edge labels. Every body is empty, so a
 * call has no effect unless a subclass overrides it.
 */
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
	internal class DataKeyRegistry
	{
		public virtual void Register<T>(ValueDataKey<T> key, T value)
		{
		}

		public virtual void RegisterNullable<T>(ValueDataKey<T> key, T? value) where T : struct
		{
		}

		public virtual void Register<T>(NodeDataKey<T> key, IMapper<Node, T> mapper, bool flag)
		{
		}

		public virtual void Register<T>(EdgeDataKey<T> key, IMapper<Edge, T> mapper, bool flag)
		{
		}

		public virtual void Register<T>(NodeLabelDataKey<T> key, IMapper<NodeLabel, T> mapper)
		{
		}

		public virtual void Register<T>(EdgeLabelDataKey<T> key, IMapper<EdgeLabel, T> mapper)
		{
		}
	}
}
