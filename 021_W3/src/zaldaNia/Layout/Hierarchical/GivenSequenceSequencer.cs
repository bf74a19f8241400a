using System;
using zaldaNia.Analysis;
using zaldaNia.Annotations;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace zaldaNia.Layout.Hierarchical
{
	/// <summary>
	/// Sequences the nodes optionally by using a given <see cref="SequenceComparison">comparison function.</see>
	/// </summary>
	public class GivenSequenceSequencer : ISequencer
	{
		private Comparison<Node> _sequenceComparison;

		/// <summary>
		/// Initializes a new instance of the <see cref="GivenSequenceSequencer"/> class.
		/// </summary>
		/// <param name="nodeComparison">The node comparison.</param>
		public GivenSequenceSequencer([NullDefault] Comparison<Node> nodeComparison = null)
		{
			SequenceComparison = nodeComparison;
		}

		/// <summary>
		/// Gets or sets the node comparison used to optionally (pre-)sort the layers before applying the exact sequencing scheme.
		/// </summary>
		[CanBeNull]
		public Comparison<Node> SequenceComparison
		{
			get { return _sequenceComparison; }
			set { _sequenceComparison = value; }
		}

		/// <summary>
		/// Orders the nodes in all layers.
		/// The <paramref name="layoutContext"/> will be passed to each layer of the layering. Please use this container to store information across layers, if applicable. 
		/// </summary>
		/// <param name="graph">The graph.</param>
		/// <param name="layoutContext">The layout context</param>
		public virtual void SequenceNodeLayers(LayoutGraph graph, HierarchicalLayoutContext layoutContext)
		{
			foreach (HierarchicalLayoutLayer layer in layoutContext.Layers)
			{
				// Nodes are copied first so the layer is not changed while its own nodes are being
				// enumerated.
				var nodes = new YList<Node>((IEnumerable<Node>) layer.Nodes);
				// A null comparison leaves the sort to the list's default behaviour; any given
				// comparison only pre-sorts each layer.
				nodes.Sort(SequenceComparison);
				layer.SetNodeOrder(nodes);
			}
		}
	}
}
