/*
 * Models an auxiliary graph over a layout graph and supplies an immutable arbitrary-precision
 * integer. Each AuxNode keeps its incident AuxEdges in an AuxEdgeList, and most node operations
 * work only on the first and last edge of that list. The list is a doubly linked chain of
 * AuxEdgeListCells between two sentinel cells. A cell's two links have no fixed direction, so
 * walking the chain always needs the cell you came from, and a whole list reverses in constant
 * time by swapping its sentinels. An AuxEdge either carries original layout-graph edges or, with
 * none, counts as a shortcut. LargeInteger stores a sign plus little-endian 32-bit words read as
 * unsigned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using zaldaNia.Annotations;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3 {
    /// <summary>
    /// Binds an implementation to one layout graph: subclasses enumerate its nodes and each node's
    /// edges, and prepare their own state in Initialize.
    /// </summary>
    internal abstract class GraphAdapter {
        internal zaldaNia.Layout.Graph.LayoutGraph Graph;

        protected abstract void Initialize();

        internal abstract IForwardIterator<zaldaNia.Layout.Graph.Edge> GetEdges(zaldaNia.Layout.Graph.Node node);

        internal abstract IForwardIterator<zaldaNia.Layout.Graph.Node> GetNodes();

        /// <summary>
        /// Leaves Graph null until SetGraph is called.
        /// </summary>
        internal GraphAdapter() {
        }

        /// <summary>
        /// Initialize runs from inside this base constructor, so a subclass override runs before
        /// the subclass constructor body and cannot rely on fields that body assigns.
        /// </summary>
        internal GraphAdapter(zaldaNia.Layout.Graph.LayoutGraph graph) {
            SetGraph(graph);
        }

        /// <summary>
        /// Graph is assigned before Initialize so the override can read it; calling this again
        /// rebinds the adapter and runs Initialize again.
        /// </summary>
        internal void SetGraph(zaldaNia.Layout.Graph.LayoutGraph graph) {
            Graph = graph;
            Initialize();
        }
    }

    /// <summary>
    /// Node of the auxiliary graph whose incident edges sit in an ordered list; only the two ends
    /// are used for positional work, with side 0 meaning the first edge and any other side the
    /// last.
    /// </summary>
    internal abstract class AuxNode {
        internal AuxEdgeList Edges;

        internal abstract string GetName();

        internal abstract int GetIndex();

        internal abstract AuxNode GetReplacement();

        internal AuxNode() {
            Edges = new AuxEdgeList();
        }

        internal string EdgesToString() {
            return Edges.ToString();
        }

        internal AuxEdgeList GetEdgeList() {
            return Edges;
        }

        /// <summary>
        /// Returns the edge at the other end of this node's list; the list throws if the given edge
        /// is at neither end.
        /// </summary>
        internal AuxEdge GetOppositeEndEdge(AuxEdge edge) {
            return Edges.GetOppositeEnd(edge);
        }

        internal AuxEdge GetFirstEdge() {
            return Edges.GetFirst();
        }

        internal AuxEdge GetLastEdge() {
            return Edges.GetLast();
        }

        /// <summary>
        /// Side 0 selects the first edge; every other value selects the last.
        /// </summary>
        internal AuxEdge GetEndEdge(int side) {
            if (side != 0) {
                return Edges.GetLast();
            }
            return Edges.GetFirst();
        }

        /// <summary>
        /// Reports which end holds the edge (0 first, 1 last); when the ends are not distinct, as
        /// with a single edge, the caller's defaultSide is returned unchecked, and an edge at
        /// neither end throws.
        /// </summary>
        internal int GetSide(AuxEdge edge, int defaultSide) {
            if (!Edges.HasDistinctEnds()) {
                return defaultSide;
            }
            if ((object)Edges.GetFirst() == (object)edge) {
                return 0;
            }
            if ((object)Edges.GetLast() == (object)edge) {
                return 1;
            }
            string[] parts = new string[5];
            parts[0] = "Edge ";
            string text;
            if (edge == null) {
                text = null;
            } else {
                text = edge.ToString();
            }

            parts[1] = text;
            parts[2] = " not adjacent to the node";
            parts[3] = ToString();
            parts[4] = "!";
            throw new System.Exception(string.Concat(parts));
        }

        /// <summary>
        /// Unlinks and returns the first end edge that has original edges but is not yet embedded,
        /// checking the first end before the last, or returns null if neither qualifies.
        /// </summary>
        internal AuxEdge RemovePendingEndEdge() {
            if (Edges.GetFirst().IsPendingOriginal()) {
                // Unlink returns the detached cell itself, so its content can be read after the
                // cell leaves the list.
                return Edges.GetFirstCell().Unlink().GetContent();
            }
            if (Edges.GetLast().IsPendingOriginal()) {
                return Edges.GetLastCell().Unlink().GetContent();
            }
            return null;
        }

        internal bool HasDistinctEnds() {
            return Edges.HasDistinctEnds();
        }

        internal AuxEdgeListCell AppendEdge(AuxEdge edge) {
            return Edges.Append(edge);
        }

        internal AuxEdgeListCell PrependEdge(AuxEdge edge) {
            return Edges.Prepend(edge);
        }

        /// <summary>
        /// Removes the shortcut edge at the given end of this node and also detaches it from the
        /// other node's list; a side other than 0 or 1, or an end whose edge is not a shortcut,
        /// throws.
        /// </summary>
        internal void RemoveShortcut(int side) {
            AuxNode opposite = null;
            AuxEdge removed = null;
            if (side == 0 && Edges.GetFirst().IsShortcut()) {
                // The opposite node is found before the unlink so that the edge can still be
                // located in that node's list afterwards.
                opposite = Edges.GetFirst().GetOpposite(this);
                removed = Edges.GetFirstCell().Unlink().GetContent();
            } else {
                if (side != 1 || !Edges.GetLast().IsShortcut()) {
                    throw new System.Exception("Couldn't find any Shortcut-Edge!");
                }

                opposite = Edges.GetLast().GetOpposite(this);
                removed = Edges.GetLastCell().Unlink().GetContent();
            }

            // Only the opposite node's two ends are checked, matching the rule that positional
            // work happens at list ends.
            if ((object)opposite.GetFirstEdge() == (object)removed) {
                opposite.GetEdgeList().GetFirstCell().Unlink();
                return;
            }
            if ((object)opposite.GetLastEdge() == (object)removed) {
                opposite.GetEdgeList().GetLastCell().Unlink();
            }
        }

        /// <summary>
        /// Puts the new edge beside neighbor, which must be at an end: prepended when neighbor is
        /// first, appended when it is last, otherwise an exception is thrown.
        /// </summary>
        internal void InsertEdge(AuxEdge edge, AuxEdge neighbor, int side) {
            if ((object)Edges.GetFirst() == (object)neighbor) {
                // With non-distinct ends, such as the list [e], neighbor is both first and last,
                // so side chooses the end: side 0 gives [edge, e] and side 1 gives [e, edge].
                if (!HasDistinctEnds()) {
                    if (side == 0) {
                        PrependEdge(edge);
                    }
                    else {
                        AppendEdge(edge);
                    }
                }
                else {
                    PrependEdge(edge);
                }
            } else {
                if ((object)Edges.GetLast() != (object)neighbor) {
                    throw new System.Exception("Edge was not found!");
                }

                AppendEdge(edge);
            }
        }

        /// <summary>
        /// End cells are unlinked directly in constant time; an edge elsewhere is found by a linear
        /// cursor scan.
        /// </summary>
        internal void RemoveEdge(AuxEdge edge) {
            if ((object)Edges.GetFirst() == (object)edge) {
                Edges.GetFirstCell().Unlink();
            } else {
                if ((object)Edges.GetLast() != (object)edge) {
                    Edges.Remove(edge);
                    return;
                }

                Edges.GetLastCell().Unlink();
            }
        }

        /// <summary>
        /// Default for nodes that are never replaced; overriding types return true and supply
        /// GetReplacement, which AuxEdge follows for its source.
        /// </summary>
        internal virtual bool IsReplaced() {
            return false;
        }
    }

    /// <summary>
    /// Edge of the auxiliary graph whose source may be redirected to a replacement node; it keeps
    /// an orientation sign and an embedded flag.
    /// </summary>
    internal class AuxEdge {
        /// <summary>
        /// Null marks a shortcut edge, one built without any original edge; otherwise it holds at
        /// least the edge passed to the constructor.
        /// </summary>
        private readonly zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> originalEdges;
        private AuxNode source;
        private readonly AuxNode target;
        private bool embedded;
        /// <summary>
        /// Starts at 1 and only changes sign through Reverse, so it is always 1 or -1.
        /// </summary>
        private int orientation = 1;

        internal AuxEdge(AuxNode source, AuxNode target, zaldaNia.Layout.Graph.Edge edge) {
            originalEdges = null;
            originalEdges = new zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge>();
            originalEdges.Add(edge);
            this.source = source;
            this.target = target;
        }

        /// <summary>
        /// Leaves originalEdges null, which makes the edge a shortcut and its original edge count
        /// 0.
        /// </summary>
        internal AuxEdge(AuxNode source, AuxNode target) {
            originalEdges = null;
            this.source = source;
            this.target = target;
        }

        /// <summary>
        /// Produces forms such as "-u-&gt;v* (ne)": a leading minus for reversed orientation, a
        /// star for a shortcut, and "(ne)" while the edge is not embedded.
        /// </summary>
        public override string ToString() {
            string text = source.GetName() + "->" + target.GetName();
            if (orientation < 0) {
                text = "-" + text;
            }

            if (IsShortcut()) {
                text += "*";
            }

            if (!IsEmbedded()) {
                text += " (ne)";
            }

            return text;
        }

        internal zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> GetOriginalEdges() {
            return originalEdges;
        }

        internal virtual bool IsShortcut() {
            return originalEdges == null;
        }

        /// <summary>
        /// True for an edge that carries original edges and has not been marked embedded; shortcuts
        /// are never pending.
        /// </summary>
        internal virtual bool IsPendingOriginal() {
            return originalEdges != null && !embedded;
        }

        /// <summary>
        /// Returns the end that is not node, comparing by reference; an unrelated node throws with
        /// both descriptions in the message.
        /// </summary>
        internal AuxNode GetOpposite(AuxNode node) {
            // The source is updated to its replacement here and the result is stored back into the
            // field; the target is never redirected, and the replacement is followed one step per
            // call.
            if (source.IsReplaced()) {
                source = source.GetReplacement();
            }

            if ((object)source == (object)node) {
                return target;
            }
            if ((object)target == (object)node) {
                return source;
            }
            string[] parts = new string[5];
            parts[0] = "The edge ";
            parts[1] = ToString();
            parts[2] = " is not connected to the node ";
            string text;
            if (node == null) {
                text = null;
            } else {
                text = node.ToString();
            }

            parts[3] = text;
            parts[4] = "!";
            throw new System.Exception(string.Concat(parts));
        }

        /// <summary>
        /// Overwrites the source directly, without the replacement check that GetSource applies.
        /// </summary>
        internal void SetSource(AuxNode node) {
            source = node;
        }

        internal AuxNode GetSource() {
            if (source.IsReplaced()) {
                source = source.GetReplacement();
            }

            return source;
        }

        internal AuxNode GetTarget() {
            return target;
        }

        /// <summary>
        /// Flips only the orientation sign; source and target stay unchanged.
        /// </summary>
        internal void Reverse() {
            orientation *= -1;
        }

        internal int GetOrientation() {
            return orientation;
        }

        internal void AddOriginalEdge(zaldaNia.Layout.Graph.Edge edge) {
            originalEdges.Add(edge);
        }

        /// <summary>
        /// Shortcuts report 0 rather than reading the null list.
        /// </summary>
        internal int GetOriginalEdgeCount() {
            if (originalEdges == null) {
                return 0;
            }

            return originalEdges.Count;
        }

        internal zaldaNia.Layout.Graph.Edge GetFirstOriginalEdge() {
            return originalEdges.First;
        }

        internal void MarkEmbedded() {
            embedded = true;
        }

        internal bool IsEmbedded() {
            return embedded;
        }

        internal virtual int GetWeight() {
            return 1;
        }
    }

    /// <summary>
    /// Doubly linked list of edges bounded by a head and a tail sentinel whose contents are null;
    /// cells do not know which link points forward.
    /// </summary>
    internal class AuxEdgeList {
        private AuxEdgeListCell head;
        private AuxEdgeListCell tail;

        /// <summary>
        /// After setup, head.FirstLink is tail and head.SecondLink is null, and tail.SecondLink is
        /// head and tail.FirstLink is null; the null link marks each sentinel's outer side, so
        /// GetNext(null) on a sentinel steps into the list.
        /// </summary>
        internal AuxEdgeList() {
            head = new AuxEdgeListCell(null, null, null);
            tail = new AuxEdgeListCell(null, null, head);
            head.SetLink(0, tail);
        }

        /// <summary>
        /// Empty exactly when the first step inward from head reaches tail.
        /// </summary>
        internal bool IsEmpty() {
            return (object)head.GetNext(null) == (object)tail;
        }

        /// <summary>
        /// Restores the freshly constructed sentinel wiring, which empties the list without
        /// touching any cells that were in it.
        /// </summary>
        internal void Reset() {
            head.SetLink(0, tail);
            head.SetLink(1, null);
            tail.SetLink(1, head);
            tail.SetLink(0, null);
        }

        /// <summary>
        /// Reverses the list in constant time; because cell links are directionless, swapping which
        /// sentinel counts as head is enough.
        /// </summary>
        internal void SwapEnds() {
            AuxEdgeListCell oldHead = head;
            head = tail;
            tail = oldHead;
        }

        public AuxEdgeList.Cursor GetCursor() {
            return new AuxEdgeList.Cursor(this);
        }

        internal AuxEdgeListCell Append(AuxEdge edge) {
            AuxEdgeListCell cell = new AuxEdgeListCell(edge, null, null);
            AppendCell(cell);
            return cell;
        }

        /// <summary>
        /// The last real cell, or head when the list is empty, is found by stepping in from tail;
        /// inserting beyond the cell that precedes it places the new cell between it and tail. On
        /// an empty list the preceding cell is null, so the cell goes between head and tail.
        /// </summary>
        internal void AppendCell(AuxEdgeListCell cell) {
            AuxEdgeListCell beforeLast = tail.GetNext(null).GetNext(tail);
            tail.GetNext(null).InsertBeyond(beforeLast, cell);
        }

        internal AuxEdgeListCell Prepend(AuxEdge edge) {
            AuxEdgeListCell cell = new AuxEdgeListCell(edge, null, null);
            PrependCell(cell);
            return cell;
        }

        /// <summary>
        /// Head's outer link is null, so inserting beyond null puts the cell directly after head.
        /// </summary>
        internal void PrependCell(AuxEdgeListCell cell) {
            head.InsertBeyond(null, cell);
        }

        /// <summary>
        /// Splices every cell of list in its order after the current last cell, then leaves list
        /// empty.
        /// </summary>
        internal void AppendAll(AuxEdgeList list) {
            AuxEdgeListCell beforeLast = tail.GetNext(null).GetNext(tail);
            tail.GetNext(null).SpliceBeyond(beforeLast, list);
        }

        internal void PrependAll(AuxEdgeList list) {
            head.SpliceBeyond(null, list);
        }

        /// <summary>
        /// Reverses the donor list first so its cells are appended in backward order; the donor
        /// ends up empty.
        /// </summary>
        internal void AppendAllReversed(AuxEdgeList list) {
            list.SwapEnds();
            AppendAll(list);
        }

        internal void PrependAllReversed(AuxEdgeList list) {
            list.SwapEnds();
            PrependAll(list);
        }

        /// <summary>
        /// Advances until the cursor sits on the first cell holding edge by reference, then unlinks
        /// that cell through the cursor.
        /// </summary>
        internal void Remove(AuxEdge edge) {
            AuxEdgeList.Cursor cursor = GetCursor();
            do {
            }
            while (cursor.HasNext() && cursor.Next() != (object)edge);

            cursor.Remove();
        }

        internal AuxEdgeListCell GetFirstCell() {
            return head.GetNext(null);
        }

        internal AuxEdgeListCell GetLastCell() {
            return tail.GetNext(null);
        }

        internal AuxEdgeListCell GetHead() {
            return head;
        }

        internal AuxEdgeListCell GetTail() {
            return tail;
        }

        internal AuxEdge GetFirst() {
            return head.GetNext(null).GetContent();
        }

        internal AuxEdge GetLast() {
            return tail.GetNext(null).GetContent();
        }

        /// <summary>
        /// On a one-element list the second cell is the tail sentinel, so the result is null.
        /// </summary>
        internal AuxEdge GetSecond() {
            AuxEdgeListCell cell = head.GetNext(null);
            if (cell != null) {
                cell = cell.GetNext(head);
            }

            return cell.GetContent();
        }

        internal AuxEdgeListCell GetSecondCell() {
            AuxEdgeListCell cell = head.GetNext(null);
            if (cell != null) {
                cell = cell.GetNext(head);
            }

            return cell;
        }

        /// <summary>
        /// On a one-element list the cell found is the head sentinel, whose content is null.
        /// </summary>
        internal AuxEdge GetSecondToLast() {
            AuxEdgeListCell cell = tail.GetNext(null).GetNext(tail);
            if (cell != null) {
                return cell.GetContent();
            }

            return null;
        }

        internal AuxEdgeListCell GetSecondToLastCell() {
            AuxEdgeListCell cell = tail.GetNext(null).GetNext(tail);
            return cell;
        }

        /// <summary>
        /// Redirects the last real cell's link from tail to the given cell; SpliceBeyond uses this
        /// to attach a donor list's end to a new neighbour.
        /// </summary>
        internal void ReplaceLastLink(AuxEdgeListCell cell) {
            tail.GetNext(null).ReplaceLink(tail, cell);
        }

        internal void ReplaceFirstLink(AuxEdgeListCell cell) {
            head.GetNext(null).ReplaceLink(head, cell);
        }

        /// <summary>
        /// Compares contents at both ends by reference; an empty list, or an edge at neither end,
        /// throws.
        /// </summary>
        internal AuxEdge GetOppositeEnd(AuxEdge edge) {
            if (!IsEmpty()) {
                if ((object)head.GetNext(null).GetContent() == (object)edge) {
                    return tail.GetNext(null).GetContent();
                }
                if ((object)tail.GetNext(null).GetContent() == (object)edge) {
                    return head.GetNext(null).GetContent();
                }
                string[] parts = new string[5];
                parts[0] = "Element ";
                string text;
                if (edge == null) {
                    text = null;
                } else {
                    text = edge.ToString();
                }

                parts[1] = text;
                parts[2] = " is not at one of the ends of the list ";
                parts[3] = ToString();
                parts[4] = "!";
                throw new System.Exception(string.Concat(parts));
            }
            throw new System.Exception("Cannot search for the opposite element if list is empty!");
        }

        /// <summary>
        /// False for an empty list and for a list whose first and last content are the same edge,
        /// including any one-element list.
        /// </summary>
        internal bool HasDistinctEnds() {
            return !IsEmpty() && !((object)head.GetNext(null).GetContent() == (object)tail.GetNext(null).GetContent());
        }

        public override string ToString() {
            string text = "[";
            AuxEdgeList.Cursor cursor = GetCursor();
            while (cursor.HasNext()) {
                if (text != "[") {
                    text += ", ";
                }
                text = text + "(" + cursor.Next()?.ToString() + ")";
            }
            return text + "]";
        }

        /// <summary>
        /// Walks the list from head, keeping the previously visited cell because each step needs
        /// the cell it came from.
        /// </summary>
        internal sealed class Cursor {
            internal AuxEdgeListCell Previous;
            internal AuxEdgeListCell Current;
            private readonly AuxEdgeList list;

            public Cursor(AuxEdgeList list) {
                this.list = list;
                Previous = null;
                Current = this.list.head;
            }

            /// <summary>
            /// Stops when the next step would reach the tail sentinel, so sentinel contents are
            /// never returned.
            /// </summary>
            public bool HasNext() {
                return !((object)Current.GetNext(Previous) == (object)list.tail);
            }

            /// <summary>
            /// Shifts the pair one cell forward and returns the content of the new current cell.
            /// </summary>
            public object Next() {
                AuxEdgeListCell left = Current;
                Current = Current.GetNext(Previous);
                Previous = left;
                return Current.GetContent();
            }

            /// <summary>
            /// Moves the cursor back one cell before unlinking the cell it was on, so a later Next
            /// continues with the cell that followed the removed one.
            /// </summary>
            public void Remove() {
                AuxEdgeListCell left = Previous;
                Previous = Previous.GetNext(Current);
                Current = left;
                Current.GetNext(Previous).Unlink();
            }
        }
    }

    /// <summary>
    /// List cell with two interchangeable links; direction comes only from which neighbour a caller
    /// arrives from.
    /// </summary>
    internal sealed class AuxEdgeListCell {
        internal AuxEdgeListCell FirstLink;
        internal AuxEdgeListCell SecondLink;
        internal AuxEdge Content;

        internal AuxEdgeListCell(AuxEdge content, AuxEdgeListCell first, AuxEdgeListCell second) {
            Content = content;
            FirstLink = first;
            SecondLink = second;
        }

        internal AuxEdge GetContent() {
            return Content;
        }

        /// <summary>
        /// Returns the link that is not the given one, so walking from A through this cell
        /// continues to the far neighbour; a cell that is not a neighbour throws. A null argument
        /// matches a null link, which is how sentinels are entered.
        /// </summary>
        internal AuxEdgeListCell GetNext(AuxEdgeListCell from) {
            if ((object)from == (object)FirstLink) {
                return SecondLink;
            }
            if ((object)from == (object)SecondLink) {
                return FirstLink;
            }
            throw new System.Exception("Link not known!");
        }

        internal AuxEdgeListCell GetLink(int side) {
            if (side != 0) {
                return SecondLink;
            }
            return FirstLink;
        }

        internal void SetLink(int side, AuxEdgeListCell cell) {
            if (side == 0) {
                FirstLink = cell;
            } else {
                SecondLink = cell;
            }
        }

        /// <summary>
        /// Rewires whichever link currently points at oldCell, leaving the other link alone.
        /// </summary>
        internal void ReplaceLink(AuxEdgeListCell oldCell, AuxEdgeListCell newCell) {
            if ((object)oldCell == (object)FirstLink) {
                FirstLink = newCell;
                return;
            }
            if ((object)oldCell == (object)SecondLink) {
                SecondLink = newCell;
                return;
            }
            throw new System.Exception("Link not known!");
        }

        internal int GetSide(AuxEdgeListCell cell) {
            if ((object)cell == (object)FirstLink) {
                return 0;
            }
            if ((object)cell == (object)SecondLink) {
                return 1;
            }
            throw new System.Exception("Element not adjacent to this element!");
        }

        /// <summary>
        /// Joins the two neighbours to each other, clears both links and returns this cell so
        /// callers can read its content.
        /// </summary>
        internal AuxEdgeListCell Unlink() {
            if (FirstLink != null) {
                FirstLink.ReplaceLink(this, SecondLink);
            }
            if (SecondLink != null) {
                SecondLink.ReplaceLink(this, FirstLink);
            }
            FirstLink = null;
            SecondLink = null;
            return this;
        }

        /// <summary>
        /// Inserts cell on the side of this cell facing away from from; the new cell's links are
        /// set so it points back to this cell and on to the old outer neighbour.
        /// </summary>
        internal void InsertBeyond(AuxEdgeListCell from, AuxEdgeListCell cell) {
            if ((object)from == (object)FirstLink) {
                SecondLink.ReplaceLink(this, cell);
                cell.SetLink(1, SecondLink);
                SecondLink = cell;
                cell.SetLink(0, this);
                return;
            }
            if ((object)from == (object)SecondLink) {
                FirstLink.ReplaceLink(this, cell);
                cell.SetLink(0, FirstLink);
                FirstLink = cell;
                cell.SetLink(1, this);
                return;
            }
            throw new System.Exception("Link not known!");
        }

        /// <summary>
        /// Moves every cell of list, in order, to the side of this cell facing away from from;
        /// list's first cell becomes adjacent to this cell and its last cell to the old neighbour.
        /// An empty list changes nothing.
        /// </summary>
        internal void SpliceBeyond(AuxEdgeListCell from, AuxEdgeList list) {
            if (!list.IsEmpty()) {
                if ((object)from == (object)FirstLink) {
                    SecondLink.ReplaceLink(this, list.GetLastCell());
                    list.ReplaceLastLink(SecondLink);
                    SecondLink = list.GetFirstCell();
                    list.ReplaceFirstLink(this);
                }
                else {
                    if ((object)from != (object)SecondLink) {
                        throw new System.Exception("Link not known!");
                    }

                    FirstLink.ReplaceLink(this, list.GetLastCell());
                    list.ReplaceLastLink(FirstLink);
                    FirstLink = list.GetFirstCell();
                    list.ReplaceFirstLink(this);
                }

                // The donor's sentinels still point at cells that now belong to this list, so they
                // are reset to make the donor empty.
                list.Reset();
            }
        }

        /// <summary>
        /// Inserts cell between this cell and its neighbour on the given side; the cell's link on
        /// that same side points outward and its other link, side ^ 1, points back here, so both
        /// sides stay consistent.
        /// </summary>
        internal AuxEdgeListCell InsertAt(int side, AuxEdgeListCell cell) {
            AuxEdgeListCell neighbor = GetLink(side);
            cell.SetLink(side, neighbor);
            cell.SetLink(side ^ 1, this);
            neighbor.ReplaceLink(this, cell);
            SetLink(side, cell);
            return cell;
        }

        internal AuxEdgeListCell InsertContentAt(int side, AuxEdge content) {
            return InsertAt(side, new AuxEdgeListCell(content, null, null));
        }
    }

    internal class LargeInteger {
        /// <summary>
        /// Shared constants used as results by Add, Subtract, Multiply and Pow.
        /// </summary>
        [NotNull]
        internal static readonly LargeInteger Zero;

        [NotNull]
        internal static readonly LargeInteger One;

        /// <summary>
        /// Cache of powers of 2^32: index 0 and 1 are fixed, and RadixPower fills higher slots when
        /// first asked for them.
        /// </summary>
        [NotNull]
        private static readonly double[] RadixPowers;

        private readonly int signum;

        /// <summary>
        /// Little-endian 32-bit words read as unsigned; zero uses an empty array, and the word
        /// constructor drops zero words at the top.
        /// </summary>
        private readonly int[] magnitude;

        /// <summary>
        /// Zero and One are built through ValueOf, which does not read RadixPowers, so creating
        /// them before the array exists is fine.
        /// </summary>
        static LargeInteger() {
            Zero = ValueOf(0L);
            One = ValueOf(1L);
            RadixPowers = new double[20];
            RadixPowers[0] = 1d;
            RadixPowers[1] = System.Math.Pow(2d, 32d);
        }

        /// <summary>
        /// Fresh instance per call; the shared Zero and One constants are not returned.
        /// </summary>
        [NotNull]
        public static LargeInteger ValueOf(long value) {
            return new LargeInteger(value);
        }

        /// <summary>
        /// Stores the absolute value as one word, or two when the high half is non-zero; for
        /// example 2^32 + 5 gives [5, 1] and -3 gives sign -1 with [3].
        /// </summary>
        private LargeInteger(long value) {
            signum = SignOf(value);
            if (signum == 0) {
                magnitude = new int[0];
            } else {
                long absolute = value > 0L ? value : -value;
                int high = (int)(absolute >> 32);
                magnitude = high == 0 ? new int[1] {
                    (int)(absolute & uint.MaxValue)
                } : new int[2] {
                    (int)(absolute & uint.MaxValue),
                    high
                };
            }
        }

        /// <summary>
        /// Keeps words as given when the top word is non-zero or the array is empty; otherwise it
        /// copies only the words up to the highest non-zero one, or uses an empty array when all
        /// are zero.
        /// </summary>
        internal LargeInteger(int sign, [NotNull] int[] words) {
            signum = sign;
            if (words.Length == 0 || words[words.Length - 1] != 0) {
                magnitude = words;
                return;
            }
            int top = HighestNonZeroIndex(words);
            magnitude = top == words.Length - 1 ? words : Truncate(words, top);
        }

        /// <summary>
        /// Equal signs add magnitudes; different signs subtract the smaller magnitude from the
        /// larger, and equal magnitudes give Zero.
        /// </summary>
        [NotNull]
        public LargeInteger Add([NotNull] LargeInteger value) {
            if (signum == 0) {
                return value;
            }
            if (value.signum == 0) {
                return this;
            }
            // Both branches give sign equal to this value's sign. For 5 + (-7), sign is 1, |5| <
            // |-7|, so the result is -(7 - 5) = -2.
            if (signum != value.signum) {
                int sign;
                if (signum < 0) {
                    sign = signum;
                } else {
                    sign = -value.signum;
                }
                int comparison = CompareMagnitudes(this, value);
                if (comparison < 0) {
                    return new LargeInteger(-sign, SubtractMagnitudes(value.magnitude, magnitude));
                }
                return comparison > 0 ? new LargeInteger(sign, SubtractMagnitudes(magnitude, value.magnitude)) : Zero;
            }
            return new LargeInteger(signum, AddMagnitudes(magnitude, value.magnitude));
        }

        /// <summary>
        /// Different signs add magnitudes and keep this value's sign, so 3 - (-4) gives 7; equal
        /// signs subtract the smaller magnitude, flipping the sign when value's magnitude is
        /// larger.
        /// </summary>
        [NotNull]
        public LargeInteger Subtract([NotNull] LargeInteger value) {
            if (signum == 0) {
                return value.Negate();
            }
            if (value.signum == 0) {
                return this;
            }
            if (signum != value.signum) {
                return new LargeInteger(signum, AddMagnitudes(magnitude, value.magnitude));
            }
            int comparison = CompareMagnitudes(this, value);
            return comparison < 0 ? new LargeInteger(-signum, SubtractMagnitudes(value.magnitude, magnitude)) : comparison > 0 ? new LargeInteger(signum, SubtractMagnitudes(magnitude, value.magnitude)) : Zero;
        }

        /// <summary>
        /// Adds unsigned words with a 64-bit accumulator, the larger-length array first; a final
        /// carry adds one more word, so [0xFFFFFFFF] + [1] gives [0, 1].
        /// </summary>
        [NotNull]
        private static int[] AddMagnitudes([NotNull] int[] larger, [NotNull] int[] smaller) {
            if (larger.Length < smaller.Length) {
                int[] swap = smaller;
                smaller = larger;
                larger = swap;
            }
            int[] result = new int[larger.Length];
            long carry = 0L;
            for (int i = 0; i < smaller.Length; i++) {
                // Masking with uint.MaxValue reads each word as unsigned, so a negative int
                // contributes its value plus 2^32.
                uint addend = (uint)(smaller[i] & uint.MaxValue);
                long sum = (larger[i] & uint.MaxValue) + addend + carry;
                result[i] = (int)(sum & uint.MaxValue);
                carry = sum >> 32;
            }
            for (int i = smaller.Length; i < larger.Length; i++) {
                long sum = (uint)larger[i] + carry;
                result[i] = (int)(sum & uint.MaxValue);
                carry = sum >> 32;
            }
            if (carry != 0L) {
                int[] grown = new int[result.Length + 1];
                Array.Copy(result, 0, grown, 0, result.Length);
                grown[larger.Length] = (int)carry;
                result = grown;
            }
            return result;
        }

        /// <summary>
        /// Expects larger to be at least as large in value as smaller; the result may have zero top
        /// words, which the word constructor trims.
        /// </summary>
        [NotNull]
        private static int[] SubtractMagnitudes([NotNull] int[] larger, [NotNull] int[] smaller) {
            int[] result = new int[larger.Length];
            long borrow = 0L;
            for (int i = 0; i < smaller.Length; i++) {
                uint subtrahend = (uint)(smaller[i] & uint.MaxValue);
                long difference = (larger[i] & uint.MaxValue) - subtrahend - borrow;
                result[i] = (int)(difference & uint.MaxValue);
                // A negative 64-bit difference has all high bits set, so bit 32 is 1 exactly when
                // this step borrowed. For [0, 1] - [1]: 0 - 1 gives word 0xFFFFFFFF with borrow 1,
                // then 1 - 1 gives 0, and trimming leaves [0xFFFFFFFF].
                borrow = difference >> 32 & 1;
            }
            for (int i = smaller.Length; i < larger.Length; i++) {
                long difference = (uint)larger[i] - borrow;
                result[i] = (int)(difference & uint.MaxValue);
                borrow = difference >> 32 & 1;
            }
            if (borrow != 0L) {
                result[larger.Length] = (int)borrow;
            }
            return result;
        }

        /// <summary>
        /// Schoolbook multiplication in 16-bit digits so each partial product fits in 32 bits; this
        /// value is split into half-words, and each word of value is fed in as two 16-bit factors.
        /// </summary>
        [NotNull]
        public LargeInteger Multiply([NotNull] LargeInteger value) {
            if (signum == 0 || value.signum == 0) {
                return Zero;
            }
            int[] factors = value.magnitude;
            int[] halves = SplitToHalfWords(magnitude);
            // Room for every half-word of this value plus two half-words per word of value, enough
            // for the full product and the final carry slot.
            int[] product = new int[halves.Length + 2 * factors.Length];
            for (int i = 0; i < factors.Length; i++) {
                // The low half of word i sits at half-word position 2i and the high half at 2i +
                // 1.
                MultiplyAccumulate(factors[i] & 65535, 2 * i, halves, product);
                MultiplyAccumulate((int)(((uint)factors[i] & 0xFFFF0000u) >> 16), 2 * i + 1, halves, product);
            }
            return new LargeInteger(signum * value.signum, JoinHalfWords(product));
        }

        /// <summary>
        /// Splits each word into low and high 16-bit parts, low part first, keeping little-endian
        /// order.
        /// </summary>
        [NotNull]
        private static int[] SplitToHalfWords([NotNull] int[] u) {
            int[] halves = new int[u.Length * 2];
            for (int i = 0; i < u.Length; i++) {
                halves[i * 2] = u[i] & 65535;
                halves[i * 2 + 1] = (int)(((uint)u[i] & 0xFFFF0000u) >> 16);
            }
            return halves;
        }

        /// <summary>
        /// Rebuilds 32-bit words from pairs of 16-bit digits after dropping zero digits at the top;
        /// an odd count leaves a final word holding a single digit. For 3 used digits, words[0] =
        /// w[1] &lt;&lt; 16 + w[0] and words[1] = w[2].
        /// </summary>
        [NotNull]
        private static int[] JoinHalfWords([NotNull] int[] w) {
            int used = UsedLength(w);
            bool even = used % 2 == 0;
            int[] words = new int[(used + 1) / 2];
            int fullWords = even ? words.Length : words.Length - 1;
            for (int i = 0; i < fullWords; i++) {
                int index = i * 2;
                words[i] = (w[index + 1] << 16) + w[index];
            }
            if (!even) {
                words[words.Length - 1] = w[used - 1];
            }
            return words;
        }

        /// <summary>
        /// Adds factor times the 16-bit digits of u into w starting at offset, keeping w in 16-bit
        /// digits.
        /// </summary>
        internal static void MultiplyAccumulate(int factor, int offset, [NotNull] int[] u, [NotNull] int[] w) {
            int carry = 0;
            for (int i = 0; i < u.Length; i++) {
                // At most 65535 * 65535 + 65535 + 65535 = 2^32 - 1, so the sum may wrap the int
                // sign but keeps all 32 bits, and the unsigned shift below gets the correct carry.
                int sum = u[i] * factor + w[offset + i] + carry;
                w[offset + i] = sum & 65535;
                carry = (int)((uint)sum >> 16);
            }
            // Plain assignment is enough: passes with smaller offsets reach at most one position
            // lower, so this slot has not been written yet.
            w[offset + u.Length] = carry;
        }

        /// <summary>
        /// Shares the magnitude array; negating Zero gives another zero.
        /// </summary>
        [NotNull]
        public LargeInteger Negate() {
            return new LargeInteger(-signum, magnitude);
        }

        [NotNull]
        public LargeInteger Square() {
            return Multiply(this);
        }

        /// <summary>
        /// Square-and-multiply over the exponent bits, low bit first. For exponent 6 (binary 110):
        /// the first bit squares p to p², the second multiplies result by p² and squares to p⁴, the
        /// third multiplies by p⁴, giving p⁶.
        /// </summary>
        [NotNull]
        public LargeInteger Pow(int exponent) {
            if (exponent < 0) {
                throw new ArithmeticException("Negative exponent");
            }
            if (exponent == 0) {
                return One;
            }
            if (exponent == 1) {
                return this;
            }
            LargeInteger power = this;
            LargeInteger result = One;
            for (int rest = exponent; rest != 0; rest >>= 1) {
                if ((rest & 1) != 0) {
                    result = result.Multiply(power);
                }
                power = power.Square();
            }
            return result;
        }

        public int Signum() {
            return signum;
        }

        /// <summary>
        /// Sums only the three most significant words, each scaled by 2^32 to its index; lower
        /// words are dropped, which stays close because a double keeps far fewer significant bits
        /// than three words hold.
        /// </summary>
        public double ToDouble() {
            if (signum == 0) {
                return 0.0;
            }
            double result = 0.0;
            for (int i = Math.Max(0, magnitude.Length - 3); i < magnitude.Length; i++) {
                int word = magnitude[i];
                // A negative int word has its top bit set, so adding 2^32 gives its unsigned
                // value; -1 becomes 4294967295.
                double part = (word >= 0 ? word : (word + RadixPowers[1])) * RadixPower(i);
                result += part;
            }
            return signum >= 0 ? result : (0.0 - result);
        }

        /// <summary>
        /// Returns 2^(32 * exponent), filling the cache from the previous slot when that slot is
        /// known, or with Math.Pow otherwise; exponents past the cache are computed each time.
        /// </summary>
        private static double RadixPower(int exponent) {
            if (exponent >= RadixPowers.Length) {
                return Math.Pow(RadixPowers[1], exponent);
            }
            if (RadixPowers[exponent] != 0.0) {
                return RadixPowers[exponent];
            }
            if (RadixPowers[exponent - 1] != 0.0) {
                double next = RadixPowers[exponent - 1] * RadixPowers[1];
                RadixPowers[exponent] = next;
                return next;
            }
            double computed = Math.Pow(RadixPowers[1], exponent);
            RadixPowers[exponent] = computed;
            return computed;
        }

        /// <summary>
        /// Reads at most the two low words and applies the sign; words above index 1 are ignored.
        /// </summary>
        public long ToLong() {
            switch (magnitude.Length) {
                case 0:
                    return 0L;
                case 1:
                    return signum * ToUnsignedLong(magnitude[0]);
                default:
                    return signum * (((long)magnitude[1] << 32) + ToUnsignedLong(magnitude[0]));
            }
        }

        /// <summary>
        /// Mixing int with uint widens both to long, so the mask yields the unsigned value of the
        /// word.
        /// </summary>
        private static long ToUnsignedLong(int value) {
            return 0xFFFFFFFFu & value;
        }

        [NotNull]
        public override string ToString() {
            return ToHexString();
        }

        /// <summary>
        /// Writes hex digits least significant first, eight per lower word with zero padding and
        /// only the significant digits of the top word, adds the sign, then reverses; magnitude [1,
        /// 2] gives "200000001".
        /// </summary>
        [NotNull]
        internal string ToHexString() {
            if (signum == 0) {
                return "0";
            }
            System.Text.StringBuilder builder = new System.Text.StringBuilder(magnitude.Length * 11);
            for (int i = 0; i < magnitude.Length - 1; i++) {
                int word = magnitude[i];
                for (int digit = 0; digit < 8; digit++) {
                    builder.Append(HexDigit(word & 15));
                    word = (int)((uint)word >> 4);
                }
            }
            for (int rest = magnitude[magnitude.Length - 1]; rest != 0; rest = (int)((uint)rest >> 4)) {
                builder.Append(HexDigit(rest & 15));
            }
            if (signum < 0) {
                builder.Append('-');
            }
            char[] chars = builder.ToString().ToCharArray();
            System.Text.StringBuilder reversed = new System.Text.StringBuilder();
            for (int i = chars.Length - 1; i >= 0; i--) {
                char value = chars[i];
                reversed.Append(value);
            }
            return reversed.ToString();
        }

        /// <summary>
        /// Lowercase digit for 0 to 15; any other value throws ArgumentException.
        /// </summary>
        [NotNull]
        private static string HexDigit(int digit) {
            if (digit < 10) {
                return Convert.ToString(digit);
            }
            switch (digit) {
                default:
                    throw new ArgumentException();
                case 10:
                    return "a";
                case 11:
                    return "b";
                case 12:
                    return "c";
                case 13:
                    return "d";
                case 14:
                    return "e";
                case 15:
                    return "f";
            }
        }

        /// <summary>
        /// The cast throws if o is not a LargeInteger.
        /// </summary>
        public int CompareTo([NotNull] object o) {
            return CompareTo((LargeInteger)o);
        }

        /// <summary>
        /// Orders by sign first; for equal non-zero signs the magnitude comparison is multiplied by
        /// the sign, so -5 against -3 gives 1 * -1 = -1.
        /// </summary>
        public int CompareTo([NotNull] LargeInteger value) {
            int comparison = W3.IEnumerableExtensions.Compare(signum, value.signum);
            if (comparison != 0) {
                return comparison;
            }
            if (signum == 0) {
                return 0;
            }
            return signum * CompareMagnitudes(this, value);
        }

        /// <summary>
        /// Depends on trimmed magnitudes: more words means larger, and equal lengths are compared
        /// word by word from the top.
        /// </summary>
        private static int CompareMagnitudes([NotNull] LargeInteger value1, [NotNull] LargeInteger value2) {
            int comparison = W3.IEnumerableExtensions.Compare(value1.magnitude.Length, value2.magnitude.Length);
            if (comparison != 0) {
                return comparison;
            }
            for (int i = value1.magnitude.Length - 1; i >= 0; i--) {
                int wordComparison = CompareUnsigned(value1.magnitude[i], value2.magnitude[i]);
                if (wordComparison != 0) {
                    return wordComparison;
                }
            }
            return 0;
        }

        /// <summary>
        /// Unsigned order of two ints: a negative int has the top bit set and is larger than any
        /// non-negative one, while two ints with the same sign compare correctly as signed.
        /// </summary>
        private static int CompareUnsigned(int first, int second) {
            if (first < 0) {
                if (second < 0) {
                    return W3.IEnumerableExtensions.Compare(first, second);
                }
                return 1;
            }
            if (second < 0) {
                return -1;
            }
            return W3.IEnumerableExtensions.Compare(first, second);
        }

        /// <summary>
        /// True when the magnitude is below 2^63, that is, at most two words with the top bit of
        /// the high word clear.
        /// </summary>
        internal bool FitsInLong() {
            return magnitude.Length < 2 || (magnitude.Length == 2 && (magnitude[1] & int.MinValue) == 0);
        }

        /// <summary>
        /// Equality of sign and word arrays is exact only because magnitudes are kept without zero
        /// top words.
        /// </summary>
        public override bool Equals([CanBeNull] object obj) {
            if ((object)this == obj) {
                return true;
            }
            if (obj == null || GetType() != obj.GetType()) {
                return false;
            }
            LargeInteger other = (LargeInteger)obj;
            return signum == other.signum && magnitude.Length == other.magnitude.Length && ArrayOps.SequenceEqual(magnitude, other.magnitude);
        }

        /// <summary>
        /// Folds the words with multiplier 31 from low to high and multiplies by the sign, so zero
        /// hashes to 0 and negation flips the hash's sign.
        /// </summary>
        public override int GetHashCode() {
            int hash = 0;
            for (int i = 0; i < magnitude.Length; i++) {
                hash = 31 * hash + magnitude[i];
            }
            return signum * hash;
        }

        internal int[] GetMagnitude() {
            return magnitude;
        }

        internal static int SignOf(long value) {
            if (value == 0) {
                return 0;
            }
            return (value < 0) ? (-1) : 1;
        }

        /// <summary>
        /// Counts digits up to the highest non-zero one; the array must contain a non-zero entry,
        /// which holds for Multiply since both operands are non-zero there.
        /// </summary>
        private static int UsedLength([NotNull] int[] w) {
            int length;
            for (length = w.Length; w[length - 1] == 0; length--) {
            }
            return length;
        }

        /// <summary>
        /// Returns -1 for an all-zero array, which leads the word constructor to an empty
        /// magnitude.
        /// </summary>
        private static int HighestNonZeroIndex([NotNull] int[] bits) {
            for (int i = bits.Length - 1; i >= 0; i--) {
                if (bits[i] != 0) {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Copies the low top + 1 words; top of -1 gives an empty array.
        /// </summary>
        [NotNull]
        private static int[] Truncate([NotNull] int[] bits, int top) {
            int[] result = new int[top + 1];
            Array.Copy(bits, 0, result, 0, result.Length);
            return result;
        }
    }
}
