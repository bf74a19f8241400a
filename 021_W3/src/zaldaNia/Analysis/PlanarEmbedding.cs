namespace zaldaNia.Analysis
{
	using System;
	using System.Collections.Generic;
	using System.Collections.ObjectModel;
	using zaldaNia.Annotations;
	using zaldaNia.Layout.Graph;
	using zaldaNia.Utils;

	/// <summary>
	/// Class that computes a planar embedding of a (planarized) graph. The darts contained in this embedding are oriented
	/// according to the orientation of their original (undirected) base edge contained in the given graph, i.e., for a
	/// dart d corresponding to an edge e, of the form e=(x,y), d=(x,y) is a sub-path of e.
	/// </summary>
	public sealed class PlanarEmbedding
	{
		// list of faces
		private readonly List<IList<Dart>> faces;

		// mapping for the darts incident to a node
		private readonly IMapper<Node, IList<Dart>> outgoingDarts;

		// mapping for the darts of an edge
		private readonly IMapper<Edge, Dart> dartsOfEdge;

		// mapping from the edges of the internal copy to their darts
		private readonly IMapper<Edge, Dart> dartsOfCopyEdge;

		// embedding information of the internal copy
		private W3.PlanarizationInfo planarInformation;

		// darts of the outer face
		private IList<Dart> outerFace;

		/// <summary>
		/// Creates a new instance of this class based on the given graph.
		/// </summary>
		/// <param name="graph">the graph</param>
		/// <exception cref="ArgumentException">thrown if the given graph is not planar</exception>
		public PlanarEmbedding([NotNull] LayoutGraph graph)
		{
			// Planarity is checked up front, so an embedding is only built for graphs that pass
			// the check.
			if (!IsPlanar(graph))
			{
				throw new ArgumentException("Graph is not planar!");
			}

			faces = new List<IList<Dart>>();
			outgoingDarts = zaldaNia.Utils.Mappers.CreateMapper<Node, IList<Dart>>();
			dartsOfEdge = zaldaNia.Utils.Mappers.CreateMapper<Edge, Dart>();
			dartsOfCopyEdge = zaldaNia.Utils.Mappers.CreateMapper<Edge, Dart>();

			Init(graph);
		}

		/// <summary>
		/// Returns the faces-list of the embedding which holds all faces represented by their darts in clockwise order.
		/// </summary>
		/// <returns>the faces of the embedding</returns>
		[NotNull]
		public IList<IList<Dart>> Faces
		{
			get { return faces.AsReadOnly(); }
		}

		/// <summary>
		/// Gets the outer face of this planar embedding which is the face that contains the nodes with the lowest x and y coordinates.
		/// </summary>
		/// <value>the outer face of this embedding</value>
		[NotNull]
		public IList<Dart> OuterFace
		{
			get { return outerFace; }
			private set { outerFace = value; }
		}

		/// <summary>
		/// Returns the list of darts that start at the given node, in cyclic order starting from the previous node.
		/// </summary>
		/// <param name="node">the node</param>
		/// <returns>the list of darts that have the given node as origin</returns>
		[NotNull]
		public IList<Dart> GetOutgoingDarts([NotNull] Node node)
		{
			IList<Dart> result = outgoingDarts[node];
			// A node with no entry returns a shared empty list instead of null.
			return result ?? W3.EmptyList<Dart>.Instance;
		}

		/// <summary>
		/// Returns both darts corresponding to the orientation of the given edge.
		/// </summary>
		/// <param name="edge">the edge</param>
		/// <returns>an array containing first the dart of the orientation and second the opposite dart of the given edge</returns>
		[NotNull]
		public Dart[] GetDarts([NotNull] Edge edge)
		{
			Dart d = dartsOfEdge[edge];
			return new[] { d, d.OppositeDart };
		}

		/// <summary>
		/// The next dart after the the given dart in counter clockwise order at the target of the given dart.
		/// <para>
		/// If <see cref="GetOutgoingDarts"/> returns a list of the outgoing darts of some node dart, 
		/// the cyclic next of dart is the element following <paramref name="dart"/> in the rotation at the target node of <paramref name="dart"/>.    
		/// </para>
		/// </summary>
		/// <param name="dart">the dart</param>
		/// <returns>the cyclic next</returns>
		[NotNull]
		public Dart GetCyclicNext([NotNull] Dart dart)
		{
			// Rotation is navigated on the internal copy's edges and then mapped back to darts.
			// Every dart must therefore have been registered in dartsOfCopyEdge.
			Edge e = planarInformation.GetCyclicNextOutEdge(dart.GetCopyEdge());
			return dartsOfCopyEdge[e];
		}

		/// <summary>
		/// The cyclic previous of the given dart in clockwise order at the target of the given dart.
		/// <para>
		///     If <see cref="GetOutgoingDarts"/> returns a list of the outgoing darts of some node dart, 
		///     the cyclic previous of dart is the element preceding <paramref name="dart"/> in the rotation at the target node of <paramref name="dart"/>.    
		/// </para>
		/// </summary>
		/// <param name="dart">the dart</param>
		/// <returns>the <seealso cref="Dart">cyclic previous</seealso></returns>
		[NotNull]
		public Dart GetCyclicPrevious([NotNull] Dart dart)
		{
			Edge e = planarInformation.GetCyclicPreviousOutEdge(dart.GetCopyEdge());
			return dartsOfCopyEdge[e];
		}

		/// <summary>
		/// Checks whether the given graph has a planar embedding.
		/// </summary>
		/// <param name="graph">the graph</param>
		/// <returns><c>true</c> if the given graph is planar</returns>
		public static bool IsPlanar([NotNull] LayoutGraph graph)
		{
			return new W3.PlanaritySimplifier().IsPlanar(graph);
		}

		private void Init(LayoutGraph graph)
		{
			IMapper<Node, Node> graphOriginalNodeMap = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, Node>();
			IMapper<Edge, Edge> graphOriginalEdgeMap = zaldaNia.Utils.Mappers.CreateEdgeMapper<Edge>();
			LayoutGraph tmpGraph = CreateCopy(graph, graphOriginalNodeMap, graphOriginalEdgeMap);

			planarInformation = new W3.PlanarizationInfo(tmpGraph);
			new W3.PlanaritySimplifier().Simplify(planarInformation);

			Create(tmpGraph, graphOriginalNodeMap, graphOriginalEdgeMap, planarInformation);
		}

		private static LayoutGraph CreateCopy(LayoutGraph graph, IMapper<Node, Node> graphOriginalNodeMap, IMapper<Edge, Edge> graphOriginalEdgeMap)
		{
			// duplicate the input graph as a graph with proper adjacency list iteration order and attach to each original node and edge their copy.
			LayoutGraph graphcopy = LayoutGraph.CreateStructureGraph();

			// create nodes and fill the map for the first time
			foreach (Node node in graph.Nodes)
			{
				Node duplicateNode = graphcopy.CreateNode();
				graphOriginalNodeMap[duplicateNode] = node;
			}

			Node[] orderedNodes = graphcopy.Collect_All_Nodes();
			foreach (Edge edge in graph.Edges)
			{
				// Endpoints are found by Index, which relies on the copy's node array following
				// the original's iteration order.
				Edge duplicate = graphcopy.CreateEdge(orderedNodes[edge.Source.Index], orderedNodes[edge.Target.Index]);
				graphOriginalEdgeMap[duplicate] = edge;
			}
			return graphcopy;
		}

		/// <summary>
		/// Creates the data structures representing the planar embedding.
		/// </summary>
		/// <param name="graph">the graph</param>
		/// <param name="graphOriginalNodeMap">map that maps copy nodes to original nodes</param>
		/// <param name="graphOriginalEdgeMap">map that maps copy edges to original edges</param>
		/// <param name="planarInfo">the embedding information of the copy</param>
		private void Create(LayoutGraph graph, IMapper<Node, Node> graphOriginalNodeMap, IMapper<Edge, Edge> graphOriginalEdgeMap, W3.PlanarizationInfo planarInfo)
		{
			W3.Face startFace = planarInfo.GetOuterFace();

			// create faces
			foreach (W3.Face face in planarInfo.GetFaces())
			{
				IList<Dart> f = GetFaceDarts(face, graphOriginalEdgeMap, planarInfo, dartsOfCopyEdge);
				faces.Add(f);
				// Exactly one face is expected to equal the embedder's outer face. If none does,
				// OuterFace stays null.
				if (face.Equals(startFace))
				{
					OuterFace = f;
				}
			}

			// adding the outgoing darts per node
			foreach (Node copyNode in graph.Nodes)
			{
				Node originalNode = graphOriginalNodeMap[copyNode];
				IList<Dart> lst = new List<Dart>();
				// The read-only wrapper is stored before it is filled. It is a view over lst, so
				// the darts added afterwards are visible through it.
				outgoingDarts[originalNode] = CollectionExtensions.AsReadOnly(lst);
				foreach (Edge adjacentEdge in copyNode.OutEdges)
				{
					lst.Add(dartsOfCopyEdge[adjacentEdge]);
				}
			}
		}

		private IList<Dart> GetFaceDarts(W3.Face face, IMapper<Edge, Edge> graphOriginalEdgeMap, W3.PlanarizationInfo planarInfo, IMapper<Edge, Dart> dartMap)
		{
			List<Dart> faceDartsCWed = new List<Dart>();
			// Each dart keeps this read-only view of its face. The view reflects darts appended
			// later in this loop.
			ReadOnlyCollection<Dart> result = faceDartsCWed.AsReadOnly();

			foreach (Edge duplicateEdge in face.GetEdges())
			{
				bool orientationCorrect = planarInfo.IsTemporary(duplicateEdge);
				// Reversed copy edges are mapped back through their opposite, so that each dart
				// refers to an original edge.
				Edge originalEdge = graphOriginalEdgeMap[orientationCorrect ? planarInfo.GetReverse(duplicateEdge) : duplicateEdge];

				Dart dartFace = new Dart(originalEdge, orientationCorrect, result, duplicateEdge);

				dartMap[duplicateEdge] = dartFace;

				// link the two darts of the same edge
				if (dartsOfEdge[originalEdge] != null)
				{
					Dart secondDart = dartsOfEdge[originalEdge];
					secondDart.SetOppositeDart(dartFace);
					dartFace.SetOppositeDart(secondDart);
				}
				else
				{
					dartsOfEdge[originalEdge] = dartFace;
				}
				faceDartsCWed.Add(dartFace);
			}

			return result;
		}
	}
}
