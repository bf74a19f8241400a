/*
 * Lays out a graph orthogonally. ApplyLayout links the stage stack around m2IX, so that enabled
 * stages such as component layout, self-loop and parallel-edge routing and labeling run before and
 * after it. m2IX plans the graph with o2Z6, or reuses p2ZF when J2Zf is true. It may then extend
 * the embedding with R2Z4, assigns edge shapes with a2ZB and turns them into coordinates with
 * z2ZC. The optional cycle, chain, tree and grouping handlers and the label handler Q2Zz are
 * called in matched before/after pairs around these phases and are cleaned up at the end. The time
 * limit from K2IB is split among whichever of the planarizer, orthogonalizer and compactor are
 * k2hL.
 */
using System;
using System.Collections.Generic;

using zaldaNia.Annotations;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Grouping;
using zaldaNia.Layout.Labeling;
using zaldaNia.Layout.Orthogonal;
using zaldaNia.Layout.Router;
using zaldaNia.Utils;
using Edge = zaldaNia.Layout.Graph.Edge;
using Node = zaldaNia.Layout.Graph.Node;
using RelativePosition = zaldaNia.Layout.RelativePosition;
using SelfLoopRouter = zaldaNia.Layout.Router.SelfLoopRouter;

namespace W3
{
	#pragma warning disable
	internal class O2Id : ILayoutAlgorithm
	{
		
		/// <summary>
		/// Embedding supplied through j2ZW. m2IX uses it only when J2Zf is true; otherwise it
		/// builds a new PlanarizationInfo from the graph.
		/// </summary>
		protected PlanarizationInfo p2ZF;
		
		/// <summary>
		/// When true, m2IX skips planarization and the substructure preparation and routing steps.
		/// It works on p2ZF, and at cleanup it disposes the representation instead of o2Z6.
		/// </summary>
		protected bool J2Zf;
		
		/// <summary>
		/// Read through J2Zu. When true, m2IX runs the label handler's steps before planarization,
		/// around compaction and during cleanup, so Q2Zz is dereferenced on those paths.
		/// </summary>
		protected bool d2ZI;
		
		protected bool n2ZZ;
		
		/// <summary>
		/// Grid spacing. O2ZL writes it here and on the ComponentLayout stage. m2IX divides
		/// descriptor lengths by it to get grid units and passes it to R2Z4, z2ZC, Q2Zz and the
		/// grid helper.
		/// </summary>
		protected int U2Zs;
		
		/// <summary>
		/// Planarizer step. eNin hands it the embedding on every run that plans afresh, oNiB runs
		/// only when the graph has edges, and it is disposed at the end unless J2Zf is set.
		/// </summary>
		protected g2x0 o2Z6;
		
		protected IOrthogonalizer a2ZB;
		
		/// <summary>
		/// Compactor. ENiv gives it the spacing, eNiT the representation, and vNiU runs it. If it
		/// is an OrthogonalCompactionStage whose S2KX() is 0, IsGridHelperNeeded turns on the
		/// PortCoveringNodeBoxes helper.
		/// </summary>
		protected E2hN z2ZC;
		
		/// <summary>
		/// Optional step between planarization and orthogonalization. When set, its dNiK() result
		/// replaces the embedding, and Merge is called after compaction.
		/// </summary>
		protected O2hm R2Z4;
		
		protected StubEdgeLabelHandler Q2Zz;
		
		/// <summary>
		/// Defaults to true. When set and J2Zf is false, a w20c records the graph before
		/// planarization (P20t) and is given the representation after substructure routing (F20F,
		/// j20p).
		/// </summary>
		protected bool A2Z0;
		
		/// <summary>
		/// Passed only to the Xg2v form of the label handler, together with the embedding that R2Z4
		/// produces.
		/// </summary>
		private PlanarEmbeddingData auxiliaryData;
		
		/// <summary>
		/// Fallback descriptor for GetEdgeDescriptor when an input edge has no entry in the graph
		/// data. It is also handed to the grouping handler.
		/// </summary>
		private OrthogonalLayoutEdgeDescriptor defaultEdgeDescriptor;
		
		private bool balancePortsEnabled;
		
		/// <summary>
		/// When true and trees are not laid out integrated, m2IX adds connecting edges around
		/// crossings. They are removed from the embedding again after compaction.
		/// </summary>
		private bool connectStarNeighborsEnabled;
		
		private SubstructureProcessor treeHandler;
		
		private OrthogonalChainHandler chainHandler;
		
		private CycleSubstructureToolkit cycleHandler;
		
		private BusComponentAssigner groupingHandler;
		
		private readonly LayoutStageStack stageStack;
		
		/// <summary>
		/// TimeSpan.MaxValue means no limit. Any other value is split among the k2hL steps in m2IX.
		/// </summary>
		private TimeSpan maximumDuration;
		
		public O2Id()
		{
            A2Z0 = true;
            stageStack = new LayoutStageStack();
            maximumDuration = TimeSpan.MaxValue;
            p2ZF = null;
            defaultEdgeDescriptor = new OrthogonalLayoutEdgeDescriptor();
            // d2ZI is still false during construction, so StubEdgeLabelHandler is never created here; Q2Zz must be
            // set through P2ZU before it is used.
            if (d2ZI)
            {
                Q2Zz = new StubEdgeLabelHandler();
            }
            InitializeStages();
		}
		
		/// <summary>
		/// Calls EnableDefaults on the stack, then switches off parallel-edge routing, self-loop
		/// routing and labeling and switches on component layout. The orientation, group-hiding and
		/// subgraph stages keep whatever EnableDefaults gave them.
		/// </summary>
		private void InitializeStages()
		{
			Q2IO.EnableDefaults();
			q2Ih(false);
			z2Ip(false);
			p2Ia(true);
			N2If(false);
		}
		
		/// <summary>
		/// Switches off all seven toggleable stages, including component layout, which the
		/// constructor enabled.
		/// </summary>
		public void E2I2()
		{
			v2II(false);
			q2Ih(false);
			N2If(false);
			z2Ip(false);
			p2Ia(false);
			K2Iq(false);
			J2Ic(false);
		}
		
		[NotNull]
		public LayoutStageStack Q2IO
		{
			get {return stageStack; }
		}
		
		
		[NotNull]
		public OrientationStage w2Io
		{
			get {return Q2IO.Get<OrientationStage>(); }
		}
		
		
		[NotNull]
		public ComponentLayout F2Ii
		{
			get {return Q2IO.Get<ComponentLayout>(); }
		}
		
		
		[NotNull]
		public SelfLoopRouter Q2ID
		{
			get {return Q2IO.Get<SelfLoopRouter>(); }
		}
		
		
		[NotNull]
		public ParallelEdgeRouter x2Iw
		{
			get {return Q2IO.Get<ParallelEdgeRouter>(); }
		}
		
		
		[NotNull]
		public GenericLabeling M2IU
		{
			get {return Q2IO.Get<GenericLabeling>(); }
		}
		
		
		[NotNull]
		public GroupHidingStage P2IH
		{
			get {return Q2IO.Get<GroupHidingStage>(); }
		}
		
		
		[NotNull]
		public SubgraphLayoutStage E2Ib
		{
			get { return Q2IO.Get<SubgraphLayoutStage>(); }
		}
		
		public void p2Ia(bool value)
		{
			F2Ii.Enabled = value;
		}
		
		public void J2Ic(bool value)
		{
			P2IH.Enabled = value;
		}
		
		public void K2Iq(bool value)
		{
			w2Io.Enabled = value;
		}
		
		public void q2Ih(bool value)
		{
			x2Iw.Enabled = value;
		}
		
		public void z2Ip(bool value)
		{
			Q2ID.Enabled = value;
		}
		
		public void N2If(bool value)
		{
			M2IU.Enabled = value;
		}
		
		public void v2II(bool value)
		{
			E2Ib.Enabled = value;
		}
		
		public TimeSpan K2IB()
		{
			return maximumDuration;
		}
		
		/// <summary>
		/// Any value other than TimeSpan.MaxValue makes m2IX hand time limits to planarizer,
		/// orthogonalizer and compactor when they are k2hL.
		/// </summary>
		public void L2IC(TimeSpan value)
		{
			maximumDuration = value;
		}
		
		public void n2Iz(OrthogonalLayoutEdgeDescriptor value)
		{
			defaultEdgeDescriptor = value;
		}
		
		public void j2ZW(PlanarizationInfo value)
		{
			p2ZF = value;
		}
		
		public bool w2Zg()
		{
			return balancePortsEnabled;
		}
		
		public void R2Z7(bool value)
		{
			balancePortsEnabled = value;
		}
		
		public void y2Z5(PlanarEmbeddingData value)
		{
			auxiliaryData = value;
		}
		
		public int d2ZN()
		{
			return U2Zs;
		}
		
		/// <summary>
		/// Sets the ComponentLayout stage's spacing as well, so both use the same grid.
		/// </summary>
		public void O2ZL(int value)
		{
			F2Ii.GridSpacing = value;
			U2Zs = value;
		}
		
		public bool Q2ZA()
		{
			return connectStarNeighborsEnabled;
		}
		
		public void J2ZE(bool value)
		{
			connectStarNeighborsEnabled = value;
		}
		
		public bool o2ZY()
		{
			return A2Z0;
		}
		
		public void c2Z1(bool value)
		{
			A2Z0 = value;
		}
		
		public bool J2Zu()
		{
			return d2ZI;
		}
		
		public void d2ZR(bool value)
		{
			d2ZI = value;
		}
		
		public bool j2Zx()
		{
			return n2ZZ;
		}
		
		public void N2Z8(bool value)
		{
			n2ZZ = value;
		}
		
		public g2x0 T2ZO()
		{
			return o2Z6;
		}
		
		public void e2Zr(g2x0 value)
		{
			o2Z6 = value;
		}
		
		public IOrthogonalizer n2ZG()
		{
			return a2ZB;
		}
		
		public void u2ZQ(IOrthogonalizer value)
		{
			a2ZB = value;
		}
		
		public E2hN H2ZS()
		{
			return z2ZC;
		}
		
		public void X2ZD(E2hN value)
		{
			z2ZC = value;
		}
		
		public O2hm a2Zw()
		{
			return R2Z4;
		}
		
		public void U2ZJ(O2hm value)
		{
			R2Z4 = value;
		}
		
		public StubEdgeLabelHandler E2Zv()
		{
			return Q2Zz;
		}
		
		public void P2ZU(StubEdgeLabelHandler value)
		{
			Q2Zz = value;
		}
		
		/// <summary>
		/// Called twice in m2IX: once to prepare the grid helper before compaction and once to call
		/// x2aV at the end. The compactor must not change between those calls, or the pair becomes
		/// unbalanced.
		/// </summary>
		private bool IsGridHelperNeeded()
		{
			bool result = false;
			if (H2ZS() is OrthogonalCompactionStage && ((OrthogonalCompactionStage)H2ZS()).S2KX() == 0)
			{
				result = true;
			}
			return result;
		}
		
		/// <summary>
		/// Maps an edge of the representation back to an input edge. A temporary edge is resolved
		/// through its reverse. The result is looked up under EdgeDescriptorDataKey, and the
		/// default descriptor is returned when the original, the graph, the mapper or the entry is
		/// null.
		/// </summary>
		private OrthogonalLayoutEdgeDescriptor GetEdgeDescriptor(Edge edge, OrthogonalRepresentation representation)
		{
			PlanarizationInfo embedding = (PlanarizationInfo) representation.GetPlanarInformation();
			Edge original = embedding.IsTemporary(edge)?embedding.GetOriginalEdge(embedding.GetReverse(edge)):embedding.GetOriginalEdge(edge);
			if (original != null && edge.Graph != null)
			{
				IMapper<Edge, OrthogonalLayoutEdgeDescriptor> descriptors = edge.Graph.Context.GetItemData<zaldaNia.Layout.Orthogonal.OrthogonalLayoutEdgeDescriptor>(OrthogonalLayout.EdgeDescriptorDataKey);
				if (descriptors != null && descriptors[original] != null)
				{
					return descriptors[original];
				}
			}
			return defaultEdgeDescriptor;
		}
		/// <summary>
		/// LinkCoreLayouts chains the stages in the stack with m2IX as the innermost layout, so
		/// each enabled stage can process the graph before and after the core.
		/// </summary>
		public void ApplyLayout(zaldaNia.Layout.Graph.LayoutGraph graph)
		{
			LayoutStageStack.LinkCoreLayouts(Q2IO.Stack, m2IX).ApplyLayout(graph);
		}
		protected internal void m2IX(zaldaNia.Layout.Graph.LayoutGraph graph)
		{
			LayoutAbortController abortController = graph.Context.LayoutAbortController;
			DateTime startTime = TimeLimitClock.Start();
			// With no edges and no cycle, tree or chain parts, the node at the cursor's current
			// position is centred on (0,0) and the method returns.
			if (graph.Edges.Count == 0 && !HasSubstructures())
			{
				graph.Create_Node_Cursor().Current.Layout.SetCenter(0.0, 0.0);
				return;
			}
			// This snapshot is taken before any temporary edges exist, so the Xg2v handler later
			// receives only the input edges.
			zaldaNia.Utils.YList<Edge> originalEdges = LinkedItemEnumerableExtensions.ToYList<Edge>(graph.Edges);
			OrthogonalRepresentation representation;
			PlanarizationInfo embedding = J2Zf?p2ZF:new PlanarizationInfo(graph);
			EdgeCrossingBendCosts listener = new EdgeCrossingBendCosts(graph, embedding);
			embedding.SetWeightProvider(listener);
			w20c stateKeeper;
			bool isExtended;
			zaldaNia.Utils.YList<Edge> addedEdges;
			PortCoveringNodeBoxes gridHelper;
			zaldaNia.Layout.Graph.LayoutGraph workingGraph;
			IMapper<Edge, OrthogonalLayoutEdgeDescriptor> descriptors;
			IMapper<Edge, EQJ[]> portData;
			// Cycle nodes are unhidden, the chain, tree and grouping handlers are called in that
			// order, and then ANSO runs. Their counterparts then run in reverse order and cycle
			// nodes are hidden again, which keeps each before/after pair nested around ANSO.
			if (J2Zu())
			{
				portData = graph.Context.GetItemData<EQJ[]>(LayoutDataKeys.TranslatorEdgeLabelLayoutDataKey);
				if (portData != null)
				{
					if (o2Zt() != null)
					{
						o2Zt().UnhideCycleNodes();
					}
					if (S2Za() != null)
					{
						S2Za().U2tv();
					}
					if (E2ZH() != null)
					{
						E2ZH().r2c8();
					}
					if (M2Zh() != null)
					{
						M2Zh().K2pF(graph);
					}
					Q2Zz.ANSO(embedding, portData, U2Zs);
					if (M2Zh() != null)
					{
						M2Zh().E2pt(graph);
					}
					if (E2ZH() != null)
					{
						E2ZH().QNDg(graph);
					}
					if (S2Za() != null)
					{
						S2Za().A2tT();
					}
					if (o2Zt() != null)
					{
						o2Zt().HideCycleNodes();
					}
				}
			}
			if (M2Zh() != null)
			{
				// From here on, the grouping handler listens to changes of the embedding.
				embedding.AddListener(M2Zh());
			}
			abortController.Check();
			bool groupingPrepared;
			if (!J2Zf)
			{
				if (E2ZH() != null)
				{
					groupingPrepared = false;
					// The K2pF/E2pt pair wraps yND7 only when F2ty() is false; groupingPrepared
					// records whether E2pt is still owed.
					if (M2Zh() != null && !E2ZH().F2ty())
					{
						M2Zh().K2pF(graph);
						groupingPrepared = true;
					}
					// When yND7 returns true, the tree handler and the embedding are disposed, the
					// label handler is finished when enabled, and the method returns without
					// orthogonalization or compaction.
					if (E2ZH().yND7(graph))
					{
						E2ZH().Dispose(graph);
						embedding.Dispose();
						if (J2Zu())
						{
							Q2Zz.s2VW();
							Q2Zz.L2V2();
							Q2Zz.n2hq();
						}
						return;
					}
					if (groupingPrepared)
					{
						M2Zh().E2pt(graph);
					}
					if (E2ZH() is TreeSubstructureStage)
					{
						Q2Zz.r2ht(((TreeSubstructureStage) E2ZH()).W2h1());
					}
				}
				if (S2Za() != null)
				{
					S2Za().l2tU(graph);
				}
				if (o2Zt() != null)
				{
					o2Zt().AnalyzeCycles(graph);
				}
			}
			stateKeeper = new w20c();
			abortController.Check();
			if (M2Zh() != null)
			{
				M2Zh().H2Fo(defaultEdgeDescriptor);
			}
			TimeSpan timeLimit, totalTime;
			if (!J2Zf)
			{
				if (A2Z0)
				{
					stateKeeper.P20t(graph);
				}
				o2Z6.eNin(embedding);
				if (graph.Edges.Count != 0)
				{
					if (o2Z6 is k2hL)
					{
						TimeSpan planarizationTime;
						// For example, a 10 s limit gives the planarizer floor(10000 × 0.3) = 3000
						// ms. With no limit, the milliseconds of TimeSpan.MaxValue are passed on.
						if (!(K2IB()==TimeSpan.MaxValue))
						{
							totalTime=K2IB();
							planarizationTime=TimeSpan.FromMilliseconds(Math.Floor(totalTime.TotalMilliseconds*0.3));
						}
						else
						{
							planarizationTime=TimeSpan.MaxValue;
						}
						timeLimit=planarizationTime;
						((k2hL) o2Z6).RNi6((long) timeLimit.TotalMilliseconds);
					}
					o2Z6.oNiB();
				}
			}
			abortController.Check();
			// For an Xg2v handler, R2Z4 hands it the port data after the extension. Later,
			// Remove180DegreeBends gets no handler and J2Fy is skipped.
			isExtended = Q2Zz is Xg2v;
			if (R2Z4 != null)
			{
				R2Z4.ENiv(U2Zs);
				R2Z4.eNin(embedding);
				R2Z4.jNiH(M2Zh());
				R2Z4.fNib();
				// From here on, embedding is R2Z4's result, so the representation and the later
				// removal of added edges both use it.
				embedding = R2Z4.dNiK();
				if (isExtended)
				{
					IMapper<Edge, EQJ[]> extendedPortData = graph.Context.GetItemData<EQJ[]>(LayoutDataKeys.TranslatorEdgeLabelLayoutDataKey);
					if (extendedPortData != null)
					{
						((Xg2v)Q2Zz).Pg2U(auxiliaryData, embedding, extendedPortData, originalEdges);
					}
				}
				representation = new OrthogonalRepresentation(embedding);
			}
			else
			{
				representation = new OrthogonalRepresentation(embedding);
			}
			a2ZB.eNiT(representation);
			addedEdges = new zaldaNia.Utils.YList<Edge>();
			if (graph.Edges.Count != 0)
			{
				// The marked-edge mapper is published under x2j1.H2j4 only while PNic runs.
				// ConnectStarNeighbors keeps reading the local mapper afterwards.
				IMapper<Edge, bool> markedEdges = zaldaNia.Utils.Mappers.CreateEdgeMapper<bool>();
				graph.Context.AddItemData(x2j1.H2j4, markedEdges);
				bool treesIntegrated;
				if (a2ZB is k2hL)
				{
					// Gives the orthogonalizer the larger of half the remaining time and 40% of
					// the total. With a 10 s limit and 2 s elapsed, max(4000, 4000) = 4000 ms;
					// with 9 s elapsed, max(500, 4000) = 4000 ms.
					TimeSpan remaining = K2IB()-TimeLimitClock.Elapsed(startTime);
					TimeSpan orientationTime;
					if (!(K2IB()==TimeSpan.MaxValue))
					{
						double halfRemaining = remaining.TotalMilliseconds*0.5;
						totalTime=K2IB();
						orientationTime=TimeSpan.FromMilliseconds(Math.Max(halfRemaining,Math.Floor(totalTime.TotalMilliseconds*0.4)));
					}
					else
					{
						orientationTime=TimeSpan.MaxValue;
					}
					TimeSpan orientationLimit = orientationTime;
					((k2hL) a2ZB).RNi6((long) orientationLimit.TotalMilliseconds);
				}
				a2ZB.PNic();
				graph.Context.Remove<bool>(x2j1.H2j4);
				treesIntegrated = E2ZH() != null && E2ZH().D2tW() && E2ZH().w2ch() == TreeSubstructureStyle.Integrated;
				if (Q2ZA() && !treesIntegrated)
				{
					// Connector and end nodes of trees, cycles and chains are collected so that
					// CanConnect never attaches a new edge to them.
					System.Collections.Generic.ISet<Node> excludedNodes = new HashSet<Node>();
					if (E2ZH() != null)
					{
						CollectionUtil.AddAll<Node>(excludedNodes, E2ZH().gNDy());
					}
					if (o2Zt() != null)
					{
						CollectionUtil.AddAll<Node>(excludedNodes, o2Zt().GetConnectorNodes());
					}
					if (S2Za() != null)
					{
						CollectionUtil.AddAll<Node>(excludedNodes, S2Za().e2tD());
					}
					addedEdges.Splice(ConnectStarNeighbors(representation, markedEdges, excludedNodes, embedding));
				}
			}
			// Substructures are routed into the representation in a fixed order: cycles, chains,
			// trees, then grouping.
			if (!J2Zf)
			{
				if (o2Zt() != null)
				{
					o2Zt().RouteCycles(representation, embedding);
				}
				if (S2Za() != null)
				{
					S2Za().n2tn(representation, embedding);
				}
				if (E2ZH() != null)
				{
					E2ZH().RNDX(graph, representation, embedding);
				}
				if (M2Zh() != null)
				{
					M2Zh().A2ps(graph, representation, embedding, Q2Zz, w2Zg());
				}
				if (A2Z0)
				{
					stateKeeper.F20F(representation);
					stateKeeper.j20p();
				}
			}
			if (w2Zg())
			{
				BalanceEdgeSides(graph, representation);
			}
			abortController.Check();
			// The helper is always created but is filled only when the compactor needs it, and
			// IsGridHelperNeeded guards the matching x2aV at the end.
			gridHelper = new PortCoveringNodeBoxes();
			if (IsGridHelperNeeded())
			{
				gridHelper.P2ah(graph, U2Zs);
			}
			// Edges that the representation did not insert are split at their bends.
			// RemoveBendNodes near the end is the matching step.
			foreach (Edge edge in representation.GetGraph().Collect_All_Edges())
			{
				if (!representation.IsInsertedEdge(edge))
				{
					representation.SplitAtBends(edge);
				}
			}
			{
				workingGraph=representation.GetGraph();
				{
					// Each entry gets its own CreateCopy() result, and only the label handler
					// receives this mapper.
					descriptors=zaldaNia.Utils.Mappers.CreateMapper<Edge, OrthogonalLayoutEdgeDescriptor>();
					foreach (Edge edge in workingGraph.Edges)
					{
						if (!representation.IsInsertedEdge(edge))
						{
							OrthogonalLayoutEdgeDescriptor descriptor=GetEdgeDescriptor(edge, representation);
							if (descriptor != null)
							{
								descriptors[edge]=descriptor.CreateCopy();
							}
						}
					}
					if (J2Zu())
					{
						if (M2Zh() != null)
						{
							M2Zh().t2F8(Q2Zz);
						}
						Q2Zz.Q2VN(descriptors);
						Q2Zz.x2Vm(representation);
						Q2Zz.lNSz();
					}
					foreach (Edge edge in workingGraph.Edges)
					{
						if (!representation.IsInsertedEdge(edge))
						{
							OrthogonalLayoutEdgeDescriptor descriptor=descriptors[edge];
							if (descriptor != null)
							{
								// Lengths are in grid units. For example, extra 10, minimum 30 and
								// spacing 10 give 4. The current first value raises it further. If
								// both ends are fixed, the larger of the first and last minimums
								// applies; if one end is fixed, only that end's minimum applies.
								// Both directions get the same value.
								int extraLength=GetExtraLength(edge, representation);
								int minLength=(int) Math.Ceiling((extraLength+descriptor.MinimumSegmentLength)/U2Zs);
								int minFirstLength=(int) Math.Ceiling((extraLength+descriptor.MinimumFirstSegmentLength)/U2Zs);
								int minLastLength=(int) Math.Ceiling((extraLength+descriptor.MinimumLastSegmentLength)/U2Zs);
								int minEndLength=Math.Max(minFirstLength, minLastLength);
								int length=Math.Max(minLength, representation.GetFirstValue(edge));
								bool sourceFixed=IsFixedNode(edge.Source, representation);
								bool targetFixed=IsFixedNode(edge.Target, representation);
								if (sourceFixed & targetFixed && length < minEndLength)
								{
									length=minEndLength;
								}
								else if (sourceFixed && length < minFirstLength)
								{
									length=minFirstLength;
								}
								else if (targetFixed && length < minLastLength)
								{
									length=minLastLength;
								}
								representation.SetFirstValue(edge, length);
								representation.SetFirstValue(representation.GetReverseEdge(edge), length);
							}
						}
					}
					abortController.Check();
					// Paths of the input edges are reset before compaction writes new coordinates.
					foreach (Edge edge in graph.Edges)
					{
						edge.ResetPath(true);
					}
					if (z2ZC is k2hL)
					{
						// The compactor gets the larger of the remaining time and 30% of the
						// total. With 10 s and 9.5 s elapsed, max(500, 3000) = 3000 ms; a negative
						// remainder still yields 3000.
						TimeSpan remainingTime=K2IB()-TimeLimitClock.Elapsed(startTime);
						TimeSpan compactionTime;
						if (!(K2IB()==TimeSpan.MaxValue))
						{
							double remainingMilliseconds=remainingTime.TotalMilliseconds;
							totalTime=K2IB();
							compactionTime=TimeSpan.FromMilliseconds(Math.Max(remainingMilliseconds,Math.Floor(totalTime.TotalMilliseconds*0.3)));
						}
						else
						{
							compactionTime=TimeSpan.MaxValue;
						}
						TimeSpan compactionLimit=compactionTime;
						((k2hL) z2ZC).RNi6((long) compactionLimit.TotalMilliseconds);
					}
					z2ZC.ENiv(U2Zs);
					z2ZC.eNiT(representation);
					z2ZC.vNiU();
					// The label handler is passed to Remove180DegreeBends only for the non-Xg2v
					// handler, when a grouping handler exists and its u2FU().tRP is nonzero.
					if (J2Zu())
					{
						Q2Zz.m2hF(gridHelper);
						if (!isExtended && M2Zh() != null && M2Zh().u2FU().tRP != 0)
						{
							representation.Remove180DegreeBends(Q2Zz);
						}
						else
						{
							representation.Remove180DegreeBends(null);
						}
					}
					// J2Fy runs only when the abort check returns false and time remains or there
					// is no limit.
					if (!isExtended && M2Zh() != null)
					{
						TimeSpan timeLeft=K2IB()-TimeLimitClock.Elapsed(startTime);
						if (!abortController.Check())
						{
							if (K2IB()==TimeSpan.MaxValue || timeLeft > TimeSpan.Zero)
							{
								M2Zh().J2Fy(workingGraph);
							}
						}
					}
					// Cleanup runs roughly in reverse of setup: temporary edges leave the
					// embedding, R2Z4 merges, the planarizer or representation is disposed,
					// handlers finish, bend nodes go, and substructure handlers reset.
					foreach (Edge edge in addedEdges)
					{
						embedding.RemoveEdge(edge);
					}
					if (R2Z4 != null)
					{
						R2Z4.Merge();
					}
					if (J2Zf)
					{
						representation.Dispose();
					}
					if (!J2Zf)
					{
						o2Z6.Dispose();
					}
					if (E2ZH() != null)
					{
						E2ZH().UND5(graph, representation);
					}
					if (M2Zh() != null)
					{
						M2Zh().N2Fm(graph, defaultEdgeDescriptor);
					}
					if (J2Zu())
					{
						Q2Zz.s2VW();
						Q2Zz.L2V2();
					}
					if (d2ZI)
					{
						Q2Zz.n2hq();
					}
					representation.RemoveBendNodes();
					if (S2Za() != null)
					{
						S2Za().I2th(workingGraph);
					}
					if (E2ZH() != null)
					{
						E2ZH().Dispose(workingGraph);
					}
					if (o2Zt() != null)
					{
						o2Zt().Reset();
					}
					if (IsGridHelperNeeded())
					{
						gridHelper.x2aV();
					}
				}
			}
		}
		
		/// <summary>
		/// Works only on straight edges (one-character shapes) between non-bend nodes. It compares
		/// the zero-angle neighbours on either side at the source and, through the reverse edge, at
		/// the target. If they differ, shape d becomes d, turn, d. The turn is clockwise when
		/// difference &lt; 0 or (difference == 0 and reverseDifference &lt; 0); otherwise it is
		/// counterclockwise. Example: next 0, previous 2 gives −2, so the turn is clockwise.
		/// </summary>
		private void BalanceEdgeSides(zaldaNia.Layout.Graph.LayoutGraph graph, OrthogonalRepresentation representation)
		{
			foreach (Edge edge in graph.Edges)
			{
				string shape=representation.GetShape(edge);
				if (!representation.IsInsertedEdge(edge) && shape.Length == 1 && !representation.IsBend(edge.Source) && !representation.IsBend(edge.Target))
				{
					Edge reverse=representation.GetReverseEdge(edge);
					int nextCount=CountForward(edge, representation);
					int previousCount=CountBackward(edge, representation);
					int reverseNextCount=CountForward(reverse, representation);
					int reversePreviousCount=CountBackward(reverse, representation);
					int difference=nextCount-previousCount;
					int reverseDifference=reverseNextCount-reversePreviousCount;
					if (difference != 0 || reverseDifference != 0)
					{
						OrthogonalDirection direction=OrthogonalDirection.FromCharacter(shape[0]);
						OrthogonalDirection bendDirection=(difference < 0 || (difference == 0 && reverseDifference < 0))?direction.TurnClockwise():direction.TurnCounterClockwise();
						OrthogonalDirection first=direction;
						string prefix;
						if (first==null)
						{
							prefix=null;
						}
						else
						{
							prefix=first.ToString();
						}
						string middle=bendDirection.ToString();
						OrthogonalDirection last=direction;
						string suffix;
						if (last==null)
						{
							suffix=null;
						}
						else
						{
							suffix=last.ToString();
						}
						string newShape=prefix+middle+suffix;
						representation.SetShape(edge, newShape);
						representation.UpdateReverseShape(edge);
					}
				}
			}
		}
		
		/// <summary>
		/// Counts from the edge itself backwards around its source while angles stay 0, stopping at
		/// the first nonzero angle. A source with one out-edge gives 0. CountForward instead starts
		/// at the next edge.
		/// </summary>
		private static int CountBackward(Edge edge, OrthogonalRepresentation representation)
		{
			if (edge.Source.OutDegree == 1)
			{
				return 0;
			}
			PlanarEmbedding embedding=representation.GetPlanarInformation();
			int count=0;
			Edge current=edge;
			while (representation.GetAngle(current)==0)
			{
				count++;
				current=embedding.GetCyclicPreviousOutEdge(current);
			}
			return count;
		}
		
		private static int CountForward(Edge edge, OrthogonalRepresentation representation)
		{
			if (edge.Source.OutDegree == 1)
			{
				return 0;
			}
			PlanarEmbedding embedding=representation.GetPlanarInformation();
			int count=0;
			Edge current=embedding.GetCyclicNextOutEdge(edge);
			while (representation.GetAngle(current)==0)
			{
				count++;
				current=embedding.GetCyclicNextOutEdge(current);
			}
			return count;
		}
		
		/// <summary>
		/// True if any cycle part, tree entry or chain exists. The m2IX early return depends on
		/// this, so graphs without edges still get laid out when substructures remain.
		/// </summary>
		private bool HasSubstructures()
		{
			if (o2Zt() != null && o2Zt().GetCycleParts() != null && !CollectionUtil.IsNullOrEmpty<CycleSubstructureToolkit.CyclePart>(o2Zt().GetCycleParts()))
			{
				return true;
			}
			if (E2ZH() != null && E2ZH().d2cR() != null && !CollectionUtil.IsNullOrEmpty<object>(E2ZH().d2cR()))
			{
				return true;
			}
			if (S2Za() != null && S2Za().GetChains() != null && !CollectionUtil.IsNullOrEmpty<OrthogonalChainHandler.ChainInfo>(S2Za().GetChains()))
			{
				return true;
			}
			return false;
		}
		
		/// <summary>
		/// Crossing nodes of degree 4 or more have their out-edges grouped into four sides. Sides
		/// are gathered for all such nodes before any shape or edge changes, so later edits don't
		/// alter which nodes qualify. Sides without marked edges are spread out, then all of a
		/// node's edges go to CreateConnectingEdges in rotation order.
		/// </summary>
		private zaldaNia.Utils.YList<Edge> ConnectStarNeighbors(OrthogonalRepresentation representation, IMapper<Edge, bool> markedEdges, System.Collections.Generic.ISet<Node> excludedNodes, PlanarizationInfo embedding)
		{
			zaldaNia.Utils.YList<YList<Edge>[]> sideLists=new zaldaNia.Utils.YList<YList<Edge>[]>();
			zaldaNia.Utils.YList<Edge> result;
			foreach (Node node in representation.GetGraph().Nodes)
			{
				if (representation.IsCrossing(node) && node.Degree >= 4)
				{
					sideLists.Add(GetSideEdges(node, representation));
				}
			}
			result=new zaldaNia.Utils.YList<Edge>();
			foreach (zaldaNia.Utils.YList<Edge>[] sides in sideLists)
			{
				zaldaNia.Utils.YList<Edge> allEdges=new zaldaNia.Utils.YList<Edge>();
				zaldaNia.Utils.YList<Edge> createdEdges;
				for (int i=0;i < sides.Length;i++)
				{
					if (!ContainsMarked(sides[i], markedEdges))
					{
						SpreadSideEdges(sides[i], representation);
					}
					allEdges.Splice(sides[i]);
				}
				createdEdges=CreateConnectingEdges(allEdges, representation, excludedNodes, embedding);
				result.Splice(createdEdges);
			}
			return result;
		}
		
		private static bool ContainsMarked(zaldaNia.Utils.YList<Edge> edges, IMapper<Edge, bool> markedEdges)
		{
			foreach (Edge edge in edges)
			{
				if (markedEdges[edge])
				{
					return true;
				}
			}
			return false;
		}
		
		/// <summary>
		/// Builds a chain from each edge and connects every accepted neighbouring pair, then tries
		/// the last chain against the first to close the ring. Lists with fewer than two edges
		/// yield nothing. Each new edge is marked original in the embedding.
		/// </summary>
		private zaldaNia.Utils.YList<Edge> CreateConnectingEdges(zaldaNia.Utils.YList<Edge> edges, OrthogonalRepresentation representation, System.Collections.Generic.ISet<Node> excludedNodes, PlanarizationInfo embedding)
		{
			zaldaNia.Utils.YList<Edge> result=new zaldaNia.Utils.YList<Edge>();
			if (edges.Count < 2)
			{
				return result;
			}
			Chain previous=null;
			Chain first=null;
			foreach (Edge edge in edges)
			{
				Chain chain=new Chain(edge, representation);
				if (previous == null)
				{
					first=chain;
				}
				else if (CanConnect(previous, chain, representation, excludedNodes))
				{
					Edge newEdge=CreateConnectingEdge(previous, chain, representation);
					embedding.MarkOriginal(newEdge);
					result.Add(newEdge);
				}
				previous=chain;
			}
			if (CanConnect(previous, first, representation, excludedNodes))
			{
				Edge closingEdge=CreateConnectingEdge(previous, first, representation);
				embedding.MarkOriginal(closingEdge);
				result.Add(closingEdge);
			}
			return result;
		}
		
		/// <summary>
		/// Both chains must be simple, the second's start angle must be at most 1, their last
		/// directions must match, and neither end node may be excluded.
		/// </summary>
		private static bool CanConnect(Chain first, Chain second, OrthogonalRepresentation representation, System.Collections.Generic.ISet<Node> excludedNodes)
		{
			return first.IsSimple() && second.IsSimple() && representation.GetAngle(second.GetStartEdge())<=1 && second.GetLastDirection().IsSameAs(first.GetLastDirection()) && !excludedNodes.Contains(first.EndNode) && !excludedNodes.Contains(second.EndNode);
		}
		
		/// <summary>
		/// The edge runs from the second chain's end to the first's, splitting the face of the
		/// second's start edge. Up gives "&lt;", Down "&gt;", Right "^" and Left "_". Both
		/// endpoints are then flagged as bends.
		/// </summary>
		private static Edge CreateConnectingEdge(Chain first, Chain second, OrthogonalRepresentation representation)
		{
			Edge edge=representation.GetGraph().CreateEdge(second.GetEndNode(), first.GetEndNode(), null, RelativePosition.After, null, RelativePosition.After);
			PlanarizationInfo embedding=(PlanarizationInfo) representation.GetPlanarInformation();
			embedding.SplitFace(embedding.GetFace(second.GetStartEdge()), edge);
			OrthogonalDirection direction=second.GetLastDirection();
			if (OrthogonalDirection.Up.IsSameAs(direction))
			{
				representation.SetShape(edge, "<");
			}
			else if (OrthogonalDirection.Down.IsSameAs(direction))
			{
				representation.SetShape(edge, ">");
			}
			else if (OrthogonalDirection.Right.IsSameAs(direction))
			{
				representation.SetShape(edge, "^");
			}
			else if (OrthogonalDirection.Left.IsSameAs(direction))
			{
				representation.SetShape(edge, "_");
			}
			representation.UpdateReverseShape(edge);
			representation.SetBend(edge.Source);
			representation.SetBend(edge.Target);
			return edge;
		}
		
		/// <summary>
		/// Does nothing with fewer than three edges, or if any edge ends at a non-crossing, a
		/// target of degree other than 2, or has a shape longer than two characters. Offsets are
		/// index minus Count/2; for 4 edges they are −2, −1, 0, 1.
		/// </summary>
		private void SpreadSideEdges(zaldaNia.Utils.YList<Edge> edges, OrthogonalRepresentation representation)
		{
			if (edges.Count < 3)
			{
				return ;
			}
			foreach (Edge edge in edges)
			{
				if (!representation.IsCrossing(edge.Target) || representation.GetShape(edge).Length > 2 || edge.Target.Degree != 2)
				{
					return ;
				}
			}
			int middle=edges.Count/2;
			int index=0;
			foreach (Edge edge in edges)
			{
				string shape=GetSpreadShape(edge, index-middle, representation);
				representation.SetShape(edge, shape);
				representation.UpdateReverseShape(edge);
				index++;
			}
		}
		
		public SubstructureProcessor E2ZH()
		{
			return treeHandler;
		}
		
		public void H2ZK(SubstructureProcessor value)
		{
			treeHandler = value;
		}
		
		public OrthogonalChainHandler S2Za()
		{
			return chainHandler;
		}
		
		public void e2Z9(OrthogonalChainHandler value)
		{
			chainHandler = value;
		}
		
		public CycleSubstructureToolkit o2Zt()
		{
			return cycleHandler;
		}
		
		public void c2Zq(CycleSubstructureToolkit value)
		{
			cycleHandler = value;
		}
		
		public BusComponentAssigner M2Zh()
		{
			return groupingHandler;
		}
		
		public void V2ZV(BusComponentAssigner value)
		{
			groupingHandler = value;
		}
		
		/// <summary>
		/// Offset 0 keeps only the first character; any other offset adds one turn whose side
		/// depends on the sign. For example, "&lt;" with a negative offset becomes "&lt;_", and
		/// with a positive one "&lt;^". Any first character other than "&lt;", "&gt;" or "^" falls
		/// to the last case.
		/// </summary>
		private static string GetSpreadShape(Edge edge, int offset, OrthogonalRepresentation representation)
		{
			string first=representation.GetShape(edge).Substring(0, 1);
			if (offset == 0)
			{
				return first;
			}
			if ("<".Equals(first))
			{
				return first+((offset < 0)?"_":"^");
			}
			if (">".Equals(first))
			{
				return first+((offset < 0)?"^":"_");
			}
			if ("^".Equals(first))
			{
				return first+((offset < 0)?"<":">");
			}
			return first+((offset < 0)?">":"<");
		}
		
		/// <summary>
		/// Walks the out-edges from the first edge with a positive angle. Each later edge with a
		/// nonzero angle starts the next side, so the four-slot array holds at most three such
		/// later edges.
		/// </summary>
		private static YList<Edge>[] GetSideEdges(Node node, OrthogonalRepresentation representation)
		{
			YList<Edge>[] sides=new YList<Edge>[4];
			for (int i=0;i < sides.Length;i++)
			{
				sides[i]=new YList<Edge>();
			}
			int side=0;
			Edge firstEdge=GetFirstCornerEdge(node, representation);
			ICursor<Edge> cursor=node.GetOutEdgeCursor(firstEdge);
			for (int i=0;i < node.OutDegree;i++)
			{
				Edge edge=cursor.Current;
				if (i > 0 && representation.GetAngle(edge)!=0)
				{
					side++;
				}
				sides[side].Add(edge);
				mXNt.QXNq<Edge>(cursor);
			}
			return sides;
		}
		
		private static Edge GetFirstCornerEdge(Node node, OrthogonalRepresentation representation)
		{
			foreach (Edge edge in node.OutEdges)
			{
				if (representation.GetAngle(edge) > 0)
				{
					return edge;
				}
			}
			return null;
		}
		
		private bool IsFixedNode(Node node, OrthogonalRepresentation representation)
		{
			if (representation.IsCrossing(node))
			{
				return true;
			}
			// Nodes are fixed when the representation marks them, or when the planarizer of type
			// OrthogonalLayoutStepRunner reports them.
			return T2ZO() is OrthogonalLayoutStepRunner && ((OrthogonalLayoutStepRunner) T2ZO()).ogWh().IsFinished(node);
		}
		
		/// <summary>
		/// For each endpoint that is a bend, adds half the size of every crossing reached through
		/// its other edges: half the width when that edge's first direction is Up or Down,
		/// otherwise half the height. Example: one Up edge to a crossing 20 wide adds 10. The int
		/// cast truncates after each addition.
		/// </summary>
		private int GetExtraLength(Edge edge, OrthogonalRepresentation representation)
		{
			int length=0;
			if (representation.IsBend(edge.Source))
			{
				foreach (Edge outEdge in edge.Source.OutEdges)
				{
					Node target=outEdge.Target;
					if ((object) outEdge != (object) edge && representation.IsCrossing(target))
					{
						OrthogonalDirection direction=representation.GetFirstDirection(outEdge);
						bool horizontal=OrthogonalDirection.Up.IsSameAs(direction) || OrthogonalDirection.Down.IsSameAs(direction);
						length=(int) (length+(horizontal?target.Layout.Width*0.5:target.Layout.Height*0.5));
					}
				}
			}
			if (representation.IsBend(edge.Target))
			{
				foreach (Edge inEdge in edge.Target.InEdges)
				{
					Node source=inEdge.Source;
					if ((object) inEdge != (object) edge && representation.IsCrossing(source))
					{
						OrthogonalDirection direction=representation.GetFirstDirection(inEdge);
						bool horizontal=OrthogonalDirection.Up.IsSameAs(direction) || OrthogonalDirection.Down.IsSameAs(direction);
						length=(int) (length+(horizontal?source.Layout.Width*0.5:source.Layout.Height*0.5));
					}
				}
			}
			return length;
		}
		
		/// <summary>
		/// Follows an edge through consecutive bend nodes to the first non-bend node, joining
		/// shapes on the way. At each bend, the out-edge taken is the first or last one that isn't
		/// the reverse of the incoming edge. The chain is simple when the end has degree 2 and the
		/// shape has under three characters, or has three with equal first and last characters,
		/// such as "^&gt;^".
		/// </summary>
		private sealed class Chain
		{
			
			/// <summary>
			/// Read directly by CanConnect and returned by GetEndNode.
			/// </summary>
			internal readonly Node EndNode;
			
			private readonly Edge startEdge;
			
			private readonly OrthogonalDirection firstDirection;
			
			private readonly OrthogonalDirection lastDirection;
			
			private readonly bool isSimple;
			
			private readonly string shape;
			
			internal Chain(Edge edge, OrthogonalRepresentation representation)
			{
				startEdge=edge;
				shape=representation.GetShape(edge);
				Edge current=edge;
				while (representation.IsBend(current.Target))
				{
					Edge reverse=representation.GetReverseEdge(current);
					current=((object) current.Target.FirstOutEdge == (object) reverse)?current.Target.LastOutEdge:current.Target.FirstOutEdge;
					shape=GetShape()+representation.GetShape(current);
				}
				EndNode=current.Target;
				isSimple=EndNode.Degree == 2 && (GetShape().Length < 3 || (GetShape().Length == 3 && GetShape()[0] == GetShape()[2]));
				firstDirection=OrthogonalDirection.FromCharacter(GetShape()[0]);
				lastDirection=OrthogonalDirection.FromCharacter(GetShape()[GetShape().Length-1]);
			}
			
			public Edge GetStartEdge()
			{
				return startEdge;
			}
			
			public OrthogonalDirection GetFirstDirection()
			{
				return firstDirection;
			}
			
			public OrthogonalDirection GetLastDirection()
			{
				return lastDirection;
			}
			
			public bool IsSimple()
			{
				return isSimple;
			}
			
			public string GetShape()
			{
				return shape;
			}
			
			public Node GetEndNode()
			{
				return EndNode;
			}
		}
	}
	#pragma warning restore
}
