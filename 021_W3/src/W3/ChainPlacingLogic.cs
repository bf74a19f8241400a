using System;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Utils;
namespace W3 {
	
	/// <summary>
	/// Row/column placing logic that arranges the children of a local root as a chain.
	/// </summary>
	internal class ChainPlacingLogic : SubtreePlacerStrategy {
		private zaldaNia.Layout.Graph.Node currentRoot;

		private Utc layout;

		/// <summary>
		/// Calculates the subtree shape using the adequate layout type.
		/// </summary>
		/// <param name="localRoot">The local root.</param>
		/// <param name="nodeShape">The shape of the node at the local root position.</param>
		/// <param name="combinedSubtreeShape">A shape that represents all the space that is occupied by the children.</param>
		/// <param name="childrenSubtreeShapes">The list of subtree shapes of the children.</param>
		/// <param name="commonLayout">The common subtree layout object.</param>
		public override void oNof(zaldaNia.Layout.Graph.Node localRoot, ExtentTable nodeShape, ExtentTable combinedSubtreeShape, ExtentTable[] childrenSubtreeShapes, Utc commonLayout) {
			currentRoot = localRoot;
			layout = commonLayout;
			// The children are copied into an array because they are indexed by position below,
			// and childNodes[0] serves as the sample child.
			var children = LinkedItemEnumerableExtensions.ToArray<zaldaNia.Layout.Graph.Node>(localRoot.Successors);
			CalculateChainLayouts(children, nodeShape, combinedSubtreeShape, childrenSubtreeShapes);
			commonLayout.SetDeleteSingleNode(true);
		}

		/// <summary>
		/// Calculates the chain structures possible from a given child node count
		/// and children shape.
		/// </summary>
		/// <param name="childNodes">The list of child nodes.</param>
		/// <param name="realChild">The real size of a child.</param>
		/// <param name="resultChildShape">The shape of the rectangle to write the result into.</param>
		/// <param name="childrenShape">The subtree shapes of the children.</param>
		private void CalculateChainLayouts([NotNull] zaldaNia.Layout.Graph.Node[] childNodes, ExtentTable realChild, ExtentTable resultChildShape, [NotNull] ExtentTable[] childrenShape) {
			var childrenWidths = new ExtentTable[childNodes.Length];
			var childrenHeights = new ExtentTable[childNodes.Length];
			layout.GetALOnNodes(childNodes, childrenHeights, childrenWidths);
			// this is the real w/h of the children extents...
			var layoutSize = layout.GetMultiINode(currentRoot);
			// The casts to int drop the fractional part of the layout size.
			int halfW = (int)layoutSize.Width;
			int halfH = (int)layoutSize.Height;
			var childW = childrenWidths[0];
			var childH = childrenHeights[0];
			// The loop begins at the larger of the root width and the last entry of the first
			// child's width profile.
			int offset = Math.Max(halfW, childW.Get(childW.Count() - 1));
			// Entries equal to int.MaxValue are treated as unbounded and skipped, and if every
			// entry is unbounded the result is 0.
			int min = FirstFiniteValue(childW);
			// The upper bound is inclusive of max(halfW, min), so at least one candidate width is
			// tried whenever offset does not exceed it.
			int max = Math.Max(halfW, min) + 1;
			for (int i = offset; i < max; i++) {
				int height = halfH;
				int width = halfW;
				int spacing = layout.AH(childNodes[0], i, childH);
				height += spacing;
				// The width grows only while the height is still within the limit, since
				// candidates past it are dropped anyway.
				if (height < layout.GetMaxHNG()) {
					width = Math.Max(width, childW.Get(spacing));
				}
				// A candidate is stored only if it fits both limits and its width does not go past
				// the tried width i.
				if (height < layout.GetMaxHNG() && width < layout.GetMaxWNG() && width <= i) {
					nNo0(height, width, resultChildShape, realChild, childrenShape);
				}
			}
		}

		/// <summary>
		/// In spite of the max, this returns the first finite entry of the profile, because the
		/// loop stops at the first finite value it finds.
		/// </summary>
		private static int FirstFiniteValue([NotNull] ExtentTable shape) {
			int w = 0;
			for (int i = 0; i < shape.Count(); i++) {
				if (shape.Get(i) != int.MaxValue) {
					w = Math.Max(w, shape.Get(i));
					break;
				}
			}
			return w;
		}

		/// <summary>
		/// Corrects the stored child locations in each row.
		/// </summary>
		/// <param name="localRoot">The local root.</param>
		/// <param name="originalNodeShape">The original node shape of the local root.</param>
		/// <param name="commonLayout">The common subtree layout.</param>
		public override void YNoI(zaldaNia.Layout.Graph.Node localRoot, SizeD originalNodeShape, Utc commonLayout) {
			var childrenShapes = commonLayout.GetAL(localRoot);
			var resultShape = commonLayout.GetA(localRoot);
			var layoutSize = commonLayout.GetMultiINode(localRoot.FirstPredecessor);
			// The node's own size is the lower bound, so the reported width never falls below the
			// original node shape.
			int halfW = (int)Math.Max(originalNodeShape.Width, layoutSize.Width);
			int offset = childrenShapes[C9T].Get(halfW);
			if (offset == 3) {
				var locations = commonLayout.GetSubtreeMapping(halfW, localRoot);
				foreach (var child in localRoot.Successors) {
					commonLayout.SetDistance(child, locations[child]);
				}
			}
			// The stored offset is cast straight to a logic type, so the values in the C9T profile
			// must be valid SubtreePlacement members.
			commonLayout.SetUp(localRoot, (SubtreePlacement)offset);
			commonLayout.SetAlternativeNodeSize(localRoot, new SizeD(halfW, resultShape.Get(halfW)));
		}

		/// <summary>
		/// Returns the placing logic type.
		/// </summary>
		/// <returns>The RowCol logic type <see cref="SubtreePlacement.Chain" />.</returns>
		public override SubtreePlacement yNoZ() {
			return SubtreePlacement.Chain;
		}
	}
}
