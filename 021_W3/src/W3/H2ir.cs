/*
 * Supplies the edge order and node order for I2r6 without any sorting. cNSr walks a node's edges
 * and xNSo walks the nodes of o2rC, each in the order its cursor gives. The ANSO override does
 * nothing. Both iterators wrap a cursor taken when they are built and hand out its current item
 * before stepping on.
 */
using zaldaNia.Utils;
using zaldaNia.Layout.Graph;
namespace W3
{
	internal class H2ir : I2r6
	{
		internal H2ir()
		{
		}
		internal H2ir(zaldaNia.Layout.Graph.LayoutGraph graph) : base(graph)
		{
		}
		protected override void ANSO()
		{
		}
		internal override IForwardIterator<zaldaNia.Layout.Graph.Edge> cNSr(zaldaNia.Layout.Graph.Node node)
		{
			return new H2ir.EdgeIterator(node);
		}
		internal override IForwardIterator<zaldaNia.Layout.Graph.Node> xNSo()
		{
			return new H2ir.NodeIterator(this);
		}
		private sealed class EdgeIterator : IForwardIterator<zaldaNia.Layout.Graph.Edge>
		{
			internal readonly zaldaNia.Utils.ICursor<zaldaNia.Layout.Graph.Edge> cursor;
			public EdgeIterator(zaldaNia.Layout.Graph.Node node)
			{
				cursor = node.GetEdgeCursor();
			}
			public bool HasNext
			{
				get
				{
					return cursor.Ok;
				}
			}
			/// <summary>
			/// Reads the current edge before advancing, so the first call returns the cursor's
			/// first edge, and HasNext turns false once the last edge has been handed out.
			/// </summary>
			public zaldaNia.Layout.Graph.Edge Next()
			{
				zaldaNia.Layout.Graph.Edge edge = cursor.Current;
				cursor.Next();
				return edge;
			}
		}
		private sealed class NodeIterator : IForwardIterator<zaldaNia.Layout.Graph.Node>
		{
			internal readonly zaldaNia.Utils.ICursor<zaldaNia.Layout.Graph.Node> cursor;
			private readonly H2ir owner;
			public NodeIterator(H2ir source)
			{
				owner = source;
				cursor = owner.o2rC.Nodes.GetCursor();
			}
			public bool HasNext
			{
				get
				{
					return cursor.Ok;
				}
			}
			public zaldaNia.Layout.Graph.Node Next()
			{
				zaldaNia.Layout.Graph.Node node = cursor.Current;
				cursor.Next();
				return node;
			}
		}
	}
}
