/*
 * Holds two kinds of data. The first is a straight segment, one cell of a linked list that
 * together forms a piecewise-linear border line. Each segment starts at Begin and ends where the
 * next cell's segment begins. The second is a store of four alternative sources for ordering a
 * node's outgoing edges. Assigning any one source discards the other three. GetOutEdgeComparisons
 * then turns whichever source is present into per-node edge comparisons.
 */
using System;
using zaldaNia.Annotations;
using zaldaNia.Utils;

namespace zaldaNia.Layout {
	public sealed class BorderLineSegment {
		internal ListCell<BorderLineSegment> Cell;
		internal double Value;
		
		internal double Begin;
		
		internal double Slope;

		internal BorderLineSegment(double begin, double value, double slope) {
			Begin = begin; 
			Value = value;
			Slope = slope;
		}

		[NotNull]
		internal static BorderLineSegment Create(double a, double b, double c) {
			return new BorderLineSegment(a, b, c);
		}

		
		public double GetValueAt(
			double position) {
			// Linear evaluation from Begin: with Begin 10, Value 5 and Slope 2, position 13 gives
			// t 3 and 5 + 3 * 2 = 11. A position before Begin extrapolates backwards with a
			// negative t.
			if (position == Begin || Slope == 0) {
				return Value;
			}
			double t = position - Begin;
			return Value + t * Slope;
		}

		

		#region Line

		public double End {
			get {
				// A segment with no cell, or in the last cell, reaches to double.MaxValue, so the
				// final segment covers every later position.
				ListCell<BorderLineSegment> nextCell = Cell == null ? null : Cell.Next;
				return nextCell == null ? double.MaxValue : nextCell.Info.Begin;
			}
		} 
		
		
		[CanBeNull]
		public BorderLineSegment Previous {
			get {
				ListCell<BorderLineSegment> pc = Cell == null ? null : Cell.Previous;
				return pc == null ? null : pc.Info;
			}
		} 
		
		
		[CanBeNull]
		public BorderLineSegment Next{
			get {
				ListCell<BorderLineSegment> nnc = Cell?.NextUnchecked()?.NextUnchecked();
				if(nnc == null) {
					return null;
				} else {
					return Cell.Next?.Info;
				}
			}
		} 

		#endregion

		[NotNull]
		public override string ToString() {
			return "Segment [" + Begin + " - " + End + "], value=" + Value + ", slope=" + Slope;
		}
	} 

	public sealed class ChildOrderData<TNode, TEdge>
	where TNode: class
	where TEdge: class {
		private ItemMapping<TNode, Comparison<TEdge>> outEdgeComparisons;
		private ItemMapping<TNode, Comparison<TNode>> targetNodeComparisons;
		private ItemMapping<TEdge, IComparable> outEdgeComparables;
		private ItemMapping<TNode, IComparable> targetNodeComparables;

		public ChildOrderData() {
		}

		[NotNull]
		public ItemMapping<TNode, Comparison<TEdge>> OutEdgeComparisons {
			get {
				// Created lazily on first read, so the getter never returns null even when nothing
				// was configured.
				return outEdgeComparisons ?? (outEdgeComparisons = new ItemMapping<TNode, Comparison<TEdge>>(null));
			}
			set {
				// Clearing before storing leaves at most one ordering source set, so
				// GetOutEdgeComparisons never has to pick between conflicting sources.
				ClearAll();
				outEdgeComparisons = value;
			}
		}

		[NotNull]
		public ItemMapping<TEdge, IComparable> OutEdgeComparables {
			get {
				return outEdgeComparables ?? (outEdgeComparables = new ItemMapping<TEdge, IComparable>(null));
			}
			set {
				ClearAll();
				outEdgeComparables = value;
			}
		}

		[NotNull]
		public ItemMapping<TNode, Comparison<TNode>> TargetNodeComparisons {
			get {
				return targetNodeComparisons ?? (targetNodeComparisons = new ItemMapping<TNode, Comparison<TNode>>(null));
			}
			set {
				ClearAll();
				targetNodeComparisons = value;
			}
		}

		[NotNull]
		public ItemMapping<TNode, IComparable> TargetNodeComparables {
			get {
				return targetNodeComparables ?? (targetNodeComparables = new ItemMapping<TNode, IComparable>(null));
			}
			set {
				ClearAll();
				targetNodeComparables = value;
			}
		}

		/// <summary>
		/// Tries the sources in a fixed priority: explicit edge comparisons (only if IsSpecified),
		/// then edge keys, then comparisons of target nodes, then keys of target nodes. It returns
		/// null when none of them yields a mapping.
		/// </summary>
		internal ItemMapping<TNode, Comparison<TEdge>> GetOutEdgeComparisons<TNodeLabel, TEdgeLabel>(
			zaldaNia.Layout.GraphAdapterImp246Generic<TNode, TEdge, TNodeLabel, TEdgeLabel> graph)
			where TNodeLabel : class
			where TEdgeLabel : class {
			if (outEdgeComparisons != null && outEdgeComparisons.IsSpecified) {
				return outEdgeComparisons;
			}
			IMapper<TEdge, IComparable> edgeComparables = outEdgeComparables?.CreateMapping();
			if (edgeComparables != null) {
				return CreateComparisonMapping(e => edgeComparables[e]);
			}
			IMapper<TNode, Comparison<TNode>> nodeComparisons = targetNodeComparisons?.CreateMapping();
			if (nodeComparisons != null) {
				// Compares two edges through their target nodes. A node without a comparison
				// treats all its edges as equal (0).
				return new ItemMapping<TNode, Comparison<TEdge>>(null) {
					MapperFunction = n => (e1, e2) => nodeComparisons[n]?.Invoke(graph.Target(e1), graph.Target(e2)) ?? 0
				};
			}
			IMapper<TNode, IComparable> nodeComparables = targetNodeComparables?.CreateMapping();
			if (nodeComparables != null) {
				return CreateComparisonMapping(e => nodeComparables[graph.Target(e)]);
			}
			return null;
		}

		private static ItemMapping<TNode, Comparison<TEdge>> CreateComparisonMapping(Func<TEdge, IComparable> keyGetter) {
			return new ItemMapping<TNode, Comparison<TEdge>>(null) {
				Constant = (e1, e2) => {
					IComparable key1 = keyGetter(e1);
					IComparable key2 = keyGetter(e2);
					// Edges without a key sort after keyed ones: key1 null and key2 3 returns 1,
					// so e1 is placed after e2.
					if (key1 == null && key2 == null) {
						return 0;
					}
					if (key1 == null) {
						return 1;
					}
					if (key2 == null) {
						return -1;
					}
					return key1.CompareTo(key2);
				}
			};
		}

		private void ClearAll() {
			outEdgeComparisons = null;
			targetNodeComparisons = null;
			outEdgeComparables = null;
			targetNodeComparables = null;
		}
	}
}
