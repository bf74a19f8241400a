/*
 * Keeps per-node state for use with PlanarEmbedder. Each EmbedderGraphNode holds a number, two
 * minima lowered by f2GT and L2Gv, a parent edge, child edges, a stack of edges and a CircularList
 * of EmbedderVirtualNode items, and compares a value against these. Each EmbedderVirtualNode pairs
 * an owner with a child, reports the owner's number and compares values with the child's
 * lowestPoint. CircularList is a sentinel-based doubly linked ring; an item stores its own cell
 * through g2QL, so g2Qy can unlink it without a search. WeightedEmbedderEdge is an EmbedderEdge
 * carrying an integer that can be changed.
 */
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;
using System;

namespace W3
{
    /// <summary>
    /// Keeps lowestPoint &lt;= lowPoint at all times: the constructor and q2GS set both equal, f2GT
    /// folds the new lowPoint into lowestPoint, and L2Gv only lowers lowestPoint.
    /// </summary>
    internal class EmbedderGraphNode : EmbedderNode
    {
        private readonly Node node;
        private readonly CircularList itemList;
        /// <summary>
        /// Created by the first y2GG call, so U2Gi returns null until an item has been added.
        /// </summary>
        private YList<EmbedderVirtualNode> pendingItems;
        private EmbedderEdge parentEdge;
        private readonly YList<EmbedderEdge> childEdges;
        private readonly YList<EmbedderEdge> stackedEdges;
        /// <summary>
        /// Stays null until q2Gf or c2GZ runs, so d2GI can return null.
        /// </summary>
        private YList<Edge> edges = null;
        private int number = -1;
        private int lowPoint = int.MaxValue;
        private int lowestPoint = int.MaxValue;

        /// <summary>
        /// The initial values of number, lowPoint and lowestPoint are all replaced here by index,
        /// so the minima start equal to the node's own number.
        /// </summary>
        internal EmbedderGraphNode (Node graphNode, int index, EmbedderEdge parent)
        {
            node = null;
            itemList = new CircularList();
            childEdges = new YList<EmbedderEdge>();
            stackedEdges = new YList<EmbedderEdge>();
            node = graphNode;
            number = index;
            lowestPoint = index;
            lowPoint = index;
            parentEdge = parent;
        }

        public override string ToString()
        {
            if (U2o3 != null) return Convert.ToString (GetNumber()) + ": " + U2o3;
            else return Convert.ToString (GetNumber());
        }

        internal override string FNSG()
        {
            return Convert.ToString (GetNumber());
        }

        internal override EmbedderGraphNode ONSS()
        {
            return this;
        }

        internal CircularListCell w2G8 (EmbedderVirtualNode item)
        {
            return itemList.J2Qe (item);
        }

        internal CircularListCell S2GP (EmbedderVirtualNode item)
        {
            return itemList.F2Qx (item);
        }

        internal CircularList v2GO()
        {
            return itemList;
        }

        internal YList<EmbedderEdge> r2Gr()
        {
            return childEdges;
        }

        /// <summary>
        /// Joins the neighbours on one side of item to the neighbours on one side of this node
        /// through PlanarEmbedder.S2QC, then removes item from its list. When itemSide equals side, item is
        /// flipped through y2Q5 first.
        /// </summary>
        internal EmbedderEdge A2Go (EmbedderVirtualNode item, int itemSide, int side)
        {
            // Takes the edge on itemSide of item and the node at its other end.
            EmbedderEdge itemEdge = item.G2o7 (itemSide);
            EmbedderNode itemNeighbor = itemEdge.R2ou (item);
            // itemSide ^ 1 swaps 0 and 1, so the neighbour is asked for the side opposite
            // itemSide; the same holds for side ^ 1 below.
            int itemNeighborSide = itemNeighbor.G2oX (itemEdge, itemSide ^ 1);
            EmbedderEdge ownEdge = G2o7 (side);
            EmbedderNode ownNeighbor = ownEdge.R2ou (this);
            // Read before S2QC runs and attached again afterwards, through s2oL for side 0 or J2oN
            // for side 1; for any other side value it is not attached again.
            EmbedderEdge pending = ownNeighbor.P2o5();
            int ownNeighborSide = ownNeighbor.G2oX (ownEdge, side ^ 1);
            EmbedderEdge result = PlanarEmbedder.S2QC (itemNeighbor, ownNeighbor, itemNeighborSide, ownNeighborSide);
            if (pending != null)
            {
                if (ownNeighborSide == 0) ownNeighbor.s2oL (pending);
                else if (ownNeighborSide == 1) ownNeighbor.J2oN (pending);
            }

            // Unlinks item's cell and marks it removed before the optional flip, so the flip works
            // on an item already out of its list.
            item.g2Qy();
            if (itemSide == side) item.y2Q5();
            // Side 0 hands item.x2od() to H2oc; any other side hands it to l2o9. Both branches
            // return the edge that S2QC produced.
            if (side == 0)
            {
                U2o3.H2oc (item.x2od());
                return result;
            } else
            {
                U2o3.l2o9 (item.x2od());
                return result;
            }
        }

        internal void y2GG (EmbedderVirtualNode item)
        {
            if (pendingItems == null) pendingItems = new YList<EmbedderVirtualNode>();
            pendingItems.Add (item);
        }

        /// <summary>
        /// Passes each pending item's x2od() to l2o9 and then marks it removed. pendingItems is not
        /// cleared, so a second call handles the same items again.
        /// </summary>
        internal void p2GQ()
        {
            if (pendingItems != null)
            {
                foreach (EmbedderVirtualNode item in pendingItems)
                {
                    U2o3.l2o9 (item.x2od());
                    item.g2Qy();
                }
            }
        }

        internal YList<EmbedderVirtualNode> U2Gi()
        {
            return pendingItems;
        }

        internal override int GetNumber()
        {
            return number;
        }

        /// <summary>
        /// Resets the number, both minima and the parent edge as the constructor does. Child edges,
        /// the stack, the item list and pending items stay as they are.
        /// </summary>
        internal void q2GS (int index, EmbedderEdge parent)
        {
            number = index;
            lowPoint = index;
            lowestPoint = index;
            parentEdge = parent;
        }

        internal Node c2GD()
        {
            return node;
        }

        internal EmbedderEdge b2Gj()
        {
            return parentEdge;
        }

        /// <summary>
        /// Returns -1 when there is no parent edge; otherwise returns the number of the node at the
        /// parent edge's other end.
        /// </summary>
        internal int r2Gw()
        {
            if (parentEdge == null) return -1;
            else return parentEdge.R2ou (this).GetNumber();
        }

        /// <summary>
        /// Example: with lowPoint 5, lowestPoint 4 and value 3, lowPoint becomes 3 and lowestPoint
        /// becomes min(3, 4) = 3.
        /// </summary>
        internal void f2GT (int value)
        {
            lowPoint = Math.Min (lowPoint, value);
            lowestPoint = Math.Min (lowPoint, lowestPoint);
        }

        internal void L2Gv (int value)
        {
            lowestPoint = Math.Min (lowestPoint, value);
        }

        internal int J2GU()
        {
            return lowestPoint;
        }

        internal void R2Gn (EmbedderEdge edge)
        {
            childEdges.AddLast (edge);
        }

        internal YList<EmbedderEdge> U2GH()
        {
            return stackedEdges;
        }

        internal EmbedderEdge F2GK()
        {
            return childEdges.Last;
        }

        internal void w2Gb (EmbedderEdge edge)
        {
            stackedEdges.AddLast (edge);
        }

        /// <summary>
        /// Returns the number at the G2oe end of the top stacked edge, or -1 when tRP is 0. -1
        /// never equals a non-negative value, so Y2Gp then falls back on T2GV alone.
        /// </summary>
        internal int m2Ga()
        {
            if (stackedEdges.tRP == 0) return -1;
            else return stackedEdges.Last.G2oe().GetNumber();
        }

        /// <summary>
        /// Reads the bottom of the stack; int.MaxValue stands for an empty stack.
        /// </summary>
        internal int H2G9()
        {
            if (stackedEdges.tRP == 0) return int.MaxValue;
            else return stackedEdges.First.G2oe().GetNumber();
        }

        /// <summary>
        /// Pops the top stacked edge, or returns null without touching the list when tRP is 0.
        /// </summary>
        internal EmbedderEdge s2Gt()
        {
            if (stackedEdges.tRP == 0) return null;
            else return stackedEdges.PopLast();
        }

        internal EmbedderEdge d2Gq()
        {
            if (stackedEdges.tRP == 0) return null;
            else return stackedEdges.Last;
        }

        /// <summary>
        /// Returns true when lowPoint is below value, or when the first list item's child has a
        /// lowestPoint below value. On an empty list f2Qj returns the sentinel's null item, which
        /// the null test catches. Example: lowPoint 7, value 5, first child's lowestPoint 3: 7 &lt;
        /// 5 fails, but 3 &lt; 5 gives true.
        /// </summary>
        internal bool x2Gk (int value)
        {
            return lowPoint < value || (itemList.f2Qj()) != null && (itemList.f2Qj()).U2Qm (value);
        }

        internal bool G2Gh (EmbedderVirtualNode item)
        {
            return itemList.f2Qj() == item;
        }

        /// <summary>
        /// Checks the last list item, not the first; an empty list gives null and so false.
        /// </summary>
        internal bool T2GV (int value)
        {
            return itemList.F2Qw() != null && (itemList.F2Qw()).d2QA (value);
        }

        internal bool Y2Gp (int value)
        {
            return T2GV (value) || m2Ga() == value;
        }

        /// <summary>
        /// True only when value matches neither the last item's child nor the stack top, and no
        /// lowPoint or first-item child lies below it.
        /// </summary>
        internal bool U2GF (int value)
        {
            return !Y2Gp (value) && !x2Gk (value);
        }

        internal void q2Gf (Edge edge)
        {
            if (edges == null) edges = new YList<Edge>();
            edges.Add (edge);
        }

        internal YList<Edge> d2GI()
        {
            return edges;
        }

        /// <summary>
        /// Stores the caller's list reference itself, so later q2Gf calls add to that same list.
        /// </summary>
        internal void c2GZ (YList<Edge> list)
        {
            edges = list;
        }
    }

    internal class EmbedderVirtualNode : EmbedderNode
    {
        private readonly EmbedderGraphNode owner;
        private readonly EmbedderGraphNode child;
        private CircularListCell listCell;
        /// <summary>
        /// Set by g2Qy and cleared by s2QN. s2QN does not put the cell back into any list.
        /// </summary>
        private bool removed;

        internal EmbedderVirtualNode (EmbedderGraphNode ownerNode, EmbedderGraphNode childNode)
        {
            owner = ownerNode;
            child = childNode;
        }

        public override string ToString()
        {
            if (U2o3 != null) return GetNumber() + "^" + child.GetNumber() + ": " + U2o3;
            else return GetNumber() + "^" + child.GetNumber();
        }

        internal override string FNSG()
        {
            return GetNumber() + "^" + child.GetNumber();
        }

        internal override EmbedderGraphNode ONSS()
        {
            return owner;
        }

        internal EmbedderGraphNode u2QX()
        {
            return child;
        }

        /// <summary>
        /// Calls n2oU on U2o3 and, when there is a child, A2ox on the child's parent edge.
        /// </summary>
        internal void y2Q5()
        {
            U2o3.n2oU();
            if (child != null) child.b2Gj().A2ox();
        }

        /// <summary>
        /// listCell is set to null after unlinking, so a repeated call changes no neighbour links.
        /// </summary>
        internal void g2Qy()
        {
            removed = true;
            if (listCell != null) listCell.z2Qa();
            listCell = null;
        }

        internal void s2QN()
        {
            removed = false;
        }

        /// <summary>
        /// Must receive the cell returned by w2G8 or S2GP; otherwise g2Qy only sets the flag.
        /// </summary>
        internal void g2QL (CircularListCell cell)
        {
            listCell = cell;
        }

        internal override int GetNumber()
        {
            return owner.GetNumber();
        }

        /// <summary>
        /// Strict comparison with the child's lowestPoint; d2QA below tests for equality.
        /// </summary>
        internal bool U2Qm (int value)
        {
            return child.J2GU() < value;
        }

        internal bool d2QA (int value)
        {
            return child.J2GU() == value;
        }

        internal override bool VNSi()
        {
            return removed;
        }
    }

    /// <summary>
    /// Circular list of EmbedderVirtualNode items around the sentinel k2QT; the first item follows k2QT and the
    /// last one precedes it.
    /// </summary>
    internal class CircularList
    {
        /// <summary>
        /// Holds a null item, so f2Qj and F2Qw return null on an empty list.
        /// </summary>
        internal CircularListCell k2QT;

        /// <summary>
        /// A sentinel linked to itself in both directions is the empty state that d2Qu tests for.
        /// </summary>
        internal CircularList()
        {
            k2QT = new CircularListCell (null, null, null);
            k2QT.B2Qn (k2QT);
            k2QT.X2QH (k2QT);
        }

        internal bool d2Qu()
        {
            return k2QT.X2QK() == k2QT;
        }

        public IForwardIterator<EmbedderVirtualNode> b2QR()
        {
            return new Cursor(this);
        }

        /// <summary>
        /// Inserting after the last cell appends item; F2Qx inserts after the sentinel and so
        /// prepends.
        /// </summary>
        internal CircularListCell J2Qe (EmbedderVirtualNode item)
        {
            return k2QT.F2Qh.d2Qt (item);
        }

        /// <summary>
        /// Puts an existing cell back at the end; Y2Q8 puts one at the front.
        /// </summary>
        internal void f2QM (CircularListCell cell)
        {
            k2QT.F2Qh.x2Q9 (cell);
        }

        internal CircularListCell F2Qx (EmbedderVirtualNode item)
        {
            return k2QT.d2Qt (item);
        }

        internal void Y2Q8 (CircularListCell cell)
        {
            k2QT.x2Q9 (cell);
        }

        /// <summary>
        /// Splices all of other's cells after the last cell, keeping their order; o2QO splices them
        /// in front of the first cell.
        /// </summary>
        internal void B2QP (CircularList other)
        {
            I2Qi().N2Qc (other);
        }

        internal void o2QO (CircularList other)
        {
            k2QT.N2Qc (other);
        }

        /// <summary>
        /// Reverses other in place first, so its cells join in reverse order; x2QG does the same at
        /// the front.
        /// </summary>
        internal void u2Qr (CircularList other)
        {
            other.y2QJ();
            B2QP (other);
        }

        internal void x2QG (CircularList other)
        {
            other.y2QJ();
            o2QO (other);
        }

        internal CircularListCell k2QQ()
        {
            return k2QT.g2Qk;
        }

        internal CircularListCell I2Qi()
        {
            return k2QT.F2Qh;
        }

        /// <summary>
        /// Removes and returns the first item and throws when the list is empty; O2QD does the same
        /// for the last item.
        /// </summary>
        internal EmbedderVirtualNode K2QS()
        {
            CircularListCell cell = k2QT.g2Qk;
            if (cell != k2QT)
            {
                EmbedderVirtualNode item = cell.Y2QU();
                cell.z2Qa();
                return item;
            } else throw new Exception ("List is empty! Cannot remove any elements!");
        }

        internal EmbedderVirtualNode O2QD()
        {
            CircularListCell cell = k2QT.F2Qh;
            if (cell != k2QT)
            {
                EmbedderVirtualNode item = cell.Y2QU();
                cell.z2Qa();
                return item;
            } else throw new Exception ("List is empty! Cannot remove any elements!");
        }

        internal EmbedderVirtualNode f2Qj()
        {
            return k2QT.g2Qk.Y2QU();
        }

        internal EmbedderVirtualNode F2Qw()
        {
            return k2QT.F2Qh.Y2QU();
        }

        /// <summary>
        /// Swaps next and previous on every cell, the sentinel included, then moves on through the
        /// swapped previous link, which is the old next. Example: S-A-B becomes S-B-A.
        /// </summary>
        internal void y2QJ()
        {
            CircularListCell next = null;
            CircularListCell cell = k2QT;
            do
            {
                next = cell.X2QK();
                cell.B2Qn (cell.x2Qb());
                cell.X2QH (next);
                cell = cell.x2Qb();
            }
            while (cell != k2QT);
        }

        /// <summary>
        /// Formats the list as "[(a), (b)]"; a separator is added only once text holds more than
        /// the opening bracket.
        /// </summary>
        public override string ToString()
        {
            string text = "[";
            IForwardIterator<EmbedderVirtualNode> cursor = b2QR();
            while (cursor.HasNext)
            {
                if (text != "[") text += ", ";
                text = text + "(" + cursor.Next() + ")";
            }
            return text + "]";
        }

        /// <summary>
        /// Starts at the sentinel and stops when the next cell is the sentinel again, so the
        /// sentinel's null item is never returned.
        /// </summary>
        private sealed class Cursor : IForwardIterator<EmbedderVirtualNode>
        {
            internal CircularListCell current;
            private readonly CircularList list;

            public Cursor (CircularList owner)
            {
                list = owner;
                current = list.k2QT;
            }

            public bool HasNext
            {
                get
                {
                    return current.g2Qk != list.k2QT;
                }
            }

            public EmbedderVirtualNode Next()
            {
                current = current.g2Qk;
                return current.Y2QU();
            }
        }
    }

    internal sealed class CircularListCell
    {
        internal EmbedderVirtualNode C2Qq;
        internal CircularListCell g2Qk;
        internal CircularListCell F2Qh;

        internal CircularListCell (EmbedderVirtualNode item, CircularListCell next, CircularListCell previous)
        {
            C2Qq = item;
            g2Qk = next;
            F2Qh = previous;
        }

        internal EmbedderVirtualNode Y2QU()
        {
            return C2Qq;
        }

        internal void B2Qn (CircularListCell next)
        {
            g2Qk = next;
        }

        internal void X2QH (CircularListCell previous)
        {
            F2Qh = previous;
        }

        internal CircularListCell X2QK()
        {
            return g2Qk;
        }

        internal CircularListCell x2Qb()
        {
            return F2Qh;
        }

        /// <summary>
        /// Links the neighbours to each other; the cell keeps its own links, which is why g2Qy
        /// drops its reference to it.
        /// </summary>
        internal void z2Qa()
        {
            g2Qk.X2QH (F2Qh);
            F2Qh.B2Qn (g2Qk);
        }

        /// <summary>
        /// Sets the new cell's links first and updates this.g2Qk last, because the old next cell is
        /// still needed for the back link.
        /// </summary>
        internal void x2Q9 (CircularListCell cell)
        {
            cell.B2Qn (g2Qk);
            cell.X2QH (this);
            g2Qk.X2QH (cell);
            B2Qn (cell);
        }

        /// <summary>
        /// Example: for this-X and other holding P, Q, the result is this-P-Q-X. An empty other is
        /// skipped, because its sentinel would otherwise be linked into this ring.
        /// </summary>
        internal void N2Qc (CircularList other)
        {
            if (!other.d2Qu())
            {
                g2Qk.X2QH (other.I2Qi());
                other.I2Qi().B2Qn (g2Qk);
                B2Qn (other.k2QQ());
                other.k2QQ().X2QH (this);
            }
        }

        internal CircularListCell d2Qt (EmbedderVirtualNode item)
        {
            CircularListCell cell = new CircularListCell (item, g2Qk, this);
            g2Qk.X2QH (cell);
            B2Qn (cell);
            return cell;
        }
    }

    /// <summary>
    /// QNSw returns W2QF, which v2Qp can overwrite after construction.
    /// </summary>
    internal class WeightedEmbedderEdge : EmbedderEdge
    {
        internal int W2QF;

        public WeightedEmbedderEdge (EmbedderNode source, EmbedderNode target, int value) : base (source, target)
        {
            W2QF = value;
        }

        internal override int QNSw()
        {
            return W2QF;
        }

        internal void v2Qp (int value)
        {
            W2QF = value;
        }

        internal override bool aNSD()
        {
            return true;
        }

        internal override bool mNSj()
        {
            return false;
        }
    }
}
