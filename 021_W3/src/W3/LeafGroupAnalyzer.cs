/*
 * Finds groups of degree-one neighbours hanging off the same center node. Leaves are grouped by
 * edge direction relative to the center and by their identity value, and nodes marked excluded are
 * skipped both as centers and as leaves. With the center included, only the largest group whose
 * identity matches the center's becomes a substructure, with the center added and the leaf edges
 * passed second. Otherwise every group large enough becomes its own substructure, with its leaf
 * edges passed third.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Analysis;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
	internal class LeafGroupAnalyzer : SubstructureFinderBase
	{
		private bool includeCenterNode = true;

		private int minimumSize = 3;

		[System.Runtime.CompilerServices.SpecialName]
		public bool GetIncludeCenterNode()
		{
			return this.includeCenterNode;
		}

		[System.Runtime.CompilerServices.SpecialName]
		public void SetIncludeCenterNode(bool value)
		{
			this.includeCenterNode = value;
		}

		[System.Runtime.CompilerServices.SpecialName]
		public int GetMinimumSize()
		{
			return this.minimumSize;
		}

		[System.Runtime.CompilerServices.SpecialName]
		public void SetMinimumSize(int value)
		{
			this.minimumSize = value;
		}

		internal override IList<Substructure> iNJd(LayoutGraph graph)
		{
			List<Substructure> list = new List<Substructure>();
			// Minimum size counts the center, so the leaf threshold is one less but at least 1;
			// the default 3 needs 2 leaves.
			int minimumLeafCount = Math.Max(1, GetMinimumSize() - 1);
			IMapper<Edge, double?> directedness = graph.Context.GetItemData<double?>(SubstructureAnalyzer.CXp9);
			IMapper<Node, object> identities = graph.Context.GetItemData<object>(SubstructureAnalyzer.pXpt);
			IMapper<Node, bool> excluded = graph.Context.GetItemData<bool>(SubstructureAnalyzer.eXpc);
			foreach (Node node in graph.Nodes)
			{
				// A center of lower degree cannot have enough leaves.
				if (node.Degree < minimumLeafCount || (excluded != null && excluded[node]))
				{
					continue;
				}
				YList<Node>[] groups = GroupLeaves(node, directedness, identities, excluded);
				if (groups.Length == 0)
				{
					continue;
				}
				if (GetIncludeCenterNode())
				{
					object centerIdentity = ((identities != null) ? identities[node] : null);
					YList<Node> value = null;
					for (int i = 0; i < groups.Length; i++)
					{
						Node leaf = (Node)groups[i].First;
						object leafIdentity = ((identities != null) ? identities[leaf] : null);
						// Identities match when both are null or equal. The strict < keeps the
						// first of equally large groups.
						if (((centerIdentity == null && leafIdentity == null) || (centerIdentity != null && centerIdentity.Equals(leafIdentity))) && (value == null || value.Count < groups[i].Count))
						{
							value = groups[i];
						}
					}
					if (value == null || value.Count < minimumLeafCount)
					{
						continue;
					}
					// Leaf edges are collected before the center joins the list, since the
					// center's degree is not 1 and would throw.
					YList<Edge> edges = CollectLeafEdges(value);
					value.Add(node);
					Substructure substructure = new Substructure(value, edges, (YList<Edge>)null);
					QXpJ(node, substructure, new HashSet<Edge>(edges));
					list.Add(substructure);
					continue;
				}
				for (int j = 0; j < groups.Length; j++)
				{
					if (groups[j].Count >= minimumLeafCount)
					{
						list.Add(new Substructure(groups[j], (YList<Edge>)null, CollectLeafEdges(groups[j])));
					}
				}
			}
			return list;
		}

		/// <summary>
		/// Precondition: every node has degree 1, so FirstEdge is its only edge.
		/// </summary>
		private static YList<Edge> CollectLeafEdges(YList<Node> leaves)
		{
			YList<Edge> yList = new YList<Edge>();
			foreach (Node item in leaves)
			{
				if (item.Degree != 1)
				{
					throw new InvalidOperationException();
				}
				yList.Add(item.FirstEdge);
			}
			return yList;
		}

		/// <summary>
		/// Groups come back in order of the center's first edge to each key. Leaves with equal
		/// direction class and identity share a group.
		/// </summary>
		private static YList<Node>[] GroupLeaves(Node center, IMapper<Edge, double?> directedness, IMapper<Node, object> identities, IMapper<Node, bool> excluded)
		{
			YList<LeafGroupKey> keys = new YList<LeafGroupKey>();
			Myk<LeafGroupKey, YList<Node>> groups = new Myk<LeafGroupKey, YList<Node>>();
			foreach (Edge edge in center.Edges)
			{
				Node node = edge.Opposite(center);
				if (node.Degree != 1 || (excluded != null && excluded[node]))
				{
					continue;
				}
				// Missing directedness data counts as 0, the undirected class.
				double num = ((directedness != null) ? directedness[edge].GetValueOrDefault() : 0.0);
				object identity = ((identities == null) ? null : identities[node]);
				LeafGroupKey key = new LeafGroupKey(center, edge, num, identity);
				if (groups.ContainsKey(key))
				{
					groups[key].Add(node);
				}
				else
				{
					YList<Node> value = new YList<Node>(node);
					groups[key] = value;
					keys.Add(key);
				}
			}
			YList<Node>[] array = new YList<Node>[keys.Count];
			int count = 0;
			foreach (LeafGroupKey item in keys)
			{
				array[count++] = groups[item];
			}
			return array;
		}

		private class LeafGroupKey
		{
			private readonly Node center;

			private readonly RXVc direction;

			private readonly object identity;

			internal LeafGroupKey(Node center, Edge edge, double directedness, object identity)
			{
				this.center = center;
				this.direction = GetDirection(center, edge, directedness);
				this.identity = identity;
			}

			/// <summary>
			/// Zero gives qXVV. A positive value gives mXVh when the center is the source, else
			/// WXVk. A negative value swaps the two, so leaves whose edges point the same effective
			/// way share a class.
			/// </summary>
			private static RXVc GetDirection(Node center, Edge edge, double directedness)
			{
				if (directedness == 0.0)
				{
					return RXVc.qXVV;
				}
				if (directedness > 0.0)
				{
					if (edge.Source != center)
					{
						return RXVc.WXVk;
					}
					return RXVc.mXVh;
				}
				if (edge.Source != center)
				{
					return RXVc.mXVh;
				}
				return RXVc.WXVk;
			}

			private bool HasSameValues(LeafGroupKey other)
			{
				return object.Equals(this.center, other.center) && this.direction == other.direction && object.Equals(this.identity, other.identity);
			}

			public override bool Equals(object obj)
			{
				if (obj == null)
				{
					return false;
				}
				if (this == obj)
				{
					return true;
				}
				return obj.GetType() == GetType() && HasSameValues((LeafGroupKey)obj);
			}

			/// <summary>
			/// The hash uses the same three values as HasSameValues, keeping hashing consistent
			/// with equality.
			/// </summary>
			public override int GetHashCode()
			{
				return HashCode.Combine(this.direction, this.identity, this.center);
			}
		}
	}
}
