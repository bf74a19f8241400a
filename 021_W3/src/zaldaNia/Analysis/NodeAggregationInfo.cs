namespace zaldaNia.Analysis
{
	using System;
	using zaldaNia.Annotations;
	using zaldaNia.Layout.Graph;

	/// <summary>
	/// A simple class that keeps track of information related to the node aggregation.
	/// </summary>
	public class NodeAggregationInfo
	{
		internal bool isVirtual;

		internal NodeAggregationInfo(NodeAggregationInfo parentNodeAggregation) : this(parentNodeAggregation, false) {}

		internal NodeAggregationInfo(NodeAggregationInfo parentNodeAggregation, bool isVirtual)
		{
			ParentNodeAggregation = parentNodeAggregation;
			this.isVirtual = isVirtual;
		}

		/// <summary>
		/// Gets the aggregation information of the parent aggregation element in the hierarchy.
		/// </summary>
		/// <value>The parent aggregation information or <c>null</c> if there is none.</value>
		[CanBeNull]
		public NodeAggregationInfo ParentNodeAggregation { get; private set; }

		internal void SetParentNodeAggregation(NodeAggregationInfo parentNodeAggregation)
		{
			ParentNodeAggregation = parentNodeAggregation;
		}

		/// <summary>
		/// Counts one leaf node directly below this aggregation and adds its weight to the totals.
		/// </summary>
		internal void IncludeDescendantNodeWithWeight(double weight)
		{
			++DescendantCount;
			DescendantWeightSum += weight;
			MaximumDescendantWeight = Math.Max(MaximumDescendantWeight, weight);
		}

		/// <summary>
		/// Merges a child aggregation's totals into this one. Each child must be merged once, after
		/// its own totals are complete, or the counts will be off. For example, a child with a
		/// count of 3 and a sum of 2.5 raises this element's count by 3 and its sum by 2.5.
		/// </summary>
		internal void IncludeSubordinateNodesResult(NodeAggregationInfo result)
		{
			DescendantCount += result.DescendantCount;
			DescendantWeightSum += result.DescendantWeightSum;
			MaximumDescendantWeight = Math.Max(MaximumDescendantWeight, result.MaximumDescendantWeight);
		}

		/// <summary>
		/// Gets the count of nodes with respect to the corresponding node, which are members of the subordinate aggregations, or the node itself if it is the bottommost aggregation.
		/// For a node that is not part of an aggregation or the node itself if it is a nodelet, the value is zero.
		/// </summary>
		public int DescendantCount { get; private set; }

		/// <summary>
		/// Gets the cumulated weight of nodes with respect to the corresponding node, which are members of the subordinate aggregations, or the node itself if it is the bottommost aggregation.
		/// For a node that is not part of an aggregation or the node itself if it is a nodelet, the value is zero.
		/// </summary>
		public double DescendantWeightSum { get; private set; }

		/// <summary>
		/// Gets the maximum weight of a node with respect to the corresponding node, which are members of the subordinate aggregations, or the node itself if it is the bottommost aggregation.
		/// For a node that is not part of an aggregation or the node itself if it is a nodelet, the value is zero.
		/// </summary>
		public double MaximumDescendantWeight { get; private set; }
	}
}
