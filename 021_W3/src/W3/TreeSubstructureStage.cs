/*
 * Detects tree-shaped parts of a layout graph, hides every node of each one except its root, and
 * later puts them back into an orthogonal representation with fixed edge shapes. UND2 finds the
 * trees, reverses their edges and builds TreeSubstructure records. yND7 can hang a helper node on
 * each root. RNDX places the trees: each node with several children is routed through one inserted
 * bend node, and consecutive nodes on the same level are linked by connector edges. UND5 removes
 * the bend nodes and merges their paths, and Dispose marks tree edges and deletes the connectors.
 */
using System.Linq;
using zaldaNia.Analysis;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Orthogonal;
using zaldaNia.Utils;

namespace W3
{
	/// <summary>
	/// Stage implementation for tree substructures.
	/// </summary>
	internal class TreeSubstructureStage : SubstructureProcessor
	{
		/// <summary>
		/// These are compared against OrthogonalDirection.GetIndex() in GetDirectionShape and
		/// RotateChar; index 2 and any other value fall through to the default branch in both.
		/// </summary>
		private const int RightDirection = 0;
		private const int DownDirection = 1;
		private const int UpDirection = 3;

		private readonly LayoutOrientation orientation;
		private readonly OrthogonalChainHandler rootListener;
		/// <summary>
		/// Both stay null until RNDX runs. RNDX assigns them before its empty check, so they are
		/// set even when no tree exists, and RestoreEdgePaths reads representation afterwards.
		/// </summary>
		private OrthogonalRepresentation representation;
		private PlanarizationInfo embedding;
		/// <summary>
		/// Holds every edge created by ConnectSiblings, so Dispose can delete them; it stays null
		/// until the first connector exists.
		/// </summary>
		private YList<Edge> connectorEdges;
		/// <summary>
		/// Holds groups of parent-to-child edges for every tree node with two or more children,
		/// appended across all trees by CollectSiblingEdges; it stays null until the first tree is
		/// processed.
		/// </summary>
		private YList<Edge> siblingEdges;

		public TreeSubstructureStage(LayoutOrientation orientation, OrthogonalChainHandler rootListener)
		{
			this.orientation = orientation;
			this.rootListener = rootListener;
		}

		/// <summary>
		/// Returns null when UND2 never built a tree; otherwise it returns the sibling groups
		/// concatenated into one list.
		/// </summary>
		internal YList<Edge> W2h1()
		{
			return siblingEdges;
		}

		/// <summary>
		/// Hides the nodes of all substructures except their roots.
		/// </summary>
		public override void QNDg(LayoutGraph graph)
		{
			// The UnhideAll first makes the call repeatable, because the hidden state is rebuilt
			// from scratch. For the whole-graph tree built in UND2, Nodes holds every graph node,
			// so the root check is what leaves that node visible.
			var substructures = d2cR();
			if (substructures != null && !CollectionUtil.IsNullOrEmpty(substructures)) {
				LayoutGraphHider hider = p2cM();
				hider.UnhideAll();
				foreach (TreeSubstructure tree in substructures) {
					foreach (Node node in tree.Nodes) {
						if (node != tree.Root) {
							hider.Hide(node);
						}
					}
				}
			}
		}

		/// <summary>
		/// Detects the tree substructures and hides them.
		/// </summary>
		public override bool UND2(LayoutGraph graph)
		{
			// A second call throws; yND7 calls UND2 only when F2ty() is false, so it never hits
			// this.
			if (F2ty()) {
				throw new System.InvalidOperationException("Must not run tree detection multiple times.");
			}
			x2tN(true);
			// Graphs smaller than B2cI() stop here, before any hider or substructure list is set
			// up; every path of this method returns false.
			if (graph.Nodes.Count < B2cI()) {
				return false;
			}
			System.Collections.Generic.List<YList<Node>> treeNodeLists = null;
			IMapper<Edge, double?> directedness = graph.Context.GetItemData(LayoutKeys.EdgeDirectednessDataKey);
			IMapper<Node, object> nodeTypes = graph.Context.GetItemData(LayoutKeys.NodeTypeDataKey);
			LayoutGraphHider hider;
			// When T2cJ accepts the node set, no candidate lists are built and treeNodeLists stays
			// null, so only the D2tW branch below can still produce a tree.
			if (T2cJ(graph.Create_Node_Cursor(), directedness, nodeTypes)) {
				V2t2(false);
			} else {
				treeNodeLists = new System.Collections.Generic.List<YList<Node>>();
				// Each candidate becomes a tree unless L2cw rejects its node list; the first node
				// of each accepted list is used as the root further down.
				System.Collections.Generic.IList<Substructure> candidates = SubstructureAnalyzer.oXpH(graph, B2cI(), nodeTypes, directedness);
				V2t2(x2cr(graph, candidates));
				foreach (Substructure substructure in candidates) {
					if (!L2cw(substructure.Nodes, directedness, nodeTypes)) {
						treeNodeLists.Add(substructure.Nodes);
					}
				}
			}
			hider = new LayoutGraphHider(graph);
			J2cx(hider);
			System.Collections.Generic.List<object> substructures = new System.Collections.Generic.List<object>();
			f2ce(substructures);
			if (D2tW()) {
				// The whole graph becomes one tree rooted at TreeAlgorithms.GetRoot; its Nodes
				// list includes the root itself, unlike trees built by CollectSubstructure.
				TreeSubstructure whole = new TreeSubstructure(TreeAlgorithms.GetRoot(graph), graph.Nodes.ToYList(), graph.Edges.ToYList());
				substructures.Add(whole);
				YList<Edge> reversed = TreeAlgorithms.GetTreeEdges(graph, whole.Root);
				System.Collections.Generic.HashSet<Edge> reversedSet = new System.Collections.Generic.HashSet<Edge>();
				// Only the edges returned by GetTreeEdges are reversed, and exactly that set is
				// recorded, so ReversedEdges tells later code which edges were flipped.
				foreach (Edge edge in reversed) {
					GraphPathHelpers.ReverseEdge(graph, edge);
					reversedSet.Add(edge);
				}
				whole.ReversedEdges = reversedSet;
				CollectSiblingEdges(whole);
				QNDg(graph);
				return false;
			}
			// This is also reached after the T2cJ branch, where treeNodeLists is null.
			if (treeNodeLists == null || CollectionOps.IsNullOrEmpty(treeNodeLists)) {
				return false;
			}
			// Roots are only gathered when rootListener is set.
			System.Collections.Generic.ISet<Node> roots = null;
			if (rootListener != null) {
				roots = new System.Collections.Generic.HashSet<Node>();
			}
			// Everything is hidden, and then only one candidate's nodes are shown, so
			// CollectSubstructure reaches only that candidate. The HideAll at the end of each pass
			// resets the view for the next candidate.
			hider.HideAll();
			for (int index = 0; index < treeNodeLists.Count; index++) {
				YList<Node> nodes = treeNodeLists[index];
				Node root = nodes.First;
				if (roots != null) {
					roots.Add(root);
				}
				hider.UnhideNodes(nodes, true);
				TreeSubstructure tree = CollectSubstructure(root);
				substructures.Add(tree);
				// All collected edges are reversed first; the ReversedEdges set is then taken from
				// Q2cK for the root, so it need not equal tree.Edges.
				GraphPathHelpers.ReverseEdges(graph, tree.Edges);
				tree.ReversedEdges = new System.Collections.Generic.HashSet<Edge>(SubstructureProcessor.Q2cK(graph, tree.Root));
				CollectSiblingEdges(tree);
				hider.HideAll();
			}
			// QNDg unhides everything and hides each tree's non-root nodes, replacing the hide-all
			// state left by the loop; the listener gets the roots only after that.
			QNDg(graph);
			if (rootListener != null) {
				rootListener.Q2tS(roots);
			}
			return false;
		}

		/// <summary>
		/// Walks the tree from its root, treating an out-edge not in ReversedEdges, or an in-edge
		/// that is in it, as a parent-to-child edge. Example: a root with three such edges adds a
		/// group of three, while a node with one child adds nothing. ReversedEdges must be set
		/// before the call.
		/// </summary>
		private void CollectSiblingEdges(TreeSubstructure tree)
		{
			if (siblingEdges == null) {
				siblingEdges = new YList<Edge>();
			}
			var reversed = tree.ReversedEdges;
			var queue = new YList<Node>(tree.Root);
			while (queue.tRP > 0) {
				Node node = queue.Pop();
				var children = new YList<Edge>();
				foreach (Edge outEdge in node.OutEdges) {
					if (!reversed.Contains(outEdge)) {
						children.Add(outEdge);
						queue.Add(outEdge.Opposite(node));
					}
				}
				foreach (Edge inEdge in node.InEdges) {
					if (reversed.Contains(inEdge)) {
						children.Add(inEdge);
						queue.Add(inEdge.Opposite(node));
					}
				}
				// Only nodes with at least two children form a group, which is spliced onto
				// siblingEdges.
				if (children.Count > 1) {
					siblingEdges.Splice(children);
				}
			}
		}

		/// <summary>
		/// Creates dummy node if necessary.
		/// </summary>
		public override bool yND7(LayoutGraph graph)
		{
			// Detection runs lazily here if it has not happened yet; every path returns false.
			if (!F2ty()) {
				UND2(graph);
			}
			// A helper node, joined by an edge from the root, is added only for auto-detected
			// orientation and only when the graph is not handled as one whole tree.
			// PlaceSubstructures later reads that edge's direction and shape and then removes the
			// helper node.
			if (!D2tW() && A2cF() == SubstructureOrientation.AutoDetect && d2cR() != null && !CollectionUtil.IsNullOrEmpty(d2cR())) {
				foreach (TreeSubstructure tree in d2cR()) {
					var dummy = graph.CreateNode();
					graph.CreateEdge(tree.Root, dummy);
					tree.DummyNode = dummy;
				}
			}
			return false;
		}

		/// <summary>
		/// Gets dummy nodes and substructure roots.
		/// </summary>
		public override System.Collections.Generic.ICollection<Node> gNDy()
		{
			// Returns an empty list rather than null when no trees exist, unlike q2hw. For each
			// tree the helper node, if any, comes before its root; for example, two trees with one
			// helper give three nodes.
			if (d2cR() == null || CollectionUtil.IsNullOrEmpty(d2cR())) {
				return YList<Node>.EmptyList;
			}
			var result = new System.Collections.Generic.List<Node>();
			foreach (TreeSubstructure tree in d2cR()) {
				if (tree.DummyNode != null) {
					result.Add(tree.DummyNode);
				}
				result.Add(tree.Root);
			}
			return result;
		}

		public System.Collections.Generic.ISet<Node> q2hw()
		{
			// Returns null, not an empty set, when there are no trees.
			if (d2cR() == null || CollectionUtil.IsNullOrEmpty(d2cR())) {
				return null;
			}
			System.Collections.Generic.ISet<Node> roots = new System.Collections.Generic.HashSet<Node>();
			foreach (TreeSubstructure tree in d2cR()) {
				roots.Add(tree.Root);
			}
			return roots;
		}

		/// <summary>
		/// Inserts the tree substructures into the orthogonal representation.
		/// </summary>
		public override void RNDX(LayoutGraph graph, OrthogonalRepresentation orthogonalRepresentation, PlanarizationInfo planarEmbedding)
		{
			representation = orthogonalRepresentation;
			embedding = planarEmbedding;
			if (d2cR() == null || CollectionUtil.IsNullOrEmpty(d2cR())) {
				return;
			}
			// An edgeless graph or a whole-graph tree is placed by PlaceWholeTree, which reads
			// only the first entry of d2cR().
			if (D2tW() || graph.Edges.Count == 0) {
				PlaceWholeTree(graph);
				return;
			}
			PlaceSubstructures(graph);
		}

		private void PlaceSubstructures(LayoutGraph graph)
		{
			foreach (TreeSubstructure tree in d2cR()) {
				var filter = new DummyFilter();
				Node root = tree.Root;
				filter.DummyNode = tree.DummyNode;
				Edge referenceEdge;
				OrthogonalDirection direction;
				// The one-element arrays act as output parameters: g2cO writes the start direction
				// into directions[0] and a flag into flags[0]. With a helper node, the flag keeps
				// its default of false.
				OrthogonalDirection[] directions = { null };
				bool[] flags = new bool[1];
				if (filter.DummyNode == null) {
					referenceEdge = g2cO(root, representation, embedding, directions, flags);
				} else {
					// With a helper node, its in-edge from the root (created in yND7) is the
					// reference, and that edge's first direction becomes the tree's direction.
					referenceEdge = filter.DummyNode.FirstInEdge;
					directions[0] = representation.GetFirstDirection(referenceEdge);
				}
				direction = directions[0];
				Edge outerEdge = null;
				// The outer face is remembered through one of its edges that does not touch the
				// helper node, because the helper is removed and the faces are rebuilt below. If
				// every outer edge touches the helper, the first one is used.
				if (embedding.FaceCount() > 1) {
					ILinkedItemEnumerable<Edge> outerEdges = embedding.GetOuterFace().GetEdges();
					outerEdge = outerEdges.FirstOrDefault(filter.IsNotAdjacent) ?? outerEdges.First;
				}
				p2cM().UnhideNodes(tree.Nodes, true);
				InsertSubstructure(graph, tree, referenceEdge, direction, flags[0]);
				// The helper node is removed only after InsertSubstructure has copied its shape
				// onto the root's edges.
				if (filter.DummyNode != null) {
					graph.Remove(filter.DummyNode);
				}
				// When there is no helper, flags[0] is false and the reference edge's angle is 4,
				// every tree edge leaving the root gets angle 0. Reversed edges are handled
				// through their reverse counterpart whose source is the root. In all other cases
				// SetBend is applied to the root instead.
				if (filter.DummyNode == null && !flags[0] && representation.GetAngle(referenceEdge) == 4) {
					var reversed = tree.ReversedEdges;
					foreach (Edge edge in tree.Edges) {
						if (edge.Source == root) {
							representation.SetAngle(edge, 0);
						} else if (reversed.Contains(edge) && representation.GetReverseEdge(edge).Source == root) {
							representation.SetAngle(representation.GetReverseEdge(edge), 0);
						}
					}
				} else {
					representation.SetBend(root);
				}
				foreach (Node node in tree.Nodes) {
					representation.SetBend(node);
				}
				foreach (Node bendNode in tree.BendNodes) {
					representation.SetBend(bendNode);
				}
				// Faces are recomputed after each tree, so the next tree's reference edge is
				// looked up in the updated embedding. With only one face before insertion, the
				// first face becomes the outer face.
				embedding.CalculateFaces();
				if (outerEdge != null) {
					embedding.SetOuterFace(embedding.GetFace(outerEdge));
				} else {
					embedding.SetOuterFace(embedding.GetFaces().First);
				}
			}
		}

		/// <summary>
		/// Returns the first out-edge whose target is exactly one level lower (level minus one), or
		/// null. Only out-edges are checked; for a child rewired through a bend node this finds the
		/// edge to the bend node, which carries its parent's level. Example: a child at level 3
		/// under a bend node at level 2 returns that edge.
		/// </summary>
		private static Edge FindParentEdge(Node node, IMapper<Node, int> levels)
		{
			int level = levels[node];
			foreach (Edge edge in node.OutEdges) {
				if (levels[edge.Target] == level - 1) {
					return edge;
				}
			}
			return null;
		}

		private void PlaceWholeTree(LayoutGraph graph)
		{
			TreeSubstructure tree = (TreeSubstructure)d2cR()[0];
			Node root = tree.Root;
			System.Collections.Generic.ISet<Edge> reversed = tree.ReversedEdges;
			IMapper<Edge, OrthogonalLayoutEdgeDescriptor> descriptors = graph.Context.GetItemData(OrthogonalLayout.EdgeDescriptorDataKey);
			IMapper<Edge, OrthogonalLayoutEdgeDescriptor> localDescriptors = Y2ca();
			Edge firstEdge = null;
			foreach (Edge edge in tree.Edges) {
				// firstEdge is the first tree edge leaving the root in tree direction, meaning an
				// unreversed out-edge or a reversed in-edge; a tree without one throws.
				if (edge.Source == root && !reversed.Contains(edge) || edge.Target == root && reversed.Contains(edge)) {
					firstEdge = edge;
					break;
				}
			}
			if (firstEdge == null) {
				throw new System.InvalidOperationException("Did not find any tree edge at root node");
			}
			// Only the child end and this edge are shown, so the embedding gets just this edge and
			// its reverse, and their face becomes the outer face. Afterwards all nodes are shown
			// again.
			if (reversed.Contains(firstEdge)) {
				p2cM().Unhide(firstEdge.Source, false);
			} else {
				p2cM().Unhide(firstEdge.Target, false);
			}
			p2cM().Unhide(firstEdge);
			embedding.MarkOriginal(firstEdge);
			embedding.CreateReverseEdge(firstEdge);
			embedding.CalculateFaces();
			embedding.SetOuterFace(embedding.GetFace(firstEdge));
			p2cM().UnhideAll();
			// An edge of this first outer face is used to pick the outer face again after the
			// faces are rebuilt at the end.
			Edge outerEdge = embedding.GetOuterFace().GetEdges().First;
			IMapper<Node, int> levels = representation.GetGraph().CreateNodeDataMap<int>();
			// The root has level 1, each child gets its parent's level plus one, and each bend
			// node gets its parent's level; FindParentEdge depends on this scheme.
			levels[root] = 1;
			Node previous = null;
			tree.BendNodes = new YList<Node>();
			var treeEdges = new System.Collections.Generic.HashSet<Edge>(tree.Edges);
			var queue = new YList<Node>(root);
			var pairs = new System.Collections.Generic.List<SiblingPair>();
			OrthogonalDirection direction = C2cS(orientation);
			while (queue.tRP > 0) {
				Node node = queue.Pop();
				YList<Edge> children = new YList<Edge>();
				Edge parentEdge = null;
				int childLevel = levels[node] + 1;
				foreach (Edge outEdge in node.OutEdges) {
					Node target = outEdge.Target;
					if (treeEdges.Contains(outEdge)) {
						if (!reversed.Contains(outEdge)) {
							children.Add(outEdge);
							queue.AddLast(target);
							levels[target] = childLevel;
						}
					} else if (node != root && levels[target] == levels[node] - 1) {
						if (parentEdge != null) {
							throw new System.InvalidOperationException("Multiple edges to parent in tree graph!");
						}
						parentEdge = outEdge;
					}
				}
				foreach (Edge inEdge in node.InEdges) {
					Node source = inEdge.Source;
					if (treeEdges.Contains(inEdge)) {
						if (reversed.Contains(inEdge)) {
							children.Add(inEdge);
							queue.AddLast(source);
							levels[source] = childLevel;
						}
					} else if (node != root && levels[source] == levels[node] - 1) {
						if (parentEdge != null) {
							throw new System.InvalidOperationException("Multiple edges to parent in tree graph!");
						}
						parentEdge = inEdge;
					}
				}
				if (children.tRP > 0) {
					foreach (Edge childEdge in children) {
						Node child = childEdge.Opposite(node);
						// firstEdge is already embedded from the setup above, and every other
						// child edge is added to the current outer face.
						if (childEdge != firstEdge) {
							embedding.MarkOriginal(childEdge);
							embedding.AddEdgeToFace(childEdge, child, embedding.GetOuterFace());
						}
						// previous is kept across parents, so any two nodes visited one after the
						// other on the same level are paired, cousins included. Example: root
						// children A and B, A's child C and B's child D give the pairs (A,B) and
						// (C,D). The pairs are connected after the walk.
						if (previous != null && levels[previous] == childLevel) {
							pairs.Add(new SiblingPair(previous, child));
						}
						previous = child;
					}
					// With two or more children, one bend node is inserted, and each child edge
					// and its embedding reverse are rewired to it. Each child's descriptor copy
					// has its first segment length (the last one for reversed edges) set to 0, and
					// the largest original value moves to the bend edge. Example: originals 10 and
					// 25 give copies of 0 and a bend edge minimum of 25.
					if (children.Count > 1) {
						Node bendNode = CreateBendNode(graph, node, tree, null, direction, true);
						Edge bendEdge = bendNode.FirstInEdge;
						levels[bendNode] = childLevel - 1;
						double maxLength = 0;
						foreach (Edge childEdge in children) {
							Node child = childEdge.Opposite(node);
							bool isReversed = reversed.Contains(childEdge);
							if (!isReversed) {
								graph.ChangeEdge(childEdge, bendNode, child);
								graph.ChangeEdge(embedding.GetReverse(childEdge), child, bendNode);
							} else {
								graph.ChangeEdge(childEdge, child, bendNode);
								graph.ChangeEdge(embedding.GetReverse(childEdge), bendNode, child);
							}
							OrthogonalLayoutEdgeDescriptor descriptor = v2cP(descriptors, childEdge);
							OrthogonalLayoutEdgeDescriptor copy = descriptor.CreateCopy();
							if (!isReversed) {
								copy.MinimumFirstSegmentLength = 0;
								maxLength = System.Math.Max(maxLength, descriptor.MinimumFirstSegmentLength);
							} else {
								copy.MinimumLastSegmentLength = 0;
								maxLength = System.Math.Max(maxLength, descriptor.MinimumLastSegmentLength);
							}
							localDescriptors[childEdge] = copy;
						}
						OrthogonalLayoutEdgeDescriptor bendDescriptor = q2ct().CreateCopy();
						bendDescriptor.MinimumFirstSegmentLength = maxLength;
						localDescriptors[bendEdge] = bendDescriptor;
					}
					// AssignShapes gets straightStart true and no reference edge here, so its root
					// case never applies.
					AssignShapes(tree, children, direction, true, null);
					if (parentEdge != null) {
						r2cj(node, parentEdge, children.First, false);
					}
				}
			}
			foreach (SiblingPair pair in pairs) {
				ConnectSiblings(pair.First, pair.Second, levels, direction);
			}
			embedding.CalculateFaces();
			embedding.SetOuterFace(embedding.GetFace(outerEdge));
			// The root's out-edges all get angle 0, and then its first out-edge gets 4; every
			// other tree node and each bend node gets SetBend.
			foreach (Node node in tree.Nodes) {
				if (node == root) {
					foreach (Edge outEdge in node.OutEdges) {
						representation.SetAngle(outEdge, 0);
					}
					representation.SetAngle(node.FirstOutEdge, 4);
				} else {
					representation.SetBend(node);
				}
			}
			foreach (Node bendNode in tree.BendNodes) {
				representation.SetBend(bendNode);
			}
			// The level map was created on the representation's graph and is disposed there.
			representation.GetGraph().DisposeDataMap(levels);
		}

		/// <summary>
		/// Gives each child edge a shape rotated for the direction. Example: 3 edges give middle 1
		/// and half 2, so index 0 gets '&gt;_', index 1 gets '_' and index 2 gets '&lt;_'. With 4
		/// edges there is no middle and half is 2, so indexes 0 and 1 get '&gt;_' and indexes 2 and
		/// 3 get '&lt;_'. A root edge with a reference edge takes the helper's shape, a straight
		/// start or '_&lt;_' instead.
		/// </summary>
		private void AssignShapes(TreeSubstructure tree, YList<Edge> edges, OrthogonalDirection direction, bool straightStart, Edge refEdge)
		{
			if (edges.tRP == 0) {
				return;
			}
			int middle = -1;
			if (edges.Count % 2 != 0) {
				middle = (edges.Count - 1) / 2;
			}
			Node root = tree.Root;
			int half = middle != -1 ? middle + 1 : (edges.Count + 1) / 2;
			int index = 0;
			foreach (Edge edge in edges) {
				// Shapes are always set on the edge in its tree direction, so reversed edges use
				// their counterpart from GetReverseEdge.
				Edge oriented = tree.ReversedEdges.Contains(edge) ? representation.GetReverseEdge(edge) : edge;
				if (refEdge != null && oriented.Source == root) {
					r2cj(root, oriented, refEdge, false);
					if (tree.DummyNode != null) {
						representation.SetShape(oriented, representation.GetShape(tree.DummyNode.FirstInEdge));
					} else if (straightStart) {
						representation.SetShapeChar(oriented, RotateChar('_', direction));
					} else {
						representation.SetShape(oriented, RotateShape("_<_", direction));
					}
				} else if (index == middle) {
					representation.SetShapeChar(oriented, RotateChar('_', direction));
				} else if (index < half) {
					representation.SetShape(oriented, RotateShape(">_", direction));
				} else {
					representation.SetShape(oriented, RotateShape("<_", direction));
				}
				// Each shape change is mirrored onto the reverse edge right away.
				representation.UpdateReverseShape(oriented);
				index++;
			}
		}

		/// <summary>
		/// Reinserts one tree into the face of its reference edge, or of the helper edge when
		/// refEdge is null, walking it like PlaceWholeTree. Unlike there, siblings are connected as
		/// soon as they are found, and only the child edges themselves are rewired to bend nodes.
		/// </summary>
		private void InsertSubstructure(LayoutGraph graph, TreeSubstructure tree, Edge refEdge, OrthogonalDirection direction, bool straightStart)
		{
			Face face = refEdge != null ? representation.GetFace(refEdge) : representation.GetFace(tree.DummyNode.FirstInEdge);
			Node root = tree.Root;
			Node previous = null;
			IMapper<Edge, OrthogonalLayoutEdgeDescriptor> descriptors = graph.Context.GetItemData(OrthogonalLayout.EdgeDescriptorDataKey);
			IMapper<Edge, OrthogonalLayoutEdgeDescriptor> localDescriptors = Y2ca();
			// Levels use the same scheme as PlaceWholeTree, so ConnectSiblings can find the parent
			// edges.
			IMapper<Node, int> levels = graph.CreateNodeDataMap<int>();
			levels[root] = 1;
			tree.BendNodes = new YList<Node>();
			var treeEdges = new System.Collections.Generic.HashSet<Edge>(tree.Edges);
			var reversed = tree.ReversedEdges;
			var queue = new YList<Node>(root);
			while (queue.tRP > 0) {
				Node node = queue.Pop();
				YList<Edge> children = null;
				foreach (Edge outEdge in node.OutEdges) {
					if (treeEdges.Contains(outEdge) && !reversed.Contains(outEdge)) {
						if (children == null) {
							children = new YList<Edge>();
						}
						children.Add(outEdge);
					}
				}
				foreach (Edge inEdge in node.InEdges) {
					if (treeEdges.Contains(inEdge) && reversed.Contains(inEdge)) {
						if (children == null) {
							children = new YList<Edge>();
						}
						children.Add(inEdge);
					}
				}

				if (children != null && children.tRP > 0) {
					int childLevel = levels[node] + 1;
					Node bendNode;
					Edge bendEdge = null;
					double maxLength = 0;
					if (children.Count > 1) {
						bendNode = CreateBendNode(graph, node, tree, refEdge, direction, straightStart);
						bendEdge = bendNode.FirstInEdge;
						levels[bendNode] = childLevel - 1;
					} else {
						bendNode = null;
					}
					foreach (Edge childEdge in children) {
						Node child = childEdge.Opposite(node);
						if (bendNode != null) {
							bool isReversed = reversed.Contains(childEdge);
							if (!isReversed) {
								graph.ChangeEdge(childEdge, bendNode, child);
							} else {
								graph.ChangeEdge(childEdge, child, bendNode);
							}
							if (bendEdge != null) {
								OrthogonalLayoutEdgeDescriptor descriptor = v2cP(descriptors, childEdge);
								OrthogonalLayoutEdgeDescriptor copy = descriptor.CreateCopy();
								if (!isReversed) {
									copy.MinimumFirstSegmentLength = 0;
									maxLength = System.Math.Max(maxLength, descriptor.MinimumFirstSegmentLength);
								} else {
									copy.MinimumLastSegmentLength = 0;
									maxLength = System.Math.Max(maxLength, descriptor.MinimumLastSegmentLength);
								}
								localDescriptors[childEdge] = copy;
							}
						}
						levels[child] = childLevel;
						embedding.MarkOriginal(childEdge);
						embedding.AddEdgeToFace(childEdge, child, face);
						// previous survives across parents here too, so consecutive same-level
						// nodes, cousins included, are connected at once; both levels are already
						// set at this point.
						if (previous != null && levels[previous] == childLevel) {
							ConnectSiblings(previous, child, levels, direction);
						}
						previous = child;
						queue.AddLast(child);
					}
					// The bend edge takes the largest first or last segment minimum that the child
					// copies gave up.
					if (bendEdge != null) {
						OrthogonalLayoutEdgeDescriptor bendDescriptor = q2ct().CreateCopy();
						bendDescriptor.MinimumFirstSegmentLength = maxLength;
						localDescriptors[bendEdge] = bendDescriptor;
					}
					// Shapes are assigned after all children are rewired, so AssignShapes sees the
					// edges as they are now attached.
					AssignShapes(tree, children, direction, straightStart, refEdge);
				}
			}
			graph.DisposeDataMap(levels);
		}

		/// <summary>
		/// Creates a 1x1 node marked as dummy and records it in tree.BendNodes, which callers must
		/// initialise first. It is joined to node by an edge placed in the reference edge's face,
		/// or in the outer face. From the root with a reference edge, that edge follows the same
		/// start rules as AssignShapes; otherwise it is straight in the rotated direction.
		/// </summary>
		private Node CreateBendNode(LayoutGraph graph, Node node, TreeSubstructure tree, Edge refEdge, OrthogonalDirection direction, bool straightStart)
		{
			Node bendNode = graph.CreateNode(1, 1);
			embedding.MarkDummy(bendNode);
			tree.BendNodes.Add(bendNode);
			Edge edge = graph.CreateEdge(node, bendNode);
			embedding.MarkOriginal(edge);
			embedding.AddEdgeToFace(edge, bendNode, refEdge == null ? representation.GetOuterFace() : representation.GetFace(refEdge));
			if (refEdge != null && node == tree.Root) {
				r2cj(node, edge, refEdge, false);
				if (tree.DummyNode != null) {
					representation.SetShape(edge, representation.GetShape(tree.DummyNode.FirstInEdge));
				} else if (straightStart) {
					representation.SetShapeChar(edge, RotateChar('_', direction));
				} else {
					representation.SetShape(edge, RotateShape("_<_", direction));
				}
			} else {
				representation.SetShapeChar(edge, RotateChar('_', direction));
			}
			representation.UpdateReverseShape(edge);
			return bendNode;
		}

		/// <summary>
		/// Adds an edge from first to second plus its embedding reverse, and passes each end with
		/// its parent edge to r2cj. The edge is stored for removal in Dispose and gets a descriptor
		/// copy with all minimum segment lengths set to 0.
		/// </summary>
		private void ConnectSiblings(Node first, Node second, IMapper<Node, int> levels, OrthogonalDirection direction)
		{
			Edge connector = embedding.GetGraph().CreateEdge(first, second);
			embedding.MarkOriginal(connector);
			Edge reverse = embedding.CreateReverseEdge(connector);
			Edge firstParent = FindParentEdge(first, levels);
			r2cj(first, connector, firstParent, false);
			Edge secondParent = FindParentEdge(second, levels);
			r2cj(second, reverse, secondParent, true);
			representation.SetShape(connector, GetDirectionShape(direction));
			representation.UpdateReverseShape(connector);
			if (connectorEdges == null) {
				connectorEdges = new YList<Edge>();
			}
			connectorEdges.Add(connector);
			OrthogonalLayoutEdgeDescriptor descriptor = q2ct().CreateCopy();
			descriptor.MinimumFirstSegmentLength = 0;
			descriptor.MinimumLastSegmentLength = 0;
			descriptor.MinimumSegmentLength = 0;
			Y2ca()[connector] = descriptor;
		}

		private static string GetDirectionShape(OrthogonalDirection direction)
		{
			switch (direction.GetIndex()) {
				case RightDirection:
					return ">";
				case DownDirection:
					return "_";
				case UpDirection:
					return "^";
				default:
					return "<";
			}
		}

		/// <summary>
		/// Rotates each character on its own; for example, '&gt;_' becomes the rotated '&gt;'
		/// followed by the rotated '_'.
		/// </summary>
		private static string RotateShape(string shape, OrthogonalDirection direction)
		{
			var builder = new System.Text.StringBuilder();
			char[] chars = shape.ToCharArray();
			for (int index = 0; index < chars.Length; index++) {
				builder.Append(RotateChar(chars[index], direction));
			}

			return builder.ToString();
		}

		/// <summary>
		/// Index 0 turns the character's direction clockwise twice, index 1 counterclockwise once
		/// and index 3 clockwise once; any other index leaves the character unchanged.
		/// </summary>
		private static char RotateChar(char c, OrthogonalDirection direction)
		{
			switch (direction.GetIndex()) {
				case RightDirection:
					return OrthogonalDirection.FromCharacter(c).TurnClockwise(2).ToCharacter();
				case DownDirection:
					return OrthogonalDirection.FromCharacter(c).TurnCounterClockwise(1).ToCharacter();
				case UpDirection:
					return OrthogonalDirection.FromCharacter(c).TurnClockwise(1).ToCharacter();
				default:
					return c;
			}
		}
		
		/// <summary>
		/// Keeps every edge that first reaches a node, so the edges form a spanning tree of
		/// everything reachable from the root; the root itself is left out of the node list.
		/// Example: a root with children A and B, where A has child C, gives nodes A, B and C and
		/// three edges.
		/// </summary>
		private static TreeSubstructure CollectSubstructure(Node root)
		{
			var nodes = new YList<Node>();
			var edges = new YList<Edge>();
			var queue = new YList<Node>(root);
			var visited = new System.Collections.Generic.HashSet<Node>();
			while (queue.tRP > 0) {
				Node node = queue.Pop();
				if (node != root) {
					nodes.Add(node);
				}
				visited.Add(node);
				foreach (Edge edge in node.Edges) {
					Node opposite = edge.Opposite(node);
					if (visited.Add(opposite)) {
						edges.Add(edge);
						queue.AddLast(opposite);
					}
				}
			}
			return new TreeSubstructure(root, nodes, edges);
		}

		/// <summary>
		/// Removes the inserted bend nodes and restores the edge paths.
		/// </summary>
		public override void UND5(LayoutGraph graph, OrthogonalRepresentation orthogonalRepresentation)
		{
			// Uses the representation stored by RNDX, not the parameter.
			RestoreEdgePaths(graph);
		}

		/// <summary>
		/// Marks the substructure edges and removes the helper edges.
		/// </summary>
		public override void Dispose(LayoutGraph graph)
		{
			// Marking runs before the connectors are removed, and then null is handed to f2ce.
			MarkSubstructureEdges(graph);
			RemoveConnectorEdges(graph);
			f2ce(null);
		}

		private void MarkSubstructureEdges(LayoutGraph graph)
		{
			// Nothing is marked when no map is registered under P2tm; a whole-graph tree marks
			// every graph edge.
			IMapper<Edge, bool> marks = graph.Context.GetItemData(SubstructureProcessor.P2tm);
			if (marks != null) {
				if (D2tW()) {
					foreach (Edge edge in graph.Edges) {
						marks[edge] = true;
					}
				} else {
					var substructures = d2cR();
					if (substructures != null && !CollectionUtil.IsNullOrEmpty(substructures)) {
						foreach (TreeSubstructure tree in substructures) {
							foreach (Edge edge in tree.Edges) {
								marks[edge] = true;
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// For each bend node, takes the parent edge (the first in-edge not in ReversedEdges). Each
		/// other edge gets a path made of the parent's points, then the bend node's center, then
		/// its own points, and is re-attached to the parent. The bend node is then removed.
		/// </summary>
		private void RestoreEdgePaths(LayoutGraph graph)
		{
			var substructures = d2cR();
			if (substructures != null && !CollectionUtil.IsNullOrEmpty(substructures)) {
				foreach (TreeSubstructure tree in substructures) {
					var reversed = tree.ReversedEdges;
					foreach (Node bendNode in tree.BendNodes) {
						Edge inEdge = null;
						foreach (Edge edge in bendNode.InEdges) {
							if (!reversed.Contains(edge)) {
								inEdge = edge;
								break;
							}
						}
						YList<Edge> others = new YList<Edge>();
						foreach (Edge edge in bendNode.Edges) {
							if (edge != inEdge) {
								others.Add(edge);
							}
						}
						Node source = inEdge.Source;
						YList<PointD> path = GraphPathHelpers.GetPathList(inEdge);
						// The parent edge's last point lies at the bend node and is dropped; the
						// center is added per child instead.
						path.RemoveCell(path.LastCell);
						var center = bendNode.Layout.Center;
						bool horizontal = IsHorizontalStart(others);
						string shape = representation.GetShape(inEdge);
						OrthogonalDirection lastDirection = OrthogonalDirection.FromCharacter(shape[shape.Length - 1]);
						// If the parent's final direction runs the same way as the children's
						// start, its last point is moved onto the center's axis. Example: a
						// horizontal start, last point (40,12) and center (50,10) give (40,10).
						if ((horizontal && !lastDirection.IsVertical()) || (!horizontal && lastDirection.IsVertical())) {
							var last = path.PopLast();
							if (horizontal) {
								path.Add(new PointD(last.X, center.Y));
							} else {
								path.Add(new PointD(center.X, last.Y));
							}
						}
						// ToYList takes a snapshot because ChangeEdge moves edges off the bend
						// node during the loop.
						foreach (Edge edge in bendNode.Edges.ToYList()) {
							if (edge != inEdge) {
								bool isReversed = reversed.Contains(edge);
								YList<PointD> points = GraphPathHelpers.GetPathList(edge);
								// Reversed edges are flipped so the point list starts at the bend
								// node, and they are flipped back before the path is set.
								if (isReversed) {
									points.Reverse();
								}
								PointD first = points.Pop();
								if (points.Count > 1) {
									PointD second = points.Pop();
									// The second point is replaced by its projection onto the
									// center's axis. Example: first (60,10) and second (60,30)
									// form a vertical segment, so with center (50,20) the second
									// point becomes (50,30).
									if (System.Math.Abs(first.Y - second.Y) < 1e-06) {
										points.AddFirst(new PointD(second.X, center.Y));
									} else {
										points.AddFirst(new PointD(center.X, second.Y));
									}
								}
								points.AddFirst(center);
								// Walking the parent path from its end while adding to the front
								// keeps the parent's points in order ahead of the center.
								for (ListCell<PointD> cell = path.LastCell; cell != null; cell = cell.Previous) {
									points.AddFirst(cell.Info);
								}
								if (isReversed) {
									points.Reverse();
									// Only the end at the bend node changes: reversed edges keep
									// their source and now end at the parent, while the others
									// keep their target and start at it.
									graph.ChangeEdge(edge, edge.Source, source);
								} else {
									graph.ChangeEdge(edge, source, edge.Target);
								}
								GraphPathHelpers.SetPath(edge, points);
							}
						}
						graph.Remove(bendNode);
					}
				}
			}
		}

		/// <summary>
		/// Checks only the first non-parent edge: a one-character shape falls back to the
		/// representation's first direction, and a longer shape uses its first character.
		/// </summary>
		private bool IsHorizontalStart(YList<Edge> edges)
		{
			Edge first = edges.First;
			string shape = representation.GetShape(first);
			if (shape.Length == 1) {
				return representation.GetFirstDirection(first).IsVertical();
			}
			return !OrthogonalDirection.FromCharacter(shape[0]).IsVertical();
		}

		private void RemoveConnectorEdges(LayoutGraph graph)
		{
			if (connectorEdges != null && connectorEdges.tRP > 0) {
				foreach (Edge edge in connectorEdges) {
					graph.Remove(edge);
				}
			}
		}

		/// <summary>
		/// Holds two same-level nodes found in PlaceWholeTree, so they can be connected after all
		/// levels are known.
		/// </summary>
		private sealed class SiblingPair
		{
			internal readonly Node First;
			internal readonly Node Second;

			internal SiblingPair(Node first, Node second)
			{
				First = first;
				Second = second;
			}
		}

		/// <summary>
		/// Root, Nodes and Edges are fixed at construction. ReversedEdges is set in UND2, DummyNode
		/// in yND7 and BendNodes during placement.
		/// </summary>
		internal sealed class TreeSubstructure
		{
			internal readonly Node Root;
			internal readonly YList<Node> Nodes;
			internal readonly YList<Edge> Edges;
			internal System.Collections.Generic.ISet<Edge> ReversedEdges;
			internal YList<Node> BendNodes;
			internal Node DummyNode;

			public TreeSubstructure(Node root, YList<Node> nodes, YList<Edge> edges)
			{
				Root = root;
				Nodes = nodes;
				Edges = edges;
			}
		}

		/// <summary>
		/// Holds the predicate for the outer-edge search; with a null DummyNode every edge with
		/// non-null ends passes, so the first outer edge is chosen.
		/// </summary>
		private sealed class DummyFilter
		{
			public Node DummyNode;

			internal bool IsNotAdjacent(Edge e)
			{
				return e.Source != DummyNode && e.Target != DummyNode;
			}
		}
	}
}
