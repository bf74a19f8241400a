/*
 * Replaces every node whose out-degree exceeds maxOutDegree with a ring of fresh nodes in a
 * working copy of a planar embedding, and later carries the working copy's coordinates back to the
 * original graph. eNin supplies the original embedding, and fNib must run next. fNib builds
 * modifiedGraph, the edge copies in edgeMap and the per-edge end nodes in sourceNodeMap and
 * targetNodeMap. It also publishes face flags and sizes in the graph context, and dNiK exposes the
 * resulting embedding. Once the working nodes have positions, Merge places each original node from
 * its copy or ring nodes and, depending on routingStyle, adjusts ports and bends or rewrites edge
 * paths.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using W3;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
    internal sealed class HighDegreeNodeRingReplacer : O2hm
	{
		/// <summary>
		/// Takes the graph from the embedding. fNib and Merge read both fields, so this must be
		/// called before either.
		/// </summary>
		[SpecialName]
		public void eNin(PlanarizationInfo embedding)
		{
			this.originalGraph = embedding.GetGraph();
			this.originalEmbedding = embedding;
		}

		/// <summary>
		/// Ignores its argument; nothing is stored.
		/// </summary>
		[SpecialName]
		public void jNiH(BusComponentAssigner value)
		{
		}

		/// <summary>
		/// Read only by Merge. Styles 2 and 3 both re-center original nodes; 2 then adjusts ports
		/// and bends, and 3 rewrites paths around star nodes. Other values leave original node
		/// positions and edges as they were.
		/// </summary>
		[SpecialName]
		public void i2lN(short style)
		{
			this.routingStyle = style;
		}

		/// <summary>
		/// Ignores its argument; nothing is stored.
		/// </summary>
		[SpecialName]
		public void ENiv(int value)
		{
		}

		/// <summary>
		/// Null until fNib has run; fNib itself reads the working embedding through this getter.
		/// </summary>
		[SpecialName]
		public PlanarizationInfo dNiK()
		{
			return this.modifiedEmbedding;
		}

		[SpecialName]
		private void SetModifiedEmbedding(PlanarizationInfo embedding)
		{
			this.modifiedEmbedding = embedding;
		}

		/// <summary>
		/// Builds the working graph in three passes: copy the nodes that stay simple, build a ring
		/// of edge pairs for each star node while copying every edge between its end nodes, then
		/// compute faces and record which face stands for each star. With maxOutDegree 4, a node
		/// with out-edges e0..e4 gets five fresh end nodes joined in a cycle, and each ei is copied
		/// from its own end node. A node with three out-edges maps to one copy that all three edge
		/// copies start from.
		/// </summary>
		public void fNib()
		{
			// Taken from the original outer face so that, after CalculateFaces, the face of its
			// copy can be made the outer face of the working embedding.
			Edge firstEdge = this.originalEmbedding.GetOuterFace().GetEdges().First;
			this.modifiedGraph = new LayoutGraph();
			this.SetModifiedEmbedding(new PlanarizationInfo(this.modifiedGraph));
			// nodeMap holds a Node copy for simple nodes. For star nodes it holds a ring edge and
			// later that ring's face, hence the object value type.
			this.nodeMap = W3.ArrayMappers.CreateNodeMapper<object>(new object[this.originalGraph.Nodes.Count]);
			this.edgeMap = W3.ArrayMappers.CreateEdgeMapper<Edge>(new Edge[this.originalGraph.Edges.Count]);
			foreach (Node node in this.originalGraph.Nodes)
			{
				// Star nodes get no copy here; GetEndNode creates one fresh node per out-edge for
				// them instead.
				bool isSimple = node.OutDegree <= this.maxOutDegree;
				if (isSimple)
				{
					Node copy = this.modifiedGraph.CreateNode(null, null);
					this.nodeMap[node] = copy;
				}
			}
			this.sourceNodeMap = W3.ArrayMappers.CreateEdgeMapper<Node>(new Node[this.originalGraph.Edges.Count]);
			this.targetNodeMap = W3.ArrayMappers.CreateEdgeMapper<Node>(new Node[this.originalGraph.Edges.Count]);
			// Must run after the simple copies exist, because GetEndNode reads them from nodeMap.
			this.AssignEndNodes(this.sourceNodeMap, this.targetNodeMap);
			ICursor<Node> nodeCursor = this.originalGraph.Create_Node_Cursor();
			while (nodeCursor.Ok)
			{
				Node current = nodeCursor.Current;
				bool hasOutEdges = current.OutDegree != 0;
				if (hasOutEdges)
				{
					ICursor<Edge> edgeCursor = current.GetOutEdgeCursor(null);
					// The first out-edge is handled last. The cursor is advanced before the loop,
					// and the loop breaks once it reaches this edge again, so that edge's ring
					// edge closes the cycle from the last end node back to the first.
					Edge firstOutEdge = edgeCursor.Current;
					Node previous = this.sourceNodeMap[firstOutEdge];
					mXNt.QXNq<Edge>(edgeCursor);
					while (edgeCursor.Ok)
					{
						Edge outEdge = edgeCursor.Current;
						Node source = this.sourceNodeMap[outEdge];
						Node target = this.targetNodeMap[outEdge];
						// For a simple node, previous and source are the same copy, so
						// CreateEdgePair returns null and no ring edge is made.
						Edge ringEdge = this.CreateEdgePair(previous, source);
						bool isStar = current.OutDegree > this.maxOutDegree;
						if (isStar)
						{
							// Overwritten on every step. The value left is the ring edge made
							// while handling firstOutEdge, the last edge visited.
							this.nodeMap[current] = ringEdge;
						}
						previous = this.sourceNodeMap[outEdge];
						// Each original edge is copied here while its source node is visited,
						// which gives edgeMap the entries the passes below index by every original
						// edge.
						Edge copy = this.modifiedGraph.CreateEdge(source, target, null, RelativePosition.After, null, RelativePosition.After);
						this.edgeMap[outEdge] = copy;
						bool isLast = outEdge == firstOutEdge;
						if (isLast)
						{
							break;
						}
						mXNt.QXNq<Edge>(edgeCursor);
					}
				}
				nodeCursor.Next();
			}
			// Carries the temporary/original marking and the reverse pairing of each original edge
			// over to its copy. Ring edges were already paired by CreateEdgePair.
			ICursor<Edge> allEdges = this.originalGraph.Create_Edge_Cursor();
			while (allEdges.Ok)
			{
				Edge edge = allEdges.Current;
				bool isMarked = this.originalEmbedding.IsTemporary(edge);
				if (isMarked)
				{
					this.dNiK().MarkAsTemporary(this.edgeMap[edge]);
				}
				else
				{
					this.dNiK().MarkOriginal(this.edgeMap[edge]);
				}
				Edge reverse = this.originalEmbedding.GetReverse(edge);
				this.dNiK().SetReverse(this.edgeMap[edge], this.edgeMap[reverse]);
				allEdges.Next();
			}
			// starFlags, starSizes and nodeSizeMap are published in modifiedGraph's context under
			// the keys s2VQ.H2Vi, n2lE and x2lA.
			IMapper<Face, bool> starFlags = this.dNiK().CreateFaceMap<bool>();
			this.modifiedGraph.Context.AddData<IMapper<Face, bool>>(s2VQ.H2Vi, starFlags);
			IMapper<Face, int[]> starSizes = this.dNiK().CreateFaceMap<int[]>();
			this.nodeSizeMap = this.dNiK().GetGraph().CreateNodeDataMap<SizeD?>();
			this.modifiedGraph.Context.AddItemData<SizeD?>(HighDegreeNodeRingReplacer.x2lA, this.nodeSizeMap);
			this.modifiedGraph.Context.AddData<IMapper<Face, int[]>>(HighDegreeNodeRingReplacer.n2lE, starSizes);
			// Faces of the working embedding must be computed before GetFace and GetFaces below can be
			// used.
			this.dNiK().CalculateFaces();
			Edge firstCopy = this.edgeMap[firstEdge];
			this.dNiK().SetOuterFace(this.dNiK().GetFace(firstCopy));
			// Every face starts unflagged; only ring faces are set to true below.
			foreach (Face face in this.dNiK().GetFaces())
			{
				starFlags[face] = false;
			}
			foreach (Node original in this.originalGraph.Nodes)
			{
				bool isIncluded = this.originalEmbedding.IsNormal(original);
				if (isIncluded)
				{
					bool isStar = original.OutDegree > this.maxOutDegree;
					if (isStar)
					{
						// Only nodes that IsNormal reports as included are given a face or a size;
						// other star nodes keep the ring edge in nodeMap.
						Edge ringEdge = (Edge)this.nodeMap[original];
						// The stored ring edge is the backward edge returned by CreateEdgePair,
						// and its face is taken as the face representing the star node.
						Face face = this.dNiK().GetFace(ringEdge);
						this.nodeMap[original] = face;
						starFlags[face] = true;
						double width = original.Layout.Width;
						double height = original.Layout.Height;
						// Size is truncated to whole units; for example, 30.7 by 12.2 is stored as
						// {30, 12}.
						int[] size = new int[]
						{
							(int)width,
							(int)height
						};
						starSizes[face] = size;
					}
					else
					{
						Node copy = (Node)this.nodeMap[original];
						// Simple copies get the original's exact size. Star nodes get no entry in
						// nodeSizeMap; their size is in starSizes.
						this.nodeSizeMap[copy] = new SizeD?(new SizeD(original.Layout.Width, original.Layout.Height));
					}
				}
			}
			// Second pass over the faces: for every face flagged as a star face, each edge's
			// reverse is marked with MarkAsTemporary and the edge itself passed to MarkOriginal.
			foreach (Face face in this.dNiK().GetFaces())
			{
				bool isNotStar = !starFlags[face];
				if (!isNotStar)
				{
					foreach (Edge edge in face.GetEdges())
					{
						this.dNiK().MarkAsTemporary(this.dNiK().GetReverse(edge));
						this.dNiK().MarkOriginal(edge);
					}
				}
			}
		}

		/// <summary>
		/// Creates two opposite edges between first and second, pairs them as reverses in the
		/// working embedding, and returns the one from second to first. Returns null when both
		/// nodes are the same, which is how simple nodes avoid self-loops in fNib's ring loop.
		/// </summary>
		private Edge CreateEdgePair(Node first, Node second)
		{
			bool isSame = first.Equals(second);
			Edge result;
			if (isSame)
			{
				result = null;
			}
			else
			{
				Edge forward = this.modifiedGraph.CreateEdge(first, second, null, RelativePosition.After, null, RelativePosition.After);
				// When second already has out-edges, the backward edge is inserted before the edge
				// the cursor reaches after one Next step, which fixes its place in second's
				// out-edge order; otherwise it is appended.
				ICursor<Edge> cursor = second.GetOutEdgeCursor(null);
				Edge backward;
				if (!cursor.Ok)
				{
					backward = this.modifiedGraph.CreateEdge(second, first, null, RelativePosition.After, null, RelativePosition.After);
				}
				else
				{
					cursor.Next();
					Edge next = cursor.Current;
					backward = this.modifiedGraph.CreateEdge(second, first, next, RelativePosition.Before, null, RelativePosition.After);
				}
				this.dNiK().SetReverse(forward, backward);
				result = backward;
			}
			return result;
		}

		/// <summary>
		/// Fills both maps for every original edge. The source-side node comes from GetEndNode, and
		/// the target-side node of an edge is the source-side node of its reverse. This relies on
		/// each edge's reverse being an out-edge of some node, so that sourceNodes already has an
		/// entry for it.
		/// </summary>
		private void AssignEndNodes(IMapper<Edge, Node> sourceNodes, IMapper<Edge, Node> targetNodes)
		{
			foreach (Node node in this.originalGraph.Nodes)
			{
				foreach (Edge edge in node.OutEdges)
				{
					// Called once per out-edge; for a star source, each call yields a new node.
					Node endNode = this.GetEndNode(edge);
					sourceNodes[edge] = endNode;
				}
			}
			foreach (Edge edge in this.originalGraph.Edges)
			{
				Edge reverse = this.originalEmbedding.GetReverse(edge);
				targetNodes[edge] = sourceNodes[reverse];
				// Both directions are written, so each pair is filled twice with the same values
				// and the result does not depend on iteration order.
				targetNodes[reverse] = sourceNodes[edge];
			}
		}

		/// <summary>
		/// Returns the shared copy of a simple source from nodeMap, or a node newly created in
		/// modifiedGraph when the source is a star.
		/// </summary>
		private Node GetEndNode(Edge edge)
		{
			bool isSimple = edge.Source.OutDegree <= this.maxOutDegree;
			Node result;
			if (isSimple)
			{
				result = (Node)this.nodeMap[edge.Source];
			}
			else
			{
				Node created = this.modifiedGraph.CreateNode(null, null);
				result = created;
			}
			return result;
		}

		/// <summary>
		/// Transfers results from modifiedGraph back to the original graph. It first collects, for
		/// each original node, the centers of its copy or ring nodes. For styles 2 and 3 it then
		/// centers the node on their bounding box. Style 2 next adjusts ports and bends edge by
		/// edge, and style 3 rewrites the paths of edges leaving star nodes. Requires fNib to have
		/// run and the working nodes to have positions.
		/// </summary>
		public void Merge()
		{
			foreach (Node node in this.modifiedGraph.Nodes)
			{
				PointD center = node.Layout.Center;
				// Working nodes are reduced to 10 by 10 with their center kept, so the centers
				// read below are unchanged.
				node.Layout.SetSize(10.0, 10.0);
				node.Layout.SetCenter(center.X, center.Y);
			}
			IMapper<Node, YList<PointD>> pointLists = this.originalGraph.CreateNodeDataMap<YList<PointD>>();
			foreach (Node original in this.originalGraph.Nodes)
			{
				YList<PointD> points = new YList<PointD>();
				bool isStar = original.OutDegree > this.maxOutDegree;
				if (isStar)
				{
					// For a star node the ring is read from its face: the source of each face edge
					// is one ring node.
					foreach (Edge ringEdge in ((Face)this.nodeMap[original]).GetEdges())
					{
						points.Add(ringEdge.Source.Layout.Center);
					}
				}
				else
				{
					Node copy = (Node)this.nodeMap[original];
					points.Add(copy.Layout.Center);
				}
				pointLists[original] = points;
			}
			foreach (Node original in this.originalGraph.Nodes)
			{
				// Bounding box of the points, truncated to int. Starting at the int extremes means
				// the first point sets all four bounds; for example, points (10.6, 5) and (40.2,
				// 25) give minX 10, maxX 40, minY 5 and maxY 25.
				int minX = int.MaxValue;
				int maxX = int.MinValue;
				int minY = int.MaxValue;
				int maxY = int.MinValue;
				foreach (PointD point in pointLists[original])
				{
					bool belowMinX = point.X < (double)minX;
					if (belowMinX)
					{
						minX = (int)point.X;
					}
					bool belowMinY = point.Y < (double)minY;
					if (belowMinY)
					{
						minY = (int)point.Y;
					}
					bool aboveMaxX = point.X > (double)maxX;
					if (aboveMaxX)
					{
						maxX = (int)point.X;
					}
					bool aboveMaxY = point.Y > (double)maxY;
					if (aboveMaxY)
					{
						maxY = (int)point.Y;
					}
				}
				// Only styles 2 and 3 move original nodes; other styles keep their coordinates.
				bool placeNode = this.routingStyle == 3 || this.routingStyle == 2;
				if (placeNode)
				{
					SizeD size = new SizeD(original.Layout.Width, original.Layout.Height);
					YList<int> minYPositions = new YList<int>();
					YList<int> maxYPositions = new YList<int>();
					YList<int> minXPositions = new YList<int>();
					YList<int> maxXPositions = new YList<int>();
					bool isStar = original.OutDegree > this.maxOutDegree;
					if (isStar)
					{
						// Collects ring nodes lying on the bounding box: the X values of those on
						// the top or bottom row, and the Y values of those on the left or right
						// column. Equality is tested against the truncated bounds, so a point
						// counts only if its coordinate equals that whole number.
						foreach (Edge ringEdge in ((Face)this.nodeMap[original]).GetEdges())
						{
							PointD center = ringEdge.Source.Layout.Center;
							bool inXRange = center.X >= (double)minX && center.X <= (double)maxX;
							if (inXRange)
							{
								bool onMinY = center.Y == (double)minY;
								if (onMinY)
								{
									minYPositions.Add((int)center.X);
								}
								bool onMaxY = center.Y == (double)maxY;
								if (onMaxY)
								{
									maxYPositions.Add((int)center.X);
								}
							}
							bool inYRange = center.Y >= (double)minY && center.Y <= (double)maxY;
							if (inYRange)
							{
								bool onMinX = center.X == (double)minX;
								if (onMinX)
								{
									minXPositions.Add((int)center.Y);
								}
								bool onMaxX = center.X == (double)maxX;
								if (onMaxX)
								{
									maxXPositions.Add((int)center.Y);
								}
							}
						}
						// Centers the node at the median of the border positions, kept inside the
						// box (see GetClampedPosition).
						int centerX = this.GetClampedPosition(minYPositions, maxYPositions, minX, maxX, (int)size.Width);
						int centerY = this.GetClampedPosition(minXPositions, maxXPositions, minY, maxY, (int)size.Height);
						original.Layout.SetCenter((double)centerX, (double)centerY);
					}
					else
					{
						// Integer division truncates: minX 10 and maxX 15 give center X 12.
						double middleY = (double)((minY + maxY) / 2);
						original.Layout.SetCenter((double)((minX + maxX) / 2), middleY);
					}
				}
			}
			this.dNiK().RestoreOriginalEdges();
			bool useStyleTwo = this.routingStyle == 2;
			if (useStyleTwo)
			{
				// bounds is reused for each end: the node box grown by 1 on every side. For
				// example, a node at (0,0) sized 20 by 10 gives a box at (-1,-1) sized 22 by 12.
				MutableRectangle bounds = new MutableRectangle(0.0, 0.0, 0.0, 0.0);
				foreach (Edge edge in this.originalGraph.Edges)
				{
					Node endNode = edge.Source;
					// Bends are read from the working copy. The original edge's own bends are
					// cleared and rebuilt as an optional source-side bend, then the copy's bends
					// in order, then an optional target-side bend.
					IEnumerable<Bend> bends = this.edgeMap[edge].Bends;
					edge.ClearBends();
					bool sourceIsStar = endNode.OutDegree > this.maxOutDegree;
					if (sourceIsStar)
					{
						// The edge's end node in modifiedGraph marks where the edge met the ring.
						// If that point lies inside the grown node box, it becomes the port.
						// Otherwise a bend is added there, unless the current port already shares
						// its X or Y, in which case the segment between them is axis-parallel.
						PointD portCenter = this.sourceNodeMap[edge].Layout.Center;
						bounds.SetShape(endNode.Layout.X - 1.0, endNode.Layout.Y - 1.0, endNode.Layout.Width + 2.0, endNode.Layout.Height + 2.0);
						bool isOutside = !RectangleOps.Contains(bounds, portCenter.X, portCenter.Y);
						if (isOutside)
						{
							PointD sourcePortLocation = edge.SourcePortLocation;
							bool notAligned = sourcePortLocation.X != portCenter.X && sourcePortLocation.Y != portCenter.Y;
							if (notAligned)
							{
								edge.AddBend(portCenter.X, portCenter.Y, null, RelativePosition.After);
							}
						}
						else
						{
							edge.SourcePortLocation = portCenter;
						}
					}
					foreach (Bend bend in bends)
					{
						edge.AddBend(bend.X, bend.Y, null, RelativePosition.After);
					}
					// Same test for the target end, applied after the copied bends so that any
					// bend lands last.
					endNode = edge.Target;
					bool targetIsStar = endNode.OutDegree > this.maxOutDegree;
					if (targetIsStar)
					{
						PointD portCenter = this.targetNodeMap[edge].Layout.Center;
						bounds.SetShape(endNode.Layout.X - 1.0, endNode.Layout.Y - 1.0, endNode.Layout.Width + 2.0, endNode.Layout.Height + 2.0);
						bool isOutside = !RectangleOps.Contains(bounds, portCenter.X, portCenter.Y);
						if (isOutside)
						{
							PointD targetPortLocation = edge.TargetPortLocation;
							bool notAligned = targetPortLocation.X != portCenter.X && targetPortLocation.Y != portCenter.Y;
							if (notAligned)
							{
								edge.AddBend(portCenter.X, portCenter.Y, null, RelativePosition.After);
							}
						}
						else
						{
							edge.TargetPortLocation = portCenter;
						}
					}
				}
			}
			else
			{
				bool useStyleThree = this.routingStyle == 3;
				if (useStyleThree)
				{
					// First, every edge not marked temporary gets its copy's path; I2l2 also
					// writes the reversed path onto the edge's reverse.
					foreach (Edge edge in this.originalGraph.Edges)
					{
						YList<PointD> path = GraphPathHelpers.GetPathList(this.edgeMap[edge]);
						bool isUnmarked = !this.originalEmbedding.IsTemporary(edge);
						if (isUnmarked)
						{
							this.I2l2(edge, path);
						}
					}
					// One comparer is shared by all sorts; its Region field is set before each
					// sort and chooses the key.
					HighDegreeNodeRingReplacer.EdgeComparer comparer = new HighDegreeNodeRingReplacer.EdgeComparer(this);
					foreach (Node original in this.originalGraph.Nodes)
					{
						double left = original.Layout.X;
						double top = original.Layout.Y;
						double right = left + original.Layout.Width;
						double bottom = top + original.Layout.Height;
						bool isStar = original.OutDegree > this.maxOutDegree;
						if (isStar)
						{
							// Out-edges of a star are grouped by [side][slot]: side 0 top, 1 left,
							// 2 bottom, 3 right, matching the border points pushed below. Slot 0,
							// 1 or 2 says whether the popped point lies before, within or beyond
							// the node's extent along that side.
							YList<Edge>[][] edgeGroups = new YList<Edge>[][]
							{
								new YList<Edge>[3],
								new YList<Edge>[3],
								new YList<Edge>[3],
								new YList<Edge>[3]
							};
							for (int i = 0; i < edgeGroups.Length; i++)
							{
								for (int j = 0; j < edgeGroups[i].Length; j++)
								{
									edgeGroups[i][j] = new YList<Edge>();
								}
							}
							foreach (Edge outEdge in original.OutEdges)
							{
								YList<PointD> path = GraphPathHelpers.GetPathList(outEdge);
								// The two points Pop returns first decide the side. If they share
								// X within 0.1 the segment is vertical and their Y order picks top
								// or bottom; otherwise their X order picks left or right.
								PointD last = path.Pop();
								PointD previous = path.Pop();
								bool isVertical = Math.Abs(last.X - previous.X) < 0.1;
								if (isVertical)
								{
									int column = (last.X < left) ? 0 : ((last.X > right) ? 2 : 1);
									bool endsBelow = last.Y > previous.Y;
									if (endsBelow)
									{
										edgeGroups[0][column].Add(outEdge);
									}
									else
									{
										edgeGroups[2][column].Add(outEdge);
									}
								}
								else
								{
									int row = (last.Y < top) ? 0 : ((last.Y > bottom) ? 2 : 1);
									bool endsRight = last.X > previous.X;
									if (endsRight)
									{
										edgeGroups[1][row].Add(outEdge);
									}
									else
									{
										edgeGroups[3][row].Add(outEdge);
									}
								}
							}
							// Sorting fixes which edge is First or Last in each list, and the
							// corner blocks below use those edges to bound their spacing.
							for (int k = 0; k < edgeGroups.Length; k++)
							{
								for (int l = 0; l < edgeGroups[k].Length; l++)
								{
									comparer.Region = k;
									edgeGroups[k][l].Sort(comparer);
								}
							}
							for (int side = 0; side < edgeGroups.Length; side++)
							{
								// Middle-slot edges keep their approach. Their popped point is
								// replaced by the point on that side's border with the same X
								// (top, bottom) or the same Y (left, right).
								foreach (Edge middleEdge in edgeGroups[side][1])
								{
									YList<PointD> points = GraphPathHelpers.GetPathList(middleEdge);
									PointD end = points.Pop();
									bool firstSide = side == 0;
									if (firstSide)
									{
										points.Push(new PointD(end.X, top));
									}
									else
									{
										bool secondSide = side == 1;
										if (secondSide)
										{
											points.Push(new PointD(left, end.Y));
										}
										else
										{
											bool thirdSide = side == 2;
											if (thirdSide)
											{
												points.Push(new PointD(end.X, bottom));
											}
											else
											{
												bool fourthSide = side == 3;
												if (fourthSide)
												{
													points.Push(new PointD(right, end.Y));
												}
											}
										}
									}
									this.I2l2(middleEdge, points);
								}
							}
							// Corner slots hold edges whose popped point lies outside the node's
							// extent. Each such edge is bent onto a neighbouring side, by
							// replacing that point with two points, and is then added to that
							// side's list. Later blocks read these lists, so the order of the
							// blocks matters.
							YList<Edge> corner = edgeGroups[0][0];
							bool hasGroup00 = corner.tRP != 0;
							if (hasGroup00)
							{
								YList<Edge> neighbours = edgeGroups[1][1];
								double span = bottom - top;
								bool hasNeighbours = neighbours.tRP != 0;
								if (hasNeighbours)
								{
									PointD port = neighbours.Last.SourcePortLocation;
									span = port.Y - top;
								}
								// Edges are spread evenly over span, starting half a step from its
								// far end. For example, with top 0, bottom 40, an empty left side
								// and two edges, step is 20 and the positions are 30 and then 10.
								double step = span / (double)corner.Count;
								double position = top + span - 0.5 * step;
								while (corner.tRP != 0)
								{
									Edge cornerEdge = corner.Pop();
									YList<PointD> points = GraphPathHelpers.GetPathList(cornerEdge);
									PointD end = points.Pop();
									points.Push(new PointD(end.X, position));
									points.Push(new PointD(left, position));
									this.I2l2(cornerEdge, points);
									neighbours.AddLast(cornerEdge);
									position -= step;
								}
							}
							corner = edgeGroups[0][2];
							bool hasGroup02 = corner.tRP != 0;
							if (hasGroup02)
							{
								YList<Edge> neighbours = edgeGroups[3][1];
								double span = bottom - top;
								bool hasNeighbours = neighbours.tRP != 0;
								if (hasNeighbours)
								{
									PointD port = neighbours.First.SourcePortLocation;
									span = port.Y - top;
								}
								double step = span / (double)corner.Count;
								double position = top + span - 0.5 * step;
								while (corner.tRP != 0)
								{
									Edge cornerEdge = corner.PopLast();
									YList<PointD> points = GraphPathHelpers.GetPathList(cornerEdge);
									PointD end = points.Pop();
									points.Push(new PointD(end.X, position));
									points.Push(new PointD(right, position));
									this.I2l2(cornerEdge, points);
									neighbours.AddFirst(cornerEdge);
									position -= step;
								}
							}
							corner = edgeGroups[1][0];
							bool hasGroup10 = corner.tRP != 0;
							if (hasGroup10)
							{
								YList<Edge> neighbours = edgeGroups[0][1];
								double span = right - left;
								bool hasNeighbours = neighbours.tRP != 0;
								if (hasNeighbours)
								{
									PointD port = neighbours.First.SourcePortLocation;
									span = port.X - left;
								}
								double step = span / (double)corner.Count;
								double position = left + span - 0.5 * step;
								while (corner.tRP != 0)
								{
									Edge cornerEdge = corner.PopLast();
									YList<PointD> points = GraphPathHelpers.GetPathList(cornerEdge);
									PointD end = points.Pop();
									points.Push(new PointD(position, end.Y));
									points.Push(new PointD(position, top));
									this.I2l2(cornerEdge, points);
									neighbours.AddFirst(cornerEdge);
									position -= step;
								}
							}
							corner = edgeGroups[1][2];
							bool hasGroup12 = corner.tRP != 0;
							if (hasGroup12)
							{
								YList<Edge> neighbours = edgeGroups[2][1];
								double span = right - left;
								bool hasNeighbours = neighbours.tRP != 0;
								if (hasNeighbours)
								{
									PointD port = neighbours.Last.SourcePortLocation;
									span = port.X - left;
								}
								double step = span / (double)corner.Count;
								double position = left + span - 0.5 * step;
								while (corner.tRP != 0)
								{
									Edge cornerEdge = corner.Pop();
									YList<PointD> points = GraphPathHelpers.GetPathList(cornerEdge);
									PointD end = points.Pop();
									points.Push(new PointD(position, end.Y));
									points.Push(new PointD(position, bottom));
									this.I2l2(cornerEdge, points);
									neighbours.AddLast(cornerEdge);
									position -= step;
								}
							}
							corner = edgeGroups[3][0];
							bool hasGroup30 = corner.tRP != 0;
							if (hasGroup30)
							{
								YList<Edge> neighbours = edgeGroups[0][1];
								double span = right - left;
								bool hasNeighbours = neighbours.tRP != 0;
								if (hasNeighbours)
								{
									double rightBorder = right;
									PointD port = neighbours.Last.SourcePortLocation;
									span = rightBorder - port.X;
								}
								double step = span / (double)corner.Count;
								// Mirrors the earlier blocks from the right border: positions
								// start half a step past right - span and grow. For example, with
								// left 0, right 60, an empty top side and three edges, the
								// positions are 10, 30 and 50.
								double position = right - span + 0.5 * step;
								while (corner.tRP != 0)
								{
									Edge cornerEdge = corner.Pop();
									YList<PointD> points = GraphPathHelpers.GetPathList(cornerEdge);
									PointD end = points.Pop();
									points.Push(new PointD(position, end.Y));
									points.Push(new PointD(position, top));
									this.I2l2(cornerEdge, points);
									neighbours.AddLast(cornerEdge);
									position += step;
								}
							}
							corner = edgeGroups[3][2];
							bool hasGroup32 = corner.tRP != 0;
							if (hasGroup32)
							{
								YList<Edge> neighbours = edgeGroups[2][1];
								double span = right - left;
								bool hasNeighbours = neighbours.tRP != 0;
								if (hasNeighbours)
								{
									double rightBorder = right;
									PointD port = neighbours.First.SourcePortLocation;
									span = rightBorder - port.X;
								}
								double step = span / (double)corner.Count;
								double position = right - span + 0.5 * step;
								while (corner.tRP != 0)
								{
									Edge cornerEdge = corner.PopLast();
									YList<PointD> points = GraphPathHelpers.GetPathList(cornerEdge);
									PointD end = points.Pop();
									points.Push(new PointD(position, end.Y));
									points.Push(new PointD(position, bottom));
									this.I2l2(cornerEdge, points);
									neighbours.AddLast(cornerEdge);
									position += step;
								}
							}
							corner = edgeGroups[2][0];
							bool hasGroup20 = corner.tRP != 0;
							if (hasGroup20)
							{
								YList<Edge> neighbours = edgeGroups[1][1];
								double span = bottom - top;
								bool hasNeighbours = neighbours.tRP != 0;
								if (hasNeighbours)
								{
									double bottomBorder = bottom;
									PointD port = neighbours.First.SourcePortLocation;
									span = bottomBorder - port.Y;
								}
								double step = span / (double)corner.Count;
								double position = bottom - span + 0.5 * step;
								while (corner.tRP != 0)
								{
									Edge cornerEdge = corner.PopLast();
									YList<PointD> points = GraphPathHelpers.GetPathList(cornerEdge);
									PointD end = points.Pop();
									points.Push(new PointD(end.X, position));
									points.Push(new PointD(left, position));
									this.I2l2(cornerEdge, points);
									neighbours.AddLast(cornerEdge);
									position += step;
								}
							}
							corner = edgeGroups[2][2];
							bool hasGroup22 = corner.tRP != 0;
							if (hasGroup22)
							{
								YList<Edge> neighbours = edgeGroups[3][1];
								double span = bottom - top;
								bool hasNeighbours = neighbours.tRP != 0;
								if (hasNeighbours)
								{
									double bottomBorder = bottom;
									PointD port = neighbours.Last.SourcePortLocation;
									span = bottomBorder - port.Y;
								}
								double step = span / (double)corner.Count;
								double position = bottom - span + 0.5 * step;
								while (corner.tRP != 0)
								{
									Edge cornerEdge = corner.Pop();
									YList<PointD> points = GraphPathHelpers.GetPathList(cornerEdge);
									PointD end = points.Pop();
									points.Push(new PointD(end.X, position));
									points.Push(new PointD(right, position));
									this.I2l2(cornerEdge, points);
									neighbours.AddLast(cornerEdge);
									position += step;
								}
							}
						}
					}
				}
			}
			// Disposes the point lists and, once only, nodeSizeMap; the null check keeps a second
			// Merge call from disposing it again.
			this.originalGraph.DisposeDataMap<YList<PointD>>(pointLists);
			bool hasSizeMap = this.nodeSizeMap != null;
			if (hasSizeMap)
			{
				this.dNiK().GetGraph().DisposeDataMap<SizeD?>(this.nodeSizeMap);
				this.nodeSizeMap = null;
			}
		}

		/// <summary>
		/// Writes points as the path of edge and the reversed list as the path of its reverse in
		/// the original embedding. The list is reversed in place, so callers see it reversed
		/// afterwards.
		/// </summary>
		internal void I2l2(Edge edge, YList<PointD> points)
		{
			GraphPathHelpers.SetPath(edge, points);
			edge = this.originalEmbedding.GetReverse(edge);
			points.Reverse();
			GraphPathHelpers.SetPath(edge, points);
		}

		/// <summary>
		/// Median of both lists combined, or the midpoint of min and max when both are empty; for
		/// example, min 10 and max 21 give 15.
		/// </summary>
		private int GetMedianPosition(YList<int> first, YList<int> second, int min, int max)
		{
			YList<int> all = new YList<int>();
			all.AddAll(first);
			all.AddAll(second);
			bool isEmpty = all.Count == 0;
			int result;
			if (isEmpty)
			{
				result = (max + min) / 2;
			}
			else
			{
				all.Sort();
				result = this.GetMedian(all);
			}
			return result;
		}

		/// <summary>
		/// Chooses a center for an extent of the given size within [min, max]. If the size is at
		/// least max - min, the center is min + size/2, so the extent starts at min. Otherwise the
		/// median is clamped so that center ± size/2 stays inside; for example, min 0, max 100,
		/// size 40 and median 90 give 80.
		/// </summary>
		private int GetClampedPosition(YList<int> first, YList<int> second, int min, int max, int size)
		{
			bool doesNotFit = size >= max - min;
			int result;
			if (doesNotFit)
			{
				result = min + size / 2;
			}
			else
			{
				int position = this.GetMedianPosition(first, second, min, max);
				bool belowMin = position - size / 2 < min;
				if (belowMin)
				{
					position = min + size / 2;
				}
				else
				{
					bool aboveMax = position + size / 2 > max;
					if (aboveMax)
					{
						position = max - size / 2;
					}
				}
				result = position;
			}
			return result;
		}

		/// <summary>
		/// Sorts again with IntComparer and steps the cursor count/2 times, giving the upper median
		/// for even counts: {3, 7, 9, 12} gives 9 and {4, 8, 15} gives 8.
		/// </summary>
		private int GetMedian(YList<int> values)
		{
			values.Sort( new HighDegreeNodeRingReplacer.IntComparer());
			ICursor<int> cursor = values.GetCursor();
			for (int i = 0; i < values.Count / 2; i++)
			{
				cursor.Next();
			}
			return cursor.Current;
		}

        /// <summary>
        /// Context key under which fNib publishes nodeSizeMap, the sizes of the simple node copies.
        /// </summary>
        internal static readonly NodeDataKey<SizeD?> x2lA = bXdP.cX7X;

		/// <summary>
		/// Context key for the map from star faces to their {width, height} in whole units.
		/// </summary>
		internal static readonly ValueDataKey<IMapper<Face, int[]>> n2lE = bXdP.qX77;

		/// <summary>
		/// Orders edges by source port along one side, chosen by Region: 0 ascending X, 1
		/// descending Y, 2 descending X, 3 ascending Y. Any other Region treats all edges as equal.
		/// </summary>
		internal sealed class EdgeComparer : IComparer<Edge>
		{
            public int Compare(Edge first, Edge second)
            {
                var p1 = first.SourcePortLocation;
                var p2 = second.SourcePortLocation;
                var result = 0;
                switch (this.Region)
                {
                    case 0:
                        result = W3.IEnumerableExtensions.Compare(p1.X, p2.X);
                        break;
                    case 3:
                        result = W3.IEnumerableExtensions.Compare(p1.Y, p2.Y);
                        break;

                    case 2:
                        result = W3.IEnumerableExtensions.Compare(p2.X, p1.X);
                        break;

                    case 1:
                        result = W3.IEnumerableExtensions.Compare(p2.Y, p1.Y);
                        break;
                }
                return result;
            }

            internal EdgeComparer(HighDegreeNodeRingReplacer owner)
            {
                this.owner = owner;
            }
            
            /// <summary>
            /// Mutable and shared; Merge sets it before each sort.
            /// </summary>
            internal int Region;

            private readonly HighDegreeNodeRingReplacer owner;
        }

		internal sealed class IntComparer : IComparer<int>
		{
            public int Compare(int first, int second)
			{
				return W3.IEnumerableExtensions.Compare(first, second);
			}
		}

        private LayoutGraph originalGraph;

        private PlanarizationInfo originalEmbedding;

        private LayoutGraph modifiedGraph;

        private short routingStyle;

        private IMapper<Node, object> nodeMap;

        private IMapper<Edge, Edge> edgeMap;

        /// <summary>
        /// End node in modifiedGraph at each original edge's source; for a star source, this is the
        /// ring node created for that edge.
        /// </summary>
        private IMapper<Edge, Node> sourceNodeMap;

        /// <summary>
        /// End node at the target, equal to the source-side node of the reverse edge.
        /// </summary>
        private IMapper<Edge, Node> targetNodeMap;

        /// <summary>
        /// Null once Merge has disposed it.
        /// </summary>
        private IMapper<Node, SizeD?> nodeSizeMap;
        private PlanarizationInfo modifiedEmbedding;

        /// <summary>
        ///     Stores the maximal out degree threshold. In case a node's out
        ///     degree exceeds this threshold a 'star node' will be created
        ///     replacing that node.
        /// </summary>
        private readonly int maxOutDegree = 4;
    }
}
