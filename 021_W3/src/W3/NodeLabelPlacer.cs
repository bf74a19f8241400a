/*
 * Base class for strategies that compute one rectangle per node label. Subclasses implement
 * GetLabelLayouts, and the PlaceLabels overloads write the results back onto the labels of one
 * node, of a list of nodes, or of every node of the graph. Helper methods measure the labels'
 * total height and widest width, and the box around the computed layouts.
 */
using System;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
	/// <summary>
	/// The base class for placing node labels.
	/// </summary>
	internal abstract class NodeLabelPlacer
	{
		private readonly LayoutGraph graph;


		private readonly double labelSpacing;


		internal NodeLabelPlacer(LayoutGraph graph, double labelSpacing)
		{
			this.graph = graph;
			this.labelSpacing = labelSpacing;
		}


		internal double GetSpacing()
		{
			return labelSpacing;
		}


		internal LayoutGraph GetGraph()
		{
			return graph;
		}


		internal bool IsAutoFlipEnabled()
		{
			return false;
		}


		internal abstract OrientedRectangle[] GetLabelLayouts(Node node);


		/// <summary>
		/// Returns 0 when the node has no labels.
		/// </summary>
		internal double GetMaxLabelWidth(Node node)
		{
			double maxWidth = 0.0;
			foreach (NodeLabel label in node.Labels)
			{
				IOrientedRectangle layout = label.Layout;
				maxWidth = Math.Max(maxWidth, layout.Width);
			}
			return maxWidth;
		}


		/// <summary>
		/// Spacing is added only between labels, so n labels get n - 1 gaps: heights 20 and 10 with
		/// spacing 5 give 35, and no labels give 0.
		/// </summary>
		internal double GetTotalLabelHeight(Node node)
		{
			double height = 0.0;
			NodeLabel[] labels = node.Labels.ToArray();
			for (int i = 0; i < labels.Length; i++)
			{
				IOrientedRectangle layout = labels[i].Layout;
				if (i > 0)
				{
					height += labelSpacing;
				}
				height += layout.Height;
			}
			return height;
		}


		/// <summary>
		/// Layouts are matched to labels by position, so GetLabelLayouts must return one rectangle
		/// per label, in the order of node.Labels.
		/// </summary>
		internal void PlaceLabels(Node node)
		{
			OrientedRectangle[] layouts = GetLabelLayouts(node);
			NodeLabel[] labels = node.Labels.ToArray();
			for (int i = 0; i < labels.Length; i++)
			{
				NodeLabel label = labels[i];
				OrientedRectangle layout = layouts[i];
				label.Layout = layout;
			}
		}


		internal void PlaceLabels(YList<Node> nodes)
		{
			foreach (Node node in nodes)
			{
				PlaceLabels(node);
			}
		}


		internal void PlaceAllLabels()
		{
			foreach (Node node in graph.Nodes)
			{
				PlaceLabels(node);
			}
		}


		/// <summary>
		/// Returns null for a node without labels. Otherwise it returns a box spanning from each
		/// layout's anchor to its anchor plus width and height, using the up vector of the first
		/// layout.
		/// </summary>
		internal OrientedRectangle GetLabelBounds(Node node)
		{
			OrientedRectangle[] layouts = GetLabelLayouts(node);
			if (layouts.Length == 0)
			{
				return null;
			}
			double maxX = double.MinValue;
			double maxY = double.MinValue;
			double minX = double.MaxValue;
			double minY = double.MaxValue;
			double upX = layouts[0].UpX;
			double upY = layouts[0].UpY;
			for (int i = 0; i < layouts.Length; i = i + 1)
			{
				minX = Math.Min(minX, layouts[i].AnchorX);
				minY = Math.Min(minY, layouts[i].AnchorY);
				maxX = Math.Max(maxX, layouts[i].AnchorX + layouts[i].Width);
				maxY = Math.Max(maxY, layouts[i].AnchorY + layouts[i].Height);
			}
			return RectangleOps.Create(minX, minY, maxX - minX, maxY - minY, upX, upY);
		}
	}
}
