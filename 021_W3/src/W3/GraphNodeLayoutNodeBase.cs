/*
 * Wraps a layout-graph node as a constraint layout node. Margin, group padding and minimum group
 * size are read from the graph context's per-node item data, each with a fallback when the data is
 * missing. Static helpers compute a node's bounds with margins, optionally widened by its labels,
 * and convert the extra space into insets around the node's own box. The four side accessors all
 * read xNwS, which by default returns MXu7.
 */
using System;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Grouping;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
	internal abstract class GraphNodeLayoutNodeBase : ConstraintLayoutNodeBase
	{
		protected internal Node gXuW;

		/// <summary>
		/// Nullable so that rNwr can clear it; no value means no rectangle is held.
		/// </summary>
		protected RectD? TXu2;

		protected LayoutGraph vXug;

		/// <summary>
		/// Starts at zero on every side, so HNwo, qNwG, ENwQ and FNwi report zero unless this is
		/// changed or xNwS is overridden.
		/// </summary>
		protected InsetsD MXu7 = new InsetsD(0.0, 0.0, 0.0, 0.0);

		private readonly bool flag;

		public abstract bool PNwR();

		public abstract bool ONwe();

		public abstract override RectD CNwD();

		public abstract override void CNwj(RectD bounds);

		protected GraphNodeLayoutNodeBase(LayoutGraph graph, Node node, bool flag)
			: base((object)node)
		{
			gXuW = node;
			this.flag = flag;
			vXug = graph;
		}

		public Node lXlZ()
		{
			return gXuW;
		}

		public LayoutGraph qXl6()
		{
			return vXug;
		}

		/// <summary>
		/// Never returns null despite its nullable type: a missing mapper or a missing entry for
		/// the node both yield InsetsD.Empty.
		/// </summary>
		public InsetsD? nXlC()
		{
			IMapper<Node, InsetsD?> itemData = vXug.Context.GetItemData<InsetsD?>(LayoutKeys.NodeMarginDataKey);
			if (itemData != null)
			{
				InsetsD? insetsD = itemData[gXuW];
				if (insetsD.HasValue)
				{
					return insetsD;
				}
			}
			InsetsD value = InsetsD.Empty;
			return value;
		}

		public override InsetsD GetInsets()
		{
			// When no padding is registered for this node, it falls back to the default padding of
			// a fresh GroupBoundsCalculator.
			IMapper<Node, InsetsD?> paddingDataKey = vXug.Context.GetItemData<InsetsD?>(LayoutKeys.GroupNodePaddingDataKey);
			GroupBoundsCalculator calculator = new GroupBoundsCalculator();
			InsetsD? insetsD = (paddingDataKey != null) ? paddingDataKey[gXuW] : ((InsetsD?)null);
			if (!insetsD.HasValue)
			{
				InsetsD defaultPadding = calculator.DefaultPadding;
				return new InsetsD(defaultPadding.Left, defaultPadding.Top, defaultPadding.Right, defaultPadding.Bottom);
			}
			return insetsD.Value;
		}

		public override SizeD GetMinimumSize()
		{
			IMapper<Node, SizeD?> itemData = vXug.Context.GetItemData<SizeD?>(LayoutKeys.MinimumGroupNodeSizeDataKey);
			// The null-conditional call covers a missing mapper, and the check below covers a
			// missing entry; both give SizeD.Zero.
			SizeD? sizeD = itemData?[gXuW];
			if (!sizeD.HasValue)
			{
				return SizeD.Zero;
			}
			return sizeD.GetValueOrDefault();
		}

		/// <summary>
		/// Each inset is the gap from the node's own box to the enlarged bounds. Example: centre
		/// (50,50) and size 20x10 give a box spanning 40..60 by 45..55. With bounds (30,40,40,20),
		/// left=10, top=5, right=10 and bottom=5.
		/// </summary>
		internal static InsetsD BXlp(LayoutGraph graph, Node node, bool includeLabels)
		{
			PointD center = node.Layout.Center;
			RectD rectD = iXlF(graph, node, includeLabels);
			double x = rectD.X;
			double y = rectD.Y;
			double height = rectD.Height;
			double width = rectD.Width;
			double left = center.X - node.Layout.Width / 2.0 - x;
			double top = center.Y - node.Layout.Height / 2.0 - y;
			double right = x + width - (center.X + node.Layout.Width / 2.0);
			double bottom = y + height - (center.Y + node.Layout.Height / 2.0);
			return new InsetsD(left, top, right, bottom);
		}

		public static RectD iXlF(LayoutGraph graph, Node node, bool includeLabels)
		{
			RectD rectD = NodeMarginSupport.GetBoundsWithMargins(graph, node);
			if (includeLabels)
			{
				foreach (NodeLabel label in node.Labels)
				{
					RectD bounds = label.Layout.GetBounds();
					// Labels with zero or negative width or height are skipped so that they cannot
					// stretch the bounds.
					if (bounds.Height > 0.0 && bounds.Width > 0.0)
					{
						rectD = Union(rectD, bounds);
					}
				}
			}
			return rectD;
		}

		protected InsetsD tXlf(bool includeLabels)
		{
			return BXlp(vXug, gXuW, includeLabels);
		}

		protected RectD TXl0(bool includeLabels)
		{
			return iXlF(vXug, gXuW, includeLabels);
		}

		/// <summary>
		/// Smallest rectangle covering both; for example, (0,0,10,10) and (5,5,10,10) give
		/// (0,0,15,15).
		/// </summary>
		private static RectD Union(RectD first, RectD second)
		{
			double minX = Math.Min(first.X, second.X);
			double maxX = Math.Max(first.X + first.Width, second.X + second.Width);
			double minY = Math.Min(first.Y, second.Y);
			double maxY = Math.Max(first.Y + first.Height, second.Y + second.Height);
			return new RectD(minX, minY, maxX - minX, maxY - minY);
		}

		public override bool MNw8()
		{
			return false;
		}

		public bool xXlz()
		{
			return !oXu3.IsEmpty();
		}

		public override bool wNwP()
		{
			return flag;
		}

		public override int ANwO()
		{
			return gXuW.Index;
		}

		public override void rNwr()
		{
			TXu2 = null;
		}

		public override double HNwo()
		{
			return xNwS().Right;
		}

		public override double qNwG()
		{
			return xNwS().Left;
		}

		public override double ENwQ()
		{
			return xNwS().Bottom;
		}

		public override double FNwi()
		{
			return xNwS().Top;
		}

		public virtual InsetsD xNwS()
		{
			return MXu7;
		}
	}
}
