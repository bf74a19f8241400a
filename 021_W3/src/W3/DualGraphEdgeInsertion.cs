/*
 * Keeps a dual graph of a planar embedding in step with edge insertion and uses that embedding to
 * route edges across existing edges. DualGraph builds one node per face and one dual edge per
 * directed face edge, pointing to the face on the reverse side, with maps in both directions
 * between originals and duals. Its face and edge methods patch the dual in place when an edge is
 * replaced, merged or a face set changes, instead of rebuilding it. EdgeInserter adds a single
 * edge, placing a dummy node on each crossed edge and splitting faces along the path.
 * EdgeInsertionRunner builds a fresh DualEdgeRouter for each call, passing on its duration limit.
 */
namespace W3
{
	using System;
	
	using zaldaNia.Geometry;
	using zaldaNia.Layout;
	using zaldaNia.Utils;
	
	internal class DualGraph:PlanarEmbedding, IEdgeChangeListener
	{
		/// <summary>
		/// Primal graph of the embedding; the base class holds the separate dual graph.
		/// </summary>
		private readonly zaldaNia.Layout.Graph.LayoutGraph originalGraph;
		/// <summary>
		/// Dual edge to its primal edge; a data map on the dual graph.
		/// </summary>
		private readonly zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge,zaldaNia.Layout.Graph.Edge> originalEdges;
		/// <summary>
		/// Primal edge to its dual edge. Not tied to the dual graph, so entries are nulled by hand
		/// when dual edges go away.
		/// </summary>
		private readonly zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge,zaldaNia.Layout.Graph.Edge> dualEdges;
		private readonly System.Collections.Generic.IDictionary<Face,zaldaNia.Layout.Graph.Node> faceNodes;
		private readonly zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node,Face> nodeFaces;
		private bool dualGraphComputed = false;
		private readonly PlanarEmbedding embedding;
		public DualGraph(PlanarEmbedding embedding):this(embedding, (zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge>) null)
		{
			
		}
		
		public DualGraph(PlanarEmbedding embedding, zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> hiddenEdges):base(new zaldaNia.Layout.Graph.LayoutGraph())
		{
			this.embedding = embedding;
			originalGraph = this.embedding.GetGraph();
			// Hidden edges are present in the primal graph only while the maps are created, then
			// removed again, so the dual is computed without them.
			if (hiddenEdges != null)
			{
				foreach (zaldaNia.Layout.Graph.Edge edge in hiddenEdges)
				{
					originalGraph.Reinsert(edge);
				}
			}
			faceNodes = new Myk<Face,zaldaNia.Layout.Graph.Node>();
			originalEdges = GetGraph().CreateEdgeDataMap<zaldaNia.Layout.Graph.Edge>();
			dualEdges = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Edge,zaldaNia.Layout.Graph.Edge>();
			nodeFaces = GetGraph().CreateNodeDataMap<Face>();
			if (hiddenEdges != null)
			{
				foreach (zaldaNia.Layout.Graph.Edge edge in hiddenEdges)
				{
					originalGraph.Remove(edge);
				}
			}
			ComputeDualGraph();
		}
		
		public void Register()
		{
			// Only a PlanarizationInfo embedding takes listeners; for any other embedding this
			// does nothing.
			if((System.Object) embedding is PlanarizationInfo)
			{
				((PlanarizationInfo) (System.Object) embedding).AddListener(this);
			}
		}
		
		public void Unregister()
		{
			if((System.Object) embedding is PlanarizationInfo)
			{
				((PlanarizationInfo) (System.Object) embedding).RemoveListener(this);
			}
		}
		
		public Face GetFace(zaldaNia.Layout.Graph.Node node)
		{
			// The constructor always runs ComputeDualGraph, so this throws only if that call threw
			// before setting the flag.
			if(!dualGraphComputed)
			{
				throw new System.Exception("Wrong execution order: call computeDualGraph() first!");
			}
			return nodeFaces[node];
		}
		
		public zaldaNia.Layout.Graph.Node GetNode(Face face)
		{
			if(!dualGraphComputed)
			{
				throw new System.Exception("Wrong execution order: call computeDualGraph() first!");
			}
			return faceNodes[face];
		}
		
		public zaldaNia.Layout.Graph.Edge GetOriginalEdge(zaldaNia.Layout.Graph.Edge dualEdge)
		{
			if(dualGraphComputed)
			{
				return originalEdges[dualEdge];
			}
			else
			{
				throw new System.Exception("Wrong execution order: call computeDualGraph() first!");
			}
		}
		
		public zaldaNia.Layout.Graph.Edge GetDualEdge(zaldaNia.Layout.Graph.Edge edge)
		{
			if(!dualGraphComputed)
			{
				throw new System.Exception("Wrong execution order: call computeDualGraph() first!");
			}
			return dualEdges[edge];
		}
		
		/// <summary>
		/// Rebuilds the dual from scratch: clears the dual graph, the dual edge map and the face map, creates one node
		/// per face, then one dual edge per face edge pointing to the face on the reverse side.
		/// </summary>
		public void ComputeDualGraph()
		{
			zaldaNia.Layout.Graph.LayoutGraph graph = GetGraph();
			// Must run before graph.Clear(), while the old dual edges can still be looked up, or
			// dualEdges would keep stale entries.
			foreach (zaldaNia.Layout.Graph.Edge dualEdge in graph.Edges)
			{
				dualEdges[originalEdges[dualEdge]] = null;
			}
			graph.Clear();
			faceNodes.Clear();
			foreach (Face face in embedding.GetFaces())
			{
				zaldaNia.Layout.Graph.Node node = graph.CreateNode(null, default(System.Nullable<zaldaNia.Geometry.RectD>));
				MapFace(face, node);
			}
			foreach (Face face in embedding.GetFaces())
			{
				zaldaNia.Layout.Graph.Node source = faceNodes[face];
				zaldaNia.Utils.ICursor<zaldaNia.Layout.Graph.Edge> cursor = face.GetEdges().GetCursor();
				// Face edges are taken from last to first.
				cursor.ToLast();
				while (cursor.Ok)
				{
					zaldaNia.Layout.Graph.Edge reverseDualEdge = null;
					zaldaNia.Layout.Graph.Edge edge = cursor.Current;
					zaldaNia.Layout.Graph.Edge reverseEdge = embedding.GetReverse(edge);
					// Non-null only when the reverse side's face was handled earlier, so each pair
					// is linked once, when its second edge is created.
					reverseDualEdge = dualEdges[reverseEdge];
					zaldaNia.Layout.Graph.Node target = faceNodes[embedding.GetFace(reverseEdge)];
					zaldaNia.Layout.Graph.Edge dualEdge = graph.CreateEdge(source, target, null, zaldaNia.Layout.RelativePosition.After, null, zaldaNia.Layout.RelativePosition.After);
					if(reverseDualEdge != null)
					{
						SetReverse(reverseDualEdge, dualEdge);
						if(reverseDualEdge.Source != (System.Object) dualEdge.Target && reverseDualEdge.Target != (System.Object) dualEdge.Source)
						{
							throw new System.Exception(" ***** Error setting reverse edge *****");
						}
					}
					MapEdge(edge, dualEdge);
					cursor.Previous();
				}
			}
			// Throws unless the dual has as many edges as the primal graph and as many nodes as
			// the embedding has faces. For example, 6 primal edges over 2 faces must give 2 nodes
			// and 6 dual edges.
			if(!(graph.Edges.Count != originalGraph.Edges.Count?false:embedding.faces.Count == faceNodes.Count))
			{
				throw new System.Exception("Error computing dual graph!");
			}
			dualGraphComputed = true;
		}
		
		public void TransferEmbedding()
		{
			// Holds, per primal edge, its position within a dual face, reached through the reverse
			// of the edge's primal partner.
			zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge,int> edgeOrder = W3.ArrayMappers.CreateEdgeMapper<int>(new int[originalGraph.Edges.Count]);
			// Recomputes the faces of the dual graph itself, as the embedding of the dual is read
			// back from them.
			CalculateFaces();
			foreach (Face face in GetFaces())
			{
				zaldaNia.Utils.ILinkedItemEnumerable<zaldaNia.Layout.Graph.Edge> edges = face.GetEdges();
				int index = 0;
				foreach (zaldaNia.Layout.Graph.Edge dualEdge in edges)
				{
					zaldaNia.Layout.Graph.Edge edge = originalEdges[dualEdge];
					edgeOrder[embedding.GetReverse(edge)] = index++;
				}
			}
			// Sorts by descending position: positions 0 and 2 give 1, so the edge at 0 goes after
			// the edge at 2.
			System.Comparison<zaldaNia.Layout.Graph.Edge> comparison = (e1, e2) =>
			{
				int first = edgeOrder[e1];
				int second = edgeOrder[e2];
				if(first == second)
				{
					return 0;
				}
				else if(first < second)
				{
					return 1;
				}
				return - 1;
			};
			foreach (zaldaNia.Layout.Graph.Node node in originalGraph.Nodes)
			{
				node.SortOutEdges(comparison);
			}
		}
		
		/// <summary>
		/// Splits the dual of one edge into one dual pair per replacement edge. Every replacement
		/// lies between the same two faces as the old edge.
		/// </summary>
		public void ANik(zaldaNia.Layout.Graph.Edge edge, zaldaNia.Layout.Graph.Edge[] replacements)
		{
			zaldaNia.Layout.Graph.Edge dualEdge = GetDualEdge(edge);
			// An edge without a dual has nothing to update.
			if(dualEdge == null)
			{
				return ;
			}
			zaldaNia.Layout.Graph.Edge reverseEdge = embedding.GetReverse(edge);
			Face leftFace = embedding.GetFace(edge);
			zaldaNia.Layout.Graph.Node leftNode = GetNode(leftFace);
			Face rightFace = embedding.GetFace(reverseEdge);
			zaldaNia.Layout.Graph.Node rightNode = GetNode(rightFace);
			zaldaNia.Layout.Graph.Edge reverseDualEdge = GetDualEdge(reverseEdge);
			zaldaNia.Layout.Graph.Edge previous = dualEdge;
			for (int index = 0; index < replacements.Length; index++)
			{
				zaldaNia.Layout.Graph.Edge replacement = replacements[index];
				zaldaNia.Layout.Graph.Edge replacementReverse = embedding.GetReverse(replacement);
				// Each new dual edge goes after the previous one and each new reverse before the
				// old reverse, keeping the order around both face nodes. Then the old pair is
				// removed.
				zaldaNia.Layout.Graph.Edge newDualEdge = this.graph.CreateEdge(leftNode, rightNode, previous, zaldaNia.Layout.RelativePosition.After, null, zaldaNia.Layout.RelativePosition.After);
				zaldaNia.Layout.Graph.Edge newReverseDualEdge = this.graph.CreateEdge(rightNode, leftNode, reverseDualEdge, zaldaNia.Layout.RelativePosition.Before, null, zaldaNia.Layout.RelativePosition.Before);
				SetReverse(newDualEdge, newReverseDualEdge);
				MapEdge(replacement, newDualEdge);
				MapEdge(replacementReverse, newReverseDualEdge);
				previous = newDualEdge;
			}
			// Nulled by hand because dualEdges is not a data map of the dual graph.
			dualEdges[edge] = null;
			dualEdges[reverseEdge] = null;
			this.graph.Remove(dualEdge);
			this.graph.Remove(reverseDualEdge);
			OnChanged();
		}
		
		/// <summary>
		/// Gives the single edge a new dual pair between its two faces and drops the dual pairs of
		/// the merged edges.
		/// </summary>
		public void nNih(zaldaNia.Layout.Graph.Edge[] mergedEdges, zaldaNia.Layout.Graph.Edge edge)
		{
			zaldaNia.Layout.Graph.Edge reverseEdge = embedding.GetReverse(edge);
			Face leftFace = embedding.GetFace(edge);
			zaldaNia.Layout.Graph.Node leftNode = GetNode(leftFace);
			Face rightFace = embedding.GetFace(reverseEdge);
			zaldaNia.Layout.Graph.Node rightNode = GetNode(rightFace);
			zaldaNia.Layout.Graph.Edge dualEdge = this.graph.CreateEdge(leftNode, rightNode, null, zaldaNia.Layout.RelativePosition.After, null, zaldaNia.Layout.RelativePosition.After);
			zaldaNia.Layout.Graph.Edge reverseDualEdge = this.graph.CreateEdge(rightNode, leftNode, null, zaldaNia.Layout.RelativePosition.After, null, zaldaNia.Layout.RelativePosition.After);
			SetReverse(dualEdge, reverseDualEdge);
			MapEdge(edge, dualEdge);
			MapEdge(reverseEdge, reverseDualEdge);
			for (int index = 0; index < mergedEdges.Length; index++)
			{
				zaldaNia.Layout.Graph.Edge merged = mergedEdges[index];
				zaldaNia.Layout.Graph.Edge mergedReverse = embedding.GetReverse(merged);
				zaldaNia.Layout.Graph.Edge mergedDual = GetDualEdge(merged);
				zaldaNia.Layout.Graph.Edge mergedReverseDual = GetDualEdge(mergedReverse);
				dualEdges[merged] = null;
				dualEdges[mergedReverse] = null;
				this.graph.Remove(mergedDual);
				this.graph.Remove(mergedReverseDual);
			}
			OnChanged();
		}
		
		/// <summary>
		/// Replaces the face nodes of oldFaces with fresh nodes for newFaces. Dual edges of faces
		/// that stay are moved onto the new nodes, and edge, which lies between new faces, gets a
		/// new dual pair.
		/// </summary>
		public void DNiV(zaldaNia.Layout.Graph.Edge edge, Face[] oldFaces, Face[] newFaces)
		{
			zaldaNia.Layout.Graph.Edge reverseEdge = embedding.GetReverse(edge);
			zaldaNia.Layout.Graph.Node[] oldNodes = new zaldaNia.Layout.Graph.Node[oldFaces.Length];
			for (int index = 0; index < oldFaces.Length; index++)
			{
				oldNodes[index] = faceNodes[oldFaces[index]];
			}
			zaldaNia.Layout.Graph.Node[] newNodes = new zaldaNia.Layout.Graph.Node[newFaces.Length];
			// New faces must be mapped before the loop below, since GetNode on the face across
			// edge has to find the new node.
			for (int index = 0; index < newFaces.Length; index++)
			{
				newNodes[index] = this.graph.CreateNode(null, default(System.Nullable<zaldaNia.Geometry.RectD>));
				MapFace(newFaces[index], newNodes[index]);
			}
			zaldaNia.Layout.Graph.Edge dualEdge = null;
			zaldaNia.Layout.Graph.Edge reverseDualEdge = null;
			for (int index = 0; index < newFaces.Length; index++)
			{
				zaldaNia.Layout.Graph.Node node = newNodes[index];
				foreach (zaldaNia.Layout.Graph.Edge faceEdge in newFaces[index].GetEdges())
				{
					if(faceEdge == (System.Object) edge)
					{
						// Only one new face holds edge and only one holds its reverse, so each of
						// these two is set once.
						dualEdge = this.graph.CreateEdge(node, GetNode(embedding.GetFace(reverseEdge)), null, zaldaNia.Layout.RelativePosition.After, null, zaldaNia.Layout.RelativePosition.After);
					}
					else if(faceEdge == (System.Object) reverseEdge)
					{
						reverseDualEdge = this.graph.CreateEdge(node, GetNode(embedding.GetFace(edge)), null, zaldaNia.Layout.RelativePosition.After, null, zaldaNia.Layout.RelativePosition.After);
					}
					else
					{
						zaldaNia.Layout.Graph.Edge faceEdgeReverse = embedding.GetReverse(faceEdge);
						zaldaNia.Layout.Graph.Edge outgoing = GetDualEdge(faceEdge);
						zaldaNia.Layout.Graph.Edge incoming = GetDualEdge(faceEdgeReverse);
						// Repoints the dual pair of a kept face edge: the outgoing dual leaves the
						// new node and the incoming dual ends there.
						this.graph.ChangeEdge(outgoing, node, outgoing.Target, null, zaldaNia.Layout.RelativePosition.After, null, zaldaNia.Layout.RelativePosition.After);
						this.graph.ChangeEdge(incoming, incoming.Source, node, null, zaldaNia.Layout.RelativePosition.After, null, zaldaNia.Layout.RelativePosition.After);
					}
				}
			}
			SetReverse(dualEdge, reverseDualEdge);
			MapEdge(edge, dualEdge);
			MapEdge(reverseEdge, reverseDualEdge);
			// Old nodes go after all surviving dual edges have been moved off them.
			for (int index = 0; index < oldNodes.Length; index++)
			{
				this.graph.Remove(oldNodes[index]);
			}
			OnChanged();
		}
		
		/// <summary>
		/// Same face exchange as the method above, but with no edge of its own: every face edge
		/// already has a dual pair, and all are moved.
		/// </summary>
		public void TNip(zaldaNia.Layout.Graph.Edge edge, Face[] oldFaces, Face[] newFaces)
		{
			zaldaNia.Layout.Graph.Node[] oldNodes = new zaldaNia.Layout.Graph.Node[oldFaces.Length];
			for (int index = 0; index < oldFaces.Length; index++)
			{
				oldNodes[index] = faceNodes[oldFaces[index]];
			}
			zaldaNia.Layout.Graph.Node[] newNodes = new zaldaNia.Layout.Graph.Node[newFaces.Length];
			for (int index = 0; index < newFaces.Length; index++)
			{
				newNodes[index] = this.graph.CreateNode(null, default(System.Nullable<zaldaNia.Geometry.RectD>));
				MapFace(newFaces[index], newNodes[index]);
			}
			for (int index = 0; index < newFaces.Length; index++)
			{
				zaldaNia.Layout.Graph.Node node = newNodes[index];
				foreach (zaldaNia.Layout.Graph.Edge faceEdge in newFaces[index].GetEdges())
				{
					zaldaNia.Layout.Graph.Edge faceEdgeReverse = embedding.GetReverse(faceEdge);
					zaldaNia.Layout.Graph.Edge outgoing = GetDualEdge(faceEdge);
					zaldaNia.Layout.Graph.Edge incoming = GetDualEdge(faceEdgeReverse);
					this.graph.ChangeEdge(outgoing, node, outgoing.Target, null, zaldaNia.Layout.RelativePosition.After, null, zaldaNia.Layout.RelativePosition.After);
					this.graph.ChangeEdge(incoming, incoming.Source, node, null, zaldaNia.Layout.RelativePosition.After, null, zaldaNia.Layout.RelativePosition.After);
				}
			}
			for (int index = 0; index < oldNodes.Length; index++)
			{
				this.graph.Remove(oldNodes[index]);
			}
			OnChanged();
		}
		
		public override void Dispose()
		{
			base.Dispose();
			zaldaNia.Layout.Graph.LayoutGraph graph = GetGraph();
			graph.DisposeDataMap<zaldaNia.Layout.Graph.Edge>(originalEdges);
			graph.DisposeDataMap<Face>(nodeFaces);
			faceNodes.Clear();
		}
		
		private void MapFace(Face face, zaldaNia.Layout.Graph.Node node)
		{
			faceNodes[face] = node;
			nodeFaces[node] = face;
		}
		
		private void MapEdge(zaldaNia.Layout.Graph.Edge edge, zaldaNia.Layout.Graph.Edge dualEdge)
		{
			originalEdges[dualEdge] = edge;
			dualEdges[edge] = dualEdge;
		}
		
		protected void OnChanged()
		{
		}
	}
	
	internal class EdgeInserter
	{
		private readonly PlanarizationInfo embedding;
		private readonly zaldaNia.Layout.Graph.LayoutGraph graph;
		public EdgeInserter(PlanarizationInfo embedding)
		{
			this.embedding = embedding;
			graph = embedding.GetGraph();
		}
		
		public zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> InsertEdge(zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> crossedEdges, zaldaNia.Layout.Graph.Edge edge)
		{
			return InsertEdge(crossedEdges, null, null, edge);
		}
		
		/// <summary>
		/// Dispatches on crossedEdges: a self-loop becomes a pendant edge, null inserts a bridge,
		/// and an empty list inserts into a common face. Any other list routes the edge through a
		/// dummy node per crossing. The result is the list of edges that now stand for edge.
		/// </summary>
		public zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> InsertEdge(zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> crossedEdges, zaldaNia.Layout.Graph.Edge _fStart, zaldaNia.Layout.Graph.Edge _fStop, zaldaNia.Layout.Graph.Edge edge)
		{
			if(edge.Source == (System.Object) edge.Target)
			{
				graph.Reinsert(edge);
				embedding.InsertPendantEdge(null, edge);
				embedding.NormalizeFaces();
				return new zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> { edge };
			}
			if(crossedEdges == null)
			{
				return InsertDirectly(_fStart, _fStop, edge);
			}
			if(crossedEdges.Count == 0)
			{
				return InsertIntoCommonFace(_fStart, _fStop, edge);
			}
			zaldaNia.Layout.Graph.Node source = edge.Source;
			zaldaNia.Layout.Graph.Node target = edge.Target;
			zaldaNia.Layout.Graph.Edge start = _fStart;
			zaldaNia.Layout.Graph.Edge stop = _fStop;
			Face face = null;
			zaldaNia.Layout.Graph.Edge newEdge = null;
			zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> path = new zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge>();
			
			zaldaNia.Layout.Graph.Node current = source;
			// Without _fStart, the first face is whichever side of the first crossed edge holds an
			// edge leaving the source.
			if(_fStart != null)
			{
				face = embedding.GetFace(_fStart);
			}
			else
			{
				zaldaNia.Layout.Graph.Edge first = crossedEdges.First;
				if(embedding.GetFace(first).HasEdgeFrom(current))
				{
					face = embedding.GetFace(first);
				}
				else
				{
					face = embedding.GetFace(embedding.GetReverse(first));
				}
			}
			zaldaNia.Layout.Graph.Edge[] crossings = crossedEdges.ToArray();
			for (int index = 0; index < crossings.Length; index++)
			{
				zaldaNia.Layout.Graph.Edge crossed = crossings[index];
				// A temporary crossed edge is swapped for its reverse before a dummy node is
				// inserted on it.
				if(embedding.IsTemporary(crossed))
				{
					crossed = embedding.GetReverse(crossed);
				}
				zaldaNia.Layout.Graph.Node crossing = embedding.InsertDummyNode(crossed);
				zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> inEdges = crossing.InEdges.ToYList();
				zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> outEdges = crossing.OutEdges.ToYList();
				// If start or stop was the edge just split, it moves onto an out-edge of the new
				// dummy node: the first one for the edge itself, the last for its reverse.
				if(crossed == (System.Object) start)
				{
					start = outEdges.First;
				}
				else if(embedding.GetReverse(crossed) == (System.Object) start)
				{
					start = outEdges.Last;
				}
				if(crossed == (System.Object) stop)
				{
					stop = outEdges.First;
				}
				else if(embedding.GetReverse(crossed) == (System.Object) stop)
				{
					stop = outEdges.Last;
				}
				newEdge = graph.CreateEdge(current, crossing, null, zaldaNia.Layout.RelativePosition.After, null, zaldaNia.Layout.RelativePosition.After);
				path.Add(newEdge);
				// The last segment has no further crossing, so stop serves as the reference edge.
				zaldaNia.Layout.Graph.Edge next = index == crossings.Length - 1?stop:crossings[index + 1];
				zaldaNia.Layout.Graph.Edge successor = FindSuccessor(face, newEdge, start, next, inEdges);
				embedding.SplitFace(face, newEdge, start, successor);
				// Start and face are reset and found again among the faces around the new dummy
				// node.
				start = null;
				face = null;
				foreach (zaldaNia.Layout.Graph.Edge inEdge in inEdges)
				{
					if(face != null)
					{
						break;
					}
					Face candidate = embedding.GetFace(inEdge);
					zaldaNia.Utils.ICursor<zaldaNia.Layout.Graph.Edge> cursor = candidate.GetEdges().GetCursor();
					cursor.ToFirst();
					while (cursor.Ok)
					{
						if(cursor.Current == (System.Object) inEdge)
						{
							break;
						}
						cursor.Next();
					}
					mXNt.QXNq<zaldaNia.Layout.Graph.Edge>(cursor);
					// A face fits when the edge the cursor lands on is one of the dummy's
					// out-edges; that face and in-edge then give the face and start of the next
					// segment.
					if(outEdges.Contains(cursor.Current))
					{
						start = inEdge;
						face = candidate;
					}
				}
				current = crossing;
			}
			// Closing segment from the last dummy node to the target.
			newEdge = graph.CreateEdge(current, target, null, zaldaNia.Layout.RelativePosition.After, null, zaldaNia.Layout.RelativePosition.After);
			path.Add(newEdge);
			embedding.SplitFace(face, newEdge, start, stop);
			// Listeners receive the edge and its path, so a DualGraph can rework its dual edges.
			embedding.FireEdgeSplit(edge, path.ToArray());
			embedding.UpdateRecoveryInfo(edge, path, u2en.u2eK);
			return path;
		}
		
		private zaldaNia.Layout.Graph.Edge FindSuccessor(Face face, zaldaNia.Layout.Graph.Edge newEdge, zaldaNia.Layout.Graph.Edge start, zaldaNia.Layout.Graph.Edge next, zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> inEdges)
		{
			// Returns null with no next crossing, or when the dummy's first and last in-edges lie
			// in different faces.
			if(next == null || embedding.GetFace(inEdges.First) != (System.Object) embedding.GetFace(inEdges.Last))
			{
				return null;
			}
			zaldaNia.Utils.ICursor<zaldaNia.Layout.Graph.Edge> cursor = face.GetEdges().GetCursor();
			// Without a start edge, the scan begins at the face edge that enters the source of
			// newEdge.
			if(start == null)
			{
				while (cursor.Ok && cursor.Current.Target != (System.Object) newEdge.Source)
				{
					mXNt.QXNq<zaldaNia.Layout.Graph.Edge>(cursor);
				}
			}
			else
			{
				while (cursor.Ok && cursor.Current != (System.Object) start)
				{
					mXNt.QXNq<zaldaNia.Layout.Graph.Edge>(cursor);
				}
			}
			bool passedNext = false;
			zaldaNia.Layout.Graph.Edge nextReverse = embedding.GetReverse(next);
			mXNt.QXNq<zaldaNia.Layout.Graph.Edge>(cursor);
			// Walks the face up to an in-edge of the dummy node, noting whether next or its
			// reverse came up first.
			while (!inEdges.Contains(cursor.Current))
			{
				zaldaNia.Layout.Graph.Edge current = cursor.Current;
				if(current == (System.Object) next || current == (System.Object) nextReverse)
				{
					passedNext = true;
				}
				mXNt.QXNq<zaldaNia.Layout.Graph.Edge>(cursor);
			}
			zaldaNia.Layout.Graph.Edge found = cursor.Current;
			// If next was passed, the in-edge on the other side is taken: whichever of the first
			// and last in-edges the found edge is not.
			if(passedNext)
			{
				if(found == (System.Object) inEdges.First || embedding.GetReverse(found) == (System.Object) inEdges.First)
				{
					return inEdges.Last;
				}
				return inEdges.First;
			}
			return found;
		}
		
		protected zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> InsertDirectly(zaldaNia.Layout.Graph.Edge start, zaldaNia.Layout.Graph.Edge stop, zaldaNia.Layout.Graph.Edge edge)
		{
			zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> result = new zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge>();
			graph.Reinsert(edge);
			// The embedding places the edge as a bridge; start and stop are handed over as given,
			// null included.
			embedding.InsertBridgeEdge(edge, start, stop);
			result.Add(edge);
			return result;
		}
		
		protected zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> InsertIntoCommonFace(zaldaNia.Layout.Graph.Edge start, zaldaNia.Layout.Graph.Edge stop, zaldaNia.Layout.Graph.Edge edge)
		{
			zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> result = new zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge>();
			zaldaNia.Layout.Graph.Node source = edge.Source;
			zaldaNia.Layout.Graph.Node target = edge.Target;
			graph.Reinsert(edge);
			zaldaNia.Utils.YList<Face> faces = new zaldaNia.Utils.YList<Face>();
			Face commonFace = null;
			// A given start or stop fixes the face, with start taking precedence.
			if(start != null || stop != null)
			{
				if(start != null)
				{
					commonFace = embedding.GetFace(start);
				}
				else
				{
					commonFace = embedding.GetFace(stop);
				}
			}
			else
			{
				zaldaNia.Layout.Graph.Node smaller = target;
				zaldaNia.Layout.Graph.Node other = source;
				// Scans the endpoint with fewer out-edges. For example, out-degrees 2 and 5 scan
				// the faces around the source.
				if(source.OutDegree < target.OutDegree)
				{
					smaller = source;
					other = target;
				}
				foreach (zaldaNia.Layout.Graph.Edge outEdge in smaller.OutEdges)
				{
					if(outEdge != (System.Object) edge)
					{
						faces.Add(embedding.GetFace(outEdge));
					}
				}
				foreach (Face face in faces)
				{
					foreach (zaldaNia.Layout.Graph.Edge faceEdge in face.GetEdges())
					{
						// If several faces reach the other endpoint, the last one found wins.
						if(faceEdge.Target == (System.Object) other)
						{
							commonFace = embedding.GetFace(faceEdge);
						}
					}
				}
			}
			if(commonFace == null)
			{
				// Removed again so a failed insertion leaves the graph without the edge.
				graph.Remove(edge);
				throw new System.Exception("No common face found !");
			}
			embedding.SplitFace(commonFace, edge, start, stop);
			result.Add(edge);
			return result;
		}
	}
	
	sealed class EdgeInsertionRunner
	{
		private readonly PlanarizationInfo embedding;
		public EdgeInsertionRunner(PlanarizationInfo embedding)
		{
			this.embedding = embedding;
		}
		
		/// <summary>
		/// Defaults to long.MaxValue.
		/// </summary>
		private long maximalDuration = 9223372036854775807L;
		public long GetMaximalDuration()
		{
			return maximalDuration;
		}
		
		public void SetMaximalDuration(long duration)
		{
			maximalDuration = duration;
		}
		
		public void InsertEdges(zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> edges)
		{
			DualEdgeRouter inserter = new DualEdgeRouter(embedding, GetMaximalDuration());
			inserter.RouteEdges(edges);
		}
		
		public int Evaluate(zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> edges)
		{
			DualEdgeRouter inserter = new DualEdgeRouter(embedding, GetMaximalDuration());
			return inserter.CountCrossings(edges);
		}
		
		public void Reinsert(int mode, zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> edges)
		{
			DualEdgeRouter inserter = new DualEdgeRouter(embedding, GetMaximalDuration());
			inserter.ReduceCrossings(mode, edges);
		}
		
		/// <summary>
		/// Uses mode -1.
		/// </summary>
		public void Reinsert(zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> edges)
		{
			Reinsert(- 1, edges);
		}
	}
	
}
