using System;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;
using zaldaNia.Layout;

namespace zaldaNia.Layout.Tree
{
	/// <summary>
	/// Public facade over an internal placer: every setting is stored in corePlacer, so this class
	/// holds no layout state besides the transformation it last received.
	/// </summary>
	public sealed class LeftRightSubtreePlacer : IFromSketchSubtreePlacer
	{
		SubtreeTransform transformation;

		internal readonly W3.AlternatingSubtreePlacer corePlacer = new W3.AlternatingSubtreePlacer();

		/// <summary>
		/// The horizontal distance between sibling subtrees.
		/// </summary>
		/// <value>The horizontal distance between sibling subtrees. Must not be smaller than 0.</value>
		/// <exception cref="ArgumentException">When the value is smaller than 0.</exception>
		public double HorizontalDistance
		{
			get { return corePlacer.qh1; }
			set
			{
				// Zero is accepted; only negative values are rejected.
				if (value < 0)
				{
					throw new ArgumentException();
				}
				corePlacer.qh1 = value;
			}
		}

		/// <summary>
		/// The vertical distance between neighbor layers of the tree.
		/// </summary>
		/// <value>The vertical distance between neighbor layers of the tree. Must not be smaller than 0.</value>
		/// <exception cref="ArgumentException">When the value is smaller than 0.</exception>
		public double VerticalDistance
		{
			get { return corePlacer.ghl; }
			set
			{
				if (value < 0)
				{
					throw new ArgumentException();
				}
				corePlacer.ghl = value;
			}
		}

		/// <summary>
		/// The number of branches used to place the children.
		/// </summary>
		/// <value>The number of branches. Must not be smaller than 1.</value>
		/// <exception cref="ArgumentException">When the value is smaller than 1.</exception>
		public int BranchCount
		{
			get { return corePlacer.Ph8; }
			set
			{
				// One branch is the lowest accepted count; zero or negative values throw.
				if (value < 1)
				{
					throw new ArgumentException("Branch count must not be smaller than 1.");
				}
				corePlacer.Ph8 = value;
			}
		}

		/// <summary>
		/// Gets or sets the minimum length of the first segments.
		/// </summary>
		/// <value>The minimum length of the first segment.
		/// It must not be smaller than 0.</value>
		/// <exception cref="ArgumentException">When the value is smaller than 0.</exception>
		public double MinimumFirstSegmentLength
		{
			get { return corePlacer.phu; }
			set
			{
				if (value < 0)
				{
					throw new ArgumentException("Minimum first segment length must not be negative");
				}
				corePlacer.phu = value;
			}
		}

		/// <summary>
		/// Gets or sets the minimum length of the last segments of the edges in the final drawing.
		/// </summary>
		/// <value>The minimum length of the last segment.
		/// It must not be smaller than 0.</value>
		/// <exception cref="ArgumentException">When the value is smaller than 0.</exception>
		public double MinimumLastSegmentLength
		{
			get { return corePlacer.KhR; }
			set
			{
				if (value < 0)
				{
					throw new ArgumentException("Minimum last segment length must not be negative");
				}
				corePlacer.KhR = value;
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether the last child should be placed at the bottom.
		/// </summary>
		public bool PlaceLastOnBottom
		{
			get { return corePlacer.AhY; }
			set { corePlacer.AhY = value; }
		}

		/// <summary>
		/// The DataKey for a mapper that indicates whether subtrees of nodes should be
		/// placed on the left or right side of a left-right subtree placer.
		/// </summary>
		/// <value>
		/// The mapper value type is <c>bool</c>, i.e. a map from node to bool.
		/// </value>
		[NotNull]
		public static readonly NodeDataKey<bool> LeftRightDataKey = W3.bXdP.zXXl;

		/// <summary>
		/// Gets or sets the transformation to use to apply to the layout.
		/// </summary>
		public SubtreeTransform Transformation
		{
			get { return transformation; }
			// The assignment also updates the cached transformation field, so the getter returns
			// the value as set rather than anything read back from corePlacer.
			set { corePlacer.V03 = W3.FramedSubtreePlacerBase.PlacerMatrix.FromTransform(transformation = value); }
		}
		
		/// <summary>
		/// Gets or sets a value indicating whether the ports should be aligned.
		/// </summary>
		///<seealso cref="BranchCount"/>
		public bool AlignPorts
		{
			get { return corePlacer.Che; }
			set { corePlacer.Che = value; }
		}

		/// <summary>
		/// Gets or sets the spacing. Setting it also sets <see cref="HorizontalDistance"/> and <see cref="VerticalDistance"/>.
		/// </summary>
		/// <value>The spacing. Must not be smaller than 0.</value>
		/// <exception cref="ArgumentException">When the value is smaller than 0.</exception>
		public double Spacing
		{
			get { return corePlacer.EhM; }
			set
			{
				if (value < 0)
				{
					throw new ArgumentException();
				}
				// Spacing writes the same value into both distance fields, so a later
				// HorizontalDistance or VerticalDistance setter overrides it for that axis only;
				// setting the distances first and Spacing afterwards loses them.
				corePlacer.EhM = value;
				corePlacer.qh1 = value;
				corePlacer.ghl = value;
			}
		}

		/// <summary>
		/// The ISubtreePlacer members are implemented explicitly, so they are only reachable
		/// through the interface; each one forwards unchanged to corePlacer.
		/// </summary>
		void ISubtreePlacer.DetermineChildConnectors(Node localRoot, IMapper<Node, ParentConnectorDirection> connectorMap)
		{
			this.corePlacer.DetermineChildConnectors(localRoot, connectorMap);
		}

		TreeLayout.SubtreeShape ISubtreePlacer.PlaceSubtree(IMapper<Node, TreeLayout.SubtreeShape> nodeShapeProvider, IMapper<Node, TreeLayout.SubtreeShape> subtreeShapeProvider, LayoutGraph graph, Node localRoot, ParentConnectorDirection parentConnectorDirection)
		{
			return corePlacer.PlaceSubtree(nodeShapeProvider, subtreeShapeProvider, graph, localRoot, parentConnectorDirection);
		}

		ISubtreePlacerProcessor ISubtreePlacer.CreateProcessor(TreeLayout treeLayout, LayoutGraph graph, Node currentRoot)
		{
			return corePlacer.CreateProcessor(treeLayout, graph, currentRoot);
		}

		/// <inheritdoc/>
		public Comparison<Edge> CreateFromSketchComparison()
		{
			return this.corePlacer.CreateFromSketchComparison();
		}
	}
}
