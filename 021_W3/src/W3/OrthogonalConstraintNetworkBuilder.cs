/*
 * Converts an orthogonal representation into a compaction network and maps the solved grid
 * coordinates back onto the original graph. b292 gives every original node either one structure
 * node or four corner nodes behind ICornerNodes. It then creates a port node for each edge end at
 * boxed nodes, chains border edges around each box, copies shapes, values and constraints, and
 * adds the size and port constraints that M29X chooses. The maps S29H, C29K, S29b and p29a are
 * created by b292 and read, then disposed, by E29R, so b292 must run first and E29R once.
 * Placement along a side goes through W29u, DistributePorts and the SideSlots, SlotGroup and Slot
 * helpers, which also record sub-grid shifts in p29a.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace W3
{
/// <summary>
/// Turns the orthogonal representation originalRepresentation into a constraint network structureRepresentation. b292 builds the
/// network; E29R maps the compacted grid coordinates back onto the graph originalGraph. E29R disposes the
/// data maps that b292 created, so each instance handles a single run.
/// </summary>
internal class OrthogonalConstraintNetworkBuilder
{

	/// <summary>
	/// Read and set through i2az and H29d. When true, W29u picks the middle edge of a side itself.
	/// DistributePorts then adds half a spacing to its shifts whenever that leaves no central edge,
	/// which happens only for an even number of edges.
	/// </summary>
	private bool alignCentralEdge = false;
	/// <summary>
	/// Has no initializer and no static constructor assigns it, so it stays 0; every border edge
	/// gets it as its minimum length.
	/// </summary>
	private static readonly int defaultMinimumLength;
	protected zaldaNia.Layout.Graph.LayoutGraph originalGraph;
	protected OrthogonalRepresentation originalRepresentation;
	/// <summary>
	/// Node model built by B29W from the constructor's nodeModel code; its xNSq answer decides, per
	/// node, between a four-corner box and a single structure node throughout b292 and E29R.
	/// </summary>
	protected G2HK v29j;
	protected zaldaNia.Layout.Graph.LayoutGraph structureGraph;
	protected MarkableRepresentation structureRepresentation;
	/// <summary>
	/// Faces of structureRepresentation found through the border edges of nodes for which v29j.xNSq
	/// holds; filled by b292 and returned by Y29o.
	/// </summary>
	protected zaldaNia.Utils.YList<Face> R29v;
	/// <summary>
	/// Grid distance, checked by the constructor to be at least 1; E29R multiplies grid coordinates
	/// by it, and the shifts in p29a are converted with g29U / v29j.dNSp().
	/// </summary>
	protected int g29U;
	private readonly BusComponentAssigner groupingData;
	/// <summary>
	/// Original node to its corner nodes; filled by CreateStructureNodes and read by every later
	/// step that touches corners, so b292 creates it first.
	/// </summary>
	protected zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, OrthogonalConstraintNetworkBuilder.ICornerNodes> S29H;
	/// <summary>
	/// Original edge to the structure node at its source end; for nodes that are not boxes this is
	/// the node's single structure node.
	/// </summary>
	protected zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, zaldaNia.Layout.Graph.Node> C29K;
	/// <summary>
	/// Original edge to the structure node at its target end, copied from C29K of the reverse edge.
	/// </summary>
	protected zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, zaldaNia.Layout.Graph.Node> S29b;
	/// <summary>
	/// Per-edge sub-grid shift, where one grid step equals v29j.dNSp() units; always written on an
	/// edge and its reverse together, and 0 unless DistributePorts or FixCoincidentEdges writes it.
	/// </summary>
	protected zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, double> p29a;
	/// <summary>
	/// Taken from v29j.yNSt() in the constructor. When true, E29R resizes each node to its corner
	/// box plus half a grid cell; when false, edge end points are moved onto node borders instead.
	/// </summary>
	protected bool i29T = true;
	/// <summary>
	/// Read through u29x; when true, E29R runs FixCoincidentEdges after nodes are placed and before
	/// edge points are computed.
	/// </summary>
	private bool fixCoincidentNodes = false;

	internal bool i2az()
	{
		return alignCentralEdge;
	}

	internal void H29d(bool enabled)
	{
		alignCentralEdge = enabled;
	}

	/// <summary>
	/// Throws ArgumentException for a grid distance below 1 or a node model code that B29W does not
	/// know.
	/// </summary>
	public OrthogonalConstraintNetworkBuilder(OrthogonalRepresentation representation, short nodeModel, int gridDistance, BusComponentAssigner grouping)
	{
		originalGraph = representation.GetGraph();
		originalRepresentation = representation;
		// g29U and groupingData are assigned before B29W is called because model codes 0, 1 and 2
		// pass them to the new node model.
		g29U = gridDistance;
		groupingData = grouping;

		if (g29U < 1)
		{
			throw new System.ArgumentException("Invalid grid distance !");
		}

		v29j = B29W(nodeModel);
		if (v29j == null)
		{
			throw new System.ArgumentException("Invalid node model !");
		}
		i29T = v29j.yNSt();
	}

	/// <summary>
	/// Maps model codes 0 to 4 to node models and any other code to null. Codes 0, 1 and 2 read
	/// g29U, and codes 0 and 1 also read groupingData, so both fields must be set before the call.
	/// </summary>
	protected G2HK B29W(short modelType)
	{
		switch (modelType)
		{
			case 3:
				return new P2ny();
			case 2:
				return new RoutingNodeGridPlacer(g29U);
			case 1:
				return new FixedSizeNodeInfo(g29U, groupingData);
			case 4:
				return new UnitGridDescriptor();
			case 0:
				return new ScaledGridDescriptor(g29U, groupingData);
			default:
				return null;
		}
	}

	public bool u29x()
	{
		return fixCoincidentNodes;
	}

	public void a298(bool enabled)
	{
		fixCoincidentNodes = enabled;
	}

	/// <summary>
	/// Null until b292 has built the network.
	/// </summary>
	public MarkableRepresentation D29O()
	{
		return structureRepresentation;
	}

	/// <summary>
	/// Null until b292 has run.
	/// </summary>
	public zaldaNia.Utils.YList<Face> Y29o()
	{
		return R29v;
	}

	/// <summary>
	/// Builds the network in a fixed order: corner nodes, port nodes and their end maps, copied
	/// constraints, per-node side walks that create border and port-to-port edges, then reverse
	/// pairs, faces, turns, the outer face, node size constraints and port constraints. Each step
	/// reads maps that earlier steps filled.
	/// </summary>
	public void b292()
	{
		// v29j receives the representation before any of its per-node queries below.
		v29j.eNiT(originalRepresentation);

		// Holds, per node, the border edge made just before the node's last port. For boxed nodes
		// the two ends of that border always differ, so it is not null; the face loop below reads
		// it only for those nodes.
		zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, zaldaNia.Layout.Graph.Edge> nodeEdges = originalGraph.CreateNodeDataMap<zaldaNia.Layout.Graph.Edge>();

		// Taken before the network exists; once every edge is mapped, it selects the outer face
		// through edgeMap.
		zaldaNia.Layout.Graph.Edge firstEdge = originalRepresentation.GetOuterFace().GetEdges().First;
		// Weight given to every border edge that CreateBorderEdges creates in this method.
		double boundaryLength = 30;
		// Original edge to the structure edge joining its two port nodes; read for reverse
		// pairing, the outer face and group masters, then disposed at the end.
		zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, zaldaNia.Layout.Graph.Edge> edgeMap = originalGraph.CreateEdgeDataMap<zaldaNia.Layout.Graph.Edge>();

		structureGraph = zaldaNia.Layout.Graph.LayoutGraph.CreateStructureGraph();
		structureRepresentation = new MarkableRepresentation(structureGraph);

		// S29H must be filled before AssignEdgeEndNodes and CopyConstraints, since CreatePortNode
		// and TransformConstraint read corners from it.
		S29H = originalGraph.CreateNodeDataMap<OrthogonalConstraintNetworkBuilder.ICornerNodes>();
		CreateStructureNodes();

		C29K = originalGraph.CreateEdgeDataMap<zaldaNia.Layout.Graph.Node>();
		S29b = originalGraph.CreateEdgeDataMap<zaldaNia.Layout.Graph.Node>();
		AssignEdgeEndNodes();
		CopyConstraints(originalRepresentation, structureRepresentation);

		// Indexed by edge.Index; a set entry marks the copied structure edge, which also exempts
		// it from the zero-length reset below.
		bool[] flags = originalRepresentation.ComputeKandinskyEdges();
		foreach (zaldaNia.Layout.Graph.Node current in originalGraph.Nodes)
		{
			zaldaNia.Utils.ICursor<zaldaNia.Layout.Graph.Edge> cursor = null;
			zaldaNia.Layout.Graph.Node node = current;
			zaldaNia.Layout.Graph.Node[] corners = new zaldaNia.Layout.Graph.Node[4];
			// corners[0..3] are bNJ6, PNJ4, zNJC and eNJB. The closing border edges link
			// corners[s] to corners[s + 1] and corners[3] back to corners[0], so this is the
			// cyclic order around the box. For a single-node model all four are the same node.
			OrthogonalConstraintNetworkBuilder.ICornerNodes structure = S29H[node];
			corners[0] = structure.bNJ6();
			corners[1] = structure.PNJ4();
			corners[2] = structure.zNJC();
			corners[3] = structure.eNJB();

			// With no out-edges startEdge is null, so no port edges are made and only the
			// corner-to-corner border edges remain.
			zaldaNia.Layout.Graph.Edge startEdge = z29y(node);
			if (startEdge != null)
			{
				cursor = node.GetOutEdgeCursor(startEdge);
			}
			zaldaNia.Layout.Graph.Edge edge = startEdge;
			// Walks the four sides in order. For each side it chains border edges corner -> port
			// -> port -> next corner, consuming the edges that GetFirstDirectionIndex assigns to that side while the
			// cursor advances around the node.
			for (int side = 0; side < 4; side++)
			{
				bool more = startEdge != null;
				zaldaNia.Layout.Graph.Node previous = corners[side];
				int minLength = defaultMinimumLength;
				while (more)
				{
					if (originalRepresentation.GetFirstDirectionIndex(edge) == side)
					{
						zaldaNia.Layout.Graph.Node sourceNode = C29K[edge];
						zaldaNia.Layout.Graph.Node targetNode = S29b[edge];
						// Links the previous corner or port to this port. For nodes whose corners
						// are one node, the port is that same node, so CreateBorderEdges returns
						// null and no border is created.
						zaldaNia.Layout.Graph.Edge border = CreateBorderEdges(previous, sourceNode, side, boundaryLength, minLength);
						nodeEdges[node] = border;
						previous = C29K[edge];
						// Runs between the port nodes at both ends of the original edge, so it
						// spans the gap between the two boxes.
						zaldaNia.Layout.Graph.Edge structureEdge = structureGraph.CreateEdge(sourceNode, targetNode, null, zaldaNia.Layout.RelativePosition.After, null, zaldaNia.Layout.RelativePosition.After);
						if (flags[edge.Index])
						{
							structureRepresentation.MarkEdge(structureEdge);
						}
						structureRepresentation.SetShape(structureEdge, originalRepresentation.GetShape(edge));
						structureRepresentation.SetWeight(structureEdge, 1.0);
						// The copied first value is at least 1: when i2fk holds, 0 becomes 1 and 3
						// stays 3; otherwise it is 1.
						if (originalRepresentation.i2fk(edge))
						{
							structureRepresentation.SetFirstValue(structureEdge, Math.Max(originalRepresentation.GetFirstValue(edge), 1));
						}
						else
						{
							structureRepresentation.SetFirstValue(structureEdge, 1);
						}
						structureRepresentation.SetSecondValue(structureEdge, originalRepresentation.GetSecondValue(edge));
						structureRepresentation.SetThirdValue(structureEdge, originalRepresentation.GetThirdValue(edge));
						edgeMap[edge] = structureEdge;
						mXNt.QXNq<zaldaNia.Layout.Graph.Edge>(cursor);
						edge = cursor.Current;
						if (edge == startEdge)
						{
							more = false;
						}
					}
					else
					{
						more = false;
					}
				}
				// Closes the side so that its chain ends at the next corner, with corners[0]
				// following corners[3]. Example for side 1 with ports p and q: corners[1] to p to
				// q to corners[2].
				if (side == 3)
				{
					CreateBorderEdges(previous, corners[0], 3, boundaryLength, defaultMinimumLength);
				}
				else
				{
					CreateBorderEdges(previous, corners[side + 1], side, boundaryLength, defaultMinimumLength);
				}
			}
		}
		// Each original edge and its reverse form one pair. The index test handles a pair only
		// through the copy whose target index is lower, and an edge whose two ends have equal
		// indices is skipped.
		foreach (zaldaNia.Layout.Graph.Edge edge in originalGraph.Edges)
		{
			if (edge.Target.Index < edge.Source.Index)
			{
				zaldaNia.Layout.Graph.Edge reverse = originalRepresentation.GetReverseEdge(edge);
				structureRepresentation.SetReverseEdge(edgeMap[edge], edgeMap[reverse]);
			}
		}
		// Faces must be rebuilt from the new edges before AssignTurns walks them and before
		// GetFace is used for the outer face and R29v.
		structureRepresentation.UpdateFaces();
		AssignTurns();
		zaldaNia.Layout.Graph.Edge firstStructureEdge = edgeMap[firstEdge];
		// The face next to the first edge's structure edge is passed to SetOuterFace.
		structureRepresentation.SetOuterFace(structureRepresentation.GetFace(firstStructureEdge));
		R29v = new zaldaNia.Utils.YList<Face>();

		foreach (zaldaNia.Layout.Graph.Node node in originalGraph.Nodes)
		{
			if (v29j.xNSq(node))
			{
				zaldaNia.Layout.Graph.Edge border = nodeEdges[node];
				Face face = structureRepresentation.GetFace(border);
				R29v.Add(face);
			}
		}
		// Uses the corner pair bNJ6 and zNJC of each box.
		AddNodeSizeConstraints();
		// Edges between two IsBend nodes with no set minimum length may shrink to zero.
		foreach (zaldaNia.Layout.Graph.Edge structureEdge in structureGraph.Edges)
		{
			// Runs after the side walk raised first values to at least 1, so for unmarked
			// bend-to-bend edges it overrides that minimum.
			if (structureRepresentation.IsBend(structureEdge.Source) && structureRepresentation.IsBend(structureEdge.Target) && !structureRepresentation.IsEdgeMarked(structureEdge))
			{
				structureRepresentation.SetFirstValue(structureEdge, 0);
			}
		}
		// Every original edge starts with a shift of 0, so edges that DistributePorts never
		// reaches keep their exact grid position in E29R; this includes every edge when
		// AddPortOrderConstraints is chosen.
		p29a = originalGraph.CreateEdgeDataMap<double>();

		foreach (zaldaNia.Layout.Graph.Edge edge in originalGraph.Edges)
		{
			p29a[edge] = 0.0;
		}
		// M29X runs before edgeMap is disposed, since SideSlots.ApplyGroupDistances maps slot
		// edges to structure edges through it. C29K, S29b, S29H and p29a stay alive for E29R.
		M29X(edgeMap);
		originalGraph.DisposeDataMap<zaldaNia.Layout.Graph.Edge>(edgeMap);
		originalGraph.DisposeDataMap<zaldaNia.Layout.Graph.Edge>(nodeEdges);
	}

	/// <summary>
	/// TransformConstraint moves each constraint's ends from original nodes onto corner nodes
	/// before it is added to target.
	/// </summary>
	private void CopyConstraints(OrthogonalRepresentation source, OrthogonalRepresentation target)
	{
		foreach (CompactionConstraint constraint in source.Items())
		{
			target.AddItem(TransformConstraint(constraint));
		}
	}

	/// <summary>
	/// Keeps distance, kind and direction and replaces both original nodes with corners chosen by
	/// direction. Down runs from the source's eNJB to the target's bNJ6, Up from bNJ6 to eNJB,
	/// Right from PNJ4 to bNJ6, and every other direction from bNJ6 to PNJ4. For single-node models
	/// all corners are the same node.
	/// </summary>
	private CompactionConstraint TransformConstraint(CompactionConstraint constraint)
	{
		zaldaNia.Layout.Graph.Node source = constraint.O2kN();
		zaldaNia.Layout.Graph.Node target = constraint.V2km();
		CompactionConstraint result;
		OrthogonalConstraintNetworkBuilder.ICornerNodes sourceCorners = S29H[source];
		OrthogonalConstraintNetworkBuilder.ICornerNodes targetCorners = S29H[target];
		OrthogonalDirection direction = constraint.GetDirection();
		if (direction == OrthogonalDirection.Down)
		{
			result = new CompactionConstraint(sourceCorners.eNJB(), targetCorners.bNJ6(), constraint.Distance, constraint.GetKind(), direction);
		}
		else if (direction == OrthogonalDirection.Up)
		{
			result = new CompactionConstraint(sourceCorners.bNJ6(), targetCorners.eNJB(), constraint.Distance, constraint.GetKind(), direction);
		}
		else if (direction == OrthogonalDirection.Right)
		{
			result = new CompactionConstraint(sourceCorners.PNJ4(), targetCorners.bNJ6(), constraint.Distance, constraint.GetKind(), direction);
		}
		else
		{
			result = new CompactionConstraint(sourceCorners.bNJ6(), targetCorners.PNJ4(), constraint.Distance, constraint.GetKind(), direction);
		}
		return result;
	}

	/// <summary>
	/// When v29j.ANSf() holds, ports get distances to the box corners and sub-grid shifts;
	/// otherwise only their order along each side is fixed, one unit apart, and p29a stays 0.
	/// </summary>
	protected void M29X(zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, zaldaNia.Layout.Graph.Edge> edgeMap)
	{
		if (v29j.ANSf())
		{
			AddPortDistributionConstraints(edgeMap);
		}
		else
		{
			AddPortOrderConstraints();
		}
	}

	/// <summary>
	/// A non-box node gets one structure node that carries the original's crossing, bend and
	/// original flags and is wrapped in c56S. A box node gets four special nodes stored in X56x
	/// through c568, T56r, V56O and i56P, which bNJ6, PNJ4, zNJC and eNJB later return.
	/// </summary>
	private void CreateStructureNodes()
	{
		foreach (zaldaNia.Layout.Graph.Node node in originalGraph.Nodes)
		{
			if (!v29j.xNSq(node))
			{
				zaldaNia.Layout.Graph.Node structureNode = structureGraph.CreateNode();
				if (originalRepresentation.IsCrossing(node))
				{
					structureRepresentation.SetOriginal(structureNode);
				}
				if (originalRepresentation.IsBend(node))
				{
					structureRepresentation.SetBend(structureNode);
				}
				if (originalRepresentation.IsOriginal(node))
				{
					structureRepresentation.SetOriginal(structureNode);
				}
				S29H[node] = new OrthogonalConstraintNetworkBuilder.c56S(structureNode);

			}
			else
			{
				OrthogonalConstraintNetworkBuilder.X56x corners = new OrthogonalConstraintNetworkBuilder.X56x();
				zaldaNia.Layout.Graph.Node firstCorner = structureGraph.CreateNode();
				structureRepresentation.SetSpecialNode(firstCorner);
				corners.c568(firstCorner);
				zaldaNia.Layout.Graph.Node secondCorner = structureGraph.CreateNode();
				structureRepresentation.SetSpecialNode(secondCorner);
				corners.T56r(secondCorner);
				zaldaNia.Layout.Graph.Node thirdCorner = structureGraph.CreateNode();
				structureRepresentation.SetSpecialNode(thirdCorner);
				corners.V56O(thirdCorner);
				zaldaNia.Layout.Graph.Node fourthCorner = structureGraph.CreateNode();
				structureRepresentation.SetSpecialNode(fourthCorner);
				corners.i56P(fourthCorner);
				S29H[node] = corners;
			}
		}
	}

	/// <summary>
	/// Returns the edge from which the node's sides are walked, or null when there are no
	/// out-edges. When several sides are used, it is the first edge on the lowest side after a run
	/// of other sides, so that side is walked from its start. When exactly one side is used, it is
	/// the first edge for which GetAngle gives 4.
	/// </summary>
	protected zaldaNia.Layout.Graph.Edge z29y(zaldaNia.Layout.Graph.Node node)
	{
		short[] usedSides = new short[4];
		int minSide = 4;
		if (node.OutDegree == 0)
		{
			return null;
		}
		bool searching;
		zaldaNia.Layout.Graph.Edge edge = null;

		foreach (zaldaNia.Layout.Graph.Edge outEdge in node.OutEdges)
		{
			edge = outEdge;
			int side = originalRepresentation.GetFirstDirectionIndex(edge);
			usedSides[side] = 1;
			if (side < minSide)
			{
				minSide = side;
			}
		}
		if (usedSides[0] + usedSides[1] + usedSides[2] + usedSides[3] != 1)
		{
			// Example for out-edge sides 1, 1, 2, 0, 1 in cursor order: minSide is 0. The first
			// loop stops at the first edge because it is not on side 0, and the second loop then
			// returns the fourth edge.
			zaldaNia.Utils.ICursor<zaldaNia.Layout.Graph.Edge> cursor = node.GetOutEdgeCursor(null);
			searching = true;
			while (searching)
			{
				edge = cursor.Current;
				if (originalRepresentation.GetFirstDirectionIndex(edge) != minSide)
				{
					searching = false;
				}
				mXNt.QXNq<zaldaNia.Layout.Graph.Edge>(cursor);
			}
			searching = true;
			while (searching)
			{
				edge = cursor.Current;
				if (originalRepresentation.GetFirstDirectionIndex(edge) == minSide)
				{
					searching = false;
				}
				mXNt.QXNq<zaldaNia.Layout.Graph.Edge>(cursor);
			}
			return edge;
		}
		searching = true;
		zaldaNia.Utils.ICursor<zaldaNia.Layout.Graph.Edge> allEdges = node.GetOutEdgeCursor(null);
		while (searching)
		{
			edge = allEdges.Current;
			if (originalRepresentation.GetAngle(edge) == 4)
			{
				searching = false;
			}
			mXNt.QXNq<zaldaNia.Layout.Graph.Edge>(allEdges);
		}
		return edge;
	}

	/// <summary>
	/// Creates two opposite border edges between from and to, one shaped by the side index turned
	/// clockwise and the other by it turned counter-clockwise. Both get weight length and first
	/// value minLength and are linked as reverses. Returns the edge from to to from, or null
	/// without creating anything when both ends are the same node.
	/// </summary>
	private zaldaNia.Layout.Graph.Edge CreateBorderEdges(zaldaNia.Layout.Graph.Node from, zaldaNia.Layout.Graph.Node to, int side, double length, int minLength)
	{
		if (from.Equals(to))
		{
			return null;
		}
		OrthogonalDirection forward = OrthogonalDirection.FromIndex(side).TurnClockwise();
		OrthogonalDirection backward = OrthogonalDirection.FromIndex(side).TurnCounterClockwise();
		zaldaNia.Layout.Graph.Edge forwardEdge = structureGraph.CreateEdge(from, to, null, zaldaNia.Layout.RelativePosition.After, null, zaldaNia.Layout.RelativePosition.After);
		structureRepresentation.SetShape(forwardEdge, forward.ToString());
		structureRepresentation.SetWeight(forwardEdge, length);
		structureRepresentation.SetFirstValue(forwardEdge, minLength);
		// When to already has out-edges, the backward edge is inserted before the edge reached
		// after one Next call; otherwise it is appended to to's out-edges.
		zaldaNia.Utils.ICursor<zaldaNia.Layout.Graph.Edge> cursor = to.GetOutEdgeCursor(null);
		zaldaNia.Layout.Graph.Edge backwardEdge;
		if (!cursor.Ok)
		{
			backwardEdge = structureGraph.CreateEdge(to, from, null, zaldaNia.Layout.RelativePosition.After, null, zaldaNia.Layout.RelativePosition.After);
		}
		else
		{
			cursor.Next();
			zaldaNia.Layout.Graph.Edge reference = cursor.Current;
			backwardEdge = structureGraph.CreateEdge(to, from, reference, zaldaNia.Layout.RelativePosition.Before, null, zaldaNia.Layout.RelativePosition.After);

		}
		structureRepresentation.SetShape(backwardEdge, backward.ToString());
		structureRepresentation.SetWeight(backwardEdge, length);
		structureRepresentation.SetFirstValue(backwardEdge, minLength);
		structureRepresentation.SetReverseEdge(forwardEdge, backwardEdge);
		return backwardEdge;
	}

	/// <summary>
	/// Must run after CreateStructureNodes, since CreatePortNode reads S29H.
	/// </summary>
	private void AssignEdgeEndNodes()
	{
		foreach (zaldaNia.Layout.Graph.Node node in originalGraph.Nodes)
		{
			// Port nodes are created in the same order that b292 later walks. CountEdgesPerSide supplies the
			// per-side counts, and GetCyclicNextOutEdge moves to the next edge.
			int[] sideCounts = originalRepresentation.CountEdgesPerSide(node);
			// Starting from z29y matches the start edge of b292's side walk, so ports are made
			// side by side in the same order that the walk later links them.
			zaldaNia.Layout.Graph.Edge edge = z29y(node);
			for (int side = 0; side < 4; side++)
			{
				for (int index = 0; index < sideCounts[side]; index++)
				{
					zaldaNia.Layout.Graph.Node endNode = CreatePortNode(edge);
					C29K[edge] = endNode;
					edge = originalRepresentation.GetPlanarInformation().GetCyclicNextOutEdge(edge);
				}
			}
		}
		// An edge's target-end node is the port that its reverse got at the other node: for u to v
		// and v to u, S29b of u to v is C29K of v to u. Each pair is visited twice and writes the
		// same values both times.
		foreach (zaldaNia.Layout.Graph.Edge edge in originalGraph.Edges)
		{
			zaldaNia.Layout.Graph.Edge reverse = originalRepresentation.GetReverseEdge(edge);
			S29b[edge] = C29K[reverse];
			S29b[reverse] = C29K[edge];
		}
	}

	/// <summary>
	/// For a node that uses a single structure node, every edge shares that node as its port; for a
	/// box node, each edge gets a fresh node marked with SetCrossing.
	/// </summary>
	private zaldaNia.Layout.Graph.Node CreatePortNode(zaldaNia.Layout.Graph.Edge edge)
	{
		zaldaNia.Layout.Graph.Node portNode;
		if (!v29j.xNSq(edge.Source))
		{
			portNode = S29H[edge.Source].bNJ6();
		}
		else
		{
			portNode = structureGraph.CreateNode();
			structureRepresentation.SetCrossing(portNode);
		}
		return portNode;
	}

	/// <summary>
	/// Each box gets two constraints between bNJ6 and zNJC: distance bNSk(node) in direction Right
	/// and zNSh(node) in direction Down, with weight 0 when YNSV holds and 1 otherwise. The same
	/// bNSk and zNSh values serve as side lengths in AddPortDistributionConstraints.
	/// </summary>
	private void AddNodeSizeConstraints()
	{
		foreach (zaldaNia.Layout.Graph.Node node in originalGraph.Nodes)
		{
			if (v29j.xNSq(node))
			{
				OrthogonalConstraintNetworkBuilder.ICornerNodes corners = S29H[node];
				zaldaNia.Layout.Graph.Node firstCorner = corners.bNJ6();
				zaldaNia.Layout.Graph.Node thirdCorner = corners.zNJC();
				int weight = !v29j.YNSV(node) ? 1 : 0;
				CompactionConstraint firstConstraint = new CompactionConstraint(firstCorner, thirdCorner, v29j.bNSk(node), weight, OrthogonalDirection.Right);
				structureRepresentation.AddItem(firstConstraint);
				CompactionConstraint secondConstraint = new CompactionConstraint(firstCorner, thirdCorner, v29j.zNSh(node), weight, OrthogonalDirection.Down);
				structureRepresentation.AddItem(secondConstraint);
			}
		}
	}

	/// <summary>
	/// Assigns each face edge its turn relative to the previous edge. The value is the difference
	/// of the two direction codes passed through OrthogonalDirection.FromIndex.
	/// </summary>
	private void AssignTurns()
	{
		foreach (Face face in structureRepresentation.Faces())
		{
			zaldaNia.Utils.ICursor<zaldaNia.Layout.Graph.Edge> cursor = face.GetEdges().GetCursor();
			zaldaNia.Layout.Graph.Edge previous = cursor.Current;
			// The walk begins at the second edge with the first edge as its predecessor. The first
			// edge gets its turn in the final step, with the last edge as predecessor, before the
			// cursor reaches start again.
			cursor.Next();
			zaldaNia.Layout.Graph.Edge start = cursor.Current;
			do
			{
				zaldaNia.Layout.Graph.Edge current = cursor.Current;
				int previousDirection = structureRepresentation.GetFirstDirection(previous).Opposite().GetIndex();
				int currentDirection = structureRepresentation.GetFirstDirectionIndex(current);
				structureRepresentation.SetAngle(current, OrthogonalDirection.FromIndex(currentDirection - previousDirection).GetIndex());
				previous = current;
				mXNt.QXNq<zaldaNia.Layout.Graph.Edge>(cursor);
			} while (cursor.Current != start);
		}
	}

	private void AddPortOrderConstraints()
	{
		foreach (zaldaNia.Layout.Graph.Node node in originalGraph.Nodes)
		{
			if (v29j.xNSq(node))
			{
				int[][] sideCounts = originalRepresentation.GetSideEdgeCounts(node);
				for (int side = 0; side < 4; side++)
				{
					OrthogonalDirection direction = OrthogonalDirection.FromIndex(side);
					int[] counts = sideCounts[side];
					// Sides with no counted edges are skipped, so W29u never runs for an empty
					// side.
					if ((counts[0] + counts[1] + counts[2]) != 0)
					{
						zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> before = new zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge>();
						zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> after = new zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge>();

						zaldaNia.Layout.Graph.Edge central = W29u(node, direction, before, after, counts);
						zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> ordered = new zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge>();
						ordered.AddAll(before.GetCursor());
						if (central != null)
						{
							ordered.Add(central);
						}
						ordered.AddAll(after.GetCursor());
						// Orders port nodes one unit apart along the side's axis: before, then
						// central (if any), then after.
						char orientation = direction.IsVertical() ? '>' : '_';
						zaldaNia.Layout.Graph.Edge current = null;
						// Example with ordered a, b, c: constraints link C29K[a] to C29K[b] and
						// C29K[b] to C29K[c], each with distance 1 and weight 1; a side with one
						// edge gets no constraint.
						foreach (zaldaNia.Layout.Graph.Edge edge in ordered)
						{
							zaldaNia.Layout.Graph.Edge previous = current;
							current = edge;
							if (previous != null)
							{
								zaldaNia.Layout.Graph.Node previousNode = C29K[previous];
								zaldaNia.Layout.Graph.Node currentNode = C29K[current];
								CompactionConstraint constraint = new CompactionConstraint(previousNode, currentNode, 1, 1, OrthogonalDirection.FromCharacter(orientation));
								structureRepresentation.AddItem(constraint);
							}
						}
					}
				}
			}
		}
	}

	private void AddPortDistributionConstraints(zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, zaldaNia.Layout.Graph.Edge> edgeMap)
	{
		// Either map may be absent. Label placement is applied only for the scaled grid model.
		zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, EQJ> nodeData = originalRepresentation.GetGraph().Context.GetItemData<EQJ>(StubEdgeLabelHandler.z2VE);
		zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, MinDistAroundNodes.SideDistances> insets = originalRepresentation.GetGraph().Context.GetItemData<MinDistAroundNodes.SideDistances>(MinDistAroundNodes.s2bj);
		// Label placement needs both the ScaledGridDescriptor model and the EQJ map; otherwise the
		// central edge is centred between the offsets.
		bool useLabelPlacement = v29j is ScaledGridDescriptor && nodeData != null;
		foreach (zaldaNia.Layout.Graph.Node node in originalGraph.Nodes)
		{
			if (v29j.xNSq(node))
			{
				OrthogonalConstraintNetworkBuilder.ICornerNodes corners = S29H[node];
				int[][] sideCounts = originalRepresentation.GetSideEdgeCounts(node);
				for (int side = 0; side < 4; side++)
				{
					OrthogonalDirection direction = OrthogonalDirection.FromIndex(side);
					int[] counts = sideCounts[side];
					if ((counts[0] + counts[1] + counts[2]) != 0)
					{
						zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> before = new zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge>();
						zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> after = new zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge>();
						zaldaNia.Layout.Graph.Edge central = W29u(node, direction, before, after, counts);
						// after is reversed so that it runs from the far corner toward the middle,
						// matching DistributePorts with forward false, whose first level is the
						// outermost one.
						after.Reverse();
						int sideLength = 0;
						int extent = 0;
						if (direction.IsVertical())
						{
							extent = v29j.qNS0(node);
							sideLength = v29j.bNSk(node);
						}
						if (direction.IsHorizontal())
						{
							extent = v29j.oNSI(node);
							sideLength = v29j.zNSh(node);
						}
						// scale is the number of sub-grid units per grid step, and scaledExtent
						// rounds extent up to whole grid steps: extent 3 with scale 2 gives 2.
						int scale = (int)v29j.dNSp();
						int scaledExtent = (int)(Math.Ceiling((extent * 1.0) / scale));
						int lowerExtent = extent;
						int upperExtent = extent;
						int lowerOffset = scaledExtent;
						int upperOffset = scaledExtent;
						int freeSpace;
						OrthogonalConstraintNetworkBuilder.SideSlots slots;
						// Only crossing nodes with an inset entry widen their extents. Example:
						// g29U 10 and scale 2 give unit 5, so a Left inset of 12 adds floor(12 /
						// 5) = 2; lowerExtent 3 becomes 5, and lowerOffset becomes ceil(5 / 2) =
						// 3.
						if (insets != null && originalRepresentation.IsCrossing(node))
						{
							MinDistAroundNodes.SideDistances inset = insets[node];
							if (inset != null)
							{
								double unit = (g29U * 1.0) / scale;
								if (direction.IsVertical())
								{
									lowerExtent += (int) Math.Floor(inset.Left() / unit);
									upperExtent += (int) Math.Floor(inset.Right() / unit);
								}
								else if (direction.IsHorizontal())
								{
									lowerExtent += (int) Math.Floor(inset.Top() / unit);
									upperExtent += (int) Math.Floor(inset.Bottom() / unit);
								}
							}
							lowerOffset = (int)(Math.Ceiling((lowerExtent * 1.0) / scale));
							upperOffset = (int)(Math.Ceiling((upperExtent * 1.0) / scale));
						}
						// Half of what remains of the side after both offsets, rounded down:
						// sideLength 10 with offsets 2 and 2 gives 3 free steps on each side of
						// the middle.
						freeSpace = (int)(Math.Floor((sideLength - lowerOffset - upperOffset) * 0.5));
						// SideSlots reads before and after in their final order, so it is built
						// after after.Reverse.
						slots = new OrthogonalConstraintNetworkBuilder.SideSlots(before, central, after, groupingData, originalRepresentation.GetPlanarInformation());
						// Both DistributePorts calls pass lowerOffset and the summed extents, so
						// positions count from the side's first corner. With offset 2 and
						// freeSpace 3, before lands on 2, 3, 4, 5 and after on 8, 7, 6, 5.
						DistributePorts(before, corners, sideLength, freeSpace, scale, upperExtent + lowerExtent, lowerOffset, true, alignCentralEdge && central == null, slots.FirstSlots());
						if (central != null)
						{
							if (useLabelPlacement && nodeData[node] != null)
							{
								zaldaNia.Layout.EdgeLabelPreferredPlacement placement = nodeData[node].pQF;
								OrthogonalDirection centralDirection = originalRepresentation.IsInsertedEdge(central) ? direction.Opposite() : direction;
								bool reversed = centralDirection == OrthogonalDirection.Up || centralDirection == OrthogonalDirection.Right;
								// Both distances start at freeSpace + scaledExtent, for example 3
								// + 2 = 5. When neither left-of-edge nor on-edge placement is
								// allowed, one distance doubles to 10 and the other drops to 0,
								// pushing the edge against one corner; reversed, true for Up or
								// Right, picks which corner. Allowing left but not on-edge mirrors
								// that choice.
								int lowerDistance = freeSpace + scaledExtent;
								int upperDistance = freeSpace + scaledExtent;
								if (!placement.AllowsLeftOfEdge() && !placement.AllowsOnEdge())
								{
									lowerDistance = reversed ? 0 : 2 * lowerDistance;
									upperDistance = reversed ? 2 * upperDistance : 0;
								}
								else if (placement.AllowsLeftOfEdge() && !placement.AllowsOnEdge())
								{
									lowerDistance = reversed ? 2 * lowerDistance : 0;
									upperDistance = reversed ? 0 : 2 * upperDistance;
								}
								AddPortPositionConstraints(central, corners, lowerDistance, upperDistance);
							}
							else
							{
								// Without label data the central edge sits freeSpace + offset from
								// each corner: 3 + 2 = 5 from both ends of a side of length 10.
								AddPortPositionConstraints(central, corners, freeSpace + lowerOffset, freeSpace + upperOffset);
							}
						}
						DistributePorts(after, corners, sideLength, freeSpace, scale, upperExtent + lowerExtent, lowerOffset, false, alignCentralEdge && central == null, slots.SecondSlots());
						// Runs after both DistributePorts calls because they write the slot
						// positions it reads.
						slots.ApplyGroupDistances(node, g29U, structureRepresentation, edgeMap);
					}
				}
			}
		}
	}

	/// <summary>
	/// Spreads the edges over freeSpace + 1 grid levels between the offset and the middle of the
	/// side. Edges on one level share a grid position and are told apart only by the sub-grid shift
	/// stored in p29a. With slots, placeholders take a place and a shift but no edge, and every
	/// slot records its position in coordinate units.
	/// </summary>
	private void DistributePorts(zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> edges, OrthogonalConstraintNetworkBuilder.ICornerNodes corners, int sideLength, int freeSpace, int scale, int extentSum, int offset, bool forward, bool shifted, OrthogonalConstraintNetworkBuilder.Slot[] slots)
	{
		// Slot arrays include placeholders, so count can exceed edges.Count.
		int count = slots == null || slots.Length == 0 ? edges.Count : slots.Length;
		if (count == 0)
		{
			return;
		}
		int sign = forward ? 1 : -1;
		int[] levelCounts = new int[freeSpace + 1];
		double spacing = 1.0;
		zaldaNia.Utils.ICursor<zaldaNia.Layout.Graph.Edge> cursor;
		int basePosition, slotIndex;
		if (freeSpace > 0)
		{
			// Example: count 5 and freeSpace 3 give perLevel 2 and surplus 1; the levels start as
			// 1, 2, 2, 1, and the surplus is taken from the front, giving 0, 2, 2, 1. With scale
			// 2, spacing is 2 / 2 = 1.
			int perLevel = (int)(Math.Ceiling((count * 1d) / freeSpace));
			int surplus = perLevel * freeSpace - count;

			levelCounts[0] = (int)Math.Ceiling(perLevel * 0.5);
			levelCounts[freeSpace] = (int)Math.Floor(perLevel * 0.5);
			for (int index = 1; index < freeSpace; index++)
			{
				levelCounts[index] = perLevel;
			}
			for (int index = 0; index < surplus; index++)
			{
				levelCounts[index]--;
			}
			spacing = (scale * 1.0) / perLevel;
		}
		else
		{
			// With no free space every edge goes on one level and is separated by shift alone:
			// sideLength 4, scale 2, extentSum 2 and count 3 give (8 - 2) / 6 = 1. A side of
			// length 0 gives spacing 0.
			levelCounts[0] = count;
			if (sideLength == 0)
			{
				spacing = 0;
			}
			else
			{
				spacing = ((sideLength * scale) - extentSum) / (count * 2.0);
			}
		}
		cursor = edges.GetCursor();
		basePosition = offset + freeSpace;
		slotIndex = 0;
		for (int level = 0; level < levelCounts.Length; level++)
		{
			double shift = 0;
			if (level > 0)
			{
				// Level 0 starts its shifts at 0, middle levels start at minus half their count
				// rounded up times spacing, and the last level starts at minus its whole count
				// times spacing. With spacing 1, a middle level of 2 gets -1 and 0, and a last
				// level of 1 gets -1.
				shift = -(int)(Math.Ceiling((levelCounts[level] - 1) / 2.0)) * spacing;
			}
			if (level == levelCounts.Length - 1)
			{
				shift = -levelCounts[level] * spacing;
			}
			if (shifted)
			{
				shift += spacing * 0.5;
			}
			// Going forward, level 0 sits at offset and the last level at offset + freeSpace;
			// going backward, the levels run from offset + 2 * freeSpace down to the same middle.
			int position = basePosition - sign * (freeSpace - level);
			for (int entry = 0; entry < levelCounts[level]; entry++)
			{
				if (slots == null || !slots[slotIndex].IsPlaceholder())
				{
					zaldaNia.Layout.Graph.Edge edge = cursor.Current;
					// The port gets distance position from the side's first corner and sideLength
					// - position to the second, for example 2 and 8 on a side of 10.
					AddPortPositionConstraints(edge, corners, position, sideLength - position);
					cursor.Next();
					// The shift is signed by direction and also written to the reverse, so E29R
					// shifts both ends of the edge by the same amount.
					p29a[edge] = sign * shift;
					p29a[originalRepresentation.GetReverseEdge(edge)] = sign * shift;
				}
				if (slots != null)
				{
					// Converts to coordinates: gridShift scales sub-grid units by g29U / dNSp, and
					// levelShift is the level's grid distance from the middle. Example: g29U 10,
					// dNSp 2, forward, freeSpace 3, level 1 and shift -1 give -5 and -20, so the
					// slot stores -25.
					double gridShift = sign * shift * g29U / v29j.dNSp();
					double levelShift = -sign * (freeSpace - level) * g29U;
					slots[slotIndex].SetPosition(levelShift + gridShift);
				}
				shift += spacing;
				slotIndex++;
			}
		}
	}

	/// <summary>
	/// Places the port node C29K[edge] between the two corners that bound the side its first
	/// direction leaves from. It sits lowerDistance from the first corner and upperDistance from
	/// the second. Left uses bNJ6 and eNJB and Right uses PNJ4 and zNJC, both in direction Down; Up
	/// uses bNJ6 and PNJ4 and Down uses eNJB and zNJC, both in direction Right.
	/// </summary>
	private void AddPortPositionConstraints(zaldaNia.Layout.Graph.Edge edge, OrthogonalConstraintNetworkBuilder.ICornerNodes corners, int lowerDistance, int upperDistance)
	{
		CompactionConstraint first = null;
		CompactionConstraint second = null;
		zaldaNia.Layout.Graph.Node portNode = C29K[edge];
		OrthogonalDirection direction = originalRepresentation.GetFirstDirection(edge);
		if (direction.IsSameAs(OrthogonalDirection.Left))
		{
			first = new CompactionConstraint(corners.bNJ6(), portNode, lowerDistance, 1, OrthogonalDirection.Down);
			second = new CompactionConstraint(portNode, corners.eNJB(), upperDistance, 1, OrthogonalDirection.Down);
		}
		if (direction.IsSameAs(OrthogonalDirection.Right))
		{
			first = new CompactionConstraint(corners.PNJ4(), portNode, lowerDistance, 1, OrthogonalDirection.Down);
			second = new CompactionConstraint(portNode, corners.zNJC(), upperDistance, 1, OrthogonalDirection.Down);
		}
		if (direction.IsSameAs(OrthogonalDirection.Up))
		{
			first = new CompactionConstraint(corners.bNJ6(), portNode, lowerDistance, 1, OrthogonalDirection.Right);
			second = new CompactionConstraint(portNode, corners.PNJ4(), upperDistance, 1, OrthogonalDirection.Right);
		}
		if (direction.IsSameAs(OrthogonalDirection.Down))
		{
			first = new CompactionConstraint(corners.eNJB(), portNode, lowerDistance, 1, OrthogonalDirection.Right);
			second = new CompactionConstraint(portNode, corners.zNJC(), upperDistance, 1, OrthogonalDirection.Right);
		}
		structureRepresentation.AddItem(first);
		structureRepresentation.AddItem(second);
	}

	/// <summary>
	/// Splits a side's edges, met in cursor order from z29y, by counts: the first counts[2] go to
	/// lower, the next one is central when counts[1] is 1, and the rest go to upper. Example with
	/// counts[2] = 1, counts[1] = 1 and a total of 4: one lower, one central and two upper.
	/// </summary>
	protected zaldaNia.Layout.Graph.Edge W29u(zaldaNia.Layout.Graph.Node node, OrthogonalDirection direction, zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> before, zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> after, int[] counts)
	{
		before.Clear();
		after.Clear();
		zaldaNia.Layout.Graph.Edge central = null;
		zaldaNia.Utils.ICursor<zaldaNia.Layout.Graph.Edge> cursor = node.GetOutEdgeCursor(z29y(node));
		int found = 0;
		int total = counts[0] + counts[1] + counts[2];
		if (total == 0)
		{
			return null;
		}
		zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> lower = new zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge>();
		zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> upper = new zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge>();
		while (found < total)
		{
			zaldaNia.Layout.Graph.Edge edge = cursor.Current;
			if (originalRepresentation.GetFirstDirection(edge).IsSameAs(direction))
			{
				if (found < counts[2])
				{
					lower.Add(edge);
				}
				else if (found == counts[2] && counts[1] == 1)
				{
					central = edge;
				}
				else
				{
					upper.Add(edge);
				}
				found++;
			}
			mXNt.QXNq<zaldaNia.Layout.Graph.Edge>(cursor);
		}
		// Aligned mode picks the middle edge again. A single edge becomes central. With five edges
		// the third is central and two fall on each side; with four, the third goes to upper and
		// central stays null.
		if (alignCentralEdge && central == null)
		{
			if (total == 1)
			{
				central = lower.tRP == 0 ? upper.First : lower.First;
				lower.Clear();
				upper.Clear();
			}
			else
			{
				zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> all = new zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge>();
				all.Splice(lower);
				all.Splice(upper);
				central = all[all.Count / 2];
				zaldaNia.Utils.ListCell<zaldaNia.Layout.Graph.Edge> cell = all.FirstCell;
				for (; cell != null && cell.Info != central; cell = cell.Next)
				{
					lower.Add(cell.Info);
				}
				if (total % 2 == 0)
				{
					upper.Add(cell.Info);
					central = null;
				}
				cell = cell.Next;
				for (; cell != null; cell = cell.Next)
				{
					upper.Add(cell.Info);
				}
			}
		}
		if (direction.IsSameAs(OrthogonalDirection.Left) || direction.IsSameAs(OrthogonalDirection.Down))
		{
			lower.Reverse();
			upper.Reverse();
			before.AddAll(upper.GetCursor());
			after.AddAll(lower.GetCursor());
		}
		else
		{
			before.AddAll(lower.GetCursor());
			after.AddAll(upper.GetCursor());
		}
		// Without aligned mode a missing central edge is taken from the longer list: before's last
		// edge when before is longer, otherwise after's first edge. Because total is positive,
		// after cannot be empty in that case, so W29u returns null only in aligned mode with an
		// even total.
		if (!alignCentralEdge && central == null)
		{
			if (before.Count > after.Count)
			{
				central = before.Last;
				before.RemoveCell(before.LastCell);
			}
			else
			{
				central = after.First;
				after.RemoveCell(after.FirstCell);
			}
		}
		return central;
	}

	/// <summary>
	/// Must follow b292 and runs once, since it reads, then disposes, S29H, p29a, C29K and S29b and
	/// disposes v29j. coordinates is keyed by structure nodes and holds grid units.
	/// </summary>
	public void E29R(zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, zaldaNia.Geometry.PointD> coordinates, zaldaNia.Layout.Graph.LayoutGraph graph)
	{
		double scaleX = g29U;
		double scaleY = g29U;

		foreach (zaldaNia.Layout.Graph.Node node in originalGraph.Nodes)
		{
			OrthogonalConstraintNetworkBuilder.ICornerNodes corners = S29H[node];
			zaldaNia.Geometry.PointD firstCorner = coordinates[corners.bNJ6()];
			zaldaNia.Geometry.PointD thirdCorner = coordinates[corners.zNJC()];
			// Example: corners at (2, 3) and (5, 4) with g29U 10 give a width of 30 and a height
			// of 10; single-node models have equal corners and get 0.
			double width = (thirdCorner.X - firstCorner.X) * scaleX;
			double height = (thirdCorner.Y - firstCorner.Y) * scaleY;
			if (!originalRepresentation.IsCrossing(node))
			{
				// Only nodes for which IsCrossing is false get a size of 0 here. When i29T is set, the
				// next step overwrites this size with the corner box plus half a grid cell.
				node.Layout.SetSize(0.0, 0.0);
			}

			if (i29T)
			{
				node.Layout.SetSize(width + scaleX / 2.0, height + scaleY / 2.0);
			}
			double nodeWidth = node.Layout.Width;
			double nodeHeight = node.Layout.Height;
			// Centres the node on its corner box: with box width 30 and node width 35, x = 20 +
			// (30 - 35) / 2 = 17.5.
			double x = firstCorner.X * scaleX + (width - nodeWidth) / 2.0;
			double y = firstCorner.Y * scaleY + (height - nodeHeight) / 2.0;
			node.Layout.SetLocation(x, y);
		}

		// Runs after nodes are placed, because it compares node positions, and before the edge
		// loop, because it writes p29a, C29K and S29b for the edges it splits.
		if (u29x())
		{
			FixCoincidentEdges();
		}

		foreach (zaldaNia.Layout.Graph.Edge edge in originalGraph.Edges)
		{
			zaldaNia.Layout.Graph.Node source = edge.Source;
			zaldaNia.Layout.Graph.Node target = edge.Target;
			double offsetX = 0.0;
			double offsetY = 0.0;
			// Example: p29a -1 with g29U 10 and dNSp 2 gives an offset of -5 along the side.
			if (originalRepresentation.GetFirstDirection(edge).IsVertical())
			{
				// The sub-grid shift runs along the side: along X when IsVertical holds for the edge
				// direction, and along Y otherwise.
				offsetX = p29a[edge] * g29U / v29j.dNSp();
			}
			else
			{
				offsetY = p29a[edge] * g29U / v29j.dNSp();
			}
			zaldaNia.Geometry.PointD sourceGrid = coordinates[C29K[edge]];
			zaldaNia.Geometry.PointD sourcePoint = new zaldaNia.Geometry.PointD(sourceGrid.X * scaleX + offsetX, sourceGrid.Y * scaleY + offsetY);
			zaldaNia.Geometry.PointD targetGrid = coordinates[S29b[edge]];
			zaldaNia.Geometry.PointD targetPoint = new zaldaNia.Geometry.PointD(targetGrid.X * scaleX + offsetX, targetGrid.Y * scaleY + offsetY);

			// Without i29T, the coordinate along the edge's direction is replaced by the matching
			// node border: an edge leaving Right starts at source X + width and ends at target X.
			if (!i29T)
			{
				if (originalRepresentation.GetFirstDirection(edge).IsSameAs(OrthogonalDirection.Left))
				{
					sourcePoint = new zaldaNia.Geometry.PointD(source.Layout.X, sourcePoint.Y);
					targetPoint = new zaldaNia.Geometry.PointD(target.Layout.X + target.Layout.Width, targetPoint.Y);
				}
				if (originalRepresentation.GetFirstDirection(edge).IsSameAs(OrthogonalDirection.Right))
				{
					sourcePoint = new zaldaNia.Geometry.PointD(source.Layout.X + source.Layout.Width, sourcePoint.Y);
					targetPoint = new zaldaNia.Geometry.PointD(target.Layout.X, targetPoint.Y);
				}
				if (originalRepresentation.GetFirstDirection(edge).IsSameAs(OrthogonalDirection.Up))
				{
					sourcePoint = new zaldaNia.Geometry.PointD(sourcePoint.X, source.Layout.Y);
					targetPoint = new zaldaNia.Geometry.PointD(targetPoint.X, target.Layout.Y + target.Layout.Height);
				}
				if (originalRepresentation.GetFirstDirection(edge).IsSameAs(OrthogonalDirection.Down))
				{
					sourcePoint = new zaldaNia.Geometry.PointD(sourcePoint.X, source.Layout.Y + source.Layout.Height);
					targetPoint = new zaldaNia.Geometry.PointD(targetPoint.X, target.Layout.Y);
				}
			}
			// Nodes for which IsCrossing holds keep their position and get port locations. For other
			// nodes the node itself is placed at the point through VX1L.
			if (originalRepresentation.IsCrossing(source))
			{
				edge.SourcePortLocation = sourcePoint;
			}
			else
			{
				// A node for which IsCrossing is false is moved so that its centre lies on the
				// point; when several edges end at it, the last edge handled decides its position.
				source.Layout.SetCenter(sourcePoint.X, sourcePoint.Y);
			}

			if (originalRepresentation.IsCrossing(target))
			{
				edge.TargetPortLocation = targetPoint;
			}
			else
			{
				target.Layout.SetCenter(targetPoint.X, targetPoint.Y);
			}
		}
		originalGraph.DisposeDataMap<OrthogonalConstraintNetworkBuilder.ICornerNodes>(S29H);
		originalGraph.DisposeDataMap<double>(p29a);
		originalGraph.DisposeDataMap<zaldaNia.Layout.Graph.Node>(C29K);
		originalGraph.DisposeDataMap<zaldaNia.Layout.Graph.Node>(S29b);
		v29j.Dispose();
	}

	/// <summary>
	/// Rebuilds edges whose end nodes ended up at the same location, when both ends pass IsDummy and
	/// IsTemporary does not hold for the edge. The split edge copies direction, ports and shift from a
	/// neighbour, and the shift is then copied along the chains on both sides.
	/// </summary>
	private void FixCoincidentEdges()
	{
		// Candidates are gathered first and changed afterwards, so the graph is not restructured
		// while originalGraph.Edges is being enumerated.
		zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> coincident = new zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge>();
		PlanarizationInfo structure = (PlanarizationInfo) originalRepresentation.GetPlanarInformation();
		foreach (zaldaNia.Layout.Graph.Edge edge in originalGraph.Edges)
		{
			if (!structure.IsTemporary(edge) && HasCoincidentEnds(edge) && structure.IsDummy(edge.Source) && structure.IsDummy(edge.Target))
			{
				coincident.Add(edge);
			}
		}
		foreach (zaldaNia.Layout.Graph.Edge edge in coincident)
		{
			zaldaNia.Utils.ICursor<zaldaNia.Layout.Graph.Edge> cursor = edge.Source.GetInEdgeCursor(null);
			// The neighbour edges are the first in-edge of the source and the first out-edge of
			// the target, each skipping one temporary edge.
			if (cursor.Current != null)
			{
				if (structure.IsTemporary(cursor.Current))
				{
					mXNt.QXNq<zaldaNia.Layout.Graph.Edge>(cursor);
				}
				zaldaNia.Layout.Graph.Edge sourceEdge = cursor.Current;
				zaldaNia.Layout.Graph.Edge sourceReverse = structure.GetReverse(sourceEdge);
				cursor = edge.Target.GetOutEdgeCursor(null);
				if (cursor.Current != null)
				{
					if (structure.IsTemporary(cursor.Current))
					{
						mXNt.QXNq<zaldaNia.Layout.Graph.Edge>(cursor);
					}
					zaldaNia.Layout.Graph.Edge targetEdge = cursor.Current;
					zaldaNia.Layout.Graph.Edge targetReverse = structure.GetReverse(targetEdge);
					// Proceeds only when exactly one of the two far ends passes IsNormal; edges
					// with both ends normal or neither normal are skipped. The template edge comes
					// from the normal side.
					if (!structure.IsNormal(sourceEdge.Source) || !structure.IsNormal(targetEdge.Target))
					{
						if (structure.IsNormal(sourceEdge.Source) || structure.IsNormal(targetEdge.Target))
						{
							if (!structure.IsNormal(sourceEdge.Source))
							{
								sourceEdge = targetEdge;
								sourceReverse = targetReverse;
							}
							structure.RemoveCrossing(edge.Source);
							// Removing the crossings at both ends leaves one edge; the call on the
							// target returns it, and that edge is marked as original.
							zaldaNia.Layout.Graph.Edge splitEdge = structure.RemoveCrossing(edge.Target);
							structure.MarkOriginal(splitEdge);
							zaldaNia.Layout.Graph.Edge splitReverse = structure.GetReverse(splitEdge);
							p29a[splitEdge] = p29a[sourceEdge];
							p29a[splitReverse] = p29a[sourceEdge];
							originalRepresentation.SetShape(splitEdge, originalRepresentation.GetShape(sourceEdge));
							originalRepresentation.SetShape(splitReverse, originalRepresentation.GetShape(sourceReverse));
							// The split edge takes the template's port nodes and its reverse takes
							// them swapped, so E29R places the split edge at the template's grid
							// points.
							C29K[splitEdge] = C29K[sourceEdge];
							S29b[splitEdge] = S29b[sourceEdge];
							S29b[splitReverse] = C29K[sourceEdge];
							C29K[splitReverse] = S29b[sourceEdge];
							zaldaNia.Layout.Graph.Edge current = splitEdge;
							zaldaNia.Layout.Graph.Edge chain;
							zaldaNia.Utils.ICursor<zaldaNia.Layout.Graph.Edge> chainCursor;
							zaldaNia.Layout.Graph.Edge candidate;
							zaldaNia.Layout.Graph.Edge next;
							// Walks backward through crossing nodes from the split edge's source.
							// At each node it finds the out-edge whose reverse belongs to the same
							// original edge, then gives that edge and its reverse the template
							// shift.
							for (; structure.IsCrossing(current.Source); current = next)
							{
								chain = structure.GetOriginalEdge(current);
								chainCursor = current.Source.GetOutEdgeCursor(current);
								mXNt.QXNq<zaldaNia.Layout.Graph.Edge>(chainCursor);
								candidate = chainCursor.Current;
								while (structure.GetOriginalEdge(structure.GetReverse(candidate)) != chain)
								{
									mXNt.QXNq<zaldaNia.Layout.Graph.Edge>(chainCursor);
									candidate = chainCursor.Current;
								}
								next = structure.GetReverse(candidate);
								p29a[next] = p29a[sourceEdge];
								p29a[candidate] = p29a[sourceEdge];
							}
							current = splitEdge;
							zaldaNia.Layout.Graph.Edge targetChain;
							zaldaNia.Utils.ICursor<zaldaNia.Layout.Graph.Edge> targetCursor;
							zaldaNia.Layout.Graph.Edge targetCandidate;
							// Same walk forward from the split edge's target, matching out-edges
							// that belong to the same original edge.
							for (; structure.IsCrossing(current.Target); current = targetCandidate)
							{
								targetChain = structure.GetOriginalEdge(current);
								targetCursor = current.Target.GetOutEdgeCursor(current);
								mXNt.QXNq<zaldaNia.Layout.Graph.Edge>(targetCursor);
								targetCandidate = targetCursor.Current;
								while (structure.GetOriginalEdge(targetCandidate) != targetChain)
								{
									mXNt.QXNq<zaldaNia.Layout.Graph.Edge>(targetCursor);
									targetCandidate = targetCursor.Current;
								}
								zaldaNia.Layout.Graph.Edge candidateReverse = structure.GetReverse(targetCandidate);
								p29a[targetCandidate] = p29a[sourceEdge];
								p29a[candidateReverse] = p29a[sourceEdge];
							}
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Compares Layout.X and Layout.Y of both ends exactly, with no tolerance.
	/// </summary>
	private bool HasCoincidentEnds(zaldaNia.Layout.Graph.Edge edge)
	{
		return edge.Source.Layout.X == edge.Target.Layout.X && edge.Source.Layout.Y == edge.Target.Layout.Y;
	}

	/// <summary>
	/// Builds the slot lists for one node side: firstSlots for before and secondSlots for after,
	/// where each grouped edge's real slot is followed by its placeholders. It also collects a
	/// SlotGroup per grouped edge so that ranges can be applied after DistributePorts.
	/// </summary>
	private sealed class SideSlots
	{
		private readonly OrthogonalConstraintNetworkBuilder.Slot[] firstSlots;
		private readonly OrthogonalConstraintNetworkBuilder.Slot[] secondSlots;
		private readonly BusComponentAssigner groupData;
		private readonly IList<OrthogonalConstraintNetworkBuilder.SlotGroup> groups;

		internal SideSlots(zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> firstEdges, zaldaNia.Layout.Graph.Edge centralEdge, zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> secondEdges, BusComponentAssigner grouping, PlanarEmbedding structure)
		{
			groupData = grouping;
			groups = new List<OrthogonalConstraintNetworkBuilder.SlotGroup>();
			zaldaNia.Layout.Graph.Edge groupedEdge = centralEdge;
			// Temporary edges are looked up through their reverse, the same rule CreateSlots uses.
			if (groupedEdge != null && structure.IsTemporary(groupedEdge))
			{
				groupedEdge = structure.GetReverse(groupedEdge);
			}
			bool centralGrouped = false;
			if (groupedEdge != null && grouping != null)
			{
				PathSegment group = grouping.e2pp(groupedEdge);
				// A group reserves extra slots only when IsReversed() is false and GetEdgeCount() is positive.
				// Only then is the central edge counted as grouped.
				centralGrouped = group != null && !group.IsReversed() && group.GetEdgeCount() > 0;
			}
			// Both arrays are null when grouping is null or nothing is grouped. When
			// centralGrouped is true, grouping is set and forceSlots is passed, so both arrays are
			// non-null below.
			firstSlots = CreateSlots(firstEdges, centralGrouped, structure);
			secondSlots = CreateSlots(secondEdges, centralGrouped, structure);
			if (centralGrouped)
			{
				OrthogonalConstraintNetworkBuilder.SlotGroup centralGroup = new OrthogonalConstraintNetworkBuilder.SlotGroup(grouping.e2pp(groupedEdge));
				groups.Add(centralGroup);
				// The central group's placeholders are split with the smaller half first: a total
				// of 5 gives 2 appended to firstSlots and 3 to secondSlots. Appended slots are
				// handed out last by DistributePorts, which puts them on the levels nearest the
				// middle, beside the central edge.
				int total = grouping.D2pV(groupedEdge);
				int firstCount = total / 2;
				int secondCount = total - firstCount;
				OrthogonalConstraintNetworkBuilder.Slot[] extendedFirst = new OrthogonalConstraintNetworkBuilder.Slot[firstSlots.Length + firstCount];
				OrthogonalConstraintNetworkBuilder.Slot[] extendedSecond;
				for (int index = 0; index < firstSlots.Length; index++)
				{
					extendedFirst[index] = firstSlots[index];
				}
				for (int index = firstSlots.Length; index < extendedFirst.Length; index++)
				{
					OrthogonalConstraintNetworkBuilder.Slot placeholder = new OrthogonalConstraintNetworkBuilder.Slot(centralEdge, true);
					centralGroup.Add(placeholder);
					extendedFirst[index] = placeholder;
				}
				firstSlots = extendedFirst;
				// The central group's slots run first placeholders, then the real central slot,
				// then second placeholders, so the group holds exactly one real slot.
				centralGroup.Add(new OrthogonalConstraintNetworkBuilder.Slot(centralEdge, false));
				extendedSecond = new OrthogonalConstraintNetworkBuilder.Slot[secondSlots.Length + secondCount];
				for (int index = 0; index < secondSlots.Length; index++)
				{
					extendedSecond[index] = secondSlots[index];
				}
				for (int index = secondSlots.Length; index < extendedSecond.Length; index++)
				{
					OrthogonalConstraintNetworkBuilder.Slot placeholder = new OrthogonalConstraintNetworkBuilder.Slot(centralEdge, true);
					centralGroup.Add(placeholder);
					extendedSecond[index] = placeholder;
				}
				secondSlots = extendedSecond;
			}
		}

		internal OrthogonalConstraintNetworkBuilder.Slot[] FirstSlots()
		{
			return firstSlots;
		}

		internal OrthogonalConstraintNetworkBuilder.Slot[] SecondSlots()
		{
			return secondSlots;
		}

		/// <summary>
		/// For each group, takes the range of its slot positions and the position of its single
		/// real slot, and stores them on the group at whichever end is this node. It then sets
		/// third and fourth values on structure edges as counts of whole grid steps.
		/// </summary>
		internal void ApplyGroupDistances(zaldaNia.Layout.Graph.Node node, int gridSize, MarkableRepresentation network, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, zaldaNia.Layout.Graph.Edge> edgeMap)
		{
			foreach (OrthogonalConstraintNetworkBuilder.SlotGroup slotGroup in groups)
			{
				double min = double.MaxValue;
				double max = double.MinValue;
				double masterPosition = 0.0;
				zaldaNia.Layout.Graph.Edge master = null;
				PathSegment group = slotGroup.GetGroup();
				int lowerCount, upperCount;

				foreach (OrthogonalConstraintNetworkBuilder.Slot slot in slotGroup.GetSlots())
				{
					if (!slot.IsPlaceholder())
					{
						masterPosition = slot.GetPosition();
						// The real slot's edge is turned into its structure edge through b292's
						// edge map.
						master = edgeMap[slot.GetEdge()];
					}
					min = Math.Min(slot.GetPosition(), min);
					max = Math.Max(slot.GetPosition(), max);
				}
				if (group.GetSource() == node)
				{
					group.X2pN(min);
					group.x2pA(max);
					group.a2Vc(master);
				}
				else if (group.GetTarget() == node)
				{
					group.f2pY(min);
					group.n2pu(max);
					group.F2Vk(master);
				}
				// The check runs after master has already been stored on the group.
				if (master == null)
				{
					throw new System.InvalidOperationException("No master edge representative found!");
				}
				// Example: positions -25, -15 and -5 with master at -15 and gridSize 10 give
				// lowerCount 1 and upperCount 1.
				lowerCount = (int)(Math.Floor(Math.Abs(min - masterPosition) / gridSize));
				upperCount = (int)(Math.Floor(Math.Abs(max - masterPosition) / gridSize));
				// With policy 0 and both masters known, both masters and their reverses get, for
				// each pair of stored group values, the smaller step count. The target master is
				// skipped when it is the source master's reverse, since that edge was already set.
				if (group.GetInsertionPolicy() == 0 && group.GetSourceMaster() != null && group.GetTargetMaster() != null)
				{
					int firstDistance = (int)(Math.Min(Math.Floor(Math.Abs(group.c2pl()) / gridSize), Math.Floor(Math.Abs(group.B2pm()) / gridSize)));
					int secondDistance = (int)(Math.Min(Math.Floor(Math.Abs(group.Q2p3()) / gridSize), Math.Floor(Math.Abs(group.d2py()) / gridSize)));
					network.SetThirdValue(group.GetSourceMaster(), secondDistance);
					network.SetFourthValue(group.GetSourceMaster(), firstDistance);
					zaldaNia.Layout.Graph.Edge reverse = network.GetReverseEdge(group.GetSourceMaster());
					network.SetThirdValue(reverse, secondDistance);
					network.SetFourthValue(reverse, firstDistance);
					if (group.GetTargetMaster() != reverse)
					{
						network.SetThirdValue(group.GetTargetMaster(), secondDistance);
						network.SetFourthValue(group.GetTargetMaster(), firstDistance);
						zaldaNia.Layout.Graph.Edge otherReverse = network.GetReverseEdge(group.GetTargetMaster());
						network.SetThirdValue(otherReverse, secondDistance);
						network.SetFourthValue(otherReverse, firstDistance);
					}
				}
				else
				{
					// Otherwise only this node's master and its reverse get the lower and upper
					// counts.
					network.SetThirdValue(master, lowerCount);
					network.SetFourthValue(master, upperCount);
					zaldaNia.Layout.Graph.Edge masterReverse = network.GetReverseEdge(master);
					network.SetThirdValue(masterReverse, lowerCount);
					network.SetFourthValue(masterReverse, upperCount);
				}
			}
		}

		/// <summary>
		/// Returns null when there is no grouping data, or when nothing is grouped and slots are
		/// not forced; DistributePorts then uses plain edge counts. Example: edges a and b, with b
		/// in a group whose GetEdgeCount is 2, give a, b, placeholder, placeholder.
		/// </summary>
		private OrthogonalConstraintNetworkBuilder.Slot[] CreateSlots(zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> edges, bool forceSlots, PlanarEmbedding structure)
		{
			if (groupData == null)
			{
				return null;
			}
			int extraCount = 0;
			foreach (zaldaNia.Layout.Graph.Edge edge in edges)
			{
				zaldaNia.Layout.Graph.Edge groupedEdge = structure.IsTemporary(edge) ? structure.GetReverse(edge) : edge;
				PathSegment group = groupData.e2pp(groupedEdge);
				if (group != null && !group.IsReversed())
				{
					extraCount += group.GetEdgeCount();
				}
			}
			if (extraCount == 0 && !forceSlots)
			{
				return null;
			}
			OrthogonalConstraintNetworkBuilder.Slot[] result = new OrthogonalConstraintNetworkBuilder.Slot[edges.Count + extraCount];
			int index = 0;
			foreach (zaldaNia.Layout.Graph.Edge edge in edges)
			{
				zaldaNia.Layout.Graph.Edge groupedEdge = structure.IsTemporary(edge) ? structure.GetReverse(edge) : edge;
				OrthogonalConstraintNetworkBuilder.Slot slot = new OrthogonalConstraintNetworkBuilder.Slot(edge, false);
				result[index++] = slot;
				PathSegment group = groupData.e2pp(groupedEdge);
				if (group != null && !group.IsReversed() && group.GetEdgeCount() > 0)
				{
					OrthogonalConstraintNetworkBuilder.SlotGroup slotGroup = new OrthogonalConstraintNetworkBuilder.SlotGroup(group);
					slotGroup.Add(slot);
					groups.Add(slotGroup);
					// Each group member reserves GetEdgeCount() placeholder slots directly after its real
					// slot.
					for (int count = 0; count < group.GetEdgeCount(); count++)
					{
						OrthogonalConstraintNetworkBuilder.Slot placeholder = new OrthogonalConstraintNetworkBuilder.Slot(edge, true);
						slotGroup.Add(placeholder);
						result[index++] = placeholder;
					}
				}
			}
			return result;
		}
	}

	/// <summary>
	/// Ties one PathSegment to the slots reserved for it on one side, kept in the order they were
	/// added.
	/// </summary>
	private sealed class SlotGroup
	{
		private readonly IList<OrthogonalConstraintNetworkBuilder.Slot> slots;
		private readonly PathSegment group;

		internal SlotGroup(PathSegment group)
		{
			this.group = group;
			slots = new List<OrthogonalConstraintNetworkBuilder.Slot>();
		}

		public PathSegment GetGroup()
		{
			return group;
		}

		internal IList<OrthogonalConstraintNetworkBuilder.Slot> GetSlots()
		{
			return slots;
		}

		internal void Add(OrthogonalConstraintNetworkBuilder.Slot slot)
		{
			slots.Add(slot);
		}
	}

	/// <summary>
	/// One place on a side, holding either a real edge or a placeholder reserved for a group.
	/// DistributePorts writes its position in coordinate units, measured from the middle level of
	/// the side.
	/// </summary>
	private sealed class Slot
	{
		private readonly zaldaNia.Layout.Graph.Edge edge;
		private readonly bool placeholder;
		private double position;

		internal Slot(zaldaNia.Layout.Graph.Edge edge, bool placeholder)
		{
			this.edge = edge;
			this.placeholder = placeholder;
		}

		public zaldaNia.Layout.Graph.Edge GetEdge()
		{
			return edge;
		}

		public bool IsPlaceholder()
		{
			return placeholder;
		}

		public double GetPosition()
		{
			return position;
		}

		public void SetPosition(double value)
		{
			position = value;
		}
	}

	/// <summary>
	/// Box corners held by four separate nodes: c568 fills bNJ6, T56r fills PNJ4, V56O fills zNJC
	/// and i56P fills eNJB.
	/// </summary>
	internal sealed class X56x : OrthogonalConstraintNetworkBuilder.ICornerNodes
	{
		internal zaldaNia.Layout.Graph.Node b56o;
		internal zaldaNia.Layout.Graph.Node p56G;
		internal zaldaNia.Layout.Graph.Node s56Q;
		internal zaldaNia.Layout.Graph.Node O56i;

		internal void c568(zaldaNia.Layout.Graph.Node node)
		{
			b56o = node;
		}
		internal void i56P(zaldaNia.Layout.Graph.Node node)
		{
			p56G = node;
		}
		internal void V56O(zaldaNia.Layout.Graph.Node node)
		{
			s56Q = node;
		}
		internal void T56r(zaldaNia.Layout.Graph.Node node)
		{
			O56i = node;
		}

		public zaldaNia.Layout.Graph.Node bNJ6()
		{
			return b56o;
		}

		public zaldaNia.Layout.Graph.Node eNJB()
		{
			return p56G;
		}

		public zaldaNia.Layout.Graph.Node zNJC()
		{
			return s56Q;
		}

		public zaldaNia.Layout.Graph.Node PNJ4()
		{
			return O56i;
		}
	}

	/// <summary>
	/// Corner view of a point node: all four getters return the one node, so border edges between
	/// corners are skipped and E29R gives the box zero size.
	/// </summary>
	internal sealed class c56S : OrthogonalConstraintNetworkBuilder.ICornerNodes
	{
		internal zaldaNia.Layout.Graph.Node r56D;

		internal c56S(zaldaNia.Layout.Graph.Node node)
		{
			r56D = node;
		}

		public zaldaNia.Layout.Graph.Node bNJ6()
		{
			return r56D;
		}

		public zaldaNia.Layout.Graph.Node eNJB()
		{
			return r56D;
		}

		public zaldaNia.Layout.Graph.Node zNJC()
		{
			return r56D;
		}

		public zaldaNia.Layout.Graph.Node PNJ4()
		{
			return r56D;
		}
	}

	/// <summary>
	/// Corner nodes of a node's box in the cyclic order bNJ6, PNJ4, zNJC, eNJB that b292's side
	/// walk follows.
	/// </summary>
	internal interface ICornerNodes
	{
		zaldaNia.Layout.Graph.Node bNJ6();
		zaldaNia.Layout.Graph.Node eNJB();
		zaldaNia.Layout.Graph.Node zNJC();
		zaldaNia.Layout.Graph.Node PNJ4();
	}
}
}
