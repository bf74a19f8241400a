/*
 * Defines a set of layout constraint kinds and a collection that keys them by item. Each kind
 * stores its parameters in read-only fields set by its constructor. Its Apply override passes the
 * source nodes and those parameters to one method of a LayoutConstraintTranslatorContext, so a
 * constraint only records intent and the builder does the work. The alignment and distribution
 * kinds pick one of two builder methods based on a parameter's value. The two node-distance kinds
 * use only the first node of the source and target sequences. ConstraintCollection makes
 * ConstraintNode groups, and all groups made in one call share a single nested collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
	/// <summary>
	/// Base for all constraint kinds. Apply receives both a source and a target node sequence, but
	/// only the two node-distance kinds read target; every other kind passes just source to the
	/// builder.
	/// </summary>
	internal abstract class LayoutConstraint
	{
		internal abstract void Apply(IEnumerable<Node> source, IEnumerable<Node> target, LayoutConstraintTranslatorContext builder);

		public sealed class SeparationConstraint : LayoutConstraint
		{
			private readonly ConstraintOrientation orientation;
			public ConstraintOrientation GetOrientation()
			{
				return this.orientation;
			}
			private readonly double distance;
			public double GetDistance()
			{
				return this.distance;
			}
			public SeparationConstraint(ConstraintOrientation orientation, double distance)
			{
				this.orientation = orientation;
				this.distance = distance;
			}
			/// <summary>
			/// Target is ignored here. The source nodes go to cgLg together with the stored
			/// orientation and distance.
			/// </summary>
			internal override void Apply(IEnumerable<Node> source, IEnumerable<Node> target, LayoutConstraintTranslatorContext builder)
			{
				builder.cgLg(source, target, this.GetOrientation(), this.GetDistance());
			}
		}

		public sealed class AlignmentConstraint : LayoutConstraint
		{
			private readonly ConstraintOrientation orientation;
			public ConstraintOrientation GetOrientation()
			{
				return this.orientation;
			}
			private readonly double range;
			public double GetRange()
			{
				return this.range;
			}
			/// <summary>
			/// Range defaults to 0, which makes Apply take the fgL7 branch, the one that passes no
			/// range at all.
			/// </summary>
			public AlignmentConstraint(ConstraintOrientation orientation, double range = default)
			{
				this.orientation = orientation;
				this.range = range;
			}
			internal override void Apply(IEnumerable<Node> source, IEnumerable<Node> target, LayoutConstraintTranslatorContext builder)
			{
				double num = this.GetRange();
				// This is an exact floating-point comparison. Only a range of exactly 0 (the
				// default) calls fgL7 with source and orientation. Any other value, including a
				// negative one or a tiny one such as 1e-9, calls AgLX with the range.
				if (num == 0d)
				{
					builder.fgL7(source, this.GetOrientation());
					return;
				}
				builder.AgLX(source, this.GetOrientation(), this.GetRange());
			}
		}

		public sealed class OrderConstraint : LayoutConstraint
		{
			private readonly ConstraintOrientation orientation;
			public ConstraintOrientation GetOrientation()
			{
				return this.orientation;
			}
			public OrderConstraint(ConstraintOrientation orientation)
			{
				this.orientation = orientation;
			}
			internal override void Apply(IEnumerable<Node> source, IEnumerable<Node> target, LayoutConstraintTranslatorContext builder)
			{
				builder.rgL5(source, this.GetOrientation());
			}
		}

		public sealed class DistributionConstraint : LayoutConstraint
		{
			private readonly ConstraintOrientation orientation;
			public ConstraintOrientation GetOrientation()
			{
				return this.orientation;
			}
			private readonly double distance;
			public double Distance
			{
				get
				{
					return this.distance;
				}
			}
			public DistributionConstraint(ConstraintOrientation orientation, double distance)
			{
				this.orientation = orientation;
				this.distance = distance;
			}
			internal override void Apply(IEnumerable<Node> source, IEnumerable<Node> target, LayoutConstraintTranslatorContext builder)
			{
				// The branch depends on the sign of the distance. With -1, SgLy is called and
				// receives no distance. With 0 or 5, lgLN is called and gets that distance.
				double distance = this.Distance;
				if (distance < 0d)
				{
					builder.SgLy(source, this.GetOrientation());
					return;
				}
				builder.lgLN(source, this.GetOrientation(), this.Distance);
			}
		}

		/// <summary>
		/// Stores a bool and a double and forwards both, unchanged, with the source nodes to vgLL.
		/// </summary>
		public sealed class FlaggedValueConstraint : LayoutConstraint
		{
			private readonly bool flag;
			public bool GetFlag()
			{
				return this.flag;
			}
			private readonly double value;
			public double GetValue()
			{
				return this.value;
			}
			public FlaggedValueConstraint(bool flag, double value)
			{
				this.flag = flag;
				this.value = value;
			}
			internal override void Apply(IEnumerable<Node> source, IEnumerable<Node> target, LayoutConstraintTranslatorContext builder)
			{
				builder.vgLL(source, this.GetFlag(), this.GetValue());
			}
		}

		/// <summary>
		/// Forwards a single stored value with the source nodes to ogLm.
		/// </summary>
		public sealed class ValueConstraint : LayoutConstraint
		{
			private readonly double value;
			public double GetValue()
			{
				return this.value;
			}
			public ValueConstraint(double value)
			{
				this.value = value;
			}
			internal override void Apply(IEnumerable<Node> source, IEnumerable<Node> target, LayoutConstraintTranslatorContext builder)
			{
				builder.ogLm(source, this.GetValue());
			}
		}

		/// <summary>
		/// Unlike most of the other kinds, this class is not sealed, so subclasses can inherit its
		/// Apply. It forwards width then height to HgLd.
		/// </summary>
		public class SizeConstraint : LayoutConstraint
		{
			private readonly double width;
			public double Width
			{
				get
				{
					return this.width;
				}
			}
			private readonly double height;
			public double Height
			{
				get
				{
					return this.height;
				}
			}
			public SizeConstraint(double width, double height)
			{
				this.width = width;
				this.height = height;
			}
			internal override void Apply(IEnumerable<Node> source, IEnumerable<Node> target, LayoutConstraintTranslatorContext builder)
			{
				builder.HgLd(source, this.Width, this.Height);
			}
		}

		public sealed class BoundsConstraint : LayoutConstraint
		{
			private readonly double width;
			public double Width
			{
				get
				{
					return this.width;
				}
			}
			private readonly double height;
			public double Height
			{
				get
				{
					return this.height;
				}
			}
			private readonly double left;
			public double Left
			{
				get
				{
					return this.left;
				}
			}
			private readonly double top;
			public double Top
			{
				get
				{
					return this.top;
				}
			}
			/// <summary>
			/// The constructor takes left, top, width, height, which is also the order Apply passes
			/// them to ngLW. Callers must use this order, because all four parameters are doubles
			/// and the compiler cannot catch a swap.
			/// </summary>
			public BoundsConstraint(double left, double top, double width, double height)
			{
				this.width = width;
				this.height = height;
				this.left = left;
				this.top = top;
			}
			internal override void Apply(IEnumerable<Node> source, IEnumerable<Node> target, LayoutConstraintTranslatorContext builder)
			{
				builder.ngLW(source, this.Left, this.Top, this.Width, this.Height);
			}
		}

		/// <summary>
		/// This class is not sealed. Its constructor takes distance before orientation, while NgN4
		/// receives them after the two nodes.
		/// </summary>
		public class OrientedNodeDistanceConstraint : LayoutConstraint
		{
			private readonly double distance;
			public double Distance
			{
				get
				{
					return this.distance;
				}
			}
			private readonly ConstraintOrientation orientation;
			public ConstraintOrientation GetOrientation()
			{
				return this.orientation;
			}
			public OrientedNodeDistanceConstraint(double distance, ConstraintOrientation orientation)
			{
				this.distance = distance;
				this.orientation = orientation;
			}
			internal override void Apply(IEnumerable<Node> source, IEnumerable<Node> target, LayoutConstraintTranslatorContext builder)
			{
				// Only the first node of each sequence is used and any further nodes are ignored.
				// First throws InvalidOperationException if either source or target is empty.
				builder.NgN4(source.First<Node>(), target.First<Node>(), this.Distance, this.GetOrientation());
			}
		}

		public sealed class NodeDistanceConstraint : LayoutConstraint
		{
			private readonly double distance;
			public double Distance
			{
				get
				{
					return this.distance;
				}
			}
			public NodeDistanceConstraint(double distance)
			{
				this.distance = distance;
			}
			internal override void Apply(IEnumerable<Node> source, IEnumerable<Node> target, LayoutConstraintTranslatorContext builder)
			{
				// The same first-node rule applies as in the oriented form: an empty source or
				// target throws, and extra nodes are ignored.
				builder.YgNz(source.First<Node>(), target.First<Node>(), this.Distance);
			}
		}

		public sealed class SequenceConstraint : LayoutConstraint
		{
			private readonly ConstraintOrientation orientation;
			public ConstraintOrientation GetOrientation()
			{
				return this.orientation;
			}
			public SequenceConstraint(ConstraintOrientation orientation)
			{
				this.orientation = orientation;
			}
			/// <summary>
			/// Like OrderConstraint, this forwards only source and orientation, but it calls GgL2
			/// instead of rgL5.
			/// </summary>
			internal override void Apply(IEnumerable<Node> source, IEnumerable<Node> target, LayoutConstraintTranslatorContext builder)
			{
				builder.GgL2(source, this.GetOrientation());
			}
		}
	}

	/// <summary>
	/// Holds layout constraints keyed by items of type TItem; each item can own a group of type
	/// ConstraintNode that belongs to a nested collection.
	/// </summary>
	internal sealed class ConstraintCollection<TItem> : PredicateOntology<TItem, LayoutConstraint> where TItem : class
	{
		/// <summary>
		/// A new nested collection is created on every call. The factory lambda captures it, so
		/// every ConstraintNode produced for these items refers to that same collection, which is
		/// also passed to mG3.
		/// </summary>
		public IMapper<TItem, ConstraintNode> CreateMapper(IEnumerable<TItem> items)
		{
			ConstraintCollection<ConstraintNode> nested = new ConstraintCollection<ConstraintNode>();
			return this.mG3<ConstraintNode>(items, () => new ConstraintNode(nested), nested);
		}

		/// <summary>
		/// Creates one nested collection, hands uGe a factory that builds a group bound to it, and
		/// returns that same collection. The groups and the returned collection therefore stay
		/// linked.
		/// </summary>
		internal ConstraintCollection<ConstraintNode> CreateNested(Action<TItem, ConstraintNode> initializer)
		{
			ConstraintCollection<ConstraintNode> nested = new ConstraintCollection<ConstraintNode>();
			// For each item, the group is built first and then passed with the item to initializer
			// before being returned. The initializer therefore sees a group already attached to
			// the nested collection. Any exception it throws propagates out of the factory.
			this.uGe<ConstraintNode>(nested, item =>
			{
				ConstraintNode group = new ConstraintNode(nested);
				initializer(item, group);
				return group;
			});
			return nested;
		}
	}
}
