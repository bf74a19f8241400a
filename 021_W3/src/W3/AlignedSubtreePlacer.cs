/*
 * Adapts one AZ2 instance to the ISubtreePlacer and IFromSketchSubtreePlacer interfaces. Every
 * property reads and writes a member of that single placer, and two of them first convert the
 * value through FramedSubtreePlacerBase helpers. Every interface method forwards straight to it,
 * so the wrapper keeps no layout state of its own beyond the last alignment and transform it was
 * given.
 */
using System;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Tree;
using zaldaNia.Utils;

namespace W3 {
    internal sealed class AlignedSubtreePlacer : IFromSketchSubtreePlacer, ISubtreePlacer
    {
	    private SubtreeTransform subtreeTransform;

		private SubtreeRootAlignment rootAlignment = SubtreeRootAlignment.Trailing;
		internal readonly AZ2 placer = new AZ2();

		public AlignedSubtreePlacer()
		{
			// Routes the default Trailing alignment through the setter so the inner placer starts
			// with a matching aligner; SubtreeTransform is not routed here and keeps its default
			// value until it is set.
			RootAlignment = rootAlignment;
		}

		public double MinimumChannelSegmentDistance {
			get {
				return placer.SZL;
			}
			set {
				// Zero is accepted. Only negative values are rejected, and they are rejected
				// before anything is written to the placer.
				if (value < 0.0) {
					throw new ArgumentException("Minimum channel segment distance must not be negative.");
				}
				placer.SZL = value;
			}
		}

		public SubtreeRootAlignment RootAlignment {
			get {
				return rootAlignment;
			}
			set {
				// Stores the enum and hands the placer an aligner built from it in one expression,
				// so the getter reports what the placer was last given through this setter.
				placer.BZy = FramedSubtreePlacerBase.RootAligner.ForAlignment(rootAlignment = value);
			}
		}

		public double Spacing {
			get {
				return placer.KZN;
			}
			set {
				placer.KZN = value;
			}
		}

		public bool CompactPlacement {
			get {
				return placer.JZm;
			}
			set {
				placer.JZm = value;
			}
		}

		public SubtreeTransform SubtreeTransform {
			get {
				return subtreeTransform;
			}
			set {
				placer.V03 = FramedSubtreePlacerBase.PlacerMatrix.FromTransform(subtreeTransform = value);
			}
		}

		public bool SpreadChildren {
			get {
				return placer.yZA;
			}
			set {
				placer.yZA = value;
			}
		}

		public double MinimumDistance {
			get {
				return placer.rZE;
			}
			set {
				if (value < 0.0) {
					throw new ArgumentException();
				}
				placer.rZE = value;
			}
		}

		void ISubtreePlacer.DetermineChildConnectors(Node localRoot, IMapper<Node, ParentConnectorDirection> connectorMap) {
			placer.DetermineChildConnectors(localRoot, connectorMap);
		}

	    TreeLayout.SubtreeShape ISubtreePlacer.PlaceSubtree(IMapper<Node, TreeLayout.SubtreeShape> nodeShapes, IMapper<Node, TreeLayout.SubtreeShape> subtreeShapes, LayoutGraph graph, Node localRoot, ParentConnectorDirection parentConnectorDirection) {
			return placer.PlaceSubtree(nodeShapes, subtreeShapes, graph, localRoot, parentConnectorDirection);
		}

		ISubtreePlacerProcessor ISubtreePlacer.CreateProcessor(TreeLayout layout, LayoutGraph graph, Node currentRoot) {
			return placer.CreateProcessor(layout, graph, currentRoot);
		}

		public Comparison<Edge> CreateFromSketchComparison() {
			return placer.CreateFromSketchComparison();
		}
	}
}
