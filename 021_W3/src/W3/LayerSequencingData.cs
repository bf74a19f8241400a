/*
 * Holds the working state for ordering nodes within layers. This state includes each layer's node
 * list, node-indexed arrays of layer, position, weights, flags and constraint slots, reusable
 * buffers and prebuilt comparison delegates. The constructor fills the layer lists and writes
 * layer and position numbers into the caller's index arrays, so both views start out matching.
 * Sorting methods rewrite list cells in place and renumber SequenceIndices. SaveSequence and
 * RestoreSequence snapshot and bring back positions and group orientation ids, and RestoreSequence
 * then rebuilds list order from them. Passed-in arrays are stored by reference and written to, so
 * the caller sees every update.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Grouping;
using zaldaNia.Layout.Hierarchical;
using zaldaNia.Utils;

namespace W3
{
	internal class LayerSequencingData
	{
		/// <summary>
		/// Index of the layer holding the most nodes, with layer 0 never chosen; it stays 0 when no
		/// later layer has any nodes.
		/// </summary>
		public int WidestLayer
		{
			get
			{
				return this.widestLayer;
			}
		}

		public RestoreTokenCore RestorePoint
		{
			get
			{
				return this.restorePoint;
			}
		}

		public LayerSequencingData(LayoutGraph graph, PortAlignmentSplitter groupInfo, EdgeOrderComparers edgeOrder, HierarchicalLayoutContext layoutContext, int[] layerIndices, int[] sequenceIndices, sbyte[] primaryFlags, sbyte[] secondaryFlags, int[] primaryValues, int[] secondaryValues)
		{
			// Starting at 2 gives DegreeBuffer at least four slots even when every node has in-
			// and out-degree below 2.
			int maxDegree = 2;
			this.Graph = graph;
			this.GroupInfo = groupInfo;
			this.LayoutContext = layoutContext;
			this.LayerIndices = layerIndices;
			this.SequenceIndices = sequenceIndices;
			this.PrimaryFlags = primaryFlags;
			this.PrimaryValues = primaryValues;
			this.SecondaryFlags = secondaryFlags;
			this.SecondaryValues = secondaryValues;
			this.Layers = new YList<Node>[layoutContext.Layers.Count];
			this.NodeWeights = new float[graph.Nodes.Count];
			// Indexed by node index in the expanded graph, and left empty when the splitter
			// reports no splits.
			this.GroupNodeWeights = (groupInfo.HasSplits ? new float[groupInfo.ExpandedGraph.Nodes.Count] : new float[0]);
			// NodeBuffer and SortBuffer are sized to the full node count, so any single layer fits
			// in them.
			this.NodeBuffer = new Node[graph.Nodes.Count];
			this.SortBuffer = new Node[graph.Nodes.Count];
			this.EdgeBuffer = new Edge[graph.Edges.Count];
			IReadOnlyList<HierarchicalLayoutLayer> layers = layoutContext.Layers;
			int maxLayerSize = 0;
			this.widestLayer = 0;
			for (int i = 0; i < layers.Count; i++)
			{
				this.Layers[i] = new YList<Node>();
				int position = 0;
				foreach (Node node in layers[i].Nodes)
				{
					maxDegree = Math.Max(maxDegree, Math.Max(node.InDegree, node.OutDegree));
					this.Layers[i].AddLast(node);
					// Positions follow the layer's own node order; for example, the third node of
					// layer 2 gets sequence 2 and layer 2.
					sequenceIndices[node.Index] = position;
					layerIndices[node.Index] = i;
					position++;
				}
				int count = this.Layers[i].Count;
				// The strict comparison keeps the earlier layer on ties; for layer sizes 5, 3, 3
				// the widest is layer 1, since layer 0 is skipped.
				if (count > maxLayerSize && i != 0)
				{
					maxLayerSize = count;
					this.widestLayer = i;
				}
			}
			this.DegreeBuffer = new float[maxDegree + 2];
			this.WeightComparison = new Comparison<Node>(this.CompareWeights);
			this.GroupWeightComparison = new Comparison<Node>(this.CompareGroupWeights);
			this.SourceEdgeComparison = new Comparison<Edge>(edgeOrder.CreateContextComparer(false, layoutContext).Compare);
			this.TargetEdgeComparison = new Comparison<Edge>(edgeOrder.CreateContextComparer(true, layoutContext).Compare);
			this.TargetPortComparison = new Comparison<Edge>(edgeOrder.CreateOrderComparer(true).Compare);
			this.SourcePortComparison = new Comparison<Edge>(edgeOrder.CreateOrderComparer(false).Compare);
			// Constraint index arrays are node-sized only when constraint support data is
			// registered; otherwise both fields share one empty array.
			if (graph.Context.GetData<IHierarchicalConstraintSupport>(W3.LayoutDataKeys.CoreConstraintSupportDataKey) != null)
			{
				this.ConstraintIndices = new int[graph.Nodes.Count];
				this.SecondaryConstraintIndices = new int[graph.Nodes.Count];
			}
			else
			{
				this.ConstraintIndices = new int[0];
				this.SecondaryConstraintIndices = this.ConstraintIndices;
			}
			GroupingSupport nodeContextSettings = graph.Context.GetData<GroupingSupport>(HierarchicalLayoutCore.GroupingSupportDataKey);
			// Node contexts are looked up per node only when grouping data reports groups;
			// otherwise the array is empty.
			if (nodeContextSettings != null && nodeContextSettings.HasGroups)
			{
				this.NodeContexts = new HierarchicalLayoutNodeContext[graph.Nodes.Count];
				foreach (Node node in graph.Nodes)
				{
					this.NodeContexts[node.Index] = layoutContext.GetNodeContext(node);
				}
			}
			else
			{
				this.NodeContexts = new HierarchicalLayoutNodeContext[0];
			}
		}

		/// <summary>
		/// Array.Copy copies the full source length, so both target arrays must be at least as long
		/// as SequenceIndices and OrientationIds.
		/// </summary>
		public void SaveSequence(int[] sequence, int[] groupSequence)
		{
			CopyArray(this.SequenceIndices, sequence);
			CopyArray(this.GroupInfo.OrientationIds, groupSequence);
		}

		/// <summary>
		/// After the arrays are copied back, every layer list is reordered so its cells again match
		/// the restored positions.
		/// </summary>
		public void RestoreSequence(int[] sequence, int[] groupSequence)
		{
			CopyArray(sequence, this.SequenceIndices);
			CopyArray(groupSequence, this.GroupInfo.OrientationIds);
			foreach (YList<Node> layer in this.Layers)
			{
				this.ReorderLayer(layer, this.SequenceIndices);
			}
		}

		private static void CopyArray(int[] source, int[] target)
		{
			Array.Copy(source, 0, target, 0, source.Length);
		}

		/// <summary>
		/// Each node is placed into NodeBuffer at its sequence index, and the buffer is then
		/// written back cell by cell. The layer's indices must form a permutation of 0 to count
		/// minus 1. For example, nodes A, B, C with indices 2, 0, 1 become B, C, A.
		/// </summary>
		private void ReorderLayer(YList<Node> layer, int[] sequence)
		{
			for (ListCell<Node> listCell = layer.FirstCell; listCell != null; listCell = listCell.Next)
			{
				Node node = listCell.Info;
				this.NodeBuffer[sequence[node.Index]] = node;
			}
			int num = 0;
			ListCell<Node> firstCell = layer.FirstCell;
			while (firstCell != null)
			{
				firstCell.Info = this.NodeBuffer[num];
				firstCell = firstCell.Next;
				num++;
			}
		}

		public void SortLayers(Comparison<Node> comparison)
		{
			for (int i = 0; i < this.Layers.Length; i++)
			{
				this.SortLayer(i, comparison);
			}
		}

		public void SortLayerByWeight(int layerIndex)
		{
			this.SortLayer(layerIndex, this.WeightComparison);
		}

		/// <summary>
		/// The layer is copied into NodeBuffer and stably sorted over its first count entries, with
		/// SortBuffer as scratch space. The result is written back to the cells while positions are
		/// renumbered, so nodes that compare equal keep their previous relative order.
		/// </summary>
		public void SortLayer(int layerIndex, Comparison<Node> comparison)
		{
			YList<Node> layer = this.Layers[layerIndex];
			int num = 0;
			for (ListCell<Node> listCell = layer.FirstCell; listCell != null; listCell = listCell.Next)
			{
				Node node = listCell.Info;
				this.NodeBuffer[num] = node;
				num++;
			}
			ArrayOps.StableSortRange<Node>(this.NodeBuffer, 0, layer.Count, comparison, this.SortBuffer);
			num = 0;
			ListCell<Node> firstCell = layer.FirstCell;
			while (firstCell != null)
			{
				Node node2 = this.NodeBuffer[num];
				firstCell.Info = node2;
				this.SequenceIndices[node2.Index] = num;
				firstCell = firstCell.Next;
				num++;
			}
		}

		/// <summary>
		/// Only the two position numbers are exchanged; the layer lists themselves are not touched.
		/// </summary>
		public void SwapSequenceIndices(int idA, int idB)
		{
			int num = this.SequenceIndices[idA];
			this.SequenceIndices[idA] = this.SequenceIndices[idB];
			this.SequenceIndices[idB] = num;
		}

		public void ArrangeGroups()
		{
			this.GroupInfo.SortAll(this.Layers, this.GroupWeightComparison);
		}

		public void ArrangeGroups(YList<Node> layer)
		{
			this.GroupInfo.Sort(layer, this.GroupWeightComparison);
		}

		/// <summary>
		/// Renumbers every node from its current list order, the inverse direction of ReorderLayer.
		/// </summary>
		public void UpdateSequenceIndices()
		{
			foreach (YList<Node> layer in this.Layers)
			{
				int num = 0;
				foreach (Node node in layer)
				{
					this.SequenceIndices[node.Index] = num++;
				}
			}
		}

		public void Restore()
		{
			this.RestorePoint.Restore();
		}

		[Conditional("DEBUG_CANVAS")]
		public void DebugShow(string message = "", LayerCrossingCounter crossingCounter = null, IEnumerable<Edge> pathsToHighlight = null)
		{
		}

		[Conditional("DEBUG_CANVAS")]
		private void DebugHighlight(params Edge[] edges)
		{
		}

		[Conditional("DEBUG_CANVAS")]
		private void DebugHighlightPaths(IEnumerable<Edge> pathsToHighlight, LayerCrossingCounter crossingCounter = null)
		{
		}

		[Conditional("DEBUG_CANVAS")]
		public void DebugMarkSegments(Node leftSeg, Node rightSeg)
		{
		}

		/// <summary>
		/// Orders nodes ascending by the weight stored at their node index in NodeWeights.
		/// </summary>
		private int CompareWeights(Node c, Node d)
		{
			return IEnumerableExtensions.Compare(this.NodeWeights[c.Index], this.NodeWeights[d.Index]);
		}

		/// <summary>
		/// Reads GroupNodeWeights, which is sized to the expanded graph, by the node's index.
		/// </summary>
		private int CompareGroupWeights(Node c, Node d)
		{
			return IEnumerableExtensions.Compare(this.GroupNodeWeights[c.Index], this.GroupNodeWeights[d.Index]);
		}

		public readonly LayoutGraph Graph;

		public readonly PortAlignmentSplitter GroupInfo;

		public readonly HierarchicalLayoutContext LayoutContext;

		public readonly YList<Node>[] Layers;

		private readonly RestoreTokenCore restorePoint = new RestoreTokenCore();

		public readonly int[] LayerIndices;

		public readonly int[] SequenceIndices;

		public readonly sbyte[] PrimaryFlags;

		public readonly sbyte[] SecondaryFlags;

		public readonly int[] PrimaryValues;

		public readonly int[] SecondaryValues;

		public readonly float[] NodeWeights;

		public readonly float[] GroupNodeWeights;

		public readonly int[] ConstraintIndices;

		public readonly int[] SecondaryConstraintIndices;

		public readonly HierarchicalLayoutNodeContext[] NodeContexts;

		public readonly Node[] NodeBuffer;

		public readonly Node[] SortBuffer;

		public readonly Edge[] EdgeBuffer;

		public readonly float[] DegreeBuffer;

		public readonly Comparison<Node> WeightComparison;

		public readonly Comparison<Node> GroupWeightComparison;

		public readonly Comparison<Edge> SourceEdgeComparison;

		public readonly Comparison<Edge> TargetEdgeComparison;

		public readonly Comparison<Edge> TargetPortComparison;

		public readonly Comparison<Edge> SourcePortComparison;

		private readonly int widestLayer;
	}
}
