/*
 * Runs an orthogonal layout over a LayoutGraph by building and driving an O2Id core. Settings sit
 * in fields behind getter and setter pairs and take effect when ApplyLayout runs. ApplyLayout
 * installs its orientation stage, runs the optional substructure hooks and adds dummy structures
 * through SymmetrySyncStep. It then picks a simple or a network-based pair of shape and route
 * steps, adds compaction and label handling, and runs the core. Afterwards it removes what it
 * added and restores the previous orientation. The nested DescriptorTransfer keeps edge
 * descriptors on the parts of split edges.
 */
using System;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Orthogonal;
using zaldaNia.Utils;
namespace W3
{
	internal class s2io : zaldaNia.Layout.ILayoutAlgorithm
	{
		/// <summary>
		/// Read fresh from the graph context on every ApplyLayout call, under p2Sz.N2Dl here and
		/// p2Sz.o2Du for targetData, then passed to AddDummyStructures. The reference stays in the
		/// field afterwards.
		/// </summary>
		private zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, p2Sz> sourceData;
		private zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, p2Sz> targetData;
		/// <summary>
		/// c2SU and z2SH default to 0 and reach the compaction stage through c2K5 and m2KN.
		/// </summary>
		protected short c2SU;
		protected short z2SH;
		protected short r2Sv = 1;
		protected short o2Sn = 1;
		/// <summary>
		/// The constructor sets this to a SharedCapacityMinCostFlowSolver. Only the network-based
		/// route step receives it, so simple mode ignores it.
		/// </summary>
		protected IMinCostFlowSolver N2SK;
		/// <summary>
		/// When false, ApplyLayout skips RemoveDummyStructures and leaves the added dummies in the
		/// graph; the helper's maps are still disposed.
		/// </summary>
		private bool postProcessing = true;
		private bool optionFlag;
		private bool compactionFlag;
		private readonly zaldaNia.Layout.OrientationStage orientation;
		/// <summary>
		/// Passed unchanged to the core through L2IC; the default is TimeSpan.MaxValue.
		/// </summary>
		private System.TimeSpan maximumDuration = System.TimeSpan.MaxValue;
		/// <summary>
		/// One spacing value feeds both the core (O2ZL) and the compaction stage (ENiv).
		/// </summary>
		private int spacing = 25;
		private zaldaNia.Layout.Orthogonal.OrthogonalLayoutEdgeDescriptor edgeDescriptor;
		private bool alignmentFlag;
		private bool coreFlag;
		private bool stageFlag;
		private bool routingFlag;
		/// <summary>
		/// Selects the step pair in ApplyLayout and also sets RespectBends on the symmetry helper.
		/// </summary>
		private bool simpleMode;
		/// <summary>
		/// bendMode goes to the compactor via K2KA. balanceFlag and iterationLimit reach only the
		/// network-based shape step.
		/// </summary>
		private short bendMode = 2;
		private bool balanceFlag = true;
		private int iterationLimit = 50;
		private SubstructureProcessor preprocessor;
		private OrthogonalChainHandler tracker;
		private CycleSubstructureToolkit monitor;
		private BusComponentAssigner postprocessor;
		public s2io(zaldaNia.Layout.OrientationStage stage)
		{
			N2SK = new SharedCapacityMinCostFlowSolver();
			orientation = stage;
		}
		[System.Runtime.CompilerServices.SpecialName]
		public System.TimeSpan W2iG()
		{
			return maximumDuration;
		}
		[System.Runtime.CompilerServices.SpecialName]
		public void h2iQ(System.TimeSpan value)
		{
			maximumDuration = value;
		}
		[System.Runtime.CompilerServices.SpecialName]
		public zaldaNia.Layout.Orthogonal.OrthogonalLayoutEdgeDescriptor Y2iS()
		{
			return edgeDescriptor;
		}
		[System.Runtime.CompilerServices.SpecialName]
		public void G2iD(zaldaNia.Layout.Orthogonal.OrthogonalLayoutEdgeDescriptor value)
		{
			edgeDescriptor = value;
		}
		[System.Runtime.CompilerServices.SpecialName]
		public bool F2iw()
		{
			return alignmentFlag;
		}
		[System.Runtime.CompilerServices.SpecialName]
		public void X2iJ(bool value)
		{
			alignmentFlag = value;
		}
		[System.Runtime.CompilerServices.SpecialName]
		public bool M2iv()
		{
			return coreFlag;
		}
		[System.Runtime.CompilerServices.SpecialName]
		public void h2iU(bool value)
		{
			coreFlag = value;
		}
		[System.Runtime.CompilerServices.SpecialName]
		public bool o2iH()
		{
			return stageFlag;
		}
		[System.Runtime.CompilerServices.SpecialName]
		public void Q2iK(bool value)
		{
			stageFlag = value;
		}
		[System.Runtime.CompilerServices.SpecialName]
		public bool u2ia()
		{
			return routingFlag;
		}
		[System.Runtime.CompilerServices.SpecialName]
		public void W2i9(bool value)
		{
			routingFlag = value;
		}
		[System.Runtime.CompilerServices.SpecialName]
		public int b2it()
		{
			return spacing;
		}
		[System.Runtime.CompilerServices.SpecialName]
		public void j2iq(int value)
		{
			spacing = value;
		}
		[System.Runtime.CompilerServices.SpecialName]
		public bool g2iV()
		{
			return simpleMode;
		}
		[System.Runtime.CompilerServices.SpecialName]
		public void I2ip(bool value)
		{
			simpleMode = value;
		}
		[System.Runtime.CompilerServices.SpecialName]
		public short O2if()
		{
			return r2Sv;
		}
		[System.Runtime.CompilerServices.SpecialName]
		public void X2i0(short value)
		{
			r2Sv = value;
		}
		[System.Runtime.CompilerServices.SpecialName]
		public short m2iZ()
		{
			return c2SU;
		}
		[System.Runtime.CompilerServices.SpecialName]
		public void f2is(short value)
		{
			c2SU = value;
		}
		[System.Runtime.CompilerServices.SpecialName]
		public short i2iB()
		{
			return o2Sn;
		}
		[System.Runtime.CompilerServices.SpecialName]
		public void b2iC(short value)
		{
			o2Sn = value;
		}
		[System.Runtime.CompilerServices.SpecialName]
		public short a2iz()
		{
			return z2SH;
		}
		[System.Runtime.CompilerServices.SpecialName]
		public void R2Sd(short value)
		{
			z2SH = value;
		}
		[System.Runtime.CompilerServices.SpecialName]
		public short p2S2()
		{
			return bendMode;
		}
		[System.Runtime.CompilerServices.SpecialName]
		public void k2Sg(short value)
		{
			bendMode = value;
		}
		[System.Runtime.CompilerServices.SpecialName]
		public bool c2SX()
		{
			return balanceFlag;
		}
		[System.Runtime.CompilerServices.SpecialName]
		public void z2S5(bool value)
		{
			balanceFlag = value;
		}
		[System.Runtime.CompilerServices.SpecialName]
		public int u2SN()
		{
			return iterationLimit;
		}
		[System.Runtime.CompilerServices.SpecialName]
		public void N2SL(int value)
		{
			iterationLimit = value;
		}
		[System.Runtime.CompilerServices.SpecialName]
		public IMinCostFlowSolver d2SA()
		{
			return N2SK;
		}
		[System.Runtime.CompilerServices.SpecialName]
		public void M2SE(IMinCostFlowSolver value)
		{
			N2SK = value;
		}
		[System.Runtime.CompilerServices.SpecialName]
		public void I2SY(bool value)
		{
			optionFlag = value;
		}
		[System.Runtime.CompilerServices.SpecialName]
		public void y2Su(bool value)
		{
			postProcessing = value;
		}
		[System.Runtime.CompilerServices.SpecialName]
		public void A2Se(bool value)
		{
			compactionFlag = value;
		}
		[System.Runtime.CompilerServices.SpecialName]
		public SubstructureProcessor G2Sx()
		{
			return preprocessor;
		}
		[System.Runtime.CompilerServices.SpecialName]
		public void C2S8(SubstructureProcessor value)
		{
			preprocessor = value;
		}
		[System.Runtime.CompilerServices.SpecialName]
		public OrthogonalChainHandler v2SO()
		{
			return tracker;
		}
		[System.Runtime.CompilerServices.SpecialName]
		public void t2Sr(OrthogonalChainHandler value)
		{
			tracker = value;
		}
		[System.Runtime.CompilerServices.SpecialName]
		public CycleSubstructureToolkit G2SG()
		{
			return monitor;
		}
		[System.Runtime.CompilerServices.SpecialName]
		public void h2SQ(CycleSubstructureToolkit value)
		{
			monitor = value;
		}
		[System.Runtime.CompilerServices.SpecialName]
		public BusComponentAssigner G2SS()
		{
			return postprocessor;
		}
		[System.Runtime.CompilerServices.SpecialName]
		public void H2SD(BusComponentAssigner value)
		{
			postprocessor = value;
		}
		public void ApplyLayout(zaldaNia.Layout.Graph.LayoutGraph graph)
		{
			// Saves the previous orientation so the same key can be set back to it at the end;
			// this instance's stage is in place for every step in between.
			zaldaNia.Layout.OrientationStage previousOrientation = graph.Context.GetData<zaldaNia.Layout.OrientationStage>(OrientationKey);
			graph.Context.AddData<zaldaNia.Layout.OrientationStage>(OrientationKey, orientation);
			// Optional hooks run in this order, each skipped when unset, before any map is
			// created. The same objects are later handed to the core.
			if (G2Sx() != null)
			{
				G2Sx().QNDg(graph);
			}
			if (v2SO() != null)
			{
				v2SO().A2tT();
			}
			if (G2SG() != null)
			{
				G2SG().HideCycleNodes();
			}
			// Every node starts with the value 5 in a map registered under
			// OrthogonalCompactionStage.B2KM. That registration is removed from the context before
			// the map is disposed.
			zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, int> nodeMarks = graph.CreateNodeDataMap<int>();
			graph.Context.AddItemData<int>(OrthogonalCompactionStage.B2KM, nodeMarks);
			foreach (zaldaNia.Layout.Graph.Node node in graph.Nodes)
			{
				nodeMarks[node] = 5;
			}
			SymmetrySyncStep helper = new SymmetrySyncStep();
			// The listener gives the parts of edges the helper splits the descriptor of the edge
			// they came from.
			zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, zaldaNia.Layout.Orthogonal.OrthogonalLayoutEdgeDescriptor> descriptors = graph.Context.GetItemData<zaldaNia.Layout.Orthogonal.OrthogonalLayoutEdgeDescriptor>(zaldaNia.Layout.Orthogonal.OrthogonalLayout.EdgeDescriptorDataKey);
			helper.AddListener(new s2io.DescriptorTransfer(descriptors));
			helper.RespectBends = g2iV();
			sourceData = graph.Context.GetItemData<p2Sz>(p2Sz.N2Dl);
			targetData = graph.Context.GetItemData<p2Sz>(p2Sz.o2Du);
			zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, bool> nodeFlags = graph.CreateNodeDataMap<bool>();
			// Dummy structures are added before the steps are built. The network-based path later
			// marks symmetric edges with the same nodeFlags and passes helper.CreatedEdgeMap to
			// both steps.
			helper.AddDummyStructures(graph, nodeFlags, sourceData, targetData, nodeMarks);
			O2Id core = new O2Id();
			core.O2ZL(b2it());
			core.J2ZE(o2iH());
			core.n2Iz(Y2iS());
			core.V2ZV(G2SS());
			core.H2ZK(G2Sx());
			core.e2Z9(v2SO());
			core.c2Zq(G2SG());
			core.L2IC(W2iG());
			// Each of these stays null unless its branch creates it. The cleanup below branches on
			// g2iV the same way, so only created maps are disposed.
			zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, bool> edgeFlags = null;
			zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, bool> splitEdges = null;
			F2Tn network = null;
			zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, bool> fixedEdges = null;
			zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, bool> markedEdges = null;
			g2x0 shapeStep;
			IOrthogonalizer routeStep;
			// Simple mode: the splitEdges map is shared, so DrawingEmbedder receives it and the
			// AngleOrthogonalizer ignores the edges it flags. The orthogonalizer uses an angle
			// cost of 100 and a primary cost of 20.
			if (g2iV())
			{
				splitEdges = graph.CreateEdgeDataMap<bool>();
				DrawingEmbedder simpleShape = new DrawingEmbedder();
				simpleShape.k2ed(true);
				simpleShape.C2R6(splitEdges);
				shapeStep = simpleShape;
				AngleOrthogonalizer simpleRoute = new AngleOrthogonalizer();
				simpleRoute.SetIgnoredEdges(splitEdges);
				simpleRoute.SetAngleCost(100);
				simpleRoute.SetPrimaryCost(20);
				routeStep = simpleRoute;
			}
			else
			{
				// Network mode: one F2Tn network and the fixed, flag and marked edge maps go to
				// both the J2wJ shape step and the x2j1 route step, so both work on the same
				// markings.
				network = new F2Tn(graph);
				edgeFlags = graph.CreateEdgeDataMap<bool>();
				fixedEdges = graph.CreateEdgeDataMap<bool>();
				markedEdges = graph.CreateEdgeDataMap<bool>();
				helper.MarkSymmetricEdges(graph, network, fixedEdges, nodeFlags, markedEdges);
				J2wJ shape = new J2wJ();
				shape.vNSK(network);
				shape.b2ws(fixedEdges);
				shape.h2wp(true);
				shape.y2wB(nodeFlags);
				shape.t2w4(edgeFlags);
				shape.z2Jd(markedEdges);
				shape.J2wc(c2SX());
				shape.T2J2(helper.CreatedEdgeMap);
				shape.j2wI(u2SN());
				shapeStep = shape;
				x2j1 route = new x2j1();
				route.K2jZ(compactionFlag);
				route.f2j9(network);
				route.Q2jt(fixedEdges);
				route.Y2jb(u2ia());
				route.x2jV(edgeFlags);
				route.S2jk(nodeFlags);
				route.z2jF(markedEdges);
				route.K2j0(helper.CreatedEdgeMap);
				route.w2jB(N2SK);
				routeStep = route;
			}
			// Compaction takes spacing, c2SU, z2SH and bendMode. It always has t2Kg set to true
			// and shares the bus assigner, which may be null.
			OrthogonalCompactionStage compactor = new OrthogonalCompactionStage();
			compactor.ENiv(b2it());
			compactor.c2K5(c2SU);
			compactor.m2KN(z2SH);
			compactor.K2KA(p2S2());
			compactor.t2Kg(true);
			compactor.w2Kd(G2SS());
			core.e2Zr(shapeStep);
			core.u2ZQ(routeStep);
			core.X2ZD(compactor);
			// The label handler gets the bus assigner's w2Fi value only when an assigner is set.
			StubEdgeLabelHandler finisher = new StubEdgeLabelHandler();
			core.P2ZU(finisher);
			if (G2SS() != null)
			{
				finisher.O2V5(G2SS().w2Fi());
			}
			// Enables the core option only when an EQJ array is registered under LayoutDataKeys.TranslatorEdgeLabelLayoutDataKey.
			core.d2ZR(graph.Context.GetItemData<EQJ[]>(LayoutDataKeys.TranslatorEdgeLabelLayoutDataKey) != null);
			core.N2Z8(M2iv());
			// E2I2 is called after every setter on the core and just before the core's
			// ApplyLayout.
			core.E2I2();
			core.ApplyLayout(graph);
			// Cleanup runs in reverse order. Dummies are removed while nodeFlags still exists,
			// then the mode-specific maps, nodeFlags and the helper's maps are disposed. The B2KM
			// registration and the node map go last.
			if (postProcessing)
			{
				helper.RemoveDummyStructures(graph, nodeFlags);
			}
			if (g2iV())
			{
				graph.DisposeDataMap<bool>(splitEdges);
			}
			else
			{
				network.DisposeMaps();
				graph.DisposeDataMap<bool>(edgeFlags);
				graph.DisposeDataMap<bool>(fixedEdges);
				graph.DisposeDataMap<bool>(markedEdges);
			}
			graph.DisposeDataMap<bool>(nodeFlags);
			helper.DisposeMaps(graph);
			graph.Context.Remove<int>(OrthogonalCompactionStage.B2KM);
			graph.DisposeDataMap<int>(nodeMarks);
			// Restores the saved orientation. The bus assigner's A2ph then runs last, after all
			// maps are disposed.
			graph.Context.AddData<zaldaNia.Layout.OrientationStage>(OrientationKey, previousOrientation);
			if (G2SS() != null)
			{
				G2SS().A2ph(graph);
			}
		}
		private static readonly ValueDataKey<zaldaNia.Layout.OrientationStage> OrientationKey = zaldaNia.Layout.OrientationStage.OrientationStageKey;
		/// <summary>
		/// Edge-change listener for the symmetry helper. Only ANik does work; the other three
		/// callbacks are empty, and the constructor that takes an edge array ignores that array.
		/// </summary>
		private sealed class DescriptorTransfer : IEdgeChangeListener
		{
			private readonly zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, zaldaNia.Layout.Orthogonal.OrthogonalLayoutEdgeDescriptor> descriptors;
			internal DescriptorTransfer(zaldaNia.Layout.Graph.Edge[] unused, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, zaldaNia.Layout.Orthogonal.OrthogonalLayoutEdgeDescriptor> map) : this(map)
			{
			}
			internal DescriptorTransfer(zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, zaldaNia.Layout.Orthogonal.OrthogonalLayoutEdgeDescriptor> map)
			{
				descriptors = map;
			}
			public void DNiV(zaldaNia.Layout.Graph.Edge edge, Face[] first, Face[] second)
			{
			}
			public void ANik(zaldaNia.Layout.Graph.Edge edge, zaldaNia.Layout.Graph.Edge[] parts)
			{
				// For a split edge that has a descriptor, each part without one gets a copy. A
				// part that already has one keeps the larger minimum segment length. The first
				// part also merges the first-segment minimum, and the last part the last-segment
				// one. Example: original 10 and part 15 keep 15. With a single part, both ends are
				// merged. An edge without a descriptor changes nothing.
				zaldaNia.Layout.Orthogonal.OrthogonalLayoutEdgeDescriptor original = descriptors[edge];
				if (original != null)
				{
					for (int index = 0; index < parts.Length; index++)
					{
						zaldaNia.Layout.Graph.Edge part = parts[index];
						zaldaNia.Layout.Orthogonal.OrthogonalLayoutEdgeDescriptor existing = descriptors[part];
						if (existing != null)
						{
							double segmentLength = System.Math.Max(existing.MinimumSegmentLength, original.MinimumSegmentLength);
							existing.MinimumSegmentLength = segmentLength;
							if (index == 0)
							{
								double firstLength = System.Math.Max(existing.MinimumFirstSegmentLength, original.MinimumFirstSegmentLength);
								existing.MinimumFirstSegmentLength = firstLength;
							}
							if (index == parts.Length - 1)
							{
								double lastLength = System.Math.Max(existing.MinimumLastSegmentLength, original.MinimumLastSegmentLength);
								existing.MinimumLastSegmentLength = lastLength;
							}
						}
						else
						{
							descriptors[part] = original.CreateCopy();
						}
					}
				}
			}
			public void nNih(zaldaNia.Layout.Graph.Edge[] parts, zaldaNia.Layout.Graph.Edge edge)
			{
			}
			public void TNip(zaldaNia.Layout.Graph.Edge edge, Face[] first, Face[] second)
			{
			}
		}
	}
}
