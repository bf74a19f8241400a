/*
 * Keeps an orthogonal representation of a planar graph on top of a planar embedding. Each edge has
 * a shape string with one direction character per straight segment, and each out-edge has an
 * angle; each node has a kind (original, crossing or bend). Faces, reverse edges and the cyclic
 * order of out-edges all come from the embedding. AssignShapes derives shapes from angles and bend
 * patterns by walking face by face. SplitSimpleEdge and SplitAtBends cut edges into pieces, while
 * Remove180DegreeBends and RemoveBendNodes merge bend nodes back into single edges. The Check and
 * Validate methods throw on any inconsistency, and Dispose releases the data maps this object
 * created.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Orthogonal;
using zaldaNia.Utils;

namespace W3
{
    internal partial class OrthogonalRepresentation
    {
        /// <summary>
        /// Compaction constraints added through AddItem; Items hands out this same list, not a
        /// copy.
        /// </summary>
        private readonly YList<CompactionConstraint> items;
        /// <summary>
        /// Every face, reverse-edge and cyclic-order query is delegated to this embedding.
        /// </summary>
        private readonly PlanarEmbedding planarInfo;
        /// <summary>
        /// The same object as planarInfo when it is a PlanarizationInfo, otherwise null. A non-null
        /// value makes node kinds live in the planarization instead of nodeDataMap.
        /// </summary>
        private readonly PlanarizationInfo extendedPlanarInfo;
        /// <summary>
        /// Per-edge angle, shape, ordinal, weight and value slots, filled lazily by GetEdgeData.
        /// </summary>
        private readonly IMapper<Edge, EdgeData> edgeDataMap;
        /// <summary>
        /// Created only when extendedPlanarInfo is null, and stays null otherwise.
        /// </summary>
        private readonly IMapper<Node, NodeData> nodeDataMap;
        /// <summary>
        /// True only through the graph constructor, where this object built the embedding and so
        /// Dispose must release it.
        /// </summary>
        private readonly bool ownsPlanarInfo;


        /// <summary>
        /// The chained constructor runs first, so both data maps exist before ownership is
        /// recorded.
        /// </summary>
        public OrthogonalRepresentation(LayoutGraph graph) : this(new PlanarEmbedding(graph))
        {
            ownsPlanarInfo = true;
        }

        public OrthogonalRepresentation(PlanarEmbedding info)
        {
            planarInfo = info;
            // When the planar information is a PlanarizationInfo, node types are stored there and no node data
            // map is created, so GetNodeData must never be reached in that case.
            if (planarInfo is PlanarizationInfo)
            {
                extendedPlanarInfo = (PlanarizationInfo)planarInfo;
            }
            else
            {
                extendedPlanarInfo = null;
                nodeDataMap = GetGraph().CreateNodeDataMap<NodeData>();
            }
            // The edge data map is created on both branches, because angles and shapes are always
            // stored here.
            items = new YList<CompactionConstraint>();
            edgeDataMap = GetGraph().CreateEdgeDataMap<EdgeData>();
        }

        /// <summary>
        /// The cast only picks the PlanarEmbedding constructor, which detects the PlanarizationInfo
        /// subtype again at run time.
        /// </summary>
        public OrthogonalRepresentation(PlanarizationInfo info) : this((PlanarEmbedding)info)
        {

        }

        public LayoutGraph GetGraph() => planarInfo.GetGraph();

        public PlanarEmbedding GetPlanarInformation() => planarInfo;


        public Edge GetReverseEdge(Edge edge) => planarInfo.GetReverse(edge);

        public void SetReverseEdge(Edge edge, Edge reverse) => planarInfo.SetReverse(edge, reverse);

        public ILinkedItemEnumerable<Face> Faces() => planarInfo.GetFaces();

        public Face GetOuterFace() => planarInfo.GetOuterFace();

        public void SetOuterFace(Face face) => planarInfo.SetOuterFace(face);

        public int FaceCount() => planarInfo.FaceCount();

        public Face GetFace(Edge edge) => planarInfo.GetFace(edge);

        public void UpdateFaces() => planarInfo.NormalizeFaces();

        /// <summary>
        /// Sets each out-edge angle of the node from the first directions of the shapes in the
        /// embedding's cyclic order. A node with one out-edge gets a full angle of 4, and a node
        /// with none is left untouched. For out-edges whose first direction indices are 0, 1 and 3,
        /// the second edge gets 1, the third 2, and the first (wrapped) 1, for a total of 4.
        /// </summary>
        public void SetAnglesFromDirections(Node node)
        {
            if (node.OutDegree == 1)
            {
                SetAngle(node.FirstOutEdge, 4);
            }
            if (node.OutDegree <= 1)
                return;
            ICursor<Edge> cursor = node.GetOutEdgeCursor(null);
            // The walk starts one edge in, so the first out-edge is handled last, paired with the
            // final edge as its predecessor.
            Edge previous = cursor.Current;
            cursor.Next();
            // The second out-edge marks where the do-while loop stops after one full turn.
            Edge first = cursor.Current;
            do
            {
                Edge current = cursor.Current;
                int previousDirection = GetFirstDirectionIndex(previous);
                // The direction difference is wrapped into 0..3 by FromIndex, so a step from index 3 to
                // index 0 gives 1 rather than -3.
                int angle = OrthogonalDirection.FromIndex(GetFirstDirectionIndex(current) - previousDirection).GetIndex();
                SetAngle(current, angle);
                previous = current;
                cursor.CyclicNext();
            } while (cursor.Current != first);
        }

        public void InitFaces() => planarInfo.CalculateFaces();

        public IMapper<Face, T> CreateFaceMap<T>() => planarInfo.CreateFaceMap<T>();

        public void DisposeFaceMap<T>(IMapper<Face, T> map) => planarInfo.DisposeFaceMap(map);

        public bool IsPlanar() => planarInfo.IsConsistent();

        public void MarkEdgeInserted(Edge edge) => planarInfo.MarkAsTemporary(edge);

        public bool IsInsertedEdge(Edge edge) => planarInfo.IsTemporary(edge);

        /// <summary>
        /// Routes the kind code either to the planarization's node kinds or to lazily created
        /// NodeData.
        /// </summary>
        protected void SetNodeType(Node node, int type)
        {
            if (extendedPlanarInfo == null)
            {
                GetNodeData(node).SetNodeType(type);
                return;
            }
            extendedPlanarInfo.SetNodeKind(node, type);
        }

        /// <summary>
        /// In the NodeData case an untyped node reads 0, which IsOriginal treats as original.
        /// </summary>
        protected int GetNodeType(Node node)
        {
            return (extendedPlanarInfo != null) ? extendedPlanarInfo.GetNodeKind(node) : GetNodeData(node).GetNodeType();
        }

        /// <summary>
        /// Copies original, crossing and bend flags from PlanarizationInfo into this representation; it does
        /// nothing when the planar information is of another type. A node flagged for more than one
        /// kind keeps the last one set in this order.
        /// </summary>
        public void CopyNodeTypes()
        {
            if (planarInfo is PlanarizationInfo)
            {
                PlanarizationInfo info = (PlanarizationInfo)planarInfo;
                // When planarInfo is a PlanarizationInfo, SetNodeType writes back into that same
                // object through SetNodeKind, so this pass re-encodes its flags as the codes used
                // here.
                foreach (Node node in GetGraph().Nodes)
                {
                    if (info.IsNormal(node))
                    {
                        SetOriginal(node);
                    }
                    if (info.IsCrossing(node))
                    {
                        SetCrossing(node);
                    }
                    if (info.IsDummy(node))
                    {
                        SetBend(node);
                    }
                }
            }
        }

        /// <summary>
        /// Kind codes used throughout are 0 for original, 1 for crossing and 2 for bend. Any other
        /// stored value makes all three tests false.
        /// </summary>
        public bool IsCrossing(Node node) => GetNodeType(node) == 1;

        public void SetCrossing(Node node) => SetNodeType(node, 1);

        public bool IsOriginal(Node node) => GetNodeType(node) == 0;

        public void SetOriginal(Node node) => SetNodeType(node, 0);

        /// <summary>
        /// Counts the nodes whose kind code is 1; it reads each node's kind once.
        /// </summary>
        public int CountCrossings()
        {
            int num = 0;
            foreach (Node node in GetGraph().Nodes)
            {
                if (IsCrossing(node))
                {
                    num++;
                }
            }
            return num;
        }

        public void SetBend(Node node) => SetNodeType(node, 2);

        public bool IsBend(Node node) => GetNodeType(node) == 2;

        public bool IsDummy(Node node) => IsBend(node) || IsCrossing(node);

        public void SetAngle(Edge edge, int angle) => GetEdgeData(edge).SetAngle(angle);

        /// <summary>
        /// Adds Epsilon before flooring, so 2.9996 becomes 3 while 2.5 stays 2.
        /// </summary>
        public void SetAngleRounded(Edge edge, double angle) => GetEdgeData(edge).SetAngle((int) Math.Floor(angle + Epsilon));

        public int GetAngle(Edge edge) => GetEdgeData(edge).GetAngle();

        /// <summary>
        /// Returns null until a shape has been assigned to the edge.
        /// </summary>
        public string GetShape(Edge edge) => GetEdgeData(edge).GetShape();

        public void SetShape(Edge edge, string shape) => GetEdgeData(edge).SetShape(shape);

        public void SetShapeChar(Edge edge, char shape) => GetEdgeData(edge).SetShape(shape.ToString());

        /// <summary>
        /// The direction's string form becomes a one-segment shape.
        /// </summary>
        public void SetShapeDirection(Edge edge, OrthogonalDirection direction) => GetEdgeData(edge).SetShape(direction.ToString());


        /// <summary>
        /// Keeps the reverse edge's shape equal to ReverseShape of this edge's shape; a null shape
        /// is copied as null.
        /// </summary>
        public void UpdateReverseShape(Edge edge)
        {
            Edge reverse = GetReverseEdge(edge);
            string shape = GetShape(edge);
            if (shape == null)
            {
                SetShape(reverse, null);
                return;
            }
            SetShape(reverse, ReverseShape(shape));
        }

        /// <summary>
        /// For example, a shape going right then up, read from the other end, goes down then left.
        /// Each character must be a direction known to OrthogonalDirection.FromCharacter.
        /// </summary>
        public static string ReverseShape(string shape)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // An empty shape yields an empty string, while a null shape throws when Length is
            // read.
            for (int i = shape.Length - 1; i >= 0; i--)
            {
                OrthogonalDirection direction = OrthogonalDirection.FromCharacter(shape[i]);
                direction = direction.Opposite();
                sb.Append(direction);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Builds every edge shape from the angles and bendPatterns, one face at a time. The first
        /// face is the one holding startEdge's reverse. Every face must be reachable from that face
        /// through reverse edges, because a face is only chosen once an entry edge has been
        /// recorded for it. bendPatterns must give a non-null string for each edge walked.
        /// </summary>
        public void AssignShapes(IMapper<Edge, string> bendPatterns, Edge startEdge, OrthogonalDirection startDirection)
        {
            // Both arrays are indexed by the face number stored in faceIndex. entryEdges keeps,
            // per face, an edge of that face whose reverse already has a shape.
            bool[] processedFaces = new bool[FaceCount()];
            Edge[] entryEdges = new Edge[FaceCount()];
            IMapper<Face, int> faceIndex = CreateFaceMap<int>();
            int i = 0;
            foreach (Face face in Faces())
            {
                faceIndex[face] = i;
                entryEdges[i] = null;
                processedFaces[i] = false;
                i++;
            }
            ICursor<Face> faceCursor = Faces().GetCursor();
            Edge edge = GetReverseEdge(startEdge);
            Face currentFace = GetFace(edge);
            // Gives startEdge a one-segment shape, so the first face's entry edge has a shape to
            // read; it is overwritten later when its face is walked.
            SetShape(GetReverseEdge(edge), startDirection.ToString());
            entryEdges[faceIndex[currentFace]] = edge;
            int processedCount = 0;
            while (processedCount < FaceCount())
            {
                // Advances the face cursor, starting over at the end, until it reaches an
                // unprocessed face that already has an entry edge.
                while (processedFaces[faceIndex[currentFace]] || entryEdges[faceIndex[currentFace]] == null)
                {
                    faceCursor.Next();
                    if (!faceCursor.Ok)
                    {
                        faceCursor = Faces().GetCursor();
                    }
                    currentFace = faceCursor.Current;
                }
                Edge current = entryEdges[faceIndex[currentFace]];
                // The first direction of the reverse, turned around, is the direction in which the
                // entry edge arrives at its end node.
                OrthogonalDirection direction = OrthogonalDirection.FromCharacter(GetShape(GetReverseEdge(current))[0]);
                direction = direction.Opposite();
                ICursor<Edge> edgeCursor = currentFace.GetEdges().GetCursor();
                // Positions the face's edge cursor on the entry edge, so the walk below starts
                // right after it.
                while (edgeCursor.Current != current)
                {
                    edgeCursor.Next();
                }
                edge = current;
                // The entry edge comes last, so its shape is recomputed from the face's own angles
                // and replaces the one read above.
                do
                {
                    edgeCursor.CyclicNext();
                    current = edgeCursor.Current;
                    // The next edge's first direction is the way back along the previous edge,
                    // turned clockwise by the next edge's angle.
                    OrthogonalDirection shapeDirection = direction;
                    shapeDirection = shapeDirection.Opposite();
                    shapeDirection = shapeDirection.TurnClockwise(GetAngle(current));
                    string pattern = bendPatterns[current];
                    string shape;
                    // Each pattern character adds one segment, turning counterclockwise on '<',
                    // clockwise on '>', and keeping its course on any other character. For a start
                    // direction d and pattern "<>", the shape is d, then d turned
                    // counterclockwise, then d again.
                    if (pattern.Length > 0)
                    {
                        System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder(shapeDirection.ToString());
                        for (int k = 0; k < pattern.Length; k++)
                        {
                            if (pattern[k] == '<')
                            {
                                shapeDirection = shapeDirection.TurnCounterClockwise();
                            }
                            if (pattern[k] == '>')
                            {
                                shapeDirection = shapeDirection.TurnClockwise();
                            }
                            stringBuilder.Append(shapeDirection);
                        }
                        shape = stringBuilder.ToString();
                    }
                    else
                    {
                        shape = shapeDirection.ToString();
                    }
                    SetShape(current, shape);
                    Face neighborFace = GetFace(GetReverseEdge(current));
                    // The neighbouring face can now be entered through this edge's reverse. A
                    // later edge may overwrite the entry, and a processed face ignores it.
                    entryEdges[faceIndex[neighborFace]] = GetReverseEdge(current);
                    // The last segment's direction carries into the next edge's computation.
                    direction = OrthogonalDirection.FromCharacter(shape[shape.Length - 1]);
                } while (current != edge);
                processedFaces[faceIndex[currentFace]] = true;
                processedCount++;
            }
            DisposeFaceMap(faceIndex);
        }

        /// <summary>
        /// Counts out-edges by the index of their first direction; every out-edge needs a non-empty
        /// shape.
        /// </summary>
        public int[] CountEdgesPerSide(Node node)
        {
            int[] array = new int[4];
            foreach (Edge edge in node.OutEdges)
            {
                OrthogonalDirection direction = OrthogonalDirection.FromCharacter(GetShape(edge)[0]);
                array[direction.GetIndex()]++;
            }
            return array;
        }


        public int[][] GetSideEdgeCounts(Node node)
        {
            return GetSideEdgeCounts(node, null);
        }

        /// <summary>
        /// Returns three counters per side, indexed by first-direction index. Slot 1 counts edges
        /// that end at original or crossing nodes, and half their parallel count, rounded up, is
        /// added to both slots 0 and 2. Slots 0 and 2 also count edges ending elsewhere whose
        /// reverse angle is 1 or 3. For example, a parallel count of 3 adds 2 to slot 0 and 2 to
        /// slot 2.
        /// </summary>
        public int[][] GetSideEdgeCounts(Node node, BusComponentAssigner parallelEdgesTool)
        {
            int[][] array =
            {
                new int[3],
                new int[3],
                new int[3],
                new int[3]
            };
            foreach (Edge outEdge in node.OutEdges)
            {
                // An inserted edge is looked up through its reverse before asking for its parallel
                // count.
                Edge edge = planarInfo.IsTemporary(outEdge) ? planarInfo.GetReverse(outEdge) : outEdge;
                int num = (parallelEdgesTool == null) ? 0 : parallelEdgesTool.D2pV(edge);
                OrthogonalDirection direction = OrthogonalDirection.FromCharacter(GetShape(outEdge)[0]);
                if (IsOriginal(outEdge.Target) || IsCrossing(outEdge.Target))
                {
                    array[direction.GetIndex()][1]++;
                    if (num > 0)
                    {
                        int num2 = (int)Math.Ceiling(((double)num * 0.5));
                        array[direction.GetIndex()][0] += num2;
                        array[direction.GetIndex()][2] += num2;
                    }
                }
                else if (GetAngle(GetReverseEdge(outEdge)) == 1)
                {
                    array[direction.GetIndex()][0] += 1 + num;
                }
                else if (GetAngle(GetReverseEdge(outEdge)) == 3)
                {
                    array[direction.GetIndex()][2] += 1 + num;
                }
            }
            return array;
        }


        /// <summary>
        /// Throws on a null or empty shape, because the first character is read directly.
        /// </summary>
        public int GetFirstDirectionIndex(Edge edge) => OrthogonalDirection.FromCharacter(GetShape(edge)[0]).GetIndex();

        public OrthogonalDirection GetFirstDirection(Edge edge) => OrthogonalDirection.FromCharacter(GetShape(edge)[0]);

        public int GetOrdinal(Edge edge) => GetEdgeData(edge).GetOrdinal();

        /// <summary>
        /// int.MinValue is the initial ordinal in EdgeData and means that none has been set.
        /// </summary>
        public bool HasOrdinal(Edge edge) => GetEdgeData(edge).GetOrdinal() != int.MinValue;

        public void SetOrdinal(Edge edge, int ordinal) => GetEdgeData(edge).SetOrdinal(ordinal);

        public double GetWeight(Edge edge) => GetEdgeData(edge).GetWeight();

        public void SetWeight(Edge edge, double weight) => GetEdgeData(edge).SetWeight(weight);

        /// <summary>
        /// The four value slots are plain integers, default 0, with no meaning enforced here.
        /// </summary>
        public void SetFirstValue(Edge edge, int value)
        {
            GetEdgeData(edge).FirstValue = value;
        }

        public void SetThirdValue(Edge edge, int value)
        {
            GetEdgeData(edge).ThirdValue = value;
        }

        public int GetThirdValue(Edge edge) => GetEdgeData(edge).ThirdValue;

        public void SetFourthValue(Edge edge, int value)
        {
            GetEdgeData(edge).FourthValue = value;
        }

        public int GetFourthValue(Edge edge) => GetEdgeData(edge).FourthValue;

        public void SetSecondValue(Edge edge, int value)
        {
            GetEdgeData(edge).SecondValue = value;
        }

        public int GetFirstValue(Edge edge) => GetEdgeData(edge).FirstValue;

        public int GetSecondValue(Edge edge) => GetEdgeData(edge).SecondValue;

        public void AddItem(CompactionConstraint item)
        {
            items.Add(item);
        }


        public ILinkedItemEnumerable<CompactionConstraint> Items()
        {
            return items;
        }

        /// <summary>
        /// Cuts a one-segment edge into straight pieces that keep its direction. The planar
        /// information must be a PlanarizationInfo, or the cast throws.
        /// </summary>
        public YList<Edge> SplitSimpleEdge(Edge edge, int count)
        {
            PlanarizationInfo info = (PlanarizationInfo)GetPlanarInformation();
            if (GetShape(edge).Length != 1)
            {
                throw new Exception("Shape not simple: " + GetShape(edge));
            }
            // Direction and end angles are read before subdividing, so the pieces can inherit
            // them.
            OrthogonalDirection direction = GetFirstDirection(edge);
            OrthogonalDirection reverseDirection = direction.Opposite();
            int angle = GetAngle(edge);
            int reverseAngle = GetAngle(GetReverseEdge(edge));

            YList<Edge> list = info.SubdivideEdge(edge, count);
            foreach (Edge product in list)
            {
                SetShapeDirection(product, direction);
                SetShapeDirection(GetReverseEdge(product), reverseDirection);
                // A piece whose target is a new inner node gets 2 on that side. Two out-edges of 2
                // each bring the inner node to the required sum of 4.
                if (product.Target != edge.Target)
                {
                    SetAngle(GetReverseEdge(product), 2);
                }
                else
                {
                    SetAngle(GetReverseEdge(product), reverseAngle);
                }
                if (product.Source != edge.Source)
                {
                    SetAngle(product, 2);
                }
                else
                {
                    SetAngle(product, angle);
                }
                // New inner nodes are marked original, not bend, because the line does not turn
                // there.
                if (product.Target != edge.Target)
                {
                    SetOriginal(product.Target);
                }
            }
            return list;
        }

        /// <summary>
        /// Splits an edge into one piece per shape segment, with each inner joint becoming a bend
        /// node. It returns null when the shape has one segment, and throws for inserted edges. The
        /// planar information must be a PlanarizationInfo.
        /// </summary>
        public YList<Edge> SplitAtBends(Edge edge)
        {
            if (planarInfo.IsTemporary(edge))
            {
                throw new ArgumentException("Edge: " + edge + " is inserted !");
            }

            // One piece is made per shape character, and the loop below indexes the shape by piece
            // number.
            string shape = GetShape(edge);
            if (shape.Length == 1)
            {
                return null;
            }

            Edge reverse = GetReverseEdge(edge);
            string reverseShape = GetShape(reverse);

            PlanarizationInfo info = (PlanarizationInfo) GetPlanarInformation();
            YList<Edge> list = info.SubdivideEdge(edge, shape.Length - 1);
            int num = 0;

            foreach (Edge current in list)
            {
                Edge currentReverse = GetReverseEdge(current);
                Node target = current.Target;
                // The first piece keeps the original edge's angle at the source. Each later piece
                // takes, at the bend it starts from, the previous segment's direction index minus
                // its own, wrapped.
                if (num == 0)
                {
                    SetAngle(current, GetAngle(edge));
                }
                else
                {
                    int previousDirection = OrthogonalDirection.FromCharacter(shape[num - 1]).GetIndex();
                    int currentDirection = OrthogonalDirection.FromCharacter(shape[num]).GetIndex();
                    SetAngle(current, OrthogonalDirection.FromIndex(previousDirection - currentDirection).GetIndex());
                }
                // The last reverse piece keeps the original reverse angle. Other reverse pieces
                // take their angle from reverseShape counted from its end. When reverseShape is
                // ReverseShape(shape), the two angles at a bend sum to 4. For example, indices 0
                // then 1 give 3 for the second piece and 1 for the first reverse piece.
                if (num == shape.Length - 1)
                {
                    SetAngle(currentReverse, GetAngle(reverse));
                }
                else
                {
                    int previousDirection = OrthogonalDirection.FromCharacter(reverseShape[reverseShape.Length - num - 2]).GetIndex();
                    int currentDirection = OrthogonalDirection.FromCharacter(reverseShape[reverseShape.Length - num - 1]).GetIndex();
                    SetAngle(currentReverse, OrthogonalDirection.FromIndex(previousDirection - currentDirection).GetIndex());
                    // Each inner node is a bend both in this representation's kinds and as a dummy
                    // in the planarization.
                    SetBend(target);
                    info.MarkDummy(target);
                }
                // A '+' character is not copied, so that piece keeps whatever shape it already
                // had.
                if (!"+".Equals(Convert.ToString(shape[num])))
                {
                    SetShapeChar(current, shape[num]);
                }
                // Reverse piece num matches the reverse shape's character num places from its end.
                if (!"+".Equals(Convert.ToString(reverseShape[reverseShape.Length - num - 1])))
                {
                    SetShapeChar(currentReverse, reverseShape[reverseShape.Length - num - 1]);
                }
                num++;
            }
            return list;
        }

        /// <summary>
        /// Merges every bend node whose two out-edges leave in opposite directions back into one
        /// edge. It rebuilds the shape, the end angles, the outer face and the port locations, and
        /// normalizes faces at the end. listener, when given, is told about each merge before the
        /// data is rewritten.
        /// </summary>
        public void Remove180DegreeBends(StubEdgeLabelHandler listener)
        {
            LayoutGraph layoutGraph = GetGraph();
            PlanarizationInfo info = (PlanarizationInfo)GetPlanarInformation();

            foreach (Node bendNode in layoutGraph.Nodes)
            {
                if (!IsBend(bendNode))
                {
                    continue;
                }

                ICursor<Edge> c = bendNode.GetOutEdgeCursor(null);
                Edge firstEdge = c.Current;
                c.Next();
                Edge secondEdge = c.Current;
                // Only straight-through bends are merged; a bend where the line turns is kept.
                if (!GetFirstDirection(firstEdge).Opposite().IsSameAs(GetFirstDirection(secondEdge)))
                {
                    continue;
                }

                Edge reverseFirst = info.GetReverse(firstEdge);
                Edge reverseSecond = info.GetReverse(secondEdge);
                string text = GetShape(reverseFirst);
                string text2 = GetShape(secondEdge);
                // The second edge's first segment repeats the last segment of reverseFirst, so it
                // is dropped. Shapes "ab" and "bc" join to "abc".
                text += text2.Substring(1, text2.Length - 1);
                // Angles at the two far ends are saved before RemoveCrossing replaces the edges.
                double num = GetAngle(reverseFirst);
                double num2 = GetAngle(reverseSecond);
                // Records whether either side of the bend lay on the outer face, since the faces
                // change once the node is removed.
                bool flag = planarInfo.GetFace(firstEdge) == planarInfo.GetOuterFace();
                bool flag2 = planarInfo.GetFace(reverseFirst) == planarInfo.GetOuterFace();
                Edge mergedEdge = info.RemoveCrossing(bendNode);
                Edge reverseMerged = info.GetReverse(mergedEdge);
                if (listener != null)
                {
                    listener.g2hf(bendNode, mergedEdge, reverseMerged, firstEdge, secondEdge);
                }
                // RemoveCrossing may return the merged pair in either orientation, so the data is written to
                // whichever half runs from the first edge's far end to the second edge's far end.
                // Any other outcome throws.
                if (mergedEdge.Source == reverseFirst.Source && mergedEdge.Target == secondEdge.Target)
                {
                    SetShape(mergedEdge, text);
                    UpdateReverseShape(mergedEdge);
                    SetAngleRounded(mergedEdge, num);
                    SetAngleRounded(reverseMerged, num2);
                    if (flag2)
                    {
                        info.SetOuterFace(planarInfo.GetFace(mergedEdge));
                    }
                    if (flag)
                    {
                        info.SetOuterFace(planarInfo.GetFace(reverseMerged));
                    }
                    // The merged edge takes the far-end ports of the old pieces and the reverse
                    // takes them swapped. The stored bends are cleared on both.
                    PointD sourcePortLocation = reverseFirst.SourcePortLocation;
                    PointD targetPortLocation = secondEdge.TargetPortLocation;
                    mergedEdge.SourcePortLocation = sourcePortLocation;
                    mergedEdge.TargetPortLocation = targetPortLocation;
                    mergedEdge.ClearBends();
                    reverseMerged.SourcePortLocation = targetPortLocation;
                    reverseMerged.TargetPortLocation = sourcePortLocation;
                    reverseMerged.ClearBends();
                }
                else
                {
                    if (mergedEdge.Source != reverseSecond.Source || mergedEdge.Target != firstEdge.Target)
                    {
                        throw new Exception("Error in remove 180 degree bends");
                    }

                    SetShape(reverseMerged, text);
                    UpdateReverseShape(reverseMerged);
                    SetAngleRounded(mergedEdge, num2);
                    SetAngleRounded(reverseMerged, num);
                    if (flag)
                    {
                        info.SetOuterFace(planarInfo.GetFace(mergedEdge));
                    }
                    if (flag2)
                    {
                        info.SetOuterFace(planarInfo.GetFace(reverseMerged));
                    }
                    PointD sourcePortLocation2 = reverseSecond.SourcePortLocation;
                    PointD targetPortLocation2 = firstEdge.TargetPortLocation;
                    mergedEdge.SourcePortLocation = sourcePortLocation2;
                    mergedEdge.TargetPortLocation = targetPortLocation2;
                    mergedEdge.ClearBends();
                    reverseMerged.SourcePortLocation = targetPortLocation2;
                    reverseMerged.TargetPortLocation = sourcePortLocation2;
                    reverseMerged.ClearBends();
                }
            }
            info.NormalizeFaces();
        }

        /// <summary>
        /// Removes every bend node, merging its two edges into one. The bend node's centre is kept
        /// as a geometric bend between the old pieces' bends. Only ports and bends are written
        /// here; shapes and angles of the merged edges are not set.
        /// </summary>
        public void RemoveBendNodes()
        {
            LayoutGraph layoutGraph = GetGraph();
            PlanarizationInfo info = (PlanarizationInfo)GetPlanarInformation();

            foreach (Node bendNode in layoutGraph.Nodes)
            {
                if (!IsBend(bendNode))
                {
                    continue;
                }

                ICursor<Edge> c = bendNode.GetOutEdgeCursor(null);
                Edge firstEdge = c.Current;
                c.Next();
                Edge secondEdge = c.Current;
                Edge reverseFirst = info.GetReverse(firstEdge);
                Edge reverseSecond = info.GetReverse(secondEdge);
                PointD sourcePortLocation = reverseFirst.SourcePortLocation;
                PointD targetPortLocation = secondEdge.TargetPortLocation;
                // Read before RemoveCrossing removes the node.
                PointD center = bendNode.Layout.Center;
                Edge mergedEdge = info.RemoveCrossing(bendNode);
                Edge reverseMerged = info.GetReverse(mergedEdge);
                // The same two orientations as in Remove180DegreeBends are accepted; the edge
                // running from the first far end to the second far end receives the combined
                // geometry.
                if (mergedEdge.Source == reverseFirst.Source && mergedEdge.Target == secondEdge.Target)
                {
                    mergedEdge.SourcePortLocation = sourcePortLocation;
                    mergedEdge.TargetPortLocation = targetPortLocation;
                    CombineBends(mergedEdge, reverseFirst, secondEdge, center);
                    CopyReversed(reverseMerged, mergedEdge);
                }
                else
                {
                    if (mergedEdge.Source != reverseSecond.Source || mergedEdge.Target != firstEdge.Target)
                    {
                        throw new Exception("Error in remove bend");
                    }

                    reverseMerged.SourcePortLocation = sourcePortLocation;
                    reverseMerged.TargetPortLocation = targetPortLocation;
                    CombineBends(reverseMerged, reverseFirst, secondEdge, center);
                    CopyReversed(mergedEdge, reverseMerged);
                }
            }
            info.NormalizeFaces();
        }

        /// <summary>
        /// Gives target the swapped ports of source and its bends in reverse order, so bends p1, p2
        /// become p2, p1.
        /// </summary>
        private static void CopyReversed(Edge target, Edge source)
        {
            target.SourcePortLocation = source.TargetPortLocation;
            target.TargetPortLocation = source.SourcePortLocation;
            target.ClearBends();
            foreach (Bend current in System.Linq.Enumerable.Reverse((System.Collections.Generic.IEnumerable<Bend>)source.Bends))
            {
                target.AddBend(current.X, current.Y, null, RelativePosition.After);
            }
        }

        /// <summary>
        /// Orders the bends as first's bends, then the centre, then second's bends. One bend plus
        /// two bends therefore yields four.
        /// </summary>
        private static void CombineBends(Edge target, Edge first, Edge second, PointD center)
        {
            target.ClearBends();
            foreach (Bend current in first.Bends)
            {
                target.AddBend(current.X, current.Y, null, RelativePosition.After);
            }
            target.AddBend(center.X, center.Y, null, RelativePosition.After);
            foreach (Bend current in second.Bends)
            {
                target.AddBend(current.X, current.Y, null, RelativePosition.After);
            }
        }

        /// <summary>
        /// Throws on the first broken rule. Every shape must be non-empty and every angle must lie
        /// between 0 and 4. Out-edge angles at each node must total 4, with isolated nodes passing.
        /// Each angle must match the turn between consecutive first directions, and the outer face
        /// must be set and present among the faces. Finally, at nodes of degree three or more,
        /// edges sharing a side must bend in a consistent order.
        /// </summary>
        public void ValidateShapes()
        {
            foreach (Edge edge in GetGraph().Edges)
            {
                if (GetShape(edge) == null)
                {
                    throw new Exception("Null shape !");
                }
                if (GetShape(edge).Length == 0)
                {
                    throw new Exception("Empty shape !");
                }
                if (GetAngle(edge) < 0 || GetAngle(edge) > 4)
                {
                    throw new Exception("Angle out of bounds !");
                }
            }
            foreach (Edge edge in GetGraph().Edges)
            {
                string shape = GetShape(edge);
                if (!ReverseShape(shape).Equals(ReverseShape(shape)))
                {
                    throw new Exception("Shapes are not compatible for " + edge + " !");
                }
            }
            foreach (Node node in GetGraph().Nodes)
            {
                // An isolated node starts at 4 so it passes the sum check.
                int num = 0;
                if (node.OutDegree == 0)
                {
                    num = 4;
                }
                foreach (Edge edge in node.OutEdges)
                {
                    num += GetAngle(edge);
                }
                if (num != 4)
                {
                    throw new Exception("Node [" + node + "] has anglesum != 4 (" + num + ") !");
                }
            }
            foreach (Node node2 in GetGraph().Nodes)
            {
                foreach (Edge edge in node2.OutEdges)
                {
                    Edge edge2 = planarInfo.GetCyclicNextOutEdge(edge);
                    int num2 = GetFirstDirectionIndex(edge);
                    int num3 = GetFirstDirectionIndex(edge2);
                    int num4 = GetAngle(edge2);
                    // The % operator keeps the sign in C#, so a negative difference is shifted up.
                    // Going from index 3 to 1 gives -2, then 2. Comparing against angle % 4 lets a
                    // lone out-edge, whose next edge is itself, match 0 with its angle of 4.
                    int num5 = (num3 - num2) % 4;
                    if (num5 < 0)
                    {
                        num5 += 4;
                    }
                    if (num5 != num4 % 4)
                    {
                        throw new Exception("Angle <-> shape inconsistency ( " + edge + "[" + GetShape(edge) +
                                            "],  " + edge2 +
                                            "[" + GetShape(edge2) + "], angle field " + num4 + ", shape: " + num5 +
                                            " ) !");
                    }
                }
            }
            if (GetOuterFace() == null)
            {
                throw new Exception("No outer face defined !");
            }
            Face outerFace = GetOuterFace();
            bool flag = false;
            foreach (Face face in Faces())
            {
                if (outerFace == face)
                {
                    flag = true;
                }
            }
            if (!flag)
            {
                throw new Exception("Non existing face set to outer face : " + outerFace);
            }
            foreach (Node node3 in GetGraph().Nodes)
            {
                if (node3.OutDegree < 3)
                {
                    continue;
                }

                // edge3 is the first out-edge, edge4 becomes the first edge where the side
                // changes, and the walk starts at the second edge. The loop runs until it returns
                // to edge4, or to edge3 when no change is ever seen. Edges before the first change
                // are checked on the wrap-around pass.
                ICursor<Edge> iCursor = node3.GetOutEdgeCursor(null);
                Edge edge3 = iCursor.Current;
                Edge edge4 = null;
                iCursor.CyclicNext();
                Edge edge5 = iCursor.Current;
                // Starting from the edge's own direction means the first edge visited does not
                // count as a side change.
                int num6 = GetFirstDirectionIndex(edge5);
                ISet<string> set = null;

                while (edge5 != edge4 && (edge5 != edge3 || edge4 != null))
                {
                    bool flag2 = false;
                    int num7 = GetFirstDirectionIndex(edge5);

                    // Each new side starts with a fresh set of three allowed characters, so the
                    // first edge on a side may use any of them.
                    if (num7 != num6)
                    {
                        set = GetAllowedDirections(num7);
                        if (edge4 == null)
                        {
                            edge4 = edge5;
                        }
                        flag2 = true;
                    }
                    else if (set != null)
                    {
                        flag2 = true;
                    }
                    if (flag2)
                    {
                        string text = GetShape(edge5);
                        // A one-segment edge ending at a bend is judged by the first segment of
                        // the bend's other out-edge, the one not leading back to this node.
                        if (text.Length == 1 && GetFirstDirection(edge5).ToString().Equals(text) && IsBend(edge5.Target))
                        {
                            foreach (Edge edge6 in edge5.Target.OutEdges)
                            {
                                if (edge6.Target != node3)
                                {
                                    text = GetShape(edge6).Substring(0, 1);
                                    break;
                                }
                            }
                        }
                        // The character checked is the segment after the first one, or the only
                        // segment when there is one.
                        string item = (text.Length == 1) ? text : text.Substring(1, 1);
                        if (!set.Contains(item))
                        {
                            throw new InvalidOperationException("Inconsistent shape: can not draw this shape(node: " + node3 + ") - (edge: " + edge5 + ")");
                        }
                        // Each accepted character removes those that may no longer follow on the
                        // same side. On side 0 the sequence "<", "^", ">" passes, but ">" followed
                        // by "^" throws.
                        if (num7 == 0)
                        {
                            if (">".Equals(item))
                            {
                                set.Remove("<");
                                set.Remove("^");
                            }
                            else if ("^".Equals(item))
                            {
                                set.Remove("<");
                            }
                        }
                        else if (num7 == 1)
                        {
                            if ("_".Equals(item))
                            {
                                set.Remove(">");
                                set.Remove("^");
                            }
                            else if (">".Equals(item))
                            {
                                set.Remove("^");
                            }
                        }
                        else if (num7 == 2)
                        {
                            if ("<".Equals(item))
                            {
                                set.Remove(">");
                                set.Remove("_");
                            }
                            else if ("_".Equals(item))
                            {
                                set.Remove(">");
                            }
                        }
                        else if (num7 == 3)
                        {
                            if ("^".Equals(item))
                            {
                                set.Remove("_");
                                set.Remove("<");
                            }
                            else if ("<".Equals(item))
                            {
                                set.Remove("_");
                            }
                        }
                    }
                    iCursor.CyclicNext();
                    edge5 = iCursor.Current;
                    num6 = num7;
                }
            }
        }

        /// <summary>
        /// Returns a fresh set holding three of the four direction characters for side indices 0 to
        /// 3, and throws for any other index.
        /// </summary>
        private static ISet<string> GetAllowedDirections(int side)
        {
            HashSet<string> hashSet = new HashSet<string>();
            if (side == 0)
            {
                hashSet.Add("^");
                hashSet.Add("<");
                hashSet.Add(">");
            }
            else if (side == 1)
            {
                hashSet.Add("^");
                hashSet.Add(">");
                hashSet.Add("_");
            }
            else if (side == 2)
            {
                hashSet.Add("_");
                hashSet.Add("<");
                hashSet.Add(">");
            }
            else
            {
                if (side != 3)
                {
                    throw new InvalidOperationException("Unknown side");
                }
                hashSet.Add("^");
                hashSet.Add("_");
                hashSet.Add("<");
            }
            return hashSet;
        }

        /// <summary>
        /// Requires every edge to have a one-segment shape.
        /// </summary>
        public void CheckSimpleShapes()
        {
            foreach (Edge edge in GetGraph().Edges)
            {
                if (GetShape(edge) == null)
                {
                    throw new Exception("Null shape !");
                }
                if (GetShape(edge).Length != 1)
                {
                    throw new Exception("non-simple shape !");
                }
            }
        }
        /// <summary>
        /// Interior faces must total 2n-4 over their n edge angles, and the outer face 2n+4. A
        /// square with corner angles of 1 inside gives 4 = 2*4-4, and its outside, with angles of
        /// 3, gives 12 = 2*4+4.
        /// </summary>
        public void CheckFaceAngles()
        {
            CheckSimpleShapes();
            foreach (Face face in Faces())
            {
                int num = 0;
                int num2 = 0;
                foreach (Edge edge in face.GetEdges())
                {
                    num += GetAngle(edge);
                    num2++;
                }
                if (GetOuterFace() != face && num != 2 * num2 - 4)
                {
                    throw new Exception("Inner Face ( " + face + " ) has wrong angle sum (" + num + " != " +
                                        (2 * num2 - 4) + " ) !");
                }
                if (GetOuterFace() == face && num != 2 * num2 + 4)
                {
                    throw new Exception("Outer Face ( " + face + " ) has wrong angle sum (" + num + " != " +
                                        (2 * num2 + 4) + " ) !");
                }
            }
        }

        public void CheckPlanarity()
        {
            if (!IsPlanar())
            {
                throw new Exception("Graph is not planar !");
            }
        }

        /// <summary>
        /// Looks at the edge's target node and reads the angle of the out-edge that follows the
        /// reverse edge there. 1 means convex, 3 means not convex, and any other value throws.
        /// </summary>
        protected bool IsConvexBend(Edge edge)
        {
            Edge next = planarInfo.GetCyclicNextOutEdge(planarInfo.GetReverse(edge));
            int num = GetAngle(next);
            if (num == 1)
            {
                return true;
            }
            if (num == 3)
            {
                return false;
            }
            throw new Exception("Undefined Angle: " + num);
        }

        /// <summary>
        /// True when the edge leaves an original node at angle 0 together with its cyclic
        /// predecessor. Both targets must be bends, the predecessor's bend convex and this one's
        /// not.
        /// </summary>
        protected bool IsKandinskyCandidate(Edge edge)
        {
            Edge previous = planarInfo.GetCyclicPreviousOutEdge(edge);
            if (!IsOriginal(edge.Source))
            {
                return false;
            }
            if (!IsBend(edge.Target) || !IsBend(previous.Target))
            {
                return false;
            }
            int num = GetAngle(edge);
            return num == 0 && IsConvexBend(previous) && !IsConvexBend(edge);
        }

        /// <summary>
        /// Returns flags indexed by Edge.Index, so indices must stay below the edge count. The
        /// first pass marks out-edges from original nodes to bends by looking at zero angles with
        /// their neighbours. The second pass walks each face and settles candidates from their
        /// neighbours' marks.
        /// </summary>
        public bool[] ComputeKandinskyEdges()
        {
            bool[] array = new bool[GetGraph().Edges.Count];
            foreach (Node node in GetGraph().Nodes)
            {
                if (!IsOriginal(node))
                {
                    continue;
                }

                foreach (Edge edge in node.OutEdges)
                {
                    if (!IsBend(edge.Target))
                    {
                        continue;
                    }

                    Edge edge2 = planarInfo.GetCyclicNextOutEdge(edge);
                    Edge edge3 = planarInfo.GetCyclicPreviousOutEdge(edge);
                    // A zero angle to the next edge marks this edge when the next edge does not
                    // end at a bend, or when both bends are convex.
                    if (GetAngle(edge2) == 0)
                    {
                        if (!IsBend(edge2.Target))
                        {
                            array[edge.Index] = true;
                        }
                        else if (IsConvexBend(edge2) && IsConvexBend(edge))
                        {
                            array[edge.Index] = true;
                        }
                    }
                    // A zero angle to the previous edge marks this edge when the previous one does
                    // not end at a bend, or when neither bend is convex.
                    if (GetAngle(edge) == 0)
                    {
                        if (!IsBend(edge3.Target))
                        {
                            array[edge.Index] = true;
                        }
                        else if (!IsConvexBend(edge3) && !IsConvexBend(edge))
                        {
                            array[edge.Index] = true;
                        }
                    }
                }
            }
            foreach (Face face in planarInfo.GetFaces())
            {
                Edge edge4 = null;
                ICursor<Edge> iCursor = face.GetEdges().GetCursor();
                // Finds the first face edge that breaks the candidate pattern. It is either an
                // edge from an original node that is not a candidate, or an edge between two
                // non-original nodes. The second walk starts after it and stops on it.
                while (iCursor.Ok)
                {
                    edge4 = iCursor.Current;
                    if (IsOriginal(edge4.Source))
                    {
                        if (!IsKandinskyCandidate(edge4))
                        {
                            break;
                        }
                    }
                    else if (!IsOriginal(edge4.Target))
                    {
                        break;
                    }
                    iCursor.Next();
                }
                if (iCursor.Ok)
                {
                    iCursor.CyclicNext();
                }
                else
                {
                    iCursor.ToFirst();
                }
                while (iCursor.Current != edge4)
                {
                    Edge edge5 = iCursor.Current;
                    Edge edge6 = planarInfo.GetCyclicPreviousOutEdge(edge5);
                    if (IsKandinskyCandidate(edge5))
                    {
                        // edge7 is reached from edge6's target by taking the out-edge after
                        // edge6's reverse and reversing it. Its mark decides whether this
                        // candidate or edge6 gets marked.
                        Edge edge7 = planarInfo.GetReverse(planarInfo.GetCyclicNextOutEdge(planarInfo.GetReverse(edge6)));
                        if (array[edge7.Index])
                        {
                            array[edge5.Index] = true;
                        }
                        else
                        {
                            array[edge6.Index] = true;
                        }
                    }
                    iCursor.CyclicNext();
                }
            }
            return array;
        }

        /// <summary>
        /// Each side of a node may hold at most one edge not marked as Kandinsky, and each bend may
        /// be assigned at most one zero-degree angle. A node with no positive angle, such as an
        /// isolated node, has no sides to check and is skipped.
        /// </summary>
        public void CheckKandinskyProperty()
        {
            bool[] array = ComputeKandinskyEdges();
            List<Edge>[] array2 = new List<Edge>[4];

            for (int i = 0; i < 4; i++)
            {
                array2[i] = new List<Edge>();
            }

            foreach (Node node in GetGraph().Nodes)
            {
                for (int j = 0; j < 4; j++)
                {
                    array2[j].Clear();
                }
                Edge edge = null;
                // The cyclic walk starts at the first out-edge with a positive angle and visits
                // each out-edge once, ending on that edge.
                foreach (Edge outEdge in node.OutEdges)
                {
                    if (GetAngle(outEdge) <= 0)
                    {
                        continue;
                    }
                    edge = outEdge;
                    break;
                }
                if (edge == null)
                {
                    continue;
                }
                Edge edge2 = edge;
                do
                {
                    edge2 = planarInfo.GetCyclicNextOutEdge(edge2);
                    // Edges are grouped into four lists by the value M2qc returns for their first
                    // direction.
                    array2[GetFirstDirection(edge2).M2qc()].Add(edge2);
                }
                while (edge2 != edge);
                for (int j = 0; j < 4; j++)
                {
                    int num = 0;
                    for (int k = 0; k < array2[j].Count; k++)
                    {
                        Edge edge3 = array2[j][k];
                        if (!array[edge3.Index])
                        {
                            if (num > 0)
                            {
                                throw new Exception("More than one non Kandinsky edge !");
                            }
                            num++;
                        }
                    }
                }
            }
            foreach (Node node in GetGraph().Nodes)
            {
                if (!IsBend(node))
                {
                    continue;
                }

                int num2 = 0;
                // A bend whose in-edges carry more than one flag breaks the rule and throws.
                foreach (Edge inEdge in node.InEdges)
                {
                    if (array[inEdge.Index])
                    {
                        num2++;
                    }
                }
                if (num2 > 1)
                {
                    throw new Exception("Bend: " + node + " is assigned to two zero-degree angles !");
                }
            }
        }

        /// <summary>
        /// Releases the edge map and, when it was created, the node map. The embedding is released
        /// only if this object built it.
        /// </summary>
        public void Dispose()
        {
            GetGraph().DisposeDataMap(edgeDataMap);
            if (extendedPlanarInfo == null)
            {
                GetGraph().DisposeDataMap(nodeDataMap);
            }
            if (ownsPlanarInfo)
            {
                planarInfo.Dispose();
            }
        }

        /// <summary>
        /// Sums the segments minus one over all edges, then halves the total because each edge and
        /// its reverse are both counted. A two-segment edge and its reverse give (1+1)/2 = 1. Every
        /// shape must be non-null.
        /// </summary>
        public int CountBends()
        {
            int num = 0;
            foreach (Edge edge in GetGraph().Edges)
            {
                num += GetShape(edge).Length - 1;
            }
            return num / 2;
        }

        /// <summary>
        /// Writes one line per out-edge, grouped by node, with the edge and its shape.
        /// </summary>
        public string ShapesToString()
        {
            System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
            foreach (Node node in GetGraph().Nodes)
            {
                foreach (Edge edge in node.OutEdges)
                {
                    stringBuilder.Append(edge + ": " + GetShape(edge) + "\n");
                }
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Writes one line per edge with its current angle.
        /// </summary>
        public string AnglesToString()
        {
            System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
            foreach (Edge edge in GetGraph().Edges)
            {
                stringBuilder.Append(edge + ": " + GetAngle(edge) + "\n");
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Creates node data on first use; only valid when no PlanarizationInfo holds node types.
        /// </summary>
        protected NodeData GetNodeData(Node node)
        {
            NodeData data = nodeDataMap[node];
            if (data == null)
            {
                data = CreateNodeData();
                nodeDataMap[node] = data;
            }
            return data;
        }

        protected NodeData CreateNodeData()
        {
            return new NodeData();
        }

        /// <summary>
        /// Creates edge data on first access, so any edge reads angle 0 and a null shape until they
        /// are set.
        /// </summary>
        protected EdgeData GetEdgeData(Edge edge)
        {
            EdgeData data = edgeDataMap[edge];
            if (data == null)
            {
                data = CreateEdgeData();
                edgeDataMap[edge] = data;
            }
            return data;
        }

        /// <summary>
        /// Overridable, so a derived representation can store its own EdgeData subclass.
        /// </summary>
        protected virtual EdgeData CreateEdgeData()
        {
            return new EdgeData(this);
        }

        /// <summary>
        /// The tolerance SetAngleRounded adds before flooring.
        /// </summary>
        private static readonly double Epsilon = 0.001;

        /// <summary>
        /// Holds a node's kind code, which is 0, read as original, until set.
        /// </summary>
        public sealed class NodeData
        {
            private int nodeType;

            internal int GetNodeType()
            {
                return nodeType;
            }

            internal void SetNodeType(int type)
            {
                nodeType = type;
            }
        }

        /// <summary>
        /// Per-edge storage; angle starts at 0, shape at null, ordinal at int.MinValue and weight
        /// at 1.0.
        /// </summary>
        public class EdgeData : PlanarizationInfo.P5f7
        {
            internal int FirstValue;

            internal int SecondValue;

            internal int ThirdValue;

            internal int FourthValue;

            private int angle;

            private string shape;

            private readonly OrthogonalRepresentation owner;

            /// <summary>
            /// int.MinValue is the value HasOrdinal treats as unset.
            /// </summary>
            private int ordinal = int.MinValue;

            private double weight = 1.0;


            public int GetAngle()
            {
                return angle;
            }

            public void SetAngle(int value)
            {
                angle = value;
            }

            public string GetShape()
            {
                return shape;
            }

            public void SetShape(string value)
            {
                shape = value;
            }

            public int GetOrdinal()
            {
                return ordinal;
            }

            public void SetOrdinal(int value)
            {
                ordinal = value;
            }

            public double GetWeight()
            {
                return weight;
            }

            public void SetWeight(double value)
            {
                weight = value;
            }

            internal EdgeData(OrthogonalRepresentation representation)
            {
                owner = representation;
            }
        }


        /// <summary>
        /// Stores the value in the third value slot, like SetThirdValue.
        /// </summary>
        public void g2ff(Edge edge, int value) => SetThirdValue(edge, value);

        /// <summary>
        /// Stores the value in the second value slot, like SetSecondValue.
        /// </summary>
        public void P2f6(Edge edge, int value) => SetSecondValue(edge, value);

        /// <summary>Whether the edge belongs to the drawing rather than being inserted temporarily.</summary>
        public bool i2fk(Edge edge) => !IsInsertedEdge(edge);
    }
}
