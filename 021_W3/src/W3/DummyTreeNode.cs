/*
 * A radial tree node fixed at depth zero and index zero.
 */
#pragma warning disable

namespace W3
{
    internal sealed class DummyTreeNode : RadialTreeNode
	{
		public DummyTreeNode() : base(0, 0)
		{
		}
	}
}
