using System;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;
namespace zaldaNia.Layout.Tree {
	
	/// <summary>
	/// Places a subtree of a bus node in a special bus layout structure.
	/// </summary>
	/// <remarks>
	/// <img src="../images/subtreePlacerBus1.png" alt="Example structure  using BusSubtreePlacer" />
	/// <strong>When to Use</strong><br/>This sub layouter will produce best results when used on homogeneous
	/// trees with just one level of children. Strongly differing sizes of the child nodes
	/// will result in a less appealing arrangement of the subtree.
	/// </remarks>
	/// <seealso cref="SingleLayerSubtreePlacer" />
	/// <seealso cref="LeftRightSubtreePlacer" />
	public sealed class BusSubtreePlacer : ISubtreePlacer {
		/// <summary>
		/// A null matrix makes the delegate use its default matrix until Transformation is set.
		/// </summary>
		private readonly W3.BusSubtreePlacerDelegate busDelegate = new W3.BusSubtreePlacerDelegate(null);

		private SubtreeTransform transform;

		/// <summary>
		/// Implements <see cref="ISubtreePlacer.DetermineChildConnectors" /> by delegating to the inner
		/// <see cref="W3.BusSubtreePlacerDelegate" />.
		/// </summary>
		/// <param name="localRoot">The local root.</param>
		/// <param name="connectorMap">The connector map.</param>
		void ISubtreePlacer.DetermineChildConnectors(Node localRoot, IMapper<Node, ParentConnectorDirection> connectorMap) {
			busDelegate.DetermineChildConnectors(localRoot, connectorMap);
		}

		/// <summary>
		/// Implements <see cref="ISubtreePlacer.PlaceSubtree" /> by delegating to the inner
		/// <see cref="W3.BusSubtreePlacerDelegate" />.
		/// </summary>
		/// <param name="nodeShapeProvider">The node shape provider.</param>
		/// <param name="subtreeShapeProvider">The subtree shape provider.</param>
		/// <param name="graph">The graph.</param>
		/// <param name="localRoot">The local root.</param>
		/// <param name="parentConnectorDirection">The parent connector direction.</param>
		/// <returns>The combined shape of the subtree.
		///</returns>
		TreeLayout.SubtreeShape ISubtreePlacer.PlaceSubtree(IMapper<Node, TreeLayout.SubtreeShape> nodeShapeProvider, IMapper<Node, TreeLayout.SubtreeShape> subtreeShapeProvider, LayoutGraph graph, Node localRoot, ParentConnectorDirection parentConnectorDirection) {
			return busDelegate.PlaceSubtree(nodeShapeProvider, subtreeShapeProvider, graph, localRoot, parentConnectorDirection);
		}

		/// <summary>
		/// Implements <see cref="ISubtreePlacer.CreateProcessor" /> by delegating to the inner
		/// <see cref="W3.BusSubtreePlacerDelegate" />.
		/// </summary>
		/// <param name="treeLayout">The layouter.</param>
		/// <param name="graph">The graph.</param>
		/// <param name="currentRoot">The current root.</param>
		/// <returns>
		/// The processor.
		///</returns>
		ISubtreePlacerProcessor ISubtreePlacer.CreateProcessor(TreeLayout treeLayout, LayoutGraph graph, Node currentRoot) {
			return busDelegate.CreateProcessor(treeLayout, graph, currentRoot);
		}

		/// <summary>
		/// Gets or sets the transformation policy.
		/// </summary>
		public SubtreeTransform Transformation {
			get {
				return transform;
			}
			set {
				// The value is stored and turned into the delegate's modification matrix in one
				// step, so the getter returns what was last set.
				busDelegate.V03 = W3.FramedSubtreePlacerBase.PlacerMatrix.FromTransform(transform = value);
			}
		}

		/// <summary>
		/// Gets or sets the spacing between a node and it's children.
		/// </summary>
		public double Spacing {
			get {
				return busDelegate.spacing;
			}
			set {
				// Negative spacing throws; zero is accepted.
				if (value < 0) {
					throw new ArgumentException();
				}
				busDelegate.spacing = value;
			}
		}
	}
}
