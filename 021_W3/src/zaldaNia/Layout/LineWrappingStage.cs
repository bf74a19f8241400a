/*
 * Wraps a laid-out graph that is too wide into several stacked columns, so that its
 * width-to-height ratio comes close to a target or its width comes close to a fixed value. Node
 * and edge end points become events sorted by x. A scan over them finds x positions where no node
 * or segment is still open and cuts the drawing there into Block columns, with FindLineBreaks
 * searching for the cut width whose result is closest to the target ratio. Segments that cross a
 * cut then get a crossing height and a lane rank, blocks get offsets that stack each one below the
 * last, edges are rerouted around the block sides and nodes are moved. Every event, every node
 * index in allBlocks and every edge event array points at the Block it fell into during the latest
 * CreateOversizedBlockSet run, so the later steps must run in the order ApplyLayoutImpl calls
 * them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;
using Edge = zaldaNia.Layout.Graph.Edge;
using Node = zaldaNia.Layout.Graph.Node;

namespace zaldaNia.Layout
{
	/// <summary>
	/// A layout stage that enforces a wrapping of long undirected edges after a certain line length has been exceeded.
	/// 
	/// Example of a wrapped layout.
	/// <example><image src="po_LineWrapping.png"/></example>
	/// </summary>
	public class LineWrappingStage : LayoutStageBase
	{

		/// <summary>
		/// The base receives null as core layout; ApplyLayoutImpl calls a core layout only when
		/// CoreLayout is non-null, and otherwise wraps the coordinates the graph already has.
		/// </summary>
		public LineWrappingStage() : base(null)
		{
		}

		/// <summary>
		/// Gets or sets the spacing between two parallel lines. This property is only meaningful, if edges are being wrapped several times.
		/// </summary>
		/// <returns> the current edge spacing. </returns>
		/// <seealso cref="Spacing"/>
		public double EdgeSpacing
		{
			// Edge spacing
			get => internalEdgeSpacing;
			set
			{
				// Zero is accepted; lane positions are eventOffset * this value, so zero makes
				// parallel lanes of wrapped edges coincide.
				if (value < 0)
				{
					throw new System.ArgumentException("Negative edge spacing: " + value);
				}
				internalEdgeSpacing = value;
			}
		}
		
		/// <summary>
		/// Read by ApplyLayoutImpl: when set, the graph is reoriented before wrapping and turned
		/// back afterwards, and the target ratio is inverted.
		/// </summary>
		private bool columnMode;
		/// <summary>
		/// When set, CreateOversizedBlockSet runs once with FixedWidth and the ratio search is
		/// skipped; wrapping is then tried even if the drawing is already narrower than the target
		/// ratio asks.
		/// </summary>
		private bool fixedWidthLineBreaks;

		/// <summary>
		/// Distance between neighbouring lanes of edges that leave a block; a boundary crossed at n
		/// distinct heights reserves (n - 1) * this + Spacing of room, e.g. 3 lanes at 5 with
		/// spacing 10 give 20.
		/// </summary>
		internal double internalEdgeSpacing = 5;
		/// <summary>
		/// Gap kept between a block's nodes and the edge routes around it, and between stacked
		/// blocks.
		/// </summary>
		private double spacing = 10;
		private double targetRatio = 1;
		private bool mirror = true;
		/// <summary>
		/// Read only when FixedWidthLineBreaks is set. CreateOversizedBlockSet keeps each column's
		/// usable width at 100 or more, so smaller values act much like 100.
		/// </summary>
		private double fixedWidth = 500;

		/// <summary>
		/// If <see langword="true"/> not only the diagram's width, but its width and height taken together will be optimized to be proportional to <see cref="LineWrappingStage.TargetRatio"/>
		/// </summary>
		/// Whether column mode is enabled. If set to true, not only the diagram's width, but its width and height taken together
	    ///	 will be optimized to be proportional to <seealso cref="TargetRatio"/>.
	    /// 
		/// <returns> <code>true</code>, if column mode is enabled, <code>false</code>, otherwise. </returns>
		public bool ColumnMode
		{
			get => columnMode;
			set => columnMode = value;
		}


		/// <summary>
		/// Gets or sets the spacing value. </summary>
		/// <returns> the spacing value. </returns>
		/// <seealso cref="Spacing"/>
		public double Spacing
		{
			// Spacing
			get => spacing;
			set
			{
				// Negative values are rejected; zero is accepted and lets detour routes run right
				// along the block bounds.
				if (value < 0)
				{
					throw new System.ArgumentException();
				}
				this.spacing = value;
			}
		}

		/// <summary>
		/// Gets or sets the mirror mode of this layout. If mirror mode is enabled, an edge that has been wrapped at least twice will
	    ///	 be drawn in opposite directions consecutively.
	    /// </summary>
		/// <returns> <code>true</code>, if mirror mode is enabled, <code>false</code> otherwise. </returns>
		public bool Mirror
		{
			get { return mirror; }
			set { mirror = value; }
		}

		/// <summary>
		/// Gets or sets the fixed width line breaks setting.
	    /// 
	    /// If true, the width parameter will be taken as the
	    /// target width of the rectangle that the resulting graph should be bounded by.
		/// </summary>
		/// <returns> <code>true</code> if the layout should attempt to center the graph in a rectangle of
	    /// height height and the width targetWidth.
	    ///  
	    /// False if the target ratio should be preserved.
	    ///  </returns>
		public bool FixedWidthLineBreaks
		{
			get => fixedWidthLineBreaks;
			set => fixedWidthLineBreaks = value;
		}

		/// <summary>
		/// Gets or sets the target ratio. This property defines the width to height ratio of the diagram.
		/// </summary>
		/// <returns> the target ratio. </returns>
		public double TargetRatio
		{
			// Target ratio
			get => targetRatio;
			set
			{
				// Must be strictly positive because it is inverted in column mode and divides the
				// ratios compared in FindLineBreaks.
				if (value <= 0)
				{
					throw new System.ArgumentException();
				}
				this.targetRatio = value;
			}
		}

		/// <summary>
		/// Gets or sets the fixed width if <see cref="LineWrappingStage.FixedWidthLineBreaks"/> is set.</summary>
		/// <returns> <see cref="LineWrappingStage.FixedWidth"/> </returns>
		public double FixedWidth
		{
			get => fixedWidth;
			// Not validated: a zero or negative value still gives columns, because each column
			// keeps a usable width of at least 100.
			set => this.fixedWidth = value;
		}

		/// <summary>
		/// Runs the core layout first so that wrapping works on its coordinates. Wrapping then
		/// happens only if fixed-width breaks are requested or the drawing is wider than the target
		/// ratio allows, and only if the nodes form at least two x-intervals with free space
		/// between them.
		/// </summary>
		protected override void ApplyLayoutImpl([NotNull] LayoutGraph graph)
		{
			if (CoreLayout != null)
			{
				CoreLayout.ApplyLayout(graph);
			}
			// An empty graph has no node events to seed the scan below, so it is returned
			// unchanged.
			if (graph == null || graph.Nodes.Count == 0)
			{
				return;
			}
			
			// Effective target ratio for this run; in column mode the graph is turned on its side,
			// so width and height swap and the ratio is inverted, e.g. TargetRatio 2 becomes 0.5.
			double tr = targetRatio;
			// setup orientation stages if column mode enabled
			OrientationStage layoutOrientationStageToLeft = null;
			OrientationStage layoutOrientationStagetoTop = null;
			// Both stages are prepared here and completed at the end in reverse order, so the wrap
			// works on the reoriented drawing and the result is turned back.
			if (ColumnMode)
			{
				layoutOrientationStageToLeft = new OrientationStage(null, LayoutOrientation.BottomToTop);
				layoutOrientationStagetoTop = new OrientationStage(null, LayoutOrientation.LeftToRight);
				layoutOrientationStageToLeft.PrepareOrientationChange(graph);
				layoutOrientationStagetoTop.PrepareOrientationChange(graph);
				tr = 1.0 / targetRatio;
			}

			// Each cut trades width for height, so wrapping can only help when this ratio is above
			// tr.
			RectD b1 = LayoutGraphUtilities.GetBounds(graph, graph.Nodes, graph.Edges, false, false, false);
			double ratio = b1.Width / b1.Height;

			EventComparer cmp = new EventComparer();

			// Wrap diagram
			if (FixedWidthLineBreaks || tr < ratio)
			{
				// One array per edge, indexed by edge index, that holds the edge's source, bend
				// and target events in path order.
				EdgeEvent[][] edgeEvents = new EdgeEvent[graph.Edges.Count][];
				// Only node events exist at this point; each node adds its left and right x, and
				// sorting lets the scan below see intervals open and close in x order.
				YList<EventBase> allEvents = AddNodeEventsAndSort(graph);
				allEvents.Sort(cmp);
				ICollection<double[]> blocks = new List<double[]>();
				// Scanline Datenstruktur aufbauen
				int blocked = 0;
				// The first event is always a NodeEvent because no other kind has been added yet.
				double last = ((NodeEvent) allEvents.First).X;
				BlockEvent firstEvent = null;
				for (ListCell<EventBase> cell = allEvents.FirstCell; cell != null; cell = cell.Next)
				{
					NodeEvent evt = (NodeEvent) cell.Info;
					if (evt.HasBegin)
					{
						if (blocked == 0)
						{
							// A begin BlockEvent goes before the first node of a run and is kept
							// so its Extent can be set to the run's end; that Extent makes its
							// MaxX cover the whole run, which stops CreateOversizedBlockSet from
							// cutting inside it.
							allEvents.InsertBefore(firstEvent = new BlockEvent(evt.X, true), cell);
							last = evt.X;
						}
						blocked++;
					}
					else
					{
						blocked--;
						if (blocked == 0)
						{
							firstEvent.Extent = evt.X;
							firstEvent = null;
							// The end marker is inserted after the current cell and the loop
							// continues from it, so the cast above never meets a BlockEvent. Each
							// run is also recorded, e.g. nodes at [0,40] and [30,80] give one run
							// [0,80].
							cell = allEvents.InsertAfter(new BlockEvent(evt.X, false), cell);
							blocks.Add(new double[] {last, evt.X});
						}
					}
				}

				// With a single run every node overlaps another in x, so there is no free x
				// position to cut at and the layout stays as it is.
				if (blocks.Count > 1)
				{
					// Wir haben Blöcke in den Zeit-/Raum-Diagramm unserer Kanten.
					SetupEdgeEvents(graph, edgeEvents, allEvents);
					// Liniensegmente konstruieren
					allEvents.Sort(cmp);
					// Indexed by node index; NodeEvent.SetupBlock fills it with the Block each
					// node falls into.
					Block[] allBlocks = new Block[graph.Nodes.Count];

					// Darauf die Umbrüche finden
					Block[] allBlocksArray;
					// Fixed mode cuts once at FixedWidth; otherwise FindLineBreaks tries several
					// widths and leaves the event state of its final, best run.
					if (FixedWidthLineBreaks)
					{
						allBlocksArray = CreateOversizedBlockSet(allEvents, edgeEvents, allBlocks, fixedWidth);
					}
					else
					{
						allBlocksArray = FindLineBreaks(allEvents, edgeEvents, allBlocks, tr);
					}
					

					// End point events take their nodes' blocks, then long segments get
					// intermediate crossings, crossings get heights and are filed per block,
					// heights get lane ranks and bound extensions, and only then can offsets,
					// bends and node moves be computed.
					CreateNodeEvents(graph, allBlocks, edgeEvents);
					InsertColumnCrossings(graph, edgeEvents, allBlocksArray);

					SetupBlockEdges(graph, edgeEvents);
					// SortEvents must come before ComputeBlockOffsets because the lane ranks and
					// widened NodesBounds it produces feed the offsets.
					SortEvents(allBlocksArray);
					int[] blockOffsets = ComputeBlockOffsets(allBlocksArray);

					// Edge points and port locations are read in the unmoved coordinates, so bends
					// must be built before MoveNodes shifts the nodes.
					CreateEdgeBends(graph, edgeEvents, allBlocksArray, blockOffsets);

					MoveNodes(allBlocksArray);

					new RemoveCollinearBendsStage().ApplyLayout(graph);
				}
			}
			// Completed in reverse order of preparation so the two reorientations are undone in
			// turn.
			if (ColumnMode)
			{
				layoutOrientationStagetoTop.CompleteOrientationChange(graph);
				layoutOrientationStageToLeft.CompleteOrientationChange(graph);
			}
		}

		/// <summary>
		/// Searches for the cut width whose stacked layout has the width-to-height ratio closest to
		/// tr, by bisection between a narrow width and one wide enough that no cut is placed by
		/// width.
		/// </summary>
		private Block[] FindLineBreaks(YList<EventBase> allEvents, EdgeEvent[][] edgeEvents, Block[] allBlocks,double tr)
		{
			// Narrowest candidate; it stacks the most columns and so normally gives the smallest
			// ratio.
			double width = 50;
			Block[] allBlocksArray = CreateOversizedBlockSet(allEvents, edgeEvents, allBlocks, width);
			RectD bounds = ComputeSystemBounds(allBlocksArray);
			double r = bounds.Width/bounds.Height;

			// Even the narrowest cutting is still wider than asked, so this result is kept.
			if(tr < r) {
				return allBlocksArray;
			}
			// The scan span plus 1000 exceeds any column this run could fill, so it yields the
			// widest layout.
			double illegalWidth = allEvents.LastCell.Info.X - allEvents.FirstCell.Info.X+1000;
			allBlocksArray = CreateOversizedBlockSet(allEvents, edgeEvents, allBlocks, illegalWidth);
			bounds = ComputeSystemBounds(allBlocksArray);
			double ri = bounds.Width / bounds.Height;
			
			// tr above ri means even the widest layout is too tall for the target.
			if(tr > ri) {
			 	//This is the highest tested width - look no further
				return allBlocksArray;
			}

			//Now choose the target width steps
			double bestWidth = illegalWidth;
			double bestR = ri;
			// The better bound seeds the best result, measured as relative error |r/tr - 1|; e.g.
			// with tr 1, r 0.4 and ri 1.5 the errors are 0.6 and 0.5, so the wide bound is kept.
			if(Math.Abs(r/tr-1) < Math.Abs(bestR/tr-1)) {
				bestWidth = width;
				bestR = r;
			}

			// Bisection: a result that is too wide moves the upper bound down, otherwise the lower
			// bound moves up. The best width seen is tracked apart from the bounds, and the search
			// stops after 20 steps or once the bounds are less than 10 apart.
			for(int i = 0; i < 20; i++) {
				double tryWidth = illegalWidth/2+width/2;
			     allBlocksArray = CreateOversizedBlockSet(allEvents, edgeEvents, allBlocks, tryWidth);
				 bounds = ComputeSystemBounds(allBlocksArray);
			     double rt = bounds.Width / bounds.Height;

				if(Math.Abs(rt/tr-1) < Math.Abs(bestR/tr-1)) {
					bestWidth = tryWidth;
					bestR = rt;
				}
				
				if(rt > tr) {
					ri = rt;
					illegalWidth = tryWidth;
				} else {
					r = rt;
					width = tryWidth;
				}
				if(illegalWidth-width < 10)
					 break;
			}
			// Rebuilt with the winning width because each trial rewrote every event's block,
			// allBlocks and the Block objects, and the callers rely on the state left by this last
			// run.
			return CreateOversizedBlockSet(allEvents, edgeEvents, allBlocks, bestWidth);
		}

		/// <summary>
		/// Measures the layout a set of blocks would produce without moving anything. Offsets are
		/// computed, each block's node bounds are shifted and widened by the room its edge lanes
		/// need, and the union is taken; the offsets are reset to zero afterwards.
		/// </summary>
		private RectD ComputeSystemBounds(Block[] blocks)
		{
			int[] blockOffsets = ComputeBlockOffsets(blocks);
			// Width and height -1 are the same empty marker Block uses for NodesBounds.
			MutableRectangle r = new MutableRectangle(0,0,-1,-1);
			for (int i=0;i<blocks.Length;i++) 
			{
				Block b = blocks[i];
				MutableRectangle child = new MutableRectangle(b.NodesBounds);
				child.X = child.X + b.OffsetX;
				child.Y = child.Y + b.OffsetY;

				int offsetCount = blockOffsets[i];
				// Lane room is offsetCount * EdgeSpacing + Spacing, e.g. 2 lanes at 5 with spacing
				// 10 add 20. In mirror mode odd blocks are rotated, so their room goes on the left
				// instead of the right.
				if(offsetCount > 0) 
				{
					if(! Mirror) 
					{
						child.Width = child.Width+(internalEdgeSpacing*offsetCount + spacing);
					} 
					else if((i&1) == 1) 
					{
						child.X = child.X - (internalEdgeSpacing*offsetCount + spacing);
						child.Width = child.Width + (internalEdgeSpacing * offsetCount + spacing);
					} 
					else 
					{
						child.Width = child.Width + (internalEdgeSpacing * offsetCount + spacing);
					}
				}
				// Without mirroring, the previous block's lanes also pass this block, on its left
				// for even indexes and on its right for odd ones.
				if(i > 0 && ! Mirror) 
				{
					int offsetCount2 = blockOffsets[i-1];
					if(offsetCount2 > 0) 
					{
						if((i&1) == 0) 
						{
							child.X = child.X - (internalEdgeSpacing*offsetCount2 + spacing);
							child.Width = child.Width + (internalEdgeSpacing * offsetCount2 + spacing);
						} 
						else 
						{
							child.Width = child.Width + (internalEdgeSpacing * offsetCount2 + spacing);
						}
					}
				}
				GeometryHelper.Union(r,child,r);
			}
			// Offsets were only needed for this measurement, so every block leaves it with zero
			// offsets.
			for (int i=0;i<blocks.Length;i++) 
			{
				Block block = blocks[i];
				block.OffsetX = 0;
				block.OffsetY = 0;
			}
			return r.ToRectD();
		}

		/// <summary>
		/// The list is returned unsorted; ApplyLayoutImpl sorts it.
		/// </summary>
		private YList<EventBase> AddNodeEventsAndSort(LayoutGraph graph)
		{

			YList<EventBase> allEvents = new YList<EventBase>();
			foreach (Node n in graph.Nodes)
			{
				NodeLayout layout = n.Layout;
				allEvents.Add(new NodeEvent(n, layout.X , true));
				allEvents.Add(new NodeEvent(n, layout.X + layout.Width , false));
			}
			return allEvents;
		}

		/// <summary>
		/// Index 0 is the source port with type 0, indexes 1 to n are the bends with type 1 and
		/// lane equal to the bend index, and the last is the target port with type 2 and lane equal
		/// to the bend count, e.g. an edge with two bends gets lanes 0, 0, 1, 2.
		/// </summary>
		private void SetupEdgeEvents(LayoutGraph graph, EdgeEvent[][] edgeEvents, YList<EventBase> allEvents)
		{
			//Scanline Algorithmus mit Kanten beginnt hier.
			foreach (Edge e in graph.Edges)
			{
				EdgeEvent[] events = new EdgeEvent[e.Bends.Count + 2];
				edgeEvents[e.Index] = events;
				allEvents.Add(events[0] = new EdgeEvent(e, e.SourcePortLocation, 0, (sbyte) 0));
				int idx = 0;
				foreach (Bend b in e.Bends)
				{
					allEvents.Add(events[idx+1] = new EdgeEvent(e, b.Location, idx, (sbyte) 1));
					idx++;
				}
				allEvents.Add(events[idx+1] = new EdgeEvent(e, e.TargetPortLocation, idx, (sbyte) 2));
			}
		}

		/// <summary>
		/// Replaces each edge's bends with its route in the wrapped layout. Path points are read
		/// before the bends are cleared, each point is paired with the edge event at the same path
		/// position, and where two consecutive points lie in different blocks the detour is added
		/// before the point itself.
		/// </summary>
		private void CreateEdgeBends(LayoutGraph graph, EdgeEvent[][] edgeEvents, Block[] allBlocks, int[] blockOffsets)
		{
			foreach (Edge e in graph.Edges)
			{
				// eds[0] is the source event, so pairing with the points starts at index 1.
				int blockindex = 1;
				PointD[] pts = W3.GraphPathHelpers.GetPathPoints(e);
				e.ClearBends();
				EdgeEvent[] eds = edgeEvents[e.Index];
				PointD last = e.SourcePortLocation;
				Block lastBlock = eds[0].block;
				foreach (PointD p in pts)
				{
					EdgeEvent ev = eds[blockindex++];
					Block newBlock = ev.block;
					CreateBendsBetweenBlocks(newBlock, lastBlock, allBlocks, last, p, e, ev.offset, blockOffsets);
					last = p;
					lastBlock = newBlock;

					// Odd columns are drawn rotated by 180 degrees inside their node bounds: x
					// maps to 2 * X + W - x, e.g. bounds X 0 and W 100 send x 30 to 70, and then
					// the block offset is added.
					if (Mirror)
					{
						if ((newBlock.Column & 1) == 0)
						{
							e.AddBend(p.X + newBlock.OffsetX, p.Y + newBlock.OffsetY);
						}
						else
						{
							double y = newBlock.OffsetY + newBlock.NodesBounds.Y + newBlock.NodesBounds.Y + newBlock.NodesBounds.Height - p.Y;
							double x = newBlock.NodesBounds.X + newBlock.OffsetX + (newBlock.NodesBounds.X + newBlock.NodesBounds.Width - p.X);
							e.AddBend(x, y);
						}
					}
					else
					{
						e.AddBend(p.X + newBlock.OffsetX, p.Y + newBlock.OffsetY);
					}
				}
				PointD t = e.TargetPortLocation;

				EdgeEvent lastEvent = eds[eds.Length - 1];
				Block block = lastEvent.block;
				// Only the detour toward the target is added here; the target end itself follows
				// from its port once MoveNodes has placed the node.
				if (eds[eds.Length - 1].block != lastBlock)
				{
					CreateBendsBetweenBlocks(block, lastBlock, allBlocks, last, t, e, lastEvent.offset, blockOffsets);
				}
			}
		}

		/// <summary>
		/// Returns the lane count of each block's boundary crossings and sets Column, OffsetX and
		/// OffsetY so that block i sits below block i-1, with its left node edge aligned to the
		/// previous block's shifted left edge.
		/// </summary>
		private int[] ComputeBlockOffsets(Block[] allBlocks)
		{
			int[] blockOffsets = new int[allBlocks.Length];
			for (int i = 0; i < allBlocks.Length; i++)
			{
				blockOffsets[i] = ComputeMaxOffsetCount(allBlocks[i].EdgeEvents);
			}


			// Block 0 keeps its offsets, so the whole chain starts from its position; a block with
			// negative width had nothing unioned into it and is skipped.
			for (int i = 1; i < allBlocks.Length; i++)
			{
				Block prevBlock = allBlocks[i - 1];
				Block block = allBlocks[i];
				block.Column = i;
				if (block.NodesBounds.Width < 0)
				{
					continue;
				}
				double dx = prevBlock.NodesBounds.X + prevBlock.OffsetX - block.NodesBounds.X;
				double dy;
				// dy places the block's top Spacing below the previous block's bottom. Without
				// mirroring, a previous block with lanes needs room below for them, so (count - 1)
				// * EdgeSpacing + 2 * Spacing is added instead, e.g. 3 lanes at 5 with spacing 10
				// give 30.
				if (Mirror)
				{
					dy = prevBlock.OffsetY + GetMaxY(prevBlock.NodesBounds) - block.NodesBounds.Y + spacing;
				}
				else if (blockOffsets[i - 1] > 0)
				{
					dy = prevBlock.OffsetY + GetMaxY(prevBlock.NodesBounds) - block.NodesBounds.Y + blockOffsets[i - 1] * internalEdgeSpacing - internalEdgeSpacing +
					       spacing * 2;
				}
				else
				{
					dy = prevBlock.OffsetY + GetMaxY(prevBlock.NodesBounds) - block.NodesBounds.Y + spacing;
				}

				block.OffsetX = dx;
				block.OffsetY = dy;
			}
			// A second pass shifts blocks right to leave room on their left for entering lanes; in
			// mirror mode an odd block uses its own lane count and an even block the previous
			// block's.
			if (!Mirror)
			{
				for (int i = 1; i < allBlocks.Length; i++)
				{
					int prevIndex = i - 1;
					Block block = allBlocks[i];
					if (blockOffsets[prevIndex] > 0)
					{
						block.OffsetX += blockOffsets[prevIndex] * internalEdgeSpacing - internalEdgeSpacing + spacing;
					}
				}
			}
			else
			{
				for (int i = 1; i < allBlocks.Length; i++)
				{
					int prevIndex = (i & 1) == 1 ? i : i - 1;
					Block block = allBlocks[i];
					if (blockOffsets[prevIndex] > 0)
					{
						block.OffsetX += blockOffsets[prevIndex] * internalEdgeSpacing - internalEdgeSpacing + spacing;
					}
				}
			}
			return blockOffsets;
		}

		/// <summary>
		/// Ranks each block's boundary crossings by height, giving equal heights the same offset,
		/// e.g. heights 4, 4, 9 get offsets 0, 0, 1. It also widens the bounds of this block and
		/// the next by zero-width strips at their boundaries that span the crossing heights, so
		/// both reserve room for the lanes.
		/// </summary>
		private void SortEvents(Block[] allBlocks)
		{
			for (int i = 0; i < allBlocks.Length; i++)
			{
				Block block = allBlocks[i];
				block.EdgeEvents.Sort((o1, o2) =>
					o1.y.CompareTo(o2.y));
				int count = -1;
				// count starts at -1 so the first distinct height gets offset 0.
				double prevY = double.MaxValue;
				double miny = double.MaxValue;
				double maxy = double.MinValue;
				for (ListCell<EdgeEvent> c = block.EdgeEvents.FirstCell; c != null; c = c.Next)
				{
					EdgeEvent evt = c.Info;
					if (prevY != evt.y)
					{
						count++;
						prevY = evt.y;
					}
					evt.offset = count;
					maxy = Math.Max(maxy, evt.y);
					miny = Math.Min(miny, evt.y);
				}
				if (block.EdgeEvents.Count > 0)
				{
					if (i > 0)
					{
						IRectangle r = new MutableRectangle(allBlocks[i - 1].x, miny, 0, maxy - miny);
						GeometryHelper.Union(block.NodesBounds, r, block.NodesBounds);
						IRectangle r2 = new MutableRectangle(block.x, miny, 0, maxy - miny);
						GeometryHelper.Union(block.NodesBounds, r2, block.NodesBounds);
					}
					else
					{
						IRectangle r2 = new MutableRectangle(block.x, miny, 0, maxy - miny);
						GeometryHelper.Union(block.NodesBounds, r2, block.NodesBounds);
					}

					if (i < allBlocks.Length - 1)
					{
						IRectangle r = new MutableRectangle(block.x, miny, 0, maxy - miny);
						MutableRectangle nb = allBlocks[i + 1].NodesBounds;
						GeometryHelper.Union(allBlocks[i + 1].NodesBounds, r, nb);
					}
				}
			}
		}

		/// <summary>
		/// Gives each segment that changes column its crossing height and files its end event in
		/// the block whose right boundary it crosses: the earlier block when moving forward, the
		/// current one when moving back. After InsertColumnCrossings every such segment moves by
		/// exactly one column.
		/// </summary>
		private void SetupBlockEdges(LayoutGraph graph, EdgeEvent[][] edgeEvents)
		{
			foreach (Edge e in graph.Edges)
			{
				EdgeEvent[] eds = edgeEvents[e.Index];
				EdgeEvent last = eds[0];
				for (int i = 1; i < eds.Length; i++)
				{
					EdgeEvent current = eds[i];
					int d = current.block.Column - last.block.Column;
					if (d != 0)
					{
						//Linie wechselt die Spalte:
						PointD p1 = last.sourcepoint;
						PointD p2 = current.sourcepoint;
						Block block;
						if (d > 0)
						{
							//Wir bewegen uns vorwärts und wählen daher den letzten block für die segmente.
							block = last.block;
						}
						else
						{
							//Wir bewegen uns rückwärts und wählen daher den ersten block für die segmente.
							block = current.block;
						}
						current.y = GetY(p2,p1, block);
						block.EdgeEvents.Add(current);
					}
					last = current;
				}
			}
		}

		/// <summary>
		/// Splits segments that skip columns by inserting a synthetic event and a real bend on the
		/// straight segment at each boundary in between, so later steps see only one-column steps.
		/// The event array is rebuilt and stored after every insertion, and i is advanced so it
		/// again points at the original end event.
		/// </summary>
		private void InsertColumnCrossings(LayoutGraph graph, EdgeEvent[][] edgeEvents, Block[] allBlocks)
		{
			foreach (Edge e in graph.Edges)
			{
				EdgeEvent[] eds = edgeEvents[e.Index];
				EdgeEvent last = eds[0];
				for (int i = 1; i < eds.Length; i++)
				{
					EdgeEvent current = eds[i];
					int d = current.block.Column - last.block.Column;
					// the segment skips at least one column: add a crossing event for each skipped column
					while (d > 1 || d < -1)
					{
						List<EdgeEvent> events = new List<EdgeEvent>(eds);
						PointD location;
						if (d > 0)
						{
							Block nextBlock = allBlocks[last.block.Column + 1];
							Block lastBlock = last.block;
							double y = GetY(current.sourcepoint, last.sourcepoint, lastBlock);
							location = new PointD(lastBlock.x, y);
							last = new EdgeEvent(e, location, i, 1);
							last.block = nextBlock;
							d--;
						}
						else
						{
							Block prevBlock = allBlocks[last.block.Column - 1];
							double y = GetY(current.sourcepoint, last.sourcepoint, prevBlock);
							location = new PointD(prevBlock.x, y);
							last = new EdgeEvent(e, location, i, 1);
							last.block = prevBlock;
							d++;
						}
						events.Insert(i, last);
						// Event i stands for bend i-1, so the new bend goes before that bend to
						// keep bends and events in the same order; when event i is the target
						// there is no bend and null is passed.
						Bend reference = i - 1 < e.Bends.Count ? e.Bends[i - 1] : null;
						e.AddBend(location.X, location.Y, reference, RelativePosition.Before);
						// Events after the insertion get their lane renumbered to their new array
						// position.
						for (int j = i + 1; j < events.Count; j++)
						{
							events[j].lane = j;
						}
						eds = events.ToArray();
						edgeEvents[e.Index] = eds;
						i++;
					}
					last = eds[i];
				}
			}
		}

		/// <summary>
		/// Cuts the sorted events into blocks whose usable width is width minus the room for lanes
		/// carried in and out, but never below 100. A cut is only made where nothing seen earlier
		/// still reaches past the current x; firstX holds the largest MaxX so far. SetupBlock files
		/// every event in the block current when it is reached, which also fills allBlocks and the
		/// events' block fields.
		/// </summary>
		private Block[] CreateOversizedBlockSet(YList<EventBase> allEvents, EdgeEvent[][] edgeEvents, Block[] allBlocks, double width)
		{
			List<Block> allBlocksList = new List<Block>();
			YList<Node> nodes = new YList<Node>();
			YList<EdgeEvent> edges = new YList<EdgeEvent>();
			double lastX = double.MinValue;
			double startX = allEvents.First.X;
			double extent = 0;
			Block block = new Block(double.MaxValue);
			allBlocksList.Add(block);
			double firstX = startX;
			for (ListCell<EventBase> cell = allEvents.FirstCell; cell != null; cell = cell.Next)
			{
				EventBase evt = cell.Info;
				// lastX < evt.X skips events at the same x as the one before, and evt.X > firstX
				// makes sure nothing open reaches this x.
				if (lastX < evt.X && evt.X > firstX)
				{
					int count = ComputeMaxOffsetCount(edges);
					// Room for the lanes open here, e.g. 2 lanes at 5 with spacing 10 give 15;
					// extent keeps this value from the previous cut, since those lanes re-enter
					// the new block.
					double edgesWidth = count > 0 ? count * internalEdgeSpacing - internalEdgeSpacing + spacing : 0;
					double maxWidth = Math.Max(width - extent - edgesWidth, 100);
					// A wide gap may pass several limits, so cuts repeat; each lands at the later
					// of the previous event's x and the limit, e.g. limit 500, previous event at
					// 580 and this one at 620 put the cut at 580.
					while(evt.X >= startX+maxWidth) {
						edges = new YList<EdgeEvent>(edges);
						lastX = Math.Max(lastX,startX+maxWidth);
						extent = edgesWidth;
						startX = lastX;
						maxWidth = Math.Max(width-extent-edgesWidth,100);
						maxWidth = Math.Max(maxWidth,startX- evt.MaxX+1);
						block.x = lastX;
						block = NewBlock(block,allBlocksList,edges,lastX);
					}
					// An element that starts after the block start but reaches past its limit gets
					// a cut right at its start so it is not split; if the current block is still
					// empty, only the start moves.
					if(evt.X > startX && evt.MaxX > startX+maxWidth) {
						edges = new YList<EdgeEvent>(edges);
						lastX = evt.X;
						extent = edgesWidth;
						startX = lastX;
						if(block.NodesBounds.Height >= 0) {
							maxWidth = Math.Max(width-extent-edgesWidth,100);
							maxWidth = Math.Max(maxWidth,startX- evt.MaxX+1);
							block.x = lastX;
							block = NewBlock(block,allBlocksList,edges,lastX);
						}
					}
				}
				// Updated after the cut checks so the current event's own extent only blocks later
				// cuts.
				firstX = Math.Max(firstX, evt.MaxX);
				lastX = evt.X;
				evt.SetupBlock(nodes,edges,block,edgeEvents,allBlocks);
			}
			// The last block closes at the final event's x; earlier blocks got their x when they
			// were cut.
			block.x = lastX;
			return allBlocksList.ToArray();
		}

		/// <summary>
		/// Counts the lanes needed: distinct crossing heights plus one for each event whose height
		/// was never set, e.g. unset, 3, 3, 7 give 3. Sorting a copy keeps the block's own list
		/// order.
		/// </summary>
		private static int ComputeMaxOffsetCount(YList<EdgeEvent> edges)
		{
			if (edges == null)
			{
				return 0;
			}
			YList<object> clone = new YList<object>(edges);
			clone.Sort((o1, o2) => ((EdgeEvent)o1).y.CompareTo(((EdgeEvent)o2).y));
			double prev = double.MinValue;
			int count = 0;
			for (ListCell<object> cell = clone.FirstCell; cell != null; cell = cell.Next)
			{
				EdgeEvent ev = (EdgeEvent)cell.Info;
				if (ev.y == double.MinValue)
				{
					//vertikal
					count++;
				}
				else if(ev.y > prev)
				{
					prev = ev.y;
					count++;
				}
			}
			return count;
		}

		/// <summary>
		/// Source events take the block of their edge's source node and target events the block of
		/// its target node, so the end points follow their nodes' columns.
		/// </summary>
		private void CreateNodeEvents(LayoutGraph graph, Block[] allBlocks, EdgeEvent[][] edgeEvents)
		{
			foreach (Node node in graph.Nodes)
			{
				Block block = allBlocks[node.Index];
				ComputeIncomingEdgeEvents(node, block, edgeEvents);
				ComputeOutgoingEdgeEvents(node, block, edgeEvents);
			}
		}


		/// <summary>
		/// Adds the detour bends for the segment from last to p as it crosses from lastBlock's
		/// column to block's column. Each lane is offset by laneOffset, and lineSpace pushes the
		/// side line out by the block's lane count: with 3 lanes at 5, lineSpace is 10 and offsets
		/// 0, 1, 2 sit 10, 5 and 0 beyond it. Higher-ranked, lower crossings therefore run on the
		/// inside and parallel routes nest.
		/// </summary>
		private void CreateBendsBetweenBlocks(Block block, Block lastBlock, Block[] allBlocks, PointD last, PointD p, Edge edge, int eventOffset, int[] blockOffsets)
		{
			int cd = block.Column - lastBlock.Column;
			if (cd == 0)
			{
				return;
			}
			double laneOffset = eventOffset * internalEdgeSpacing;
			if (cd > 0)
			{
				for (int i = lastBlock.Column; i < block.Column; i++)
				{
					Block b = allBlocks[i];
					double lineSpace = blockOffsets[i] * internalEdgeSpacing - internalEdgeSpacing;
					double crossing = GetY(last, p, b);
					Block except = allBlocks[i + 1];

					// In mirror mode the side the route wraps around depends on the parity of the
					// target column, because odd columns are rotated and their heights are
					// mirrored within the bounds, e.g. Y 0 and H 100 map crossing 30 to 70.
					if (Mirror)
					{
						if ((block.Column & 1) == 1)
						{
							edge.AddBend(b.x + b.OffsetX, crossing + b.OffsetY);
							double xLn = Math.Max(b.NodesBounds.X + b.OffsetX + b.NodesBounds.Width + spacing, except.NodesBounds.X + except.OffsetX + except.NodesBounds.Width + spacing);
							edge.AddBend(xLn + lineSpace - laneOffset, crossing + b.OffsetY);
							double otherCrossing = except.OffsetY + except.NodesBounds.Y + GetMaxY(except.NodesBounds) - crossing;
							edge.AddBend(xLn + lineSpace - laneOffset, otherCrossing);
							edge.AddBend(except.OffsetX + except.NodesBounds.X + GetMaxX(except.NodesBounds) - b.x, otherCrossing);
						}
						else
						{
							double otherCrossing = b.OffsetY + b.NodesBounds.Y + b.NodesBounds.Height + b.NodesBounds.Y - crossing;
							edge.AddBend(b.OffsetX + b.NodesBounds.X + b.NodesBounds.Width + b.NodesBounds.X - b.x, otherCrossing);
							double xLn = Math.Min(b.OffsetX + b.NodesBounds.X - spacing, except.OffsetX + except.NodesBounds.X - spacing);
							edge.AddBend(xLn - laneOffset, otherCrossing);
							edge.AddBend(xLn - laneOffset, crossing + except.OffsetY);
							edge.AddBend(b.x + except.OffsetX, crossing + except.OffsetY);
						}
					}
					else
					{
						// Forward without mirroring: along the crossing to past the block's right
						// side, down below the block, left to before the next block's left side,
						// up to the crossing height, and into the next block at its left boundary,
						// which is b.x.
						edge.AddBend(b.x + b.OffsetX, crossing + b.OffsetY);
						double xLn = GetMaxX(b.NodesBounds) + b.OffsetX + spacing;
						edge.AddBend(xLn + lineSpace - laneOffset, crossing + b.OffsetY);

						double otherCrossing = b.OffsetY + GetMaxY(b.NodesBounds) + spacing + lineSpace - laneOffset;
						edge.AddBend(xLn + lineSpace - laneOffset, otherCrossing);
						edge.AddBend(except.NodesBounds.X + except.OffsetX - spacing - laneOffset, otherCrossing);
						edge.AddBend(except.NodesBounds.X + except.OffsetX - spacing - laneOffset, crossing + except.OffsetY);
						edge.AddBend(b.x + except.OffsetX, crossing + except.OffsetY);
					}
				}
			}
			else
			{
				// Backward steps cross the boundary at prevBlock.x and use the previous block's
				// lane count for lineSpace.
				for (int i = lastBlock.Column; i > block.Column; i--)
				{
					Block b = allBlocks[i];
					Block prevBlock = allBlocks[i - 1];
					double lineSpace = blockOffsets[i - 1] * internalEdgeSpacing - internalEdgeSpacing;
					double crossing = GetY(p, last, prevBlock);
					if (Mirror)
					{
						MutableRectangle tosend = prevBlock.NodesBounds;
						if ((block.Column & 1) == 1)
						{
							double yls = tosend.Y + prevBlock.OffsetY + (tosend.Y + tosend.Height - crossing);
							edge.AddBend(prevBlock.x + b.OffsetX, crossing + b.OffsetY);
							double xLn = Math.Min(prevBlock.NodesBounds.X + prevBlock.OffsetX, b.NodesBounds.X + b.OffsetX);
							edge.AddBend(xLn - spacing - laneOffset, crossing + b.OffsetY);
							edge.AddBend(xLn - spacing - laneOffset, yls);
							edge.AddBend(prevBlock.OffsetX + prevBlock.NodesBounds.X + GetMaxX(prevBlock.NodesBounds) - prevBlock.x, yls);
						}
						else
						{
							double otherCrossing = crossing + prevBlock.OffsetY;
							double yLn = b.OffsetY + b.NodesBounds.Y + b.NodesBounds.Height + b.NodesBounds.Y - crossing;
							double xLn = Math.Max(GetMaxX(b.NodesBounds) + b.OffsetX, GetMaxX(prevBlock.NodesBounds) + prevBlock.OffsetX);
							edge.AddBend(b.OffsetX + b.x + GetMaxX(b.NodesBounds) - b.x, yLn);
							edge.AddBend(xLn + spacing + lineSpace - laneOffset, yLn);
							edge.AddBend(xLn + spacing + lineSpace - laneOffset, otherCrossing);
							edge.AddBend(prevBlock.x + prevBlock.OffsetX, otherCrossing);
						}
					}
					else
					{
						// Backward without mirroring: left past this block's left side, up to just
						// below the previous block, right past its right side, and up to the
						// crossing height at its boundary.
						edge.AddBend(prevBlock.x + b.OffsetX, crossing + b.OffsetY);
						edge.AddBend(b.NodesBounds.X + b.OffsetX - spacing - laneOffset, crossing + b.OffsetY);
						double yls = prevBlock.OffsetY + GetMaxY(prevBlock.NodesBounds) + spacing + lineSpace - laneOffset;
						edge.AddBend(b.NodesBounds.X + b.OffsetX - spacing - laneOffset, yls);
						edge.AddBend(GetMaxX(prevBlock.NodesBounds) + prevBlock.OffsetX + spacing + lineSpace - laneOffset, yls);
						edge.AddBend(GetMaxX(prevBlock.NodesBounds) + prevBlock.OffsetX + spacing + lineSpace - laneOffset, crossing + prevBlock.OffsetY);
						edge.AddBend(prevBlock.x + prevBlock.OffsetX, crossing + prevBlock.OffsetY);
					}
				}
			}
		}


		/// <summary>
		/// In-edges are followed through NextLinked and out-edges through Next; each edge's last
		/// event is its target end and event 0 is its source end.
		/// </summary>
		private void ComputeIncomingEdgeEvents(Node n, Block block, EdgeEvent[][] edgeEvents)
		{
			for (Edge edge = n.FirstInEdge; edge != null; edge = edge.NextLinked)
			{
				EdgeEvent[] events = edgeEvents[edge.Index];
				EdgeEvent lastEvent = events[events.Length - 1];
				lastEvent.block = block;
			}
		}

		private void ComputeOutgoingEdgeEvents(Node n, Block block, EdgeEvent[][] edgeEvents)
		{
			for (Edge edge = n.FirstOutEdge; edge != null; edge = edge.Next)
			{
				EdgeEvent[] events = edgeEvents[edge.Index];
				events[0].block = block;
			}
		}



		/// <summary>
		/// Appends a new block whose Column is its index in the list. If edges are open at the cut,
		/// each gets its crossing height at the old block's boundary, and both blocks' bounds are
		/// widened to span those heights so each reserves room where the lanes cross.
		/// </summary>
		private Block NewBlock(Block oldBlock, List<Block> allBlocksList, YList<EdgeEvent> edgesinBlock, double blockX)
		{
			Block b = new Block(double.MaxValue);
			b.Column = allBlocksList.Count;
			allBlocksList.Add(b);
			if (edgesinBlock.Count > 0)
			{
				double minEdge = double.MaxValue;
				double maxEdge = double.MinValue;
				MutableRectangle oldBounds = oldBlock.NodesBounds;
				MutableRectangle newBounds;
				foreach (EdgeEvent ce in edgesinBlock)
				{
					YList<PointD> points = W3.GraphPathHelpers.GetPathList(ce.ee);
					PointD source = ce.sourcepoint;
					// A source event's segment runs to path point 1, and a bend event's segment to
					// point lane + 1.
					PointD target = ce.type == 0 ? points[1] : points[ce.lane + 1];
					double y = GetY(source, target, oldBlock);
					ce.y = y;
					minEdge = Math.Min(minEdge, y);
					maxEdge = Math.Max(maxEdge, y);
				}
				IRectangle r = new MutableRectangle(oldBlock.x,minEdge,1,maxEdge-minEdge);
				newBounds = b.NodesBounds;
				GeometryHelper.Union(oldBounds,r,oldBounds);
				newBounds.SetShape(blockX,minEdge,1,maxEdge-minEdge);

			}
			return b;
		}

		private double GetMaxX(MutableRectangle rectangle)
		{
			return rectangle.X + rectangle.Width;
		}
		
		private double GetMaxY(MutableRectangle rectangle)
		{
			return rectangle.Y + rectangle.Height;
		}

		/// <summary>
		/// Height of the line through source and target at block.x, e.g. (0,0) to (100,50) at x 40
		/// gives 20; a vertical line has no single crossing, so its midpoint is used.
		/// </summary>
		private double GetY(PointD source, PointD target, Block block)
		{
			double y;
			if (source.X == target.X)
			{
				// Vertikale Kante
				y = (target.Y + source.Y) * 0.5;
			}
			else
			{
				y = target.Y + (source.Y - target.Y) * (block.x - target.X) / (source.X - target.X);
			}
			return y;
		}

		/// <summary>
		/// Block 0 stays in place. Other blocks shift their nodes by the block offset; in mirror
		/// mode odd blocks instead rotate each node by 180 degrees within the block bounds, so x
		/// becomes 2 * X + W - (x + width) + OffsetX.
		/// </summary>
		private void MoveNodes(Block[] allBlocks)
		{
			for (int i = 1; i < allBlocks.Length; i++)
			{
				Block block = allBlocks[i];
				if((i&1) == 0 || !Mirror) 
				{
					double offsetX = block.OffsetX;
					double offsetY = block.OffsetY;
					for (ListCell<Node> cell = block.Nodes.FirstCell; cell != null; cell = cell.Next)
					{
						NodeLayout l = cell.Info.Layout;
						l.SetLocation(l.X + offsetX, l.Y + offsetY);
					}
				}
				else
				{
					for (ListCell<Node> cell = block.Nodes.FirstCell; cell != null; cell = cell.Next)
					{
						Node node = cell.Info;
						NodeLayout l = node.Layout;

						double x = block.NodesBounds.X + block.OffsetX +block.NodesBounds.X+ block.NodesBounds.Width - (l.X + l.Width);
						double y = block.OffsetY +block.NodesBounds.Y+ block.NodesBounds.Y+ block.NodesBounds.Height - (l.Y + l.Height);
						l.SetLocation(x, y);
						//We changed the orientation of the node - reset the port locations
						for (Edge e = node.FirstInEdge; e != null; e = e.NextLinked)
						{
							// Negating both port offsets turns the ports with the node, matching
							// the reflection applied to bends in CreateEdgeBends.
							PointD tpo = e.TargetPortOffset;
							e.TargetPortOffset = new PointD(-tpo.X, -tpo.Y);
						}
						for (Edge e = node.FirstOutEdge; e != null; e = e.Next)
						{
							PointD spo = e.SourcePortOffset;
							e.SourcePortOffset = new PointD(-((PointD) spo).X, -((PointD) spo).Y);
						}
					}
				}
			}
		}


		/// <summary>
		/// Common base of the scan events: X is where the event sits, MaxX how far right the thing
		/// it stands for reaches, and SetupBlock records the event in the block being filled.
		/// </summary>
		private abstract class EventBase
		{
			internal readonly double X;

			internal Block block;

			protected EventBase(double x)
			{
				X = x;
			}

			public abstract double MaxX { get; }

			public abstract void SetupBlock(YList<Node> nodes, YList<EdgeEvent> edges, Block block,
			                                 EdgeEvent[][] edgeEvents, Block[] allBlocks);
		}

		/// <summary>
		/// One column of the wrapped layout.
		/// </summary>
		private sealed class Block 
		{
			/// <summary>
			/// Right boundary of the column in original coordinates, and so the left boundary of
			/// the next one; it is MaxValue until CreateOversizedBlockSet cuts or closes the
			/// column.
			/// </summary>
			internal double x;
			internal double OffsetX;
			internal double OffsetY;
			/// <summary>
			/// Index of the block in the block array, set by NewBlock and ComputeBlockOffsets; its
			/// parity decides mirroring.
			/// </summary>
			internal int Column;
			internal readonly YList<Node> Nodes;
			/// <summary>
			/// End events of segments that cross this block's right boundary, filled by
			/// SetupBlockEdges.
			/// </summary>
			internal readonly YList<EdgeEvent> EdgeEvents;
			/// <summary>
			/// Events of segments that were closed while this block was current, filled by
			/// EdgeEvent.SetupBlock.
			/// </summary>
			internal readonly YList<EdgeEvent> Edges;
			/// <summary>
			/// Starts with width and height -1 as an empty marker; other code tests Width below
			/// zero or Height at least zero for it.
			/// </summary>
			internal readonly MutableRectangle NodesBounds;

			public Block(double x)
			{
				Nodes = new YList<Node>();
				EdgeEvents = new YList<EdgeEvent>();
				Edges = new YList<EdgeEvent>();
				NodesBounds = new MutableRectangle(0,0,-1,-1);
				this.x = x;
			}
		}

		private class EdgeEvent:EventBase
		{
			internal readonly Edge ee;
			internal readonly PointD sourcepoint;
			/// <summary>
			/// Segment number: the segment from path point k to point k + 1 is lane k, so a source
			/// event opens lane 0 and bend k closes lane k and opens lane k + 1.
			/// </summary>
			internal int lane;
			/// <summary>
			/// 0 for the source end, 1 for a bend, 2 for the target end.
			/// </summary>
			internal readonly sbyte type;
			/// <summary>
			/// Rank of the crossing height among the block's crossings, set by SortEvents.
			/// </summary>
			internal int offset;
			/// <summary>
			/// Crossing height at a block boundary; MinValue means none has been computed.
			/// </summary>
			internal double y = double.MinValue;

			public EdgeEvent(Edge ee, PointD crossing, int bendIndex, sbyte type):base((crossing).X)
			{
				this.ee = ee;
				sourcepoint = crossing;
				lane = bendIndex;
				this.type = type;
			}

			/// <summary>
			/// End point events reach at least to their node's right edge, so no cut is placed
			/// while that node is still in the way.
			/// </summary>
			public override double MaxX
			{
				get
				{
					if (type == 1)
					{
						return X;
					}
					if (type == 0)
					{
						//Ganz am Anfang darf der Offset nicht innerhalb des Knotens starten.
						NodeLayout layout = ee.Source.Layout;
						return Math.Max(X, layout.X + layout.Width);
					}
					if (type == 2)
					{
						//Am Ende darf der Pfeil nicht in den Knoten hereinragen
						NodeLayout layout = ee.Target.Layout;
						return Math.Max(X, layout.X + layout.Width);
					}
					return X;
				}
			}

			/// <summary>
			/// A segment stays in edges from the first of its two end events in x order until the
			/// second, whichever way it runs, so edges holds the segments crossing the scan
			/// position.
			/// </summary>
			public override void SetupBlock(YList<Node> nodes, YList<EdgeEvent> edges, Block block, EdgeEvent[][] edgeEvents, Block[] allBlocks)
			{
				this.block = block;
				MutableRectangle r = this.block.NodesBounds;
				IRectangle r2 = new MutableRectangle(sourcepoint.X , sourcepoint.Y , 1,1); 
				GeometryHelper.Union(r,r2,r);
				if (type == 0 || type == 2) 
				{
					// || type==0 ist wichtig, da die Source sonst auch am Rand des Diagramms gemergedt wird
					// und die Eventliste sonst falsch sortiert ist.
					//Kante, wenn hier zu Ende, nicht anfügen.
					//Jedoch beenden.
					for (ListCell<EdgeEvent> cell = edges.FirstCell; cell != null; cell = cell.Next)
					{
						EdgeEvent evt = cell.Info;
						if (evt.ee == this.ee && evt.lane == lane)
						{
							edges.RemoveCell(cell);
							block.Edges.Add(this);
							return;
						}
					}
					edges.Add(this);
					return;
				}
				// A bend touches two segments: one whose other end was already seen is closed and
				// filed in block.Edges, and one not yet seen is opened; the outgoing segment opens
				// through a new event with lane + 1 at the bend's point.
				if (type == 1)
				{
					//Der kommt also irgendwo mit Knick daher.
					edgeEvents[ee.Index][lane+1].block = block;
					bool beginEncountered = false;
					bool endEncountered = false;
					for (ListCell<EdgeEvent> cell = edges.FirstCell; cell != null; cell = cell.Next)
					{
						EdgeEvent evt = cell.Info;
						if (evt.ee == this.ee)
						{
							if (evt.lane == lane)
							{
								edges.RemoveCell(cell);
								block.Edges.Add(this);
								beginEncountered = true;
								if (endEncountered)
								{
									break;
								}
							}
							if (evt.lane == lane + 1)
							{
								edges.RemoveCell(cell);
								block.Edges.Add(evt);
								endEncountered = true;
								if (beginEncountered)
								{
									break;
								}
							}
						}
					}
					if (!beginEncountered)
					{
						edges.Add(this);
					}
					if (!endEncountered)
					{
						edges.Add(new EdgeEvent(ee, sourcepoint, lane + 1, 1));
					}
				}
			}


			public override string ToString()
			{
				return "EdgeEvent{" +
				       "edge=" + ee +
				       ", point=" + sourcepoint +
				       ", index=" + lane +
				       ", type=" + type +
				       ", x=" + X +
				       '}'; 
			}
		}

		/// <summary>
		/// Marks the start or end of a run of nodes that overlap in x. A begin event's Extent is
		/// the run's end, so its MaxX keeps CreateOversizedBlockSet from cutting inside the run; it
		/// adds nothing to any block.
		/// </summary>
		private class BlockEvent: EventBase
		{
			internal readonly bool HasBegin;
			internal double Extent;

			protected internal BlockEvent(double x, bool hasBegin):base(x)
			{
				HasBegin = hasBegin;
				Extent = x;
			}

			public override double MaxX
			{
				get { return Extent; }
			}

			public override void SetupBlock(YList<Node> nodes, YList<EdgeEvent> edges, Block block, EdgeEvent[][] edgeEvents, Block[] allBlocks)
			{
				
			}
			

			public override string ToString()
			{
				return "BlockEvent{" +
				       "x = " + X +
				       ", begin=" + HasBegin +
				       ", extent=" + Extent +
				       '}'; 
			}
		}

		private class NodeEvent:EventBase
		{
			internal readonly Node Node;
			internal readonly bool HasBegin;

			public NodeEvent(Node node, double x, bool hasBegin):base(x)
			{
				Node = node;
				HasBegin = hasBegin;
			}

			public override double MaxX
			{
				get
				{
					// The begin event reaches the node's right edge, which keeps cuts out of the
					// node.
					if (HasBegin)
					{
						return Node.Layout.Width + X;
					}
					return X;
				}
			}

			public override string ToString()
			{
				return "NodeEvent{" +
				       "node=" + Node +
				       ", begin=" + HasBegin +
				       ", x=" + X +
				       '}'; 
			}

			/// <summary>
			/// The begin event puts the node on the open list; the end event finds it there, files
			/// it in the current block and unions its bounds. allBlocks is written at both events,
			/// so the block current at the node's end is the one kept.
			/// </summary>
			public override void SetupBlock(YList<Node> nodes, YList<EdgeEvent> edges, Block block, EdgeEvent[][] edgeEvents, Block[] allBlocks)
			{
				allBlocks[Node.Index] = block;
				this.block = block;
				for (ListCell<Node> cell = nodes.FirstCell; cell != null; cell = cell.Next)
				{
					Node n = cell.Info;
					if (n == Node)
					{
						nodes.RemoveCell(cell);
						block.Nodes.Add(n);
						this.block = block;
						NodeLayout layout = n.Layout;
						IRectangle r = new MutableRectangle(layout.X, layout.Y, layout.Width, layout.Height);
						GeometryHelper.Union(block.NodesBounds, r, block.NodesBounds);
						return;
					}
				}
				nodes.Add(Node);
			}
		}

		/// <summary>
		/// Orders events by X. At equal X a begin BlockEvent comes first and an end BlockEvent
		/// last, with edge events before node events between them. Edge events order by descending
		/// edge index, lane and type; node begins come before node ends, each in descending node
		/// index. Two block events of the same kind compare equal.
		/// </summary>
		private sealed class EventComparer : IComparer<EventBase>
		{
			public int Compare(EventBase a, EventBase b)
			{
				EventBase e1 = a;
				EventBase e2 = b;
				//X-Wert zuerst sortieren.
				int d = e1.X.CompareTo(e2.X);
				if (d != 0)
				{
					return d;
				}
				if (e1 is NodeEvent)
				{
					// Bei Gleichheit: Node vor Kante (sonst gibts beim Knoten keine richtigen Extents)
					return CompareNode((NodeEvent) e1, e2);
				}
				if (e1 is EdgeEvent)
				{
					// Bei Gleichheit: Kante vor BlockEvent
					return CompareEdge((EdgeEvent) e1, e2);
				}
				if (e1 is BlockEvent)
				{
					// Bei Gleichheit: Kante vor BlockEvent
					return CompareBlock((BlockEvent) e1, e2);
				}
				throw new System.ArgumentException("Unknown event type: " + e1.GetType().FullName);
			}

			private static int CompareEdge(EdgeEvent edge1, EventBase e2)
			{
				if (e2 is EdgeEvent)
				{
					EdgeEvent edge2 = (EdgeEvent) e2;
					int d = edge2.ee.Index.CompareTo(edge1.ee.Index);
					if (d == 0)
					{
						d = edge2.lane.CompareTo(edge1.lane);
						if (d == 0)
						{
							return edge2.type.CompareTo(edge1.type);
						}
						return d;
					}
					return d;
				}
				if (e2 is BlockEvent)
				{
					return ((BlockEvent)e2).HasBegin ? 1 : -1;
				}
				return -1;
			}

			private static int CompareNode(NodeEvent node1, EventBase e2)
			{
				if (e2 is NodeEvent)
				{
					NodeEvent otherNode = (NodeEvent) e2;
					if (otherNode.HasBegin != node1.HasBegin)
					{
						if (!node1.HasBegin)
						{
							return 1;
						}
						return -1;
					}
					return otherNode.Node.Index.CompareTo(node1.Node.Index);
				}
				if (e2 is BlockEvent)
				{
					return ((BlockEvent)e2).HasBegin ? 1 : -1;
				}
				return 1;
			}

			private static int CompareBlock(BlockEvent block1, EventBase e2)
			{
				if (e2 is BlockEvent && ((BlockEvent)e2).HasBegin == block1.HasBegin)
				{
					return 0;
				}
				if (!block1.HasBegin)
				{
					return 1;
				}
				return -1;
			}
		}
	}
}
