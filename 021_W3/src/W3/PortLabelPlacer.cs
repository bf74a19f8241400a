/*
 * Places edge labels that belong to an edge's source or target end next to the node border, and
 * picks the side and port position of those edges at each node. Initialize sorts these end labels
 * into per-edge g7U3 groups held in sourceLabelGroups and targetLabelGroups, and every later step
 * reads and rewrites these two mappers. AssignSameLayerLabelGroups creates the sideBlockedEdges
 * set, which MergeGroupedEdges and CanUseSide read, so it must run before AssignPorts.
 * BeginDistribution creates the SideDistributor. AssignPorts then handles one node at a time: it
 * merges grouped edges onto representatives, splits self-loops into helper edges, sorts ends onto
 * the four sides, places ports and groups, and copies results back. EndDistribution drops the
 * group mappers, so it has to come after the last AssignPorts.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Hierarchical;
using zaldaNia.Utils;

namespace W3
{
	/// <summary>
	/// Holds state for one layout run: the two group mappers keyed by edge, the self-loop map of
	/// the node being placed, the edges barred from side ports and the default border gap ratio.
	/// </summary>
	internal sealed class PortLabelPlacer
	{
		internal double GetBorderToPortGapRatio()
		{
			return this.borderToPortGapRatio;
		}

		/// <summary>
		/// GetBorderGapRatio uses this value only when the node's descriptor gives no ratio of its
		/// own.
		/// </summary>
		internal void SetBorderToPortGapRatio(double ratio)
		{
			this.borderToPortGapRatio = ratio;
		}

		/// <summary>
		/// Stores the label handler for the later steps and returns whether any end label was put
		/// into a group. A false result means no group exists, so there is nothing for port-label
		/// placement to do. The router from the item factory has I7aj called before the collection
		/// and P7aS after it.
		/// </summary>
		internal bool Initialize(LayoutGraph graph, HierarchicalLayoutContext context)
		{
			this.labelData = HierarchicalEdgeLabelHandler.GetHandler(graph);
			HierarchicalSelfLoopRouter helper = context.ItemFactory.C7Oh();
			helper.I7aj(graph);
			bool result = this.CollectPortLabels(graph, context);
			helper.P7aS(graph);
			return result;
		}

		/// <summary>
		/// Returns true as soon as any edge has a label whose preferred placement allows the source
		/// or target end. It returns false when there is no label handler or no such label. Unlike
		/// CollectPortLabels, it ignores node types, port groups, bus edges and reversal.
		/// </summary>
		internal static bool HasPortLabels(LayoutGraph graph)
		{
			HierarchicalEdgeLabelHandler data = HierarchicalEdgeLabelHandler.GetHandler(graph);
			if (data == null)
			{
				return false;
			}
			foreach (Edge edge in graph.Edges)
			{
				EQJ[] labels = data.o7Ls(graph, edge, true);
				if (labels != null)
				{
					for (int i = 0; i < labels.Length; i++)
					{
						EdgeLabelPreferredPlacement placement = labels[i].pQF;
						if (placement.AllowsTarget() || placement.AllowsSource())
						{
							return true;
						}
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Checks each incident edge against the mapper for the end that touches this node. A
		/// self-loop is also checked at its target end, because it touches the node at both ends.
		/// GetLabelGroup follows associated edges and skips groups that are no longer alive.
		/// </summary>
		private bool HasLabelGroups(Node node, HierarchicalLayoutContext context)
		{
			foreach (Edge edge in node.Edges)
			{
				bool isSource = edge.Source == node;
				if (PortLabelPlacer.GetLabelGroup(edge, context, isSource ? this.sourceLabelGroups : this.targetLabelGroups) != null)
				{
					return true;
				}
				if (edge.SelfLoop && PortLabelPlacer.GetLabelGroup(edge, context, this.targetLabelGroups) != null)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// True when any incident edge has a nonzero last port position at the end on this node,
		/// and for a self-loop also at its target end. AssignPorts then leaves the node untouched.
		/// Edges without an edge context are skipped.
		/// </summary>
		private static bool HasFixedPortTypes(Node node, HierarchicalLayoutContext context)
		{
			foreach (Edge edge in node.Edges)
			{
				HierarchicalLayoutEdgeContext edgeContext = context.GetEdgeContext(edge);
				if (edgeContext != null)
				{
					bool isSource = edge.Source == node;
					if ((isSource && edgeContext.LastSourcePortPosition != 0) || (!isSource && edgeContext.LastTargetPortPosition != 0))
					{
						return true;
					}
					if (edge.SelfLoop && edgeContext.LastTargetPortPosition != 0)
					{
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Walks every node of nonzero degree and sorts each end label into one of two outcomes.
		/// Labels that may not be grouped at the node only get the parent filter's
		/// AdjustPortLabelPlacement. All other labels are put into a g7U3 group for their edge end.
		/// Only regular nodes create groups. The two proxy node types only have their placement
		/// adjusted, and other node types are skipped.
		/// </summary>
		private bool CollectPortLabels(LayoutGraph graph, HierarchicalLayoutContext context)
		{
			EdgeLabelOrientationSupport portLabels = HierarchicalEdgeLabelHandler.GetParentFilter(graph);
			BusBundleHandler segmentData = BusBundleHandler.getFrom(graph);
			i7fV fragment = i7fV.Get(graph);
			bool result = false;
			// Fresh mappers on every call, so groups from an earlier run are dropped.
			this.sourceLabelGroups = zaldaNia.Utils.Mappers.CreateEdgeMapper<g7U3>();
			this.targetLabelGroups = zaldaNia.Utils.Mappers.CreateEdgeMapper<g7U3>();
			foreach (Node node in graph.Nodes)
			{
				if (node.Degree != 0)
				{
					HierarchicalLayoutNodeContext nodeContext = context.GetNodeContext(node);
					// inFragment is false when the graph carries no i7fV data.
					bool inFragment = fragment != null && fragment.BelongsToTabularGroup(node, nodeContext);
					HierarchicalLayoutNodeType type = nodeContext.Type;
					if (type == HierarchicalLayoutNodeType.Regular)
					{
						foreach (Edge edge in node.OutEdges)
						{
							HierarchicalLayoutEdgeContext edgeContext = context.GetEdgeContext(edge);
							// A source port group stops grouping only when the edge has no source
							// group as well.
							bool sourceHasPortGroup = edgeContext.SourcePortGroup != null && edgeContext.SourceGroup == null;
							EQJ[] labels = this.labelData.o7Ls(graph, edge, true);
							if (labels != null)
							{
								for (int i = 0; i < labels.Length; i++)
								{
									EQJ label = labels[i];
									EdgeLabelPreferredPlacement placement = label.pQF;
									// isAppliedToSegment swaps which end a label counts for. When
									// it is false the test below accepts AllowsSource, and when it
									// is true it accepts AllowsTarget instead.
									bool isAppliedToSegment = BusBundleHandler.isReversed(context, segmentData, edge, label);
									if ((placement.AllowsSource() && !isAppliedToSegment) || (placement.AllowsTarget() && isAppliedToSegment))
									{
										// Labels at a port group, in a tabular group or on a bus
										// edge group are never grouped at the node. Their
										// placement is only adjusted, and only when a parent
										// filter exists.
										if (sourceHasPortGroup || inFragment || (segmentData != null && segmentData.isBusEdgeGroup(label)))
										{
											if (portLabels != null)
											{
												portLabels.AdjustPortLabelPlacement(label);
												// ProcessGroups runs only when the edge's other end
												// lies in a different layer from this node.
												if (inFragment && nodeContext.Layer != context.GetNodeContext(edge.Target).Layer)
												{
													fragment.ProcessGroups(label);
												}
											}
										}
										else
										{
											// Any grouped label makes the whole method return
											// true.
											result = true;
											g7U3 group = this.sourceLabelGroups[edge];
											if (group == null)
											{
												// The first matching label creates the edge's group,
												// and later labels on the same end join it through
												// AddLabel.
												this.sourceLabelGroups[edge] = new g7U3(label, node, edge, graph, context, true);
											}
											else
											{
												group.AddLabel(label);
											}
										}
									}
								}
							}
						}
						// Mirror of the out-edge loop for target ends. Groups go into
						// targetLabelGroups, and the roles of AllowsSource and AllowsTarget are
						// swapped.
						foreach (Edge edge in node.InEdges)
						{
							HierarchicalLayoutEdgeContext edgeContext = context.GetEdgeContext(edge);
							bool targetHasPortGroup = edgeContext.TargetPortGroup != null && edgeContext.TargetGroup == null;
							EQJ[] labels = this.labelData.o7Ls(graph, edge, true);
							if (labels != null)
							{
								for (int i = 0; i < labels.Length; i++)
								{
									EQJ label = labels[i];
									EdgeLabelPreferredPlacement placement = label.pQF;
									bool isAppliedToSegment = BusBundleHandler.isReversed(context, segmentData, edge, label);
									if ((placement.AllowsTarget() && !isAppliedToSegment) || (placement.AllowsSource() && isAppliedToSegment))
									{
										if (targetHasPortGroup || inFragment || (segmentData != null && segmentData.isBusEdgeGroup(label)))
										{
											if (portLabels != null)
											{
												portLabels.AdjustPortLabelPlacement(label);
												if (inFragment && nodeContext.Layer != context.GetNodeContext(edge.Source).Layer)
												{
													fragment.ProcessGroups(label);
												}
											}
										}
										else
										{
											result = true;
											g7U3 group = this.targetLabelGroups[edge];
											if (group == null)
											{
												// The group is built with false where the source
												// loop passes true.
												this.targetLabelGroups[edge] = new g7U3(label, node, edge, graph, context, false);
											}
											else
											{
												group.AddLabel(label);
											}
										}
									}
								}
							}
						}
					}
					else if (type == HierarchicalLayoutNodeType.ProxyForEdgeAtGroup || type == HierarchicalLayoutNodeType.ProxyForContentEdgeAtGroup)
					{
						// Proxy nodes never create groups, and without a parent filter nothing at
						// all is done for them.
						if (portLabels != null)
						{
							foreach (Edge edge in node.Edges)
							{
								bool reversed = context.GetEdgeContext(edge).Reversed;
								EQJ[] labels = this.labelData.o7Ls(graph, edge, true);
								if (labels != null)
								{
									for (int i = 0; i < labels.Length; i++)
									{
										EQJ label = labels[i];
										EdgeLabelPreferredPlacement placement = label.pQF;
										// At a proxy, the end is chosen by whether the edge leaves
										// or enters the node. A reversed edge swaps which
										// placement flag applies at that end.
										if (edge.Source == node)
										{
											if ((placement.AllowsSource() && !reversed) || (placement.AllowsTarget() && reversed))
											{
												portLabels.AdjustPortLabelPlacement(label);
											}
										}
										else if ((placement.AllowsTarget() && !reversed) || (placement.AllowsSource() && reversed))
										{
											portLabels.AdjustPortLabelPlacement(label);
										}
									}
								}
							}
						}
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Must run after Initialize and before any AssignPorts, which relies on the distributor
		/// created here. The router call is skipped when there is no item factory or it yields no
		/// router.
		/// </summary>
		internal void BeginDistribution(LayoutGraph graph, HierarchicalLayoutContext context)
		{
			HierarchicalSelfLoopRouter helper = context.ItemFactory?.C7Oh();
			if (helper != null)
			{
				helper.I7aj(graph);
			}
			this.sideDistributor = new PortLabelPlacer.SideDistributor(this, graph, context);
		}

		internal void EndDistribution(LayoutGraph graph, HierarchicalLayoutContext context)
		{
			// Calls P7aS on the router to pair with I7aj in BeginDistribution, then drops both
			// group mappers. From then on GetLabelGroup returns null for every edge, because the
			// mapper it is given is null.
			context.ItemFactory.C7Oh().P7aS(graph);
			this.sourceLabelGroups = null;
			this.targetLabelGroups = null;
		}

		private void RestoreSelfLoops(LayoutGraph graph, HierarchicalLayoutContext context, List<PortLabelPlacer.SelfLoopData> selfLoops)
		{
			// Each Restore reads the ports its helper edges ended with, so this must run after the
			// helpers' ports are final.
			foreach (PortLabelPlacer.SelfLoopData selfLoop in selfLoops)
			{
				selfLoop.Restore(graph, context);
			}
		}

		/// <summary>
		/// Only regular nodes are split. The map records both helper edges so the direction getters
		/// can find the self-loop data.
		/// </summary>
		private List<PortLabelPlacer.SelfLoopData> SplitSelfLoops(Node node, LayoutGraph graph, HierarchicalLayoutContext context, IMapper<Edge, PortLabelPlacer.SelfLoopData> selfLoopMap)
		{
			// An empty list comes back for non-regular nodes, so the caller has no self-loops to
			// restore for them.
			List<PortLabelPlacer.SelfLoopData> list = new List<PortLabelPlacer.SelfLoopData>();
			if (context.GetNodeContext(node).Type != HierarchicalLayoutNodeType.Regular)
			{
				return list;
			}
			foreach (Edge edge in node.OutEdges)
			{
				if (edge.SelfLoop)
				{
					PortLabelPlacer.SelfLoopData item = new PortLabelPlacer.SelfLoopData(edge);
					list.Add(item);
				}
			}
			// Splitting is done in a second pass because Split removes each self-loop from the
			// graph, and node.OutEdges is no longer being walked at this point.
			foreach (PortLabelPlacer.SelfLoopData selfLoop in list)
			{
				selfLoop.Split(graph, context, this.sourceLabelGroups, this.targetLabelGroups);
				// selfLoopMap is the fresh map made by AssignPorts, so it holds only the helper
				// edges of this node.
				selfLoopMap[selfLoop.GetTargetHelperEdge()] = selfLoop;
				selfLoopMap[selfLoop.GetSourceHelperEdge()] = selfLoop;
			}
			return list;
		}

		/// <summary>
		/// Inserts the two helper edges of each self-loop at the front or back of the already
		/// sorted in-edge and out-edge lists. That position decides where the helpers land when
		/// Distribute walks the lists. Loops that e7aC does not flag and whose c7a4 value is 4 or
		/// -4 are handled by their p79W side. All other loops go by PlaceAtStart and by the
		/// direction of each helper.
		/// </summary>
		private void OrderSelfLoopEdges(HierarchicalLayoutContext context, HierarchicalSelfLoopRouter helper, List<PortLabelPlacer.SelfLoopData> selfLoops, YList<Edge> inEdges, YList<Edge> outEdges)
		{
			foreach (PortLabelPlacer.SelfLoopData selfLoop in selfLoops)
			{
				Edge sourceEdge = selfLoop.GetSourceHelperEdge();
				Edge targetEdge = selfLoop.GetTargetHelperEdge();
				Edge originalEdge = selfLoop.GetSelfLoop();
				int portType = helper.c7a4(originalEdge);
				// The sign of portType sets the order. On the top side, -4 puts the source helper
				// first and the target helper last in inEdges, and 4 does the reverse.
				if (!helper.e7aC(originalEdge) && (portType == 4 || portType == -4))
				{
					PortSides side = helper.p79W(originalEdge).Side;
					if (side == PortSides.Top)
					{
						if (portType == -4)
						{
							inEdges.AddFirst(sourceEdge);
							inEdges.AddLast(targetEdge);
							continue;
						}
						inEdges.AddLast(sourceEdge);
						inEdges.AddFirst(targetEdge);
						continue;
					}
					// The bottom side mirrors the top side, with both helpers going into outEdges.
					if (side == PortSides.Bottom)
					{
						if (portType == -4)
						{
							outEdges.AddLast(sourceEdge);
							outEdges.AddFirst(targetEdge);
							continue;
						}
						outEdges.AddFirst(sourceEdge);
						outEdges.AddLast(targetEdge);
						continue;
					}
					// Sides other than the four named ones put neither helper into any list. Left
					// and Right share the top-side handling, so both helpers go into inEdges.
					if (side != PortSides.Left && side != PortSides.Right)
					{
						continue;
					}
					if (portType == -4)
					{
						inEdges.AddFirst(sourceEdge);
						inEdges.AddLast(targetEdge);
						continue;
					}
					inEdges.AddLast(sourceEdge);
					inEdges.AddFirst(targetEdge);
					continue;
				}
				// A reversed helper enters the node, so it joins the in-edge list. A non-reversed
				// helper leaves the node and joins the out-edge list.
				if (PortLabelPlacer.PlaceAtStart(selfLoop, context))
				{
					if (selfLoop.SourceHelperReversed)
					{
						inEdges.AddFirst(sourceEdge);
					}
					else
					{
						outEdges.AddFirst(sourceEdge);
					}
					if (selfLoop.TargetHelperReversed)
					{
						outEdges.AddFirst(targetEdge);
					}
					else
					{
						inEdges.AddFirst(targetEdge);
					}
				}
				else
				{
					if (selfLoop.SourceHelperReversed)
					{
						inEdges.AddLast(sourceEdge);
					}
					else
					{
						outEdges.AddLast(sourceEdge);
					}
					if (selfLoop.TargetHelperReversed)
					{
						outEdges.AddLast(targetEdge);
					}
					else
					{
						inEdges.AddLast(targetEdge);
					}
				}
			}
		}

		/// <summary>
		/// Groups the node's incident edges by the key from J7v6.d7Ud. The first edge seen with a
		/// key becomes its representative. Each later edge with the same key is recorded in
		/// outRepresentatives or inRepresentatives, depending on its direction, and is returned in
		/// the merged list. Edges with a null key are left alone. A merged edge passes its side
		/// block and its labels to the representative, so ports and labels are placed once per key
		/// and copied back later by CopyPortsFromRepresentatives.
		/// </summary>
		private YList<Edge> MergeGroupedEdges(LayoutGraph graph, HierarchicalLayoutContext context, Node node, IMapper<Edge, Edge> outRepresentatives, IMapper<Edge, Edge> inRepresentatives)
		{
			IMapper<J7v6.Tyar, Edge> representatives = zaldaNia.Utils.Mappers.CreateMapper<J7v6.Tyar, Edge>();
			YList<Edge> mergedEdges = new YList<Edge>();
			foreach (Edge edge in node.Edges)
			{
				bool isOut = edge.Source == node;
				J7v6.Tyar key = J7v6.d7Ud(node, edge, context);
				if (key != null)
				{
					Edge representative = representatives[key];
					if (representative == null)
					{
						representatives[key] = edge;
					}
					else
					{
						if (isOut)
						{
							outRepresentatives[edge] = representative;
						}
						else
						{
							inRepresentatives[edge] = representative;
						}
						mergedEdges.Add(edge);
						// If any merged edge is barred from side ports, its representative becomes
						// barred too.
						if (this.sideBlockedEdges.JYr(edge))
						{
							this.sideBlockedEdges.hYP(representative);
						}
						bool representativeIsOut = representative.Source == node;
						g7U3 group = PortLabelPlacer.GetLabelGroup(edge, context, isOut ? this.sourceLabelGroups : this.targetLabelGroups);
						if (group != null)
						{
							g7U3 representativeGroup = PortLabelPlacer.GetLabelGroup(representative, context, representativeIsOut ? this.sourceLabelGroups : this.targetLabelGroups);
							if (representativeGroup == null)
							{
								// A representative without a group gets an empty one, built with a
								// null first label, so the merged labels have somewhere to go.
								representativeGroup = new g7U3(null, node, representative, graph, context, representativeIsOut);
								if (representativeIsOut)
								{
									this.sourceLabelGroups[representative] = representativeGroup;
								}
								else
								{
									this.targetLabelGroups[representative] = representativeGroup;
								}
							}
							// The merged edge's own entry is cleared, so its labels now live only
							// in the representative's group.
							if (isOut)
							{
								this.sourceLabelGroups[edge] = null;
							}
							else
							{
								this.targetLabelGroups[edge] = null;
							}
							bool expandInReverseDirection;
							// Groups are expanded in reverse when the two ends differ in IsUpward and
							// agree in direction, or agree in IsUpward and differ in direction.
							if (representativeGroup.IsUpward() == group.IsUpward())
							{
								expandInReverseDirection = (isOut != representativeIsOut);
							}
							else
							{
								expandInReverseDirection = (isOut == representativeIsOut);
							}
							// Labels are moved in the order GetLabels returns them.
							foreach (EQJ label in group.GetLabels())
							{
								representativeGroup.AddLabel(label, expandInReverseDirection);
							}
						}
					}
				}
			}
			return mergedEdges;
		}

		/// <summary>
		/// Hides every self-loop at the node. Walking only out-edges visits each self-loop once,
		/// because a self-loop is both an in-edge and an out-edge of its node.
		/// </summary>
		internal void HideSelfLoops(Node node, LayoutGraphHider hider)
		{
			this.HideSelfLoopEdges(hider, node);
		}

		/// <summary>
		/// True unless either selected port candidate of the self-loop is on the right side. A
		/// missing candidate counts as not right. Example: with a left source candidate and no
		/// target candidate the result is true, so both helpers go to the front of their lists.
		/// </summary>
		private static bool PlaceAtStart(PortLabelPlacer.SelfLoopData selfLoop, HierarchicalLayoutContext context)
		{
			HierarchicalLayoutEdgeContext edgeContext = context.GetEdgeContext(selfLoop.GetSelfLoop());
			LayoutPortCandidate selectedSourcePortCandidate = edgeContext.SelectedSourcePortCandidate;
			LayoutPortCandidate selectedTargetPortCandidate = edgeContext.SelectedTargetPortCandidate;
			bool sourceCondition = selectedSourcePortCandidate != null && selectedSourcePortCandidate.IsOnRightSide;
			bool targetCondition = selectedTargetPortCandidate != null && selectedTargetPortCandidate.IsOnRightSide;
			return !sourceCondition && !targetCondition;
		}

		/// <summary>
		/// Places ports and label groups at one node. The out-edge and in-edge lists are copied
		/// before UnhideAll, so edges the hider held, such as self-loops hidden by HideSelfLoops,
		/// are left out of them. Those self-loops come back only as helper edges through
		/// OrderSelfLoopEdges.
		/// </summary>
		internal void AssignPorts(Node node, Comparison<Edge> inEdgeComparison, Comparison<Edge> outEdgeComparison, LayoutGraph graph, HierarchicalLayoutContext context, LayoutGraphHider hider)
		{
			YList<Edge> outEdges = new YList<Edge>(node.OutEdges);
			YList<Edge> inEdges = new YList<Edge>(node.InEdges);
			hider.UnhideAll();
			IMapper<Edge, Edge> outRepresentatives = zaldaNia.Utils.Mappers.CreateMapper<Edge, Edge>();
			IMapper<Edge, Edge> inRepresentatives = zaldaNia.Utils.Mappers.CreateMapper<Edge, Edge>();
			// Merging runs even when the node is skipped just below, so groups still move to
			// representatives. In that case CopyPortsFromRepresentatives is never reached.
			YList<Edge> mergedEdges = this.MergeGroupedEdges(graph, context, node, outRepresentatives, inRepresentatives);
			if (context.GetNodeContext(node).Type != HierarchicalLayoutNodeType.Regular || !this.HasLabelGroups(node, context) || PortLabelPlacer.HasFixedPortTypes(node, context))
			{
				return;
			}
			// Sorting comes before the self-loop helpers are inserted, so the helpers keep the
			// front or back position that OrderSelfLoopEdges gives them.
			outEdges.Sort(outEdgeComparison);
			inEdges.Sort(inEdgeComparison);
			List<PortLabelPlacer.SelfLoopData> selfLoops = null;
			// A new map for each node. The direction getters read it while this node is placed,
			// and it stays empty when there is no item factory.
			this.selfLoopDataMap = zaldaNia.Utils.Mappers.CreateMapper<Edge, PortLabelPlacer.SelfLoopData>();
			if (context.ItemFactory != null)
			{
				selfLoops = this.SplitSelfLoops(node, graph, context, this.selfLoopDataMap);
				HierarchicalSelfLoopRouter helper = context.ItemFactory.C7Oh();
				this.OrderSelfLoopEdges(context, helper, selfLoops, inEdges, outEdges);
			}
			// Order matters here. Source ends are distributed before target ends, and side ports
			// are placed only after both Distribute calls have filled LeftEdges and RightEdges.
			// Distribute's return value is not used.
			this.sideDistributor.Clear();
			this.sideDistributor.UpdateMargins(graph, node);
			this.sideDistributor.Distribute(outEdges, node, this.sourceLabelGroups, outRepresentatives, true);
			this.sideDistributor.Distribute(inEdges, node, this.targetLabelGroups, inRepresentatives, false);
			this.sideDistributor.PlaceLeftEdges(node, this.sourceLabelGroups, this.targetLabelGroups);
			this.sideDistributor.PlaceRightEdges(node, this.sourceLabelGroups, this.targetLabelGroups);
			// Groups that no placing step registered lose their label data and are discarded. Only
			// the Place methods register groups.
			foreach (Edge edge in outEdges)
			{
				g7U3 group = PortLabelPlacer.GetLabelGroup(edge, context, this.sourceLabelGroups);
				if (group != null && !group.IsRegistered())
				{
					group.RemoveLabelData();
					group.Discard();
				}
			}
			foreach (Edge edge in inEdges)
			{
				g7U3 group = PortLabelPlacer.GetLabelGroup(edge, context, this.targetLabelGroups);
				if (group != null && !group.IsRegistered())
				{
					group.RemoveLabelData();
					group.Discard();
				}
			}
			// Edges on a side whose end at this node has no candidate, or an all-sides one, get a
			// candidate for that side.
			this.AssignFreeCandidates(node, this.sideDistributor.TopEdges, PortSides.Top, context);
			this.AssignFreeCandidates(node, this.sideDistributor.BottomEdges, PortSides.Bottom, context);
			this.AssignFreeCandidates(node, this.sideDistributor.LeftEdges, PortSides.Left, context);
			this.AssignFreeCandidates(node, this.sideDistributor.RightEdges, PortSides.Right, context);
			if (selfLoops != null)
			{
				// Self-loops are restored only after their helpers have final ports, because
				// Restore copies those ports onto the loops.
				this.RestoreSelfLoops(graph, context, selfLoops);
			}
			// Merged edges are handled last, once their representatives have final ports.
			this.CopyPortsFromRepresentatives(node, context, outRepresentatives, inRepresentatives, mergedEdges);
		}

		/// <summary>
		/// Gives each merged edge the port offset and selected candidate of its representative,
		/// taken from whichever end of the representative touches the node. A merged edge counts as
		/// outgoing when outRepresentatives holds it, and as incoming otherwise. Example: an
		/// incoming merged edge whose representative leaves the node gets the representative's
		/// SourcePortOffset as its TargetPortOffset.
		/// </summary>
		private void CopyPortsFromRepresentatives(Node node, HierarchicalLayoutContext context, IMapper<Edge, Edge> outRepresentatives, IMapper<Edge, Edge> inRepresentatives, YList<Edge> mergedEdges)
		{
			ItemFactory itemFactory = context.ItemFactory;
			foreach (Edge edge in mergedEdges)
			{
				Edge representative;
				bool atSource;
				if (outRepresentatives[edge] != null)
				{
					representative = outRepresentatives[edge];
					atSource = true;
				}
				else
				{
					representative = inRepresentatives[edge];
					atSource = false;
				}
				PointD portOffset;
				LayoutPortCandidate candidate;
				if (representative.Source == node)
				{
					portOffset = representative.SourcePortOffset;
					candidate = context.GetEdgeContext(representative).SelectedSourcePortCandidate;
				}
				else
				{
					portOffset = representative.TargetPortOffset;
					candidate = context.GetEdgeContext(representative).SelectedTargetPortCandidate;
				}
				if (atSource)
				{
					edge.SourcePortOffset = portOffset;
				}
				else
				{
					edge.TargetPortOffset = portOffset;
				}
				itemFactory.SetSelectedPortCandidate(edge, atSource, candidate);
			}
		}

		/// <summary>
		/// Fills in the end at the node for each edge on one side. An end with no candidate gets a
		/// free candidate on that side, and one such candidate is shared by all edges in the call.
		/// An end with an all-sides candidate gets a fixed candidate on that side if the old
		/// candidate was concrete, and the free one otherwise. Other candidates are kept, and an
		/// empty list creates nothing.
		/// </summary>
		private void AssignFreeCandidates(Node node, YList<Edge> edges, PortSides side, HierarchicalLayoutContext context)
		{
			ItemFactory itemFactory = context.ItemFactory;
			if (edges.tRP != 0)
			{
				LayoutPortCandidate freeCandidate = LayoutPortCandidate.CreateFree(side, 0.0, 1, null);
				foreach (Edge edge in edges)
				{
					HierarchicalLayoutEdgeContext edgeContext = context.GetEdgeContext(edge);
					if (edge.Source == node)
					{
						LayoutPortCandidate selectedSourcePortCandidate = edgeContext.SelectedSourcePortCandidate;
						if (selectedSourcePortCandidate == null)
						{
							itemFactory.SetSelectedPortCandidate(edge, true, freeCandidate);
						}
						else if (selectedSourcePortCandidate.IsOnAllSides)
						{
							itemFactory.SetSelectedPortCandidate(edge, true, selectedSourcePortCandidate.IsConcrete ? LayoutPortCandidate.CreateFixed(edge, true, side) : freeCandidate);
						}
					}
					else
					{
						LayoutPortCandidate selectedTargetPortCandidate = edgeContext.SelectedTargetPortCandidate;
						if (selectedTargetPortCandidate == null)
						{
							itemFactory.SetSelectedPortCandidate(edge, false, freeCandidate);
						}
						else if (selectedTargetPortCandidate.IsOnAllSides)
						{
							itemFactory.SetSelectedPortCandidate(edge, false, selectedTargetPortCandidate.IsConcrete ? LayoutPortCandidate.CreateFixed(edge, false, side) : freeCandidate);
						}
					}
				}
			}
		}

		private void HideSelfLoopEdges(LayoutGraphHider hider, Node node)
		{
			foreach (Edge edge in node.OutEdges)
			{
				if (edge.SelfLoop)
				{
					hider.Hide(edge);
				}
			}
		}

		/// <summary>
		/// For each same-layer helper node, moves the original edge's groups onto whichever of its
		/// two helper edges touches the group's node, fixes the group's sides and clears the
		/// original edge's entries. An upper same-layer edge checks the helper node's out-edges by
		/// target and stores the groups in targetLabelGroups. Otherwise the in-edges are checked by
		/// source and the groups are stored in sourceLabelGroups. This method also creates
		/// sideBlockedEdges afresh.
		/// </summary>
		internal void AssignSameLayerLabelGroups(HierarchicalLayoutContext context, PortCandidateSelector.SameLayerData sameLayerData)
		{
			List<Node> helperNodes = sameLayerData.HelperNodes;
			this.sideBlockedEdges = new FYu<Edge>();
			foreach (Node helperNode in helperNodes)
			{
				Edge originalEdge = sameLayerData.GetOriginalEdge(helperNode);
				if (context.GetEdgeContext(originalEdge).UpperSameLayerEdge)
				{
					Edge firstEdge = helperNode.FirstOutEdge;
					Edge secondEdge = firstEdge.Next;
					g7U3 sourceGroup = PortLabelPlacer.GetLabelGroup(originalEdge, context, this.sourceLabelGroups);
					if (sourceGroup != null)
					{
						Node groupNode = sourceGroup.GetNode();
						if (groupNode == firstEdge.Target)
						{
							this.targetLabelGroups[firstEdge] = sourceGroup;
							// A source group gets FixSides(true) in this branch and
							// FixSides(false) in the lower branch. Target groups get the opposite
							// values.
							sourceGroup.FixSides(true);
						}
						else if (groupNode == secondEdge.Target)
						{
							this.targetLabelGroups[secondEdge] = sourceGroup;
							sourceGroup.FixSides(true);
						}
						// The entry is cleared whether or not a helper edge took the group.
						this.sourceLabelGroups[originalEdge] = null;
					}
					g7U3 targetGroup = PortLabelPlacer.GetLabelGroup(originalEdge, context, this.targetLabelGroups);
					if (targetGroup != null)
					{
						Node groupNode = targetGroup.GetNode();
						if (groupNode == firstEdge.Target)
						{
							this.targetLabelGroups[firstEdge] = targetGroup;
							targetGroup.FixSides(false);
						}
						else if (groupNode == secondEdge.Target)
						{
							this.targetLabelGroups[secondEdge] = targetGroup;
							targetGroup.FixSides(false);
						}
						this.targetLabelGroups[originalEdge] = null;
					}
					// One helper edge is barred from side ports when the other helper's end is a
					// back-loop proxy or a same-layer centre node. firstEdge is checked first, so
					// at most one of the two helpers is barred.
					if (this.IsBackLoopOrCenterProxy(context, firstEdge.Target))
					{
						this.sideBlockedEdges.hYP(secondEdge);
					}
					else if (this.IsBackLoopOrCenterProxy(context, secondEdge.Target))
					{
						this.sideBlockedEdges.hYP(firstEdge);
					}
				}
				else
				{
					Edge firstEdge = helperNode.FirstInEdge;
					Edge secondEdge = firstEdge.NextLinked;
					g7U3 sourceGroup = PortLabelPlacer.GetLabelGroup(originalEdge, context, this.sourceLabelGroups);
					if (sourceGroup != null)
					{
						Node groupNode = sourceGroup.GetNode();
						if (groupNode == firstEdge.Source)
						{
							this.sourceLabelGroups[firstEdge] = sourceGroup;
							sourceGroup.FixSides(false);
						}
						else if (groupNode == secondEdge.Source)
						{
							this.sourceLabelGroups[secondEdge] = sourceGroup;
							sourceGroup.FixSides(false);
						}
						this.sourceLabelGroups[originalEdge] = null;
					}
					g7U3 targetGroup = PortLabelPlacer.GetLabelGroup(originalEdge, context, this.targetLabelGroups);
					if (targetGroup != null)
					{
						Node groupNode = targetGroup.GetNode();
						if (groupNode == firstEdge.Source)
						{
							this.sourceLabelGroups[firstEdge] = targetGroup;
							targetGroup.FixSides(true);
						}
						else if (groupNode == secondEdge.Source)
						{
							this.sourceLabelGroups[secondEdge] = targetGroup;
							targetGroup.FixSides(true);
						}
						this.targetLabelGroups[originalEdge] = null;
					}
					if (this.IsBackLoopOrCenterProxy(context, firstEdge.Source))
					{
						this.sideBlockedEdges.hYP(secondEdge);
					}
					else if (this.IsBackLoopOrCenterProxy(context, secondEdge.Source))
					{
						this.sideBlockedEdges.hYP(firstEdge);
					}
				}
			}
		}

		/// <summary>
		/// True for both back-loop proxy types and the same-layer centre node.
		/// </summary>
		private bool IsBackLoopOrCenterProxy(HierarchicalLayoutContext context, Node node)
		{
			HierarchicalLayoutNodeType type = context.GetNodeContext(node).Type;
			return type == HierarchicalLayoutNodeType.SourceBackLoopProxy || type == HierarchicalLayoutNodeType.TargetBackLoopProxy || type == HierarchicalLayoutNodeType.SameLayerCenterNode;
		}

		/// <summary>
		/// Looks up the edge's own group first. When that is missing and both ends have a node
		/// context, it follows the AssociatedEdge chain and takes the first group found. The walk
		/// stops at a null associated edge or at an edge associated with itself. A null mapper, as
		/// after EndDistribution, gives null.
		/// </summary>
		internal static g7U3 GetLabelGroup(Edge edge, HierarchicalLayoutContext context, IMapper<Edge, g7U3> labelGroups)
		{
			if (labelGroups != null)
			{
				g7U3 group = labelGroups[edge];
				if (group == null && !PortLabelPlacer.HasMissingNodeContext(edge, context))
				{
					Edge current = edge;
					// Example: edge A has no group and is associated with B, and B is associated
					// with C, which has a group. The result is C's group, as long as it is alive.
					for (Edge associated = context.GetEdgeContext(current).AssociatedEdge; associated != null && current != associated; current = associated, associated = context.GetEdgeContext(current).AssociatedEdge)
					{
						group = labelGroups[associated];
						if (group != null)
						{
							break;
						}
					}
				}
				// Groups that are no longer alive are treated as absent.
				if (group != null && group.IsAlive())
				{
					return group;
				}
			}
			return null;
		}

		private static bool HasMissingNodeContext(Edge edge, HierarchicalLayoutContext context)
		{
			return context.GetNodeContext(edge.Source) == null || context.GetNodeContext(edge.Target) == null;
		}

		/// <summary>
		/// Gives Down for an edge that is not reversed and Up for a reversed one. For a self-loop
		/// helper edge, the helper's own reversed flag decides instead of the edge context.
		/// selfLoopDataMap is set in AssignPorts, so this is only meant for use while a node is
		/// being placed.
		/// </summary>
		internal Direction GetVerticalDirection(Edge edge, HierarchicalLayoutContext context)
		{
			HierarchicalLayoutEdgeContext edgeContext = context.GetEdgeContext(edge);
			PortLabelPlacer.SelfLoopData selfLoop = this.selfLoopDataMap[edge];
			if (selfLoop == null)
			{
				if (!edgeContext.Reversed)
				{
					return Direction.Down;
				}
				return Direction.Up;
			}
			else
			{
				if (selfLoop.SourceHelperEdge == edge)
				{
					if (!selfLoop.SourceHelperReversed)
					{
						return Direction.Down;
					}
					return Direction.Up;
				}
				else
				{
					if (selfLoop.TargetHelperEdge != edge)
					{
						throw new InvalidOperationException("SelfLoopData found but edge is neither source nor target edge");
					}
					if (!selfLoop.TargetHelperReversed)
					{
						return Direction.Down;
					}
					return Direction.Up;
				}
			}
		}

		/// <summary>
		/// For ordinary edges the result depends on side, end and reversal. On the left side it is
		/// Right when atSource equals reversed and Left otherwise, and the right side gives the
		/// opposite. Example: an unreversed edge at its source on the left side gives Left, and at
		/// its target gives Right. For helpers, atSource and reversal are ignored. The source
		/// helper gets Left on the left and Right on the right, and the target helper gets the
		/// reverse.
		/// </summary>
		internal Direction GetHorizontalDirection(Edge edge, HierarchicalLayoutContext context, bool atSource, bool leftSide)
		{
			PortLabelPlacer.SelfLoopData selfLoop = this.selfLoopDataMap[edge];
			if (selfLoop == null)
			{
				bool reversed = context.GetEdgeContext(edge).Reversed;
				if (leftSide)
				{
					if (!(atSource ^ reversed))
					{
						return Direction.Right;
					}
					return Direction.Left;
				}
				else
				{
					if (!(atSource ^ reversed))
					{
						return Direction.Left;
					}
					return Direction.Right;
				}
			}
			else
			{
				if (selfLoop.SourceHelperEdge == edge)
				{
					if (!leftSide)
					{
						return Direction.Right;
					}
					return Direction.Left;
				}
				else
				{
					if (selfLoop.TargetHelperEdge != edge)
					{
						throw new InvalidOperationException("SelfLoopData found but edge is neither source nor target edge");
					}
					if (!leftSide)
					{
						return Direction.Left;
					}
					return Direction.Right;
				}
			}
		}

		/// <summary>
		/// Sums each edge's width along a top or bottom side and adds 3.0 between neighbours. An
		/// edge's width is its thickness, or its group's width measured on the top side. Example:
		/// two edges of thickness 1 without groups give 1 + 1 + 3 = 5. Measuring changes each
		/// group's direction and side, so placement sets them again later.
		/// </summary>
		internal double GetHorizontalSpan(YList<Edge> edges, IMapper<Edge, g7U3> labelGroups, HierarchicalLayoutContext context)
		{
			double span = 0.0;
			foreach (Edge edge in edges)
			{
				g7U3 group = PortLabelPlacer.GetLabelGroup(edge, context, labelGroups);
				span += this.GetEdgeWidth(edge, group, context);
				// The first group may hang past the left border by its leading part (GetExtentBefore), and
				// the last group by its trailing part (GetExtentAfter). Only the part inside counts toward
				// the node width.
				if (group != null && edge == edges.First)
				{
					span -= group.GetExtentBefore();
				}
				// With a single edge, only the leading overhang is taken off.
				if (group != null && edges.Count > 1 && edge == edges.Last)
				{
					span -= group.GetExtentAfter();
				}
			}
			return span + (double)(edges.Count - 1) * 3.0;
		}

		internal static double GetTotalThickness(YList<Edge> edges, HierarchicalLayoutContext context)
		{
			// Labels are ignored here. Callers use this sum to take the bare edges out of the
			// available size before choosing which groups to keep.
			double total = 0.0;
			foreach (Edge edge in edges)
			{
				total += PortLabelPlacer.GetThickness(edge, context);
			}
			return total;
		}

		internal static double GetThickness(Edge edge, HierarchicalLayoutContext context)
		{
			return context.GetEdgeContext(edge).Thickness;
		}

		private double GetEdgeWidth(Edge edge, g7U3 group, HierarchicalLayoutContext context)
		{
			if (group == null)
			{
				return PortLabelPlacer.GetThickness(edge, context);
			}
			return this.GetLabelGroupWidth(edge, group, context);
		}

		/// <summary>
		/// Width is always measured with the group set to the top side and the edge's vertical
		/// direction, even for bottom ends. The group keeps those settings afterwards.
		/// </summary>
		private double GetLabelGroupWidth(Edge edge, g7U3 group, HierarchicalLayoutContext context)
		{
			group.SetDirection(this.GetVerticalDirection(edge, context));
			group.SetSide(Side.Top);
			return group.Width;
		}

		/// <summary>
		/// Height counterpart of GetHorizontalSpan for one end and one side. It sums thicknesses or
		/// group heights and adds 3.0 between neighbours, with no overhang taken off.
		/// </summary>
		internal double GetVerticalSpan(YList<Edge> edges, IMapper<Edge, g7U3> labelGroups, HierarchicalLayoutContext context, bool atSource, bool leftSide)
		{
			double span = 0.0;
			foreach (Edge edge in edges)
			{
				g7U3 group = PortLabelPlacer.GetLabelGroup(edge, context, labelGroups);
				span += this.GetEdgeExtent(edge, group, context, atSource, leftSide);
			}
			return span + (double)(edges.Count - 1) * 3.0;
		}

		/// <summary>
		/// Like GetVerticalSpan, but the end and the mapper are chosen per edge from whether it
		/// leaves the node. This lets a side list that mixes source and target ends be measured in
		/// one call.
		/// </summary>
		internal double GetVerticalSpanAtNode(Node node, YList<Edge> edges, IMapper<Edge, g7U3> sourceGroups, IMapper<Edge, g7U3> targetGroups, HierarchicalLayoutContext context, bool leftSide)
		{
			double span = 0.0;
			foreach (Edge edge in edges)
			{
				bool isSource = edge.Source == node;
				IMapper<Edge, g7U3> labelGroups = isSource ? sourceGroups : targetGroups;
				g7U3 group = PortLabelPlacer.GetLabelGroup(edge, context, labelGroups);
				span += this.GetEdgeExtent(edge, group, context, isSource, leftSide);
			}
			return span + (double)(edges.Count - 1) * 3.0;
		}

		private double GetEdgeExtent(Edge edge, g7U3 group, HierarchicalLayoutContext context, bool atSource, bool leftSide)
		{
			if (group == null)
			{
				return PortLabelPlacer.GetThickness(edge, context);
			}
			return this.GetLabelGroupHeight(edge, group, context, atSource, leftSide);
		}

		/// <summary>
		/// Height of one edge on a left or right side: its thickness without a group, or its
		/// group's height measured for that side and end.
		/// </summary>
		internal double GetEdgeHeight(Edge edge, IMapper<Edge, g7U3> labelGroups, HierarchicalLayoutContext context, bool atSource, bool leftSide)
		{
			g7U3 group = PortLabelPlacer.GetLabelGroup(edge, context, labelGroups);
			if (group == null)
			{
				return PortLabelPlacer.GetThickness(edge, context);
			}
			return this.GetLabelGroupHeight(edge, group, context, atSource, leftSide);
		}

		/// <summary>
		/// Sets the horizontal direction and the given side before reading Height, and the group
		/// keeps these settings.
		/// </summary>
		private double GetLabelGroupHeight(Edge edge, g7U3 group, HierarchicalLayoutContext context, bool atSource, bool leftSide)
		{
			group.SetDirection(this.GetHorizontalDirection(edge, context, atSource, leftSide));
			group.SetSide(leftSide ? Side.Left : Side.Right);
			return group.Height;
		}

		/// <summary>
		/// At the source, a port may be assigned when the end has no candidate, or a non-concrete
		/// candidate on all sides or on the bottom side. At the target, the top side takes the
		/// place of the bottom. Top and bottom placement skip any end that fails this test.
		/// </summary>
		internal static bool IsPortAssignable(HierarchicalLayoutEdgeContext edgeContext, bool atSource)
		{
			if (atSource)
			{
				LayoutPortCandidate selectedSourcePortCandidate = edgeContext.SelectedSourcePortCandidate;
				return selectedSourcePortCandidate == null || ((selectedSourcePortCandidate.IsOnAllSides || selectedSourcePortCandidate.IsOnBottomSide) && !selectedSourcePortCandidate.IsConcrete);
			}
			LayoutPortCandidate selectedTargetPortCandidate = edgeContext.SelectedTargetPortCandidate;
			return selectedTargetPortCandidate == null || ((selectedTargetPortCandidate.IsOnAllSides || selectedTargetPortCandidate.IsOnTopSide) && !selectedTargetPortCandidate.IsConcrete);
		}

		/// <summary>
		/// The node descriptor's ratio wins. Without a descriptor, or with no ratio set, the
		/// placer's default is used, which is 0.5 unless changed.
		/// </summary>
		internal double GetBorderGapRatio(HierarchicalLayoutContext context, Node node)
		{
			double? borderToPortGapRatio = context.GetNodeContext(node).NodeDescriptor?.BorderToPortGapRatio;
			if (borderToPortGapRatio == null)
			{
				return this.borderToPortGapRatio;
			}
			return borderToPortGapRatio.Value;
		}

		/// <summary>
		/// Starts from the node's margin in marginMap, or from empty insets, and widens each side
		/// to cover how far any node label sticks out of the node box. A label's box comes from VQt
		/// and iQk shifted by half the node size, and is compared against the box from 0 to the
		/// node's width and height. Example: for a node 40 by 20, a label 10 high starting at y 18
		/// sticks out 8 at the bottom, so the bottom margin becomes at least 8. The result always
		/// has a value.
		/// </summary>
		internal static InsetsD? GetNodeMargins(LayoutGraph graph, Node node, IMapper<Node, InsetsD?> marginMap, IMapper<Node, EQJ[]> nodeLabelMap)
		{
			InsetsD? margins = (marginMap != null) ? new InsetsD?(marginMap[node] ?? InsetsD.Empty) : new InsetsD?(InsetsD.Empty);
			if (nodeLabelMap != null)
			{
				EQJ[] labels = nodeLabelMap[node];
				if (labels != null)
				{
					double left = 0.0;
					double right = 0.0;
					double top = 0.0;
					double bottom = 0.0;
					NodeLayout layout = node.Layout;
					for (int i = 0; i < labels.Length; i++)
					{
						EQJ label = labels[i];
						RectD bounds = new RectD(label.VQt() + layout.Width * 0.5, label.iQk() + layout.Height * 0.5, label.Width, label.Height);
						double bottomOverlap = bounds.Y + bounds.Height - layout.Height;
						if (bottomOverlap > 0.0)
						{
							bottom = Math.Max(bottom, bottomOverlap);
						}
						if (bounds.Y < 0.0)
						{
							top = Math.Max(top, Math.Abs(bounds.Y));
						}
						double rightOverlap = bounds.X + bounds.Width - layout.Width;
						if (rightOverlap > 0.0)
						{
							right = Math.Max(right, rightOverlap);
						}
						if (bounds.X < 0.0)
						{
							left = Math.Max(left, Math.Abs(bounds.X));
						}
					}
					margins = new InsetsD?(new InsetsD(Math.Max(margins.Value.Left, left), Math.Max(margins.Value.Top, top), Math.Max(margins.Value.Right, right), Math.Max(margins.Value.Bottom, bottom)));
				}
			}
			return margins;
		}

		/// <summary>
		/// Created in BeginDistribution and reused for every node. Its side lists are cleared for
		/// each node.
		/// </summary>
		private PortLabelPlacer.SideDistributor sideDistributor;

		/// <summary>
		/// Source-end groups keyed by edge. They are set in CollectPortLabels, rewritten by
		/// merging, splitting and same-layer handling, and dropped in EndDistribution.
		/// </summary>
		private IMapper<Edge, g7U3> sourceLabelGroups;

		/// <summary>
		/// Target-end groups keyed by edge, with the same lifetime as sourceLabelGroups.
		/// </summary>
		private IMapper<Edge, g7U3> targetLabelGroups;

		/// <summary>
		/// Label handler taken in Initialize. Groups register with it once they are placed.
		/// </summary>
		private HierarchicalEdgeLabelHandler labelData;

		/// <summary>
		/// Maps both helper edges of each self-loop split at the current node to its SelfLoopData.
		/// It is replaced for every node in AssignPorts.
		/// </summary>
		private IMapper<Edge, PortLabelPlacer.SelfLoopData> selfLoopDataMap;

		/// <summary>
		/// Edges that CanUseSide refuses for left and right ports. It is filled in
		/// AssignSameLayerLabelGroups and extended in MergeGroupedEdges.
		/// </summary>
		private FYu<Edge> sideBlockedEdges;

		/// <summary>
		/// Default gap ratio, used by GetBorderGapRatio when the node descriptor gives none.
		/// </summary>
		private double borderToPortGapRatio = 0.5;

		/// <summary>
		/// Stands in for one self-loop while ports are assigned. The loop is removed and replaced
		/// by two helper edges, each running between the loop's node and a new dummy node, one
		/// carrying the source end and one the target end. Restore reverses this and copies the
		/// helpers' ports onto the loop.
		/// </summary>
		private sealed class SelfLoopData
		{
			internal SelfLoopData(Edge selfLoop)
			{
				this.selfLoop = selfLoop;
			}

			/// <summary>
			/// Decides each helper's direction, creates the dummy nodes and helper edges, and
			/// removes the self-loop. It then moves the label groups and port candidates over to
			/// the helpers. Example: with the source candidate on top and the target candidate on
			/// the bottom, both helpers are reversed. The source helper then runs from its dummy to
			/// the node, and the target helper from the node to its dummy.
			/// </summary>
			internal void Split(LayoutGraph graph, HierarchicalLayoutContext context, IMapper<Edge, g7U3> sourceGroups, IMapper<Edge, g7U3> targetGroups)
			{
				HierarchicalLayoutEdgeContext edgeContext = context.GetEdgeContext(this.selfLoop);
				LayoutPortCandidate selectedSourcePortCandidate = edgeContext.SelectedSourcePortCandidate;
				LayoutPortCandidate selectedTargetPortCandidate = edgeContext.SelectedTargetPortCandidate;
				// The source helper enters the node when the source candidate is on the top side,
				// or when both candidates are on the left or both are on the right.
				if ((selectedSourcePortCandidate != null && selectedSourcePortCandidate.IsOnTopSide) || (selectedSourcePortCandidate != null && selectedSourcePortCandidate.IsOnLeftSide && selectedTargetPortCandidate != null && selectedTargetPortCandidate.IsOnLeftSide) || (selectedSourcePortCandidate != null && selectedSourcePortCandidate.IsOnRightSide && selectedTargetPortCandidate != null && selectedTargetPortCandidate.IsOnRightSide))
				{
					this.SourceHelperReversed = true;
				}
				if (selectedTargetPortCandidate != null && selectedTargetPortCandidate.IsOnBottomSide)
				{
					this.TargetHelperReversed = true;
				}
				ItemFactory itemFactory = context.ItemFactory;
				Node source = this.selfLoop.Source;
				Node dummyNode = graph.CreateNode();
				if (this.TargetHelperReversed)
				{
					this.TargetHelperEdge = itemFactory.CreateHelperEdge(source, dummyNode, this.selfLoop, true, false, false, false);
				}
				else
				{
					this.TargetHelperEdge = itemFactory.CreateHelperEdge(dummyNode, source, this.selfLoop, false, true, false, false);
				}
				Node dummyNode2 = graph.CreateNode();
				if (this.SourceHelperReversed)
				{
					this.SourceHelperEdge = itemFactory.CreateHelperEdge(dummyNode2, source, this.selfLoop, false, true, false, false);
				}
				else
				{
					this.SourceHelperEdge = itemFactory.CreateHelperEdge(source, dummyNode2, this.selfLoop, true, false, false, false);
				}
				// The loop leaves the graph, but its object and edge context stay in use, because
				// AssignHelperCandidates and Restore still read them.
				graph.Remove(this.selfLoop);
				this.TransferLabelGroups(sourceGroups, targetGroups);
				this.AssignHelperCandidates(context);
			}

			/// <summary>
			/// A helper that enters the node carries its labels at its target end, so its group
			/// goes into targetGroups. A helper that leaves the node uses sourceGroups. The loop's
			/// own entries are left in place.
			/// </summary>
			private void TransferLabelGroups(IMapper<Edge, g7U3> sourceGroups, IMapper<Edge, g7U3> targetGroups)
			{
				g7U3 targetGroup = targetGroups[this.selfLoop];
				g7U3 sourceGroup = sourceGroups[this.selfLoop];
				if (this.SourceHelperReversed)
				{
					targetGroups[this.SourceHelperEdge] = sourceGroup;
				}
				else
				{
					sourceGroups[this.SourceHelperEdge] = sourceGroup;
				}
				if (this.TargetHelperReversed)
				{
					sourceGroups[this.TargetHelperEdge] = targetGroup;
					return;
				}
				targetGroups[this.TargetHelperEdge] = targetGroup;
			}

			/// <summary>
			/// Copies the loop's selected candidate for each end onto the helper's end at the
			/// loop's node. A missing source candidate falls back to a free left candidate, and a
			/// missing target candidate to a free top candidate. For a concrete candidate, its
			/// offset is also written as the helper's port offset at that end.
			/// </summary>
			private void AssignHelperCandidates(HierarchicalLayoutContext context)
			{
				HierarchicalLayoutEdgeContext edgeContext = context.GetEdgeContext(this.selfLoop);
				Node source = this.selfLoop.Source;
				ItemFactory itemFactory = context.ItemFactory;
				LayoutPortCandidate sourceCandidate = edgeContext.SelectedSourcePortCandidate ?? SelfLoopData.DefaultSourceCandidate;
				bool sourceAtSource = this.SourceHelperEdge.Source == source;
				itemFactory.SetSelectedPortCandidate(this.SourceHelperEdge, sourceAtSource, sourceCandidate);
				if (sourceCandidate.IsConcrete)
				{
					if (sourceAtSource)
					{
						this.SourceHelperEdge.SourcePortOffset = sourceCandidate.Offset;
					}
					else
					{
						this.SourceHelperEdge.TargetPortOffset = sourceCandidate.Offset;
					}
				}
				LayoutPortCandidate targetCandidate = edgeContext.SelectedTargetPortCandidate ?? SelfLoopData.DefaultTargetCandidate;
				bool targetAtSource = this.TargetHelperEdge.Source == source;
				itemFactory.SetSelectedPortCandidate(this.TargetHelperEdge, targetAtSource, targetCandidate);
				if (targetCandidate.IsConcrete)
				{
					if (targetAtSource)
					{
						this.TargetHelperEdge.SourcePortOffset = targetCandidate.Offset;
						return;
					}
					this.TargetHelperEdge.TargetPortOffset = targetCandidate.Offset;
				}
			}

			internal Edge GetSelfLoop()
			{
				return this.selfLoop;
			}

			internal Edge GetTargetHelperEdge()
			{
				return this.TargetHelperEdge;
			}

			internal Edge GetSourceHelperEdge()
			{
				return this.SourceHelperEdge;
			}

			/// <summary>
			/// Reinserts the loop and reads back the candidate and port offset each helper ended
			/// with at the loop's node. It writes them to the matching end of the loop, then
			/// removes the dummy node at the far end of each helper.
			/// </summary>
			internal void Restore(LayoutGraph graph, HierarchicalLayoutContext context)
			{
				graph.Reinsert(this.selfLoop);
				Node source = this.selfLoop.Source;
				ItemFactory itemFactory = context.ItemFactory;
				LayoutPortCandidate candidate = (!this.SourceHelperReversed) ? context.GetEdgeContext(this.SourceHelperEdge).SelectedSourcePortCandidate : context.GetEdgeContext(this.SourceHelperEdge).SelectedTargetPortCandidate;
				LayoutPortCandidate candidate2 = this.TargetHelperReversed ? context.GetEdgeContext(this.TargetHelperEdge).SelectedSourcePortCandidate : context.GetEdgeContext(this.TargetHelperEdge).SelectedTargetPortCandidate;
				// The target offset is read before that helper's dummy node is removed.
				PointD targetPortOffset = this.TargetHelperReversed ? this.TargetHelperEdge.SourcePortOffset : this.TargetHelperEdge.TargetPortOffset;
				this.selfLoop.TargetPortOffset = targetPortOffset;
				// When one end has no candidate but the other has one, the end without a candidate
				// gets DefaultSourceCandidate.
				if (candidate2 != null)
				{
					itemFactory.SetSelectedPortCandidate(this.selfLoop, false, candidate2);
				}
				else if (candidate != null)
				{
					itemFactory.SetSelectedPortCandidate(this.selfLoop, false, SelfLoopData.DefaultSourceCandidate);
				}
				graph.Remove(this.TargetHelperEdge.Opposite(source));
				PointD sourcePortOffset = this.SourceHelperReversed ? this.SourceHelperEdge.TargetPortOffset : this.SourceHelperEdge.SourcePortOffset;
				this.selfLoop.SourcePortOffset = sourcePortOffset;
				if (candidate != null)
				{
					itemFactory.SetSelectedPortCandidate(this.selfLoop, true, candidate);
				}
				else if (candidate2 != null)
				{
					itemFactory.SetSelectedPortCandidate(this.selfLoop, true, SelfLoopData.DefaultSourceCandidate);
				}
				graph.Remove(this.SourceHelperEdge.Opposite(source));
			}

			/// <summary>
			/// Helper carrying the loop's target end. It points into the node unless
			/// TargetHelperReversed is set.
			/// </summary>
			internal Edge TargetHelperEdge;

			/// <summary>
			/// Helper carrying the loop's source end. It leaves the node unless
			/// SourceHelperReversed is set.
			/// </summary>
			internal Edge SourceHelperEdge;

			private readonly Edge selfLoop;

			/// <summary>
			/// Used when the loop has no selected source candidate, and in Restore when only one
			/// end kept a candidate.
			/// </summary>
			private static readonly LayoutPortCandidate DefaultSourceCandidate = LayoutPortCandidate.CreateFree(PortSides.Left, 0.0, 1, null);

			/// <summary>
			/// Used by AssignHelperCandidates when the loop has no selected target candidate.
			/// </summary>
			private static readonly LayoutPortCandidate DefaultTargetCandidate = LayoutPortCandidate.CreateFree(PortSides.Top, 0.0, 1, null);

			/// <summary>
			/// Set by Split. True means the source helper enters the loop's node.
			/// </summary>
			internal bool SourceHelperReversed;

			/// <summary>
			/// Set by Split. True means the target helper leaves the loop's node.
			/// </summary>
			internal bool TargetHelperReversed;
		}

		/// <summary>
		/// Sorts one node's edge ends into four side lists, then computes port locations and group
		/// positions along each border. The lists are shared by both Distribute calls and by the
		/// left and right placing calls for a node, and are cleared before the next node.
		/// </summary>
		private sealed class SideDistributor
		{
			internal SideDistributor(PortLabelPlacer owner, LayoutGraph graph, HierarchicalLayoutContext context)
			{
				this.owner = owner;
				this.LeftEdges = new YList<Edge>();
				this.RightEdges = new YList<Edge>();
				this.TopEdges = new YList<Edge>();
				this.BottomEdges = new YList<Edge>();
				this.nodeMargins = new InsetsD?(InsetsD.Empty);
				this.context = context;
				// Either map may be null. GetNodeMargins then treats the node as having no margins
				// or no labels.
				this.marginMap = graph.Context.GetItemData<InsetsD?>(LayoutKeys.NodeMarginDataKey);
				this.nodeLabelMap = graph.Context.GetItemData<EQJ[]>(LayoutDataKeys.TranslatorNodeLabelLayoutDataKey);
			}

			internal void Clear()
			{
				this.LeftEdges.Clear();
				this.RightEdges.Clear();
				this.TopEdges.Clear();
				this.BottomEdges.Clear();
			}

			/// <summary>
			/// Must be called for each node before any placing, because GetLabelDistance reads
			/// these margins.
			/// </summary>
			internal void UpdateMargins(LayoutGraph graph, Node node)
			{
				this.nodeMargins = PortLabelPlacer.GetNodeMargins(graph, node, this.marginMap, this.nodeLabelMap);
			}

			/// <summary>
			/// Sorts one end of the sorted edges into left, right and vertical lists. Merged edges
			/// and edges with a concrete candidate are skipped. Vertical ends go to the bottom for
			/// source ends and to the top for target ends, after edges are moved to the sides or
			/// groups are dropped if the row is too wide. It returns false, leaving the vertical
			/// ends unplaced, when even that is not enough, and true for an empty list.
			/// </summary>
			internal bool Distribute(YList<Edge> edges, Node node, IMapper<Edge, g7U3> labelGroups, IMapper<Edge, Edge> representatives, bool atSource)
			{
				if (edges.tRP == 0)
				{
					return true;
				}
				YList<Edge> verticalEdges = new YList<Edge>();
				YList<Edge> leftEdges = new YList<Edge>();
				YList<Edge> rightEdges = new YList<Edge>();
				foreach (Edge edge in edges)
				{
					if (representatives[edge] == null)
					{
						HierarchicalLayoutEdgeContext edgeContext = this.context.GetEdgeContext(edge);
						LayoutPortCandidate candidate = atSource ? edgeContext.SelectedSourcePortCandidate : edgeContext.SelectedTargetPortCandidate;
						if (candidate == null)
						{
							if (this.PrefersLeftSide(edge, node, true))
							{
								leftEdges.Add(edge);
							}
							else if (this.PrefersRightSide(edge, node, true))
							{
								// Right ends are prepended, so the right list holds them in
								// reverse of their sorted order.
								rightEdges.AddFirst(edge);
							}
							else
							{
								verticalEdges.Add(edge);
							}
						}
						else if (!candidate.IsConcrete)
						{
							if (candidate.IsOnLeftSide)
							{
								leftEdges.Add(edge);
							}
							else if (candidate.IsOnRightSide)
							{
								rightEdges.AddFirst(edge);
							}
							else
							{
								verticalEdges.Add(edge);
							}
						}
					}
				}
				// Source ends are appended in order. Target ends are prepended one at a time.
				// Example: LeftEdges holding [a] plus target ends [b, c] gives [c, b, a].
				if (leftEdges.tRP != 0)
				{
					if (atSource)
					{
						this.LeftEdges.Splice(leftEdges);
					}
					else
					{
						foreach (Edge edge in leftEdges)
						{
							this.LeftEdges.AddFirst(edge);
						}
					}
				}
				if (rightEdges.tRP != 0)
				{
					if (atSource)
					{
						this.RightEdges.Splice(rightEdges);
					}
					else
					{
						foreach (Edge edge in rightEdges)
						{
							this.RightEdges.AddFirst(edge);
						}
					}
				}
				if (verticalEdges.tRP != 0)
				{
					double availableWidth = node.Layout.Width;
					// A single vertical end always stays on the top or bottom, whatever its width.
					if (verticalEdges.Count == 1 || availableWidth >= this.owner.GetHorizontalSpan(verticalEdges, labelGroups, this.context))
					{
						if (atSource)
						{
							this.BottomEdges.Splice(verticalEdges);
							this.PlaceBottomEdges(node, labelGroups);
						}
						else
						{
							this.TopEdges.Splice(verticalEdges);
							this.PlaceTopEdges(node, labelGroups);
						}
					}
					else
					{
						// candidates is a fixed copy, so first and last keep indexing the original
						// order while verticalEdges shrinks. Pop removes from the front as first
						// advances, and PopLast removes from the back as last decreases.
						Edge[] candidates = verticalEdges.ToArray();
						double height = node.Layout.Height;
						// GetVerticalSpan of an empty list returns -3 (no edges, minus one gap),
						// so an empty side starts with height + 3. Each later edge adds 3.0 only
						// when the side already holds edges.
						double leftSpace = height - this.owner.GetVerticalSpan(this.LeftEdges, labelGroups, this.context, atSource, true);
						int first = 0;
						// First pass: move ends from the front to the left side while space
						// remains. It stops at the first end that does not leave strictly positive
						// space or does not prefer the left.
						for (; leftSpace > 0.0 && first < candidates.Length; first++)
						{
							Edge edge = candidates[first];
							double edgeHeight = this.owner.GetEdgeHeight(edge, labelGroups, this.context, atSource, true);
							if (this.LeftEdges.tRP != 0)
							{
								edgeHeight += 3.0;
							}
							if (!(leftSpace - edgeHeight > 0.0) || !this.PrefersLeftSide(edge, node, false))
							{
								break;
							}
							leftSpace -= edgeHeight;
							this.LeftEdges.AddFirst(edge);
							verticalEdges.Pop();
						}
						double rightSpace = height - this.owner.GetVerticalSpan(this.RightEdges, labelGroups, this.context, atSource, false);
						int last = candidates.Length - 1;
						// Same pass from the back towards the right side. last >= first keeps the
						// two passes from taking the same end.
						for (; rightSpace > 0.0 && last >= first; last--)
						{
							Edge edge = candidates[last];
							double edgeHeight = this.owner.GetEdgeHeight(edge, labelGroups, this.context, atSource, false);
							if (this.RightEdges.tRP != 0)
							{
								edgeHeight += 3.0;
							}
							if (!(rightSpace - edgeHeight > 0.0) || !this.PrefersRightSide(edge, node, false))
							{
								break;
							}
							rightSpace -= edgeHeight;
							this.RightEdges.AddFirst(edge);
							verticalEdges.PopLast();
						}
						double requiredWidth = this.owner.GetHorizontalSpan(verticalEdges, labelGroups, this.context);
						bool leftOpen = leftSpace > 0.0;
						bool rightOpen = rightSpace > 0.0;
						bool useLeft = leftOpen;
						// Second pass, run only while the remaining ends are still too wide. It
						// alternates sides, starting on the left if it has room, and moves one end
						// per step when the side has room and CanUseSide allows it. A side that
						// refuses stays closed, and the loop ends when both sides are closed, one
						// end remains or the indices cross.
						while (requiredWidth > availableWidth && verticalEdges.Count > 1 && (leftOpen || rightOpen) && first <= last)
						{
							Edge edge = candidates[useLeft ? first : last];
							double edgeHeight = this.owner.GetEdgeHeight(edge, labelGroups, this.context, atSource, useLeft);
							if (useLeft)
							{
								if (this.LeftEdges.tRP != 0)
								{
									edgeHeight += 3.0;
								}
								leftSpace -= edgeHeight;
								if (leftSpace >= 0.0 && this.CanUseSide(edge, this.context, atSource, PortSides.Left))
								{
									this.LeftEdges.AddFirst(edge);
									verticalEdges.Pop();
									requiredWidth = this.owner.GetHorizontalSpan(verticalEdges, labelGroups, this.context);
									first++;
								}
								else
								{
									leftOpen = false;
								}
							}
							else
							{
								if (this.RightEdges.tRP != 0)
								{
									edgeHeight += 3.0;
								}
								rightSpace -= edgeHeight;
								if (rightSpace >= 0.0 && this.CanUseSide(edge, this.context, atSource, PortSides.Right))
								{
									this.RightEdges.AddFirst(edge);
									verticalEdges.PopLast();
									requiredWidth = this.owner.GetHorizontalSpan(verticalEdges, labelGroups, this.context);
									last--;
								}
								else
								{
									rightOpen = false;
								}
							}
							// Example: with both sides open and useLeft true, a left step makes
							// useLeft false. Once the left side closes, every later step goes to
							// the right.
							if (!leftOpen)
							{
								useLeft = false;
							}
							else if (!rightOpen)
							{
								useLeft = true;
							}
							else
							{
								useLeft = !useLeft;
							}
						}
						// Still too wide with more than one end: only the groups chosen by
						// SelectKeptGroups are kept, and the rest are discarded.
						if (verticalEdges.Count != 1 && requiredWidth > availableWidth)
						{
							YList<g7U3> groups = new YList<g7U3>();
							IMapper<g7U3, double> ratios = zaldaNia.Utils.Mappers.CreateMapper<g7U3, double>();
							IMapper<g7U3, double> reducibleWidths = zaldaNia.Utils.Mappers.CreateMapper<g7U3, double>();
							foreach (Edge edge in verticalEdges)
							{
								g7U3 group = PortLabelPlacer.GetLabelGroup(edge, this.context, labelGroups);
								if (group != null)
								{
									groups.Add(group);
									// Label count per unit of width. SelectKeptGroups tries groups
									// in the order of this ratio.
									ratios[group] = group.GetLabelCount() / group.Width;
									double groupWidth = group.Width;
									// Overhang at the first or last end does not take up node
									// width, as in GetHorizontalSpan, so it is not counted as
									// reducible.
									if (group.GetEdge() == verticalEdges.First)
									{
										groupWidth -= group.GetExtentBefore();
									}
									else if (group.GetEdge() == verticalEdges.Last)
									{
										groupWidth -= group.GetExtentAfter();
									}
									// Reducible width is what the group adds beyond the bare
									// thickness of its edge.
									double reducibleWidth = groupWidth - PortLabelPlacer.GetThickness(group.GetEdge(), this.context);
									reducibleWidths[group] = reducibleWidth;
								}
							}
							// Width left for labels after the gaps and all edge thicknesses.
							// Example: width 30 with three edges of thickness 1 gives 30 - 6 - 3 =
							// 21.
							double availableLabelWidth = availableWidth - (double)(verticalEdges.Count - 1) * 3.0 - PortLabelPlacer.GetTotalThickness(verticalEdges, this.context);
							FYu<g7U3> keptGroups = this.SelectKeptGroups(groups, ratios, reducibleWidths, availableLabelWidth);
							foreach (g7U3 group in groups)
							{
								if (!keptGroups.JYr(group))
								{
									group.RemoveLabelData();
									group.Discard();
								}
							}
							if (this.owner.GetHorizontalSpan(verticalEdges, labelGroups, this.context) > availableWidth)
							{
								// Nothing joins the top or bottom list in this case, but ends
								// already moved to the sides stay there.
								return false;
							}
						}
						if (atSource)
						{
							this.BottomEdges.Splice(verticalEdges);
							this.PlaceBottomEdges(node, labelGroups);
						}
						else
						{
							this.TopEdges.Splice(verticalEdges);
							this.PlaceTopEdges(node, labelGroups);
						}
					}
				}
				return true;
			}

			/// <summary>
			/// Decides whether an end may move to the given side, and blocked edges never may. With
			/// direct group content routing, or NodePortCandidates on the end's node, a selected
			/// candidate decides by its side. With no selected candidate, direct routing allows
			/// only top or bottom. Otherwise the end needs a non-concrete port candidate whose side
			/// for downward flow includes the given side, and no candidates means no.
			/// </summary>
			private bool CanUseSide(Edge edge, HierarchicalLayoutContext context, bool atSource, PortSides side)
			{
				if (this.owner.sideBlockedEdges.JYr(edge))
				{
					return false;
				}
				HierarchicalLayoutEdgeContext edgeContext = context.GetEdgeContext(edge);
				Node key = atSource ? edge.Source : edge.Target;
				IMapper<Node, NodePortCandidates> itemData = edge.Graph.Context.GetItemData<NodePortCandidates>(NodePortCandidates.NodePortCandidatesDataKey);
				if (edgeContext.EdgeDescriptor.DirectGroupContentEdgeRouting || ((itemData != null) ? itemData[key] : null) != null)
				{
					LayoutPortCandidate selectedCandidate = atSource ? edgeContext.SelectedSourcePortCandidate : edgeContext.SelectedTargetPortCandidate;
					if (selectedCandidate != null)
					{
						return selectedCandidate.IsOnSide(side);
					}
					if (edgeContext.EdgeDescriptor.DirectGroupContentEdgeRouting)
					{
						return (side & (PortSides.Bottom | PortSides.Top)) != 0;
					}
				}
				EdgePortCandidates portCandidates = atSource ? edgeContext.SourcePortCandidates : edgeContext.TargetPortCandidates;
				if (portCandidates == null)
				{
					return false;
				}
				foreach (LayoutPortCandidate candidate in portCandidates.portCandidates)
				{
					PortSides sideForFlow = candidate.GetSideForFlow(new Direction?(HierarchicalLayout.DIR_DOWN));
					if (!candidate.IsConcrete && (sideForFlow & side) != 0)
					{
						return true;
					}
				}
				return false;
			}

			/// <summary>
			/// Centres a lone top or bottom end on the node. Its port goes to the middle of the
			/// bottom border for a source end or of the top border for a target end, as a fixed
			/// candidate, and its group sits past the border by the label distance. Ends without a
			/// group, or whose port may not be assigned, are left untouched and keep their current
			/// port.
			/// </summary>
			internal void PlaceSingleVerticalEdge(Node node, Edge edge, IMapper<Edge, g7U3> labelGroups, bool atSource)
			{
				g7U3 group = PortLabelPlacer.GetLabelGroup(edge, this.context, labelGroups);
				if (group == null || !PortLabelPlacer.IsPortAssignable(this.context.GetEdgeContext(edge), atSource))
				{
					return;
				}
				NodeLayout layout = node.Layout;
				double centerX = layout.X + layout.Width * 0.5;
				group.SetDirection(this.owner.GetVerticalDirection(edge, this.context));
				if (atSource)
				{
					group.SetSide(Side.Bottom);
					PointD portLocation = new PointD(centerX, layout.Y + layout.Height);
					edge.SourcePortLocation = portLocation;
					this.context.ItemFactory.SetSelectedPortCandidate(edge, true, LayoutPortCandidate.CreateFixed(edge, true, PortSides.Bottom));
					// Example: for a node at x 10 with width 40 the port is at x 30, and a group
					// with GetExtentBefore 6 starts at x 24.
					group.Place(centerX - group.GetExtentBefore(), portLocation.Y + this.GetLabelDistance(group));
					group.SetAnchor(portLocation);
				}
				else
				{
					group.SetSide(Side.Top);
					PointD portLocation = new PointD(centerX, layout.Y);
					edge.TargetPortLocation = portLocation;
					this.context.ItemFactory.SetSelectedPortCandidate(edge, false, LayoutPortCandidate.CreateFixed(edge, false, PortSides.Top));
					// Above the node, the group's top lies its height plus the label distance
					// above the border.
					group.Place(centerX - group.GetExtentBefore(), portLocation.Y - group.Height - this.GetLabelDistance(group));
					group.SetAnchor(portLocation);
				}
				group.Register(this.owner.labelData);
			}

			/// <summary>
			/// Puts a lone side end's port at the middle of the left or right border as a fixed
			/// candidate, even when the edge has no group. A group, if present, sits outside the
			/// border by the label distance.
			/// </summary>
			private void PlaceSingleSideEdge(Node node, Edge edge, IMapper<Edge, g7U3> labelGroups, bool atSource, bool leftSide)
			{
				g7U3 group = PortLabelPlacer.GetLabelGroup(edge, this.context, labelGroups);
				NodeLayout layout = node.Layout;
				if (group != null)
				{
					group.SetDirection(this.owner.GetHorizontalDirection(edge, this.context, atSource, leftSide));
					group.SetSide(leftSide ? Side.Left : Side.Right);
				}
				PointD portLocation;
				LayoutPortCandidate candidate;
				if (leftSide)
				{
					portLocation = new PointD(layout.X, layout.Y + layout.Height * 0.5);
					candidate = LayoutPortCandidate.CreateFixed(PortSides.Left, new PointD?(portLocation), 0.0, 1, null);
				}
				else
				{
					portLocation = new PointD(layout.X + layout.Width, layout.Y + layout.Height * 0.5);
					candidate = LayoutPortCandidate.CreateFixed(PortSides.Right, new PointD?(portLocation), 0.0, 1, null);
				}
				if (atSource)
				{
					edge.SourcePortLocation = portLocation;
				}
				else
				{
					edge.TargetPortLocation = portLocation;
				}
				this.context.ItemFactory.SetSelectedPortCandidate(edge, atSource, candidate);
				if (group != null)
				{
					double x;
					if (leftSide)
					{
						x = portLocation.X - group.Width - this.GetLabelDistance(group);
					}
					else
					{
						x = portLocation.X + this.GetLabelDistance(group);
					}
					// Centred side placement starts the group GetExtentBefore above the port.
					group.Place(x, portLocation.Y - group.GetExtentBefore());
					group.SetAnchor(portLocation);
					group.Register(this.owner.labelData);
				}
			}

			/// <summary>
			/// Gap between the border and a group on the group's current side, taken from the node
			/// margins and never less than 1.0. Example: a bottom margin of 0 gives 1.0 and a
			/// bottom margin of 8 gives 8.0. The group's side must be set before this is called.
			/// </summary>
			private double GetLabelDistance(g7U3 group)
			{
				double distance = 0.0;
				switch (group.GetSide())
				{
				case Side.Left:
					distance += this.nodeMargins.Value.Left;
					break;
				case Side.Top:
					distance += this.nodeMargins.Value.Top;
					break;
				case Side.Right:
					distance += this.nodeMargins.Value.Right;
					break;
				case Side.Bottom:
					distance += this.nodeMargins.Value.Bottom;
					break;
				}
				return Math.Max(distance, 1.0);
			}

			/// <summary>
			/// Greedy choice that sorts the given list in place with RatioComparer. It then keeps
			/// each group whose reducible size still fits the remaining budget, and skips groups
			/// that do not fit while still trying later ones. Example: a budget of 10 with sizes 6,
			/// 5 and 4 in sorted order keeps 6 and 4.
			/// </summary>
			private FYu<g7U3> SelectKeptGroups(YList<g7U3> groups, IMapper<g7U3, double> ratios, IMapper<g7U3, double> reducibleSizes, double availableSize)
			{
				PortLabelPlacer.SideDistributor.RatioComparer comparer = new PortLabelPlacer.SideDistributor.RatioComparer();
				comparer.Ratios = ratios;
				groups.Sort(new Comparison<g7U3>(comparer.Compare));
				FYu<g7U3> keptGroups = new FYu<g7U3>();
				double remaining = availableSize;
				foreach (g7U3 group in groups)
				{
					double size = reducibleSizes[group];
					if (size <= remaining)
					{
						remaining -= size;
						keptGroups.hYP(group);
					}
				}
				return keptGroups;
			}

			/// <summary>
			/// Spaces all left-side ends along the left border, top to bottom in list order, with
			/// their groups outside the border. A single end whose group extends no more than half
			/// the node height each way is centred by PlaceSingleSideEdge. When the ends need more
			/// height than the node has, groups are dropped through SelectKeptGroups. If they still
			/// do not fit, nothing on this side is placed.
			/// </summary>
			internal void PlaceLeftEdges(Node node, IMapper<Edge, g7U3> sourceGroups, IMapper<Edge, g7U3> targetGroups)
			{
				if (this.LeftEdges.tRP == 0)
				{
					return;
				}
				double height = node.Layout.Height;
				double requiredHeight = this.owner.GetVerticalSpanAtNode(node, this.LeftEdges, sourceGroups, targetGroups, this.context, true);
				if (this.LeftEdges.Count == 1)
				{
					Edge edge = this.LeftEdges.First;
					bool isSource = edge.Source == node;
					g7U3 group = PortLabelPlacer.GetLabelGroup(edge, this.context, isSource ? sourceGroups : targetGroups);
					double halfHeight = height * 0.5;
					if (group == null || (group.GetExtentAfter() <= halfHeight && group.GetExtentBefore() <= halfHeight))
					{
						this.PlaceSingleSideEdge(node, edge, isSource ? sourceGroups : targetGroups, isSource, true);
						return;
					}
					// A single end with a tall group goes on to the general spacing below only
					// when it fits.
					if (requiredHeight > height)
					{
						return;
					}
				}
				if (requiredHeight > height)
				{
					YList<g7U3> groups = new YList<g7U3>();
					IMapper<g7U3, double> ratios = zaldaNia.Utils.Mappers.CreateMapper<g7U3, double>();
					IMapper<g7U3, double> reducibleHeights = zaldaNia.Utils.Mappers.CreateMapper<g7U3, double>();
					foreach (Edge edge in this.LeftEdges)
					{
						bool isSource = edge.Source == node;
						g7U3 group = PortLabelPlacer.GetLabelGroup(edge, this.context, isSource ? sourceGroups : targetGroups);
						if (group != null)
						{
							groups.Add(group);
							ratios[group] = group.GetLabelCount() / group.Width;
							double reducibleHeight = group.Height - PortLabelPlacer.GetThickness(group.GetEdge(), this.context);
							reducibleHeights[group] = reducibleHeight;
						}
					}
					double availableLabelHeight = height - (double)(this.LeftEdges.Count - 1) * 3.0 - PortLabelPlacer.GetTotalThickness(this.LeftEdges, this.context);
					FYu<g7U3> keptGroups = this.SelectKeptGroups(groups, ratios, reducibleHeights, availableLabelHeight);
					foreach (g7U3 group in groups)
					{
						if (!keptGroups.JYr(group))
						{
							group.RemoveLabelData();
							group.Discard();
						}
					}
					requiredHeight = this.owner.GetVerticalSpanAtNode(node, this.LeftEdges, sourceGroups, targetGroups, this.context, true);
					if (requiredHeight > height)
					{
						return;
					}
				}
				double gapRatio = this.owner.GetBorderGapRatio(this.context, node);
				// The free height is split into Count - 1 inner gaps plus two border gaps of
				// gapRatio times a gap each. Example: height 50, required height 20, three ends
				// and ratio 0.5 give a gap of 30 / 3 = 10, with the first end starting 5 below the
				// top.
				double gap = (height - requiredHeight) / ((double)(this.LeftEdges.Count - 1) + 2.0 * gapRatio);
				double x = node.Layout.X;
				double y = node.Layout.Y + gap * gapRatio;
				foreach (Edge edge in this.LeftEdges)
				{
					bool isSource = edge.Source == node;
					g7U3 group = PortLabelPlacer.GetLabelGroup(edge, this.context, isSource ? sourceGroups : targetGroups);
					bool hasGroup = group != null;
					double portY = y;
					if (hasGroup)
					{
						group.SetDirection(this.owner.GetHorizontalDirection(edge, this.context, isSource, true));
						group.SetSide(Side.Left);
						// The group sits left of the border by the label distance. Its top is the
						// running y, and the port lies GetExtentBefore below that.
						group.Place(x - group.Width - this.GetLabelDistance(group), y);
						y += group.Height;
						portY += group.GetExtentBefore();
						group.Register(this.owner.labelData);
					}
					// Without a group, the port sits in the middle of the edge's thickness, and
					// the running y passes the other half after the port.
					double halfThickness = PortLabelPlacer.GetThickness(edge, this.context) * 0.5;
					if (!hasGroup)
					{
						portY += halfThickness;
					}
					PointD portLocation = new PointD(x, portY);
					if (isSource)
					{
						edge.SourcePortLocation = portLocation;
					}
					else
					{
						edge.TargetPortLocation = portLocation;
					}
					// Each end is followed by 3.0 and the gap, matching the 3.0 counted in
					// GetVerticalSpanAtNode.
					y += 3.0;
					if (!hasGroup)
					{
						y += halfThickness;
					}
					// The fixed candidate uses the port offset the edge has after its location was
					// set above.
					PointD portOffset = isSource ? edge.SourcePortOffset : edge.TargetPortOffset;
					this.context.ItemFactory.SetSelectedPortCandidate(edge, isSource, LayoutPortCandidate.CreateFixed(PortSides.Left, new PointD?(portOffset), 0.0, 1, null));
					if (group != null)
					{
						group.SetAnchor(portLocation);
					}
					y += gap;
				}
			}

			/// <summary>
			/// Same as PlaceLeftEdges for the right border. Ports sit at the node's right edge, and
			/// groups start the label distance to the right of it.
			/// </summary>
			internal void PlaceRightEdges(Node node, IMapper<Edge, g7U3> sourceGroups, IMapper<Edge, g7U3> targetGroups)
			{
				if (this.RightEdges.tRP == 0)
				{
					return;
				}
				double height = node.Layout.Height;
				double requiredHeight = this.owner.GetVerticalSpanAtNode(node, this.RightEdges, sourceGroups, targetGroups, this.context, false);
				if (this.RightEdges.Count == 1)
				{
					Edge edge = this.RightEdges.First;
					bool isSource = edge.Source == node;
					g7U3 group = PortLabelPlacer.GetLabelGroup(edge, this.context, isSource ? sourceGroups : targetGroups);
					double halfHeight = height * 0.5;
					if (group == null || (group.GetExtentAfter() <= halfHeight && group.GetExtentBefore() <= halfHeight))
					{
						this.PlaceSingleSideEdge(node, edge, isSource ? sourceGroups : targetGroups, isSource, false);
						return;
					}
					if (requiredHeight > height)
					{
						return;
					}
				}
				if (requiredHeight > height)
				{
					YList<g7U3> groups = new YList<g7U3>();
					IMapper<g7U3, double> ratios = zaldaNia.Utils.Mappers.CreateMapper<g7U3, double>();
					IMapper<g7U3, double> reducibleHeights = zaldaNia.Utils.Mappers.CreateMapper<g7U3, double>();
					foreach (Edge edge in this.RightEdges)
					{
						bool isSource = edge.Source == node;
						g7U3 group = PortLabelPlacer.GetLabelGroup(edge, this.context, isSource ? sourceGroups : targetGroups);
						if (group != null)
						{
							groups.Add(group);
							ratios[group] = group.GetLabelCount() / group.Width;
							double reducibleHeight = group.Height - PortLabelPlacer.GetThickness(group.GetEdge(), this.context);
							reducibleHeights[group] = reducibleHeight;
						}
					}
					double availableLabelHeight = height - (double)(this.RightEdges.Count - 1) * 3.0 - PortLabelPlacer.GetTotalThickness(this.RightEdges, this.context);
					FYu<g7U3> keptGroups = this.SelectKeptGroups(groups, ratios, reducibleHeights, availableLabelHeight);
					foreach (g7U3 group in groups)
					{
						if (!keptGroups.JYr(group))
						{
							group.RemoveLabelData();
							group.Discard();
						}
					}
					requiredHeight = this.owner.GetVerticalSpanAtNode(node, this.RightEdges, sourceGroups, targetGroups, this.context, false);
					if (requiredHeight > height)
					{
						return;
					}
				}
				double gapRatio = this.owner.GetBorderGapRatio(this.context, node);
				double gap = (height - requiredHeight) / ((double)(this.RightEdges.Count - 1) + 2.0 * gapRatio);
				double x = node.Layout.X + node.Layout.Width;
				double y = node.Layout.Y + gap * gapRatio;
				foreach (Edge edge in this.RightEdges)
				{
					bool isSource = edge.Source == node;
					g7U3 group = PortLabelPlacer.GetLabelGroup(edge, this.context, isSource ? sourceGroups : targetGroups);
					bool hasGroup = group != null;
					double portY = y;
					if (hasGroup)
					{
						group.SetDirection(this.owner.GetHorizontalDirection(edge, this.context, isSource, false));
						group.SetSide(Side.Right);
						group.Place(x + this.GetLabelDistance(group), y);
						y += group.Height;
						portY += group.GetExtentBefore();
						group.Register(this.owner.labelData);
					}
					double halfThickness = PortLabelPlacer.GetThickness(edge, this.context) * 0.5;
					if (!hasGroup)
					{
						portY += halfThickness;
					}
					PointD portLocation = new PointD(x, portY);
					if (isSource)
					{
						edge.SourcePortLocation = portLocation;
					}
					else
					{
						edge.TargetPortLocation = portLocation;
					}
					y += 3.0;
					if (!hasGroup)
					{
						y += halfThickness;
					}
					PointD portOffset = isSource ? edge.SourcePortOffset : edge.TargetPortOffset;
					this.context.ItemFactory.SetSelectedPortCandidate(edge, isSource, LayoutPortCandidate.CreateFixed(PortSides.Right, new PointD?(portOffset), 0.0, 1, null));
					if (group != null)
					{
						group.SetAnchor(portLocation);
					}
					y += gap;
				}
			}

			/// <summary>
			/// Spreads target ends along the top border from left to right with the same gap rule
			/// as the sides, with groups above the border. The first group is shifted left by its
			/// leading overhang so its port sits at the start x. For later groups the port lies
			/// GetExtentBefore into the group. A single end is centred by PlaceSingleVerticalEdge.
			/// </summary>
			private void PlaceTopEdges(Node node, IMapper<Edge, g7U3> labelGroups)
			{
				if (this.TopEdges.tRP == 0)
				{
					return;
				}
				if (this.TopEdges.Count == 1)
				{
					this.PlaceSingleVerticalEdge(node, this.TopEdges.First, labelGroups, false);
					return;
				}
				double requiredWidth = this.owner.GetHorizontalSpan(this.TopEdges, labelGroups, this.context);
				double width = node.Layout.Width;
				double gapRatio = this.owner.GetBorderGapRatio(this.context, node);
				double gap = (width - requiredWidth) / ((double)(this.TopEdges.Count - 1) + 2.0 * gapRatio);
				double y = node.Layout.Y;
				double x = node.Layout.X + gap * gapRatio;
				foreach (Edge edge in this.TopEdges)
				{
					// An end whose port may not be assigned is skipped without taking up room, so
					// the following ends move left.
					if (PortLabelPlacer.IsPortAssignable(this.context.GetEdgeContext(edge), false))
					{
						g7U3 group = PortLabelPlacer.GetLabelGroup(edge, this.context, labelGroups);
						double portX;
						double trailingWidth;
						if (group != null)
						{
							group.SetDirection(this.owner.GetVerticalDirection(edge, this.context));
							group.SetSide(Side.Top);
							group.Register(this.owner.labelData);
							if (edge == this.TopEdges.First)
							{
								group.Place(x - group.GetExtentBefore(), y - group.Height - this.GetLabelDistance(group));
								portX = x;
							}
							else
							{
								group.Place(x, y - group.Height - this.GetLabelDistance(group));
								portX = x + group.GetExtentBefore();
							}
							trailingWidth = group.GetExtentAfter();
						}
						else
						{
							double halfThickness = PortLabelPlacer.GetThickness(edge, this.context) * 0.5;
							portX = x + halfThickness;
							trailingWidth = halfThickness;
						}
						PointD portLocation = new PointD(portX, y);
						edge.TargetPortLocation = portLocation;
						PointD targetPortOffset = edge.TargetPortOffset;
						this.context.ItemFactory.SetSelectedPortCandidate(edge, false, LayoutPortCandidate.CreateFixed(PortSides.Top, new PointD?(targetPortOffset), 0.0, 1, null));
						// The next start lies past the group's trailing part, or half the
						// thickness without a group, plus the gap and 3.0. Example: portX 12,
						// trailing width 4 and gap 5 give a next x of 24.
						x = portX + trailingWidth + gap + 3.0;
						if (group != null)
						{
							group.SetAnchor(portLocation);
						}
					}
				}
			}

			/// <summary>
			/// Counterpart of PlaceTopEdges for source ends along the bottom border, with groups
			/// placed below it at the label distance.
			/// </summary>
			private void PlaceBottomEdges(Node node, IMapper<Edge, g7U3> labelGroups)
			{
				if (this.BottomEdges.tRP == 0)
				{
					return;
				}
				if (this.BottomEdges.Count == 1)
				{
					this.PlaceSingleVerticalEdge(node, this.BottomEdges.First, labelGroups, true);
					return;
				}
				double requiredWidth = this.owner.GetHorizontalSpan(this.BottomEdges, labelGroups, this.context);
				double width = node.Layout.Width;
				double gapRatio = this.owner.GetBorderGapRatio(this.context, node);
				double gap = (width - requiredWidth) / ((double)(this.BottomEdges.Count - 1) + 2.0 * gapRatio);
				double y = node.Layout.Y + node.Layout.Height;
				double x = node.Layout.X + gap * gapRatio;
				foreach (Edge edge in this.BottomEdges)
				{
					if (PortLabelPlacer.IsPortAssignable(this.context.GetEdgeContext(edge), true))
					{
						g7U3 group = PortLabelPlacer.GetLabelGroup(edge, this.context, labelGroups);
						double trailingWidth;
						double portX;
						if (group != null)
						{
							group.SetDirection(this.owner.GetVerticalDirection(edge, this.context));
							group.SetSide(Side.Bottom);
							group.Register(this.owner.labelData);
							if (edge == this.BottomEdges.First)
							{
								group.Place(x - group.GetExtentBefore(), y + this.GetLabelDistance(group));
								portX = x;
							}
							else
							{
								group.Place(x, y + this.GetLabelDistance(group));
								portX = x + group.GetExtentBefore();
							}
							trailingWidth = group.GetExtentAfter();
						}
						else
						{
							double halfThickness = PortLabelPlacer.GetThickness(edge, this.context) * 0.5;
							portX = x + halfThickness;
							trailingWidth = halfThickness;
						}
						PointD portLocation = new PointD(portX, y);
						edge.SourcePortLocation = portLocation;
						PointD sourcePortOffset = edge.SourcePortOffset;
						this.context.ItemFactory.SetSelectedPortCandidate(edge, true, LayoutPortCandidate.CreateFixed(PortSides.Bottom, new PointD?(sourcePortOffset), 0.0, 1, null));
						x = portX + trailingWidth + gap + 3.0;
						if (group != null)
						{
							group.SetAnchor(portLocation);
						}
					}
				}
			}

			/// <summary>
			/// Only an edge whose original edge joins two nodes in the same layer can prefer a
			/// side, and the left is preferred when the other node has the smaller position. Strict
			/// mode needs a left candidate, or adjacent positions with no candidate or an all-sides
			/// one. Loose mode accepts no candidate, an all-sides candidate or a left one. Example:
			/// this node at position 3 and the other at 2 with no candidate gives strict true. With
			/// the other at 1, strict is false and loose is true.
			/// </summary>
			private bool PrefersLeftSide(Edge edge, Node node, bool strict)
			{
				Edge originalEdge = HierarchicalLayout.GetOriginalEdge(edge, this.context);
				HierarchicalLayoutNodeContext sourceContext = this.context.GetNodeContext(originalEdge.Source);
				HierarchicalLayoutNodeContext targetContext = this.context.GetNodeContext(originalEdge.Target);
				if (sourceContext.Layer == targetContext.Layer)
				{
					bool isOriginalSource = originalEdge.Source == node;
					HierarchicalLayoutEdgeContext edgeContext = this.context.GetEdgeContext(edge);
					LayoutPortCandidate candidate = (edge.Source == node) ? edgeContext.SelectedSourcePortCandidate : edgeContext.SelectedTargetPortCandidate;
					if ((isOriginalSource && sourceContext.Position > targetContext.Position) || (!isOriginalSource && targetContext.Position > sourceContext.Position))
					{
						if (strict)
						{
							return (candidate != null && candidate.IsOnLeftSide) || (Math.Abs(sourceContext.Position - targetContext.Position) == 1 && (candidate == null || candidate.IsOnAllSides));
						}
						return candidate == null || candidate.IsOnAllSides || candidate.IsOnLeftSide;
					}
				}
				return false;
			}

			/// <summary>
			/// Mirror of PrefersLeftSide: the right side is preferred when the other node has the
			/// larger position.
			/// </summary>
			private bool PrefersRightSide(Edge edge, Node node, bool strict)
			{
				Edge originalEdge = HierarchicalLayout.GetOriginalEdge(edge, this.context);
				HierarchicalLayoutNodeContext sourceContext = this.context.GetNodeContext(originalEdge.Source);
				HierarchicalLayoutNodeContext targetContext = this.context.GetNodeContext(originalEdge.Target);
				if (sourceContext.Layer == targetContext.Layer)
				{
					bool isOriginalSource = originalEdge.Source == node;
					HierarchicalLayoutEdgeContext edgeContext = this.context.GetEdgeContext(edge);
					LayoutPortCandidate candidate = (edge.Source == node) ? edgeContext.SelectedSourcePortCandidate : edgeContext.SelectedTargetPortCandidate;
					if ((isOriginalSource && sourceContext.Position < targetContext.Position) || (!isOriginalSource && targetContext.Position < sourceContext.Position))
					{
						if (strict)
						{
							return (candidate != null && candidate.IsOnRightSide) || (Math.Abs(sourceContext.Position - targetContext.Position) == 1 && (candidate == null || candidate.IsOnAllSides));
						}
						return candidate == null || candidate.IsOnAllSides || candidate.IsOnRightSide;
					}
				}
				return false;
			}

			/// <summary>
			/// Left-border ends in top-to-bottom placement order, filled by both Distribute calls
			/// and by the moves of the vertical passes.
			/// </summary>
			internal readonly YList<Edge> LeftEdges;

			internal readonly YList<Edge> RightEdges;

			/// <summary>
			/// TopEdges holds target ends and BottomEdges holds source ends, because Distribute
			/// splices each end there by atSource.
			/// </summary>
			internal readonly YList<Edge> TopEdges;

			internal readonly YList<Edge> BottomEdges;

			/// <summary>
			/// Insets of the current node from UpdateMargins, read by GetLabelDistance.
			/// </summary>
			private InsetsD? nodeMargins;

			private readonly IMapper<Node, InsetsD?> marginMap;

			private readonly IMapper<Node, EQJ[]> nodeLabelMap;

			private readonly HierarchicalLayoutContext context;

			private readonly PortLabelPlacer owner;

			/// <summary>
			/// Orders groups by their stored ratio. The second group's ratio is passed first, so
			/// the result is the reverse of comparing the first ratio to the second.
			/// </summary>
			private sealed class RatioComparer
			{
				public IMapper<g7U3, double> Ratios;

				internal int Compare(g7U3 first, g7U3 second)
				{
					double firstRatio = this.Ratios[first];
					return IEnumerableExtensions.Compare(this.Ratios[second], firstRatio);
				}
			}
		}
	}
}
