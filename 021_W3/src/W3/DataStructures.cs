/*
 * Ordered and indexed containers that do their own node, word and slot bookkeeping: a
 * comparer-ordered binary tree base with an AVL subclass, a map kept in step in both directions, a
 * bit set that grows in 64-bit steps, a fixed-size ring queue and stack, and enumerator wrappers
 * that cache or cast elements. AVL rotations leave the subtree's top node object where it is and
 * move items between nodes with J29. Because of that, insert and removal fix balances by walking
 * parent links upward (oWB after growth, kWz after shrinkage) without relinking a grandparent or
 * the root. GrowableBitSet keeps a size one past its highest set bit, and its mutators recompute
 * it so that counting, searching and equality scan only the words below it. The queue and stack
 * index their arrays directly and leave capacity and emptiness checks to the caller.
 */
namespace W3
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// AVL tree whose nodes keep parent links. Balance is each node's balance, right subtree height
    /// minus left, and must stay in -1..1.
    /// </summary>
    internal sealed class AvlTree<T>:SortedTree<T>where T:class
    {
        public AvlTree(IComparer<T> comparer):base(comparer)
        {
        }

        /// <summary>
        /// Self-check of the whole tree: OWs compares every stored balance with measured subtree
        /// heights, then QW0 checks parent-child ordering, and either one throws at the first
        /// mismatch. An empty tree is skipped because OWs cannot take a null node.
        /// </summary>
        internal void kWF()
        {
            if(Empty)
            {
                return;
            }

            OWs(i2Z);
            QW0(i2Z);
        }

        /// <summary>
        /// Walks the subtree in preorder and looks each item up again with a search from the root.
        /// This catches an item that sits on the wrong side of some ancestor. A null node ends the
        /// recursion.
        /// </summary>
        internal void vWf(SortedTreeNode<T> node)
        {
            if(node==null)
            {
                return;
            }

            if(!g2w(node.Item))
            {
                throw new Exception("Internal error: containment trouble"+node.Item);
            }

            vWf(node.LeftChild);
            vWf(node.RightChild);
        }

        /// <summary>
        /// Checks that each left child compares below its parent and each right child above it,
        /// recursing over the subtree. Only direct parent-child pairs are compared, so placement
        /// relative to a grandparent is left to vWf.
        /// </summary>
        internal void QW0(SortedTreeNode<T> node)
        {
            if(node==null)
            {
                return;
            }

            if(node.LeftChild!=null&&B2n(node.LeftChild.Item,node.Item)>=0||
               node.RightChild!=null&&B2n(node.RightChild.Item,node.Item)<=0)
            {
                throw new InvalidOperationException("Internal error: compare values trouble");
            }

            QW0(node.LeftChild);
            QW0(node.RightChild);
        }

        /// <summary>
        /// Debug output: prints one line per ancestor, from node up to the root, saying whether the
        /// path arrives from the left or the right side. A root node prints nothing.
        /// </summary>
        internal void MWI(SortedTreeNode<T> node)
        {
            if(node.Parent==null)
            {
                return;
            }

            if(node.Parent.LeftChild==node)
            {
                Console.WriteLine("left up "+node.Parent);
            }
            else
            {
                Console.WriteLine("right up "+node.Parent);
            }

            MWI(node.Parent);
        }

        /// <summary>
        /// Debug output of the subtree in preorder, one node per line, with one more space of
        /// indent per level. Every node except i2Z is tagged [l] or [r] by reading its parent, so a
        /// non-root start still needs a parent.
        /// </summary>
        internal void RWZ(SortedTreeNode<T> node,string indent)
        {
            if(node!=null)
            {
                if(node!=i2Z)
                {
                    Console.WriteLine(indent+(node.Parent.LeftChild==node?"[l] ":"[r] ")+node);
                }
                else
                {
                    Console.WriteLine(indent+node);
                }

                RWZ(node.LeftChild,indent+" ");
                RWZ(node.RightChild,indent+" ");
            }
        }

        /// <summary>
        /// Returns the subtree height, counting a leaf as 1, and throws when a stored balance
        /// differs from right height minus left height. The node must not be null. A node with one
        /// child must have a leaf there and balance -1 or 1; for example, a node whose only left
        /// child has children of its own fails.
        /// </summary>
        internal int OWs(SortedTreeNode<T> node)
        {
            var leftHeight=0;
            var rightHeight=0;
            if(node.LeftChild==null&&node.RightChild==null)
            {
                if(node.Balance!=0)
                {
                    throw new Exception("Internal error: balance trouble");
                }

                return 1;
            }
            else if(node.RightChild==null)
            {
                leftHeight=OWs(node.LeftChild);
                if(leftHeight>1 || node.Balance!=-1)
                {
                    throw new Exception("Internal error: balance trouble");
                }

                return leftHeight+1;
            }
            else if(node.LeftChild==null)
            {
                rightHeight=OWs(node.RightChild);
                if(rightHeight>1 || node.Balance!=1)
                {
                    throw new Exception("Internal error: balance trouble");
                }

                return rightHeight+1;
            }
            else
            {
                leftHeight=OWs(node.LeftChild);
                rightHeight=OWs(node.RightChild);
                if(rightHeight-leftHeight!=node.Balance)
                {
                    throw new Exception("Internal error: balance trouble "+leftHeight.ToString()+" "+rightHeight.ToString());
                }

                return Math.Max(leftHeight,rightHeight)+1;
            }
        }

        /// <summary>
        /// Descends as in a plain search tree, and an item that compares equal to a stored one
        /// replaces it in place. The new leaf's parent either becomes level, because its other side
        /// already had the extra level, or tips to -1/1; in the second case its subtree grew and
        /// oWB carries that growth upward.
        /// </summary>
        public override void Insert(T item)
        {
            SortedTreeNode<T> parent=null;
            var current=i2Z;
            // Empty tree: the new node becomes the root and needs no balancing.
            if(current==null)
            {
                i2Z=new SortedTreeNode<T>(item);
            }
            else
            {
                while(current!=null)
                {
                    parent=current;
                    if(B2n(item,current.Item)<0)
                    {
                        current=current.LeftChild;
                    }
                    else if(B2n(item,current.Item)>0)
                    {
                        current=current.RightChild;
                    }
                    else
                    {
                        // Duplicate: the method returns before o2s++, so the count stays the same.
                        current.Item=item;
                        return;
                    }
                }

                current=new SortedTreeNode<T>(item);
                // Compares again with the last visited node to choose a side, since the loop's
                // choice is lost once current is null.
                if(B2n(item,parent.Item)<0)
                {
                    parent.SetLeft(current);
                    // Parent already had a right child, so the new left leaf levels it; its height
                    // is unchanged and nothing above needs fixing.
                    if(parent.Balance==1)
                    {
                        parent.Balance=0;
                    }
                    else
                    {
                        // Parent had no children, so its height rose from 1 to 2 and its own
                        // parent must be updated.
                        parent.Balance=-1;
                        oWB(parent);
                    }
                }
                else
                {
                    parent.SetRight(current);
                    if(parent.Balance==-1)
                    {
                        parent.Balance=0;
                    }
                    else
                    {
                        parent.Balance=1;
                        oWB(parent);
                    }
                }
            }

            o2s++;
        }

        /// <summary>
        /// Called when node's subtree has just grown by one level; updates node's parent. A parent
        /// tilted the other way becomes level and the walk stops. A level parent tilts and the walk
        /// recurses upward. A parent already tilted toward node would reach ±2, so a single or
        /// double rotation restores it; the rotated subtree regains its old height, so the walk
        /// ends there.
        /// </summary>
        internal void oWB(SortedTreeNode<T> node)
        {
            int leftGrandChildBalance;
            int rightGrandChildBalance;
            if(node.Parent==null)
            {
                return;
            }

            var parent=node.Parent;
            if(parent.LeftChild==node)
            {
                switch(parent.Balance)
                {
                    case 1:
                        parent.Balance=0;
                        break;
                    case 0:
                        parent.Balance=-1;
                        oWB(parent);
                        break;
                    case-1:
                        switch(node.Balance)
                        {
                            case-1:
                                // Left-left case, one right rotation. Y2W keeps the parent object
                                // in place and moves the old parent item into parent.RightChild,
                                // so those two balances are the ones reset.
                                Y2W(parent);
                                parent.Balance=0;
                                parent.RightChild.Balance=0;
                                break;
                            case 1:
                                // Read before a2g moves nodes, because the grandchild's old
                                // balance decides the final balances.
                                leftGrandChildBalance=parent.LeftChild.RightChild.Balance;
                                a2g(parent);
                                parent.Balance=0;
                                // A grandchild at +1 had a short left part, so the old child, now
                                // parent.LeftChild, ends at -1. A grandchild at -1 puts the
                                // shortfall on the right, so parent.RightChild, which holds the
                                // old parent item, ends at +1.
                                switch(leftGrandChildBalance)
                                {
                                    case 0:
                                        parent.LeftChild.Balance=0;
                                        parent.RightChild.Balance=0;
                                        break;
                                    case 1:
                                        parent.LeftChild.Balance=-1;
                                        parent.RightChild.Balance=0;
                                        break;
                                    case-1:
                                        parent.LeftChild.Balance=0;
                                        parent.RightChild.Balance=1;
                                        break;
                                }

                                break;
                        }

                        break;
                }

                return;
            }

            if(parent.RightChild!=node)
            {
                return;
            }

            // Mirror of the left-side handling: a child leaning left needs the double rotation
            // G22, and a child leaning right needs the single rotation v2d.
            switch(parent.Balance)
            {
                case-1:
                    parent.Balance=0;
                    break;
                case 0:
                    parent.Balance=1;
                    oWB(parent);
                    break;
                case 1:
                    switch(node.Balance)
                    {
                        case-1:
                            rightGrandChildBalance=parent.RightChild.LeftChild.Balance;
                            G22(parent);
                            parent.Balance=0;
                            switch(rightGrandChildBalance)
                            {
                                case 0:
                                    parent.RightChild.Balance=0;
                                    parent.LeftChild.Balance=0;
                                    break;
                                case-1:
                                    parent.RightChild.Balance=1;
                                    parent.LeftChild.Balance=0;
                                    break;
                                case 1:
                                    parent.RightChild.Balance=0;
                                    parent.LeftChild.Balance=-1;
                                    break;
                            }

                            break;
                        case 1:
                            v2d(parent);
                            parent.Balance=0;
                            parent.LeftChild.Balance=0;
                            break;
                    }

                    break;
            }
        }

        /// <summary>
        /// Removes the item that compares equal. The count is decremented only when an item was found.
        /// </summary>
        public override void INrO(T item)
        {
            // X2b gives null when no stored item compares equal, so removing an absent item is a
            // no-op.
            var node=X2b(item);
            if(node!=null)
            {
                PW4(node);
                o2s--;
            }
        }

        /// <summary>
        /// Removes node's item in one of three ways. A leaf is unlinked. A node with one child
        /// takes that child's item and drops the child, which relies on the AVL rule, enforced by
        /// OWs, that such a child is a leaf. A node with two children swaps items with its in-order
        /// successor and removes that node instead; the successor has no left child, so it falls
        /// into one of the first two cases.
        /// </summary>
        internal void PW4(SortedTreeNode<T> node)
        {
            if(node.LeftChild==null&&node.RightChild==null)
            {
                if(node.Parent==null)
                {
                    // Removing the only node empties the tree.
                    i2Z=null;
                }
                else
                {
                    // kWz reads node.Parent and which side node sits on, so it has to run before node
                    // is unlinked.
                    kWz(node);
                    if(node.Parent.LeftChild==node)
                    {
                        node.Parent.LeftChild=null;
                    }
                    else
                    {
                        node.Parent.RightChild=null;
                    }
                }
            }
            else if(node.LeftChild==null||node.RightChild==null)
            {
                if(node.LeftChild!=null)
                {
                    node.Item=node.LeftChild.Item;
                }
                else
                {
                    node.Item=node.RightChild.Item;
                }

                // The node is now a leaf, so its height fell from 2 to 1 and kWz is told that its
                // subtree shrank.
                node.LeftChild=node.RightChild=null;
                node.Balance=0;
                kWz(node);
            }
            else
            {
                // Swapping with the next larger item keeps the order valid once the successor's
                // node is removed.
                var successor=GetLeftmost(node.RightChild);
                J29(node,successor);
                PW4(successor);
            }
        }

        /// <summary>
        /// Called while node's subtree has lost one level; updates the parent. A parent tilted
        /// toward node becomes level, its height drops, and the walk continues upward. A level
        /// parent tilts away with its height unchanged, and the walk stops. A parent already tilted
        /// away would reach ±2 and is rotated. After a rotation the walk continues unless the
        /// sibling was level, since only then does the height stay the same.
        /// </summary>
        internal void kWz(SortedTreeNode<T> node)
        {
            sbyte siblingBalance;
            int grandChildBalance;
            if(node.Parent==null)
            {
                return;
            }

            var parent=node.Parent;
            if(parent.LeftChild==node)
            {
                switch(parent.Balance)
                {
                    case-1:
                        parent.Balance=0;
                        kWz(parent);
                        break;
                    case 0:
                        parent.Balance=1;
                        break;
                    case 1:
                        siblingBalance=parent.RightChild.Balance;
                        switch(siblingBalance)
                        {
                            // Sibling level: a single left rotation keeps the height. With left
                            // height h and a sibling of h+2 with two h+1 children, the old parent
                            // item's node gets h on its left and h+1 on its right (+1), and the
                            // top gets h+2 against h+1 (-1).
                            case 0:
                                v2d(parent);
                                parent.Balance=-1;
                                parent.LeftChild.Balance=1;
                                break;
                            case-1:
                                grandChildBalance=parent.RightChild.LeftChild.Balance;
                                G22(parent);
                                parent.Balance=0;
                                switch(grandChildBalance)
                                {
                                    case-1:
                                        parent.LeftChild.Balance=0;
                                        parent.RightChild.Balance=1;
                                        break;
                                    // A level grandchild gives both moved nodes balance 0.
                                    // parent.LeftChild is the object that held the grandchild, and
                                    // its field is already 0, so only parent.RightChild is reset.
                                    case 0:
                                        parent.RightChild.Balance=0;
                                        break;
                                    case 1:
                                        parent.LeftChild.Balance=-1;
                                        parent.RightChild.Balance=0;
                                        break;
                                }

                                // A double rotation shortens the subtree by one, so the change is
                                // passed upward.
                                kWz(parent);
                                break;
                            case 1:
                                v2d(parent);
                                parent.Balance=0;
                                parent.LeftChild.Balance=0;
                                kWz(parent);
                                break;
                        }

                        break;
                }
            }
            else if(parent.RightChild==node)
            {
                // Mirror for removal from the right side: Y2W for a level or left-leaning sibling,
                // and a2g when the sibling leans right.
                switch(parent.Balance)
                {
                    case 1:
                        parent.Balance=0;
                        kWz(parent);
                        break;
                    case 0:
                        parent.Balance=-1;
                        break;
                    case-1:
                        siblingBalance=parent.LeftChild.Balance;
                        switch(siblingBalance)
                        {
                            case 0:
                                Y2W(parent);
                                parent.Balance=1;
                                parent.RightChild.Balance=-1;
                                break;
                            case 1:
                                grandChildBalance=parent.LeftChild.RightChild.Balance;
                                a2g(parent);
                                parent.Balance=0;
                                switch(grandChildBalance)
                                {
                                    case 1:
                                        parent.RightChild.Balance=0;
                                        parent.LeftChild.Balance=-1;
                                        break;
                                    case 0:
                                        parent.LeftChild.Balance=0;
                                        break;
                                    case-1:
                                        parent.RightChild.Balance=1;
                                        parent.LeftChild.Balance=0;
                                        break;
                                }

                                kWz(parent);
                                break;
                            case-1:
                                Y2W(parent);
                                parent.Balance=0;
                                parent.RightChild.Balance=0;
                                kWz(parent);
                                break;
                        }

                        break;
                }
            }
        }

        /// <summary>
        /// Left rotation that keeps the subtree's top object in place. The pivot object is reused
        /// as the new left child over node's old left and pivot's old left. J29 then gives node the
        /// pivot's item and the pivot node's old item, so neither the parent of node nor i2Z needs
        /// updating. Each link is read before a later line overwrites it.
        /// </summary>
        internal void v2d(SortedTreeNode<T> node)
        {
            var pivot=node.RightChild;
            node.SetRight(pivot.RightChild);
            pivot.SetRight(pivot.LeftChild);
            pivot.SetLeft(node.LeftChild);
            node.SetLeft(pivot);
            J29(node,pivot);
        }

        /// <summary>
        /// Right rotation, mirror of v2d. node ends holding its left child's item, with the old
        /// left-left subtree on its left. The reused pivot object holds node's old item on the
        /// right, over the old left-right and right subtrees.
        /// </summary>
        internal void Y2W(SortedTreeNode<T> node)
        {
            var pivot=node.LeftChild;
            node.SetLeft(pivot.LeftChild);
            pivot.SetLeft(pivot.RightChild);
            pivot.SetRight(node.RightChild);
            node.SetRight(pivot);
            J29(node,pivot);
        }

        /// <summary>
        /// Right-left double rotation in one pass around grandchild pivot. Afterwards node holds
        /// pivot's item. node.LeftChild is the pivot object, holding node's old item over node's
        /// old left and pivot's old left. node.RightChild is still the old child, which now takes
        /// pivot's old right as its left.
        /// </summary>
        internal void G22(SortedTreeNode<T> node)
        {
            var child=node.RightChild;
            var pivot=child.LeftChild;
            child.SetLeft(pivot.RightChild);
            pivot.SetRight(pivot.LeftChild);
            pivot.SetLeft(node.LeftChild);
            node.SetLeft(pivot);
            J29(node,pivot);
        }

        /// <summary>
        /// Left-right double rotation, mirror of G22. The old left child stays on the left and
        /// takes pivot's old left as its right. The pivot object becomes the right child, holding
        /// node's old item.
        /// </summary>
        internal void a2g(SortedTreeNode<T> node)
        {
            var child=node.LeftChild;
            var pivot=child.RightChild;
            child.SetRight(pivot.LeftChild);
            pivot.SetLeft(pivot.RightChild);
            pivot.SetRight(node.RightChild);
            node.SetRight(pivot);
            J29(node,pivot);
        }
    }

    /// <summary>
    /// Keeps a key-to-value table and a value-to-key table side by side so that lookups work in
    /// both directions. Writes go to both, except that a null value is kept only forward by the
    /// indexer and skipped by S2E.
    /// </summary>
    internal sealed class TwoWayMap<TKey,TValue>:zaldaNia.Utils.IMapper<TKey,TValue>where TKey:class where TValue:class
    {
        private readonly Myk<TValue,TKey> backward=new Myk<TValue,TKey>();
        private readonly Myk<TKey,TValue> forward=new Myk<TKey,TValue>();

        /// <summary>
        /// Returns the live backward table object, not a copy.
        /// </summary>
        public zaldaNia.Utils.IMapper<TValue,TKey> x2x()
        {
            return backward;
        }

        public zaldaNia.Utils.IMapper<TKey,TValue> x2P()
        {
            return forward;
        }

        public bool x2r()
        {
            return forward.RyI();
        }

        public TValue g2y(TKey key)
        {
            return forward[key];
        }

        public TKey w2L(TValue value)
        {
            return backward[value];
        }

        /// <summary>
        /// Rebuilds both tables: clears them, then loads each key with its selected value.
        /// </summary>
        public void R2A(IEnumerable<TKey> keys,Func<TKey,TValue> selector)
        {
            backward.Clear();
            forward.Clear();
            S2E(keys,selector);
        }

        /// <summary>
        /// Adds each item with its selected value to both tables. Items whose selector returns null
        /// are left out of both.
        /// </summary>
        public void S2E<TItem>(IEnumerable<TItem> items,Func<TItem,TValue> selector)where TItem:TKey
        {
            foreach(var item in items)
            {
                var value=selector(item);
                if(value!=null)
                {
                    backward[value]=item;
                    forward[item]=value;
                }
            }
        }

        public TValue this[TKey key]
        {
            get
            {
                return forward[key];
            }

            // The forward entry is always written, even for null; the backward entry only for a
            // non-null value, so null never becomes a backward key.
            set
            {
                forward[key]=value;
                if(value!=null)
                {
                    backward[value]=key;
                }
            }
        }

        /// <summary>
        /// Reads the current value first so that its backward entry can be removed with the forward
        /// one. A null value has no backward entry.
        /// </summary>
        public void a2l(TKey key)
        {
            var value=forward[key];
            forward.Remove(key);
            if(value!=null)
            {
                backward.Remove(value);
            }
        }

        /// <summary>
        /// Writes both directions without the null check that the indexer setter makes.
        /// </summary>
        public void o2R(TKey key,TValue value)
        {
            forward[key]=value;
            backward[value]=key;
        }
    }

    /// <summary>
    /// Base for comparer-ordered binary trees of reference items. It holds the root and an item
    /// count that subclasses keep up in Insert and INrO, and it supplies search, minimum, successor
    /// and in-order listing on top of B2n.
    /// </summary>
    internal abstract class SortedTree<T>where T:class
    {
        private readonly IComparer<T> comparer;
        /// <summary>
        /// Root node; null means the tree is empty.
        /// </summary>
        protected SortedTreeNode<T> i2Z;
        /// <summary>
        /// Item count; the base class never changes it.
        /// </summary>
        protected int o2s;

        public abstract void INrO(T item);

        public abstract void Insert(T item);

        public SortedTree(IComparer<T> comparer)
        {
            this.comparer=comparer;
        }

        public SortedTreeNode<T> D2V()
        {
            return i2Z;
        }

        public void X2D()
        {
            i2Z=null;
        }

        public bool Empty
        {
            get
            {
                return i2Z==null;
            }
        }

        /// <summary>
        /// Smallest item by the comparer, or null when the tree is empty.
        /// </summary>
        public T p2f()
        {
            if(Empty)
            {
                return default(T);
            }

            return GetLeftmost(i2Z).Item;
        }

        /// <summary>
        /// Removes and returns the smallest item, or null when empty. Removal goes through the
        /// subclass's INrO, which finds the item again by comparison.
        /// </summary>
        public T J2j()
        {
            if(Empty)
            {
                return default(T);
            }

            var smallest=GetLeftmost(i2Z).Item;
            INrO(smallest);
            return smallest;
        }

        public bool g2w(T item)
        {
            return X2b(item)!=null;
        }

        public int N2T()
        {
            return o2s;
        }

        protected int B2n(T first,T second)
        {
            return comparer.Compare(first,second);
        }

        /// <summary>
        /// Returns the node whose item compares equal, or null once the path runs off the tree. For
        /// example, looking up 5 in a tree holding 3 and 7 ends at 7's empty left link.
        /// </summary>
        protected SortedTreeNode<T> X2b(T item)
        {
            var node=i2Z;
            while(node!=null)
            {
                if(B2n(item,node.Item)<0)
                {
                    node=node.LeftChild;
                }
                else if(B2n(item,node.Item)>0)
                {
                    node=node.RightChild;
                }
                else
                {
                    return node;
                }
            }

            return node;
        }

        /// <summary>
        /// Swaps two nodes' items and leaves every link in place; rotations and removal move items
        /// this way instead of relinking nodes.
        /// </summary>
        protected static void J29(SortedTreeNode<T> first,SortedTreeNode<T> second)
        {
            var value=first.Item;
            first.Item=second.Item;
            second.Item=value;
        }

        /// <summary>
        /// node must be non-null; returns the node with the smallest item in its subtree.
        /// </summary>
        protected SortedTreeNode<T> GetLeftmost(SortedTreeNode<T> node)
        {
            while(node.LeftChild!=null)
            {
                node=node.LeftChild;
            }

            return node;
        }

        /// <summary>
        /// In-order successor through parent links: the leftmost node of the right subtree if there
        /// is one, otherwise the first ancestor reached from a left child. Returns null for the
        /// node with the largest item.
        /// </summary>
        protected SortedTreeNode<T> I2t(SortedTreeNode<T> node)
        {
            if(node.RightChild!=null)
            {
                return GetLeftmost(node.RightChild);
            }

            var parent=node.Parent;
            while(parent!=null&&node==parent.RightChild)
            {
                node=parent;
                parent=parent.Parent;
            }

            return parent;
        }

        /// <summary>
        /// Cursor over a newly built list, so later tree changes do not appear in it.
        /// </summary>
        public zaldaNia.Utils.ICursor<T> q2q()
        {
            return k2k().GetCursor();
        }

        /// <summary>
        /// Builds a new list by recursive traversal, with recursion depth equal to tree height; an
        /// empty tree gives an empty list.
        /// </summary>
        public zaldaNia.Utils.YList<T> k2k()
        {
            var list=new zaldaNia.Utils.YList<T>();
            if(D2V()!=null)
            {
                AddInOrder(D2V(),list);
            }

            return list;
        }

        /// <summary>
        /// Appends the Left() subtree's items, then node's item, then the Right() subtree's items.
        /// </summary>
        private void AddInOrder(SortedTreeNode<T> node,zaldaNia.Utils.YList<T> list)
        {
            if(node.Left()!=null)
            {
                AddInOrder(node.Left(),list);
            }

            list.Add(node.Item);
            if(node.Right()!=null)
            {
                AddInOrder(node.Right(),list);
            }
        }
    }

    /// <summary>
    /// Bit set over an int array with 32 bits per word, whose length is rounded up by
    /// RoundUpToDoubleWords. size (sgm) is one past the highest set bit, not the capacity. Methods
    /// that read only the first (size+31)/32 words rely on the bits at or above size being clear.
    /// </summary>
    internal class GrowableBitSet:System.ICloneable
    {
        private const int BitsPerWord=32;
        private const string SizeParameterName="nbits";
        private const string NegativeSizeMessage="Argument must be positive.";
        private const string IndexOutOfRangeMessage="Index out of range: ";
        private int[] words;
        private int size;

        public GrowableBitSet()
        {
            // Starts with room for 64 bits, that is, two words, and size 0.
            words=new int[RoundUpToDoubleWords(64)/BitsPerWord];
            SetSize(0);
        }

        public GrowableBitSet(int bitCount)
        {
            if(bitCount<0)
            {
                throw new ArgumentOutOfRangeException(SizeParameterName,bitCount,NegativeSizeMessage);
            }

            // For example, 100 bits rounds to 128 and gives 4 words; 0 gives an empty array that
            // grows on the first set.
            bitCount=RoundUpToDoubleWords(bitCount)/BitsPerWord;
            words=new int[bitCount];
            SetSize(0);
        }

        /// <summary>
        /// Rounds up to a multiple of 64: 1 and 64 give 64, and 65 gives 128. int.MaxValue is
        /// returned as is, because adding 63 to it would overflow.
        /// </summary>
        private static int RoundUpToDoubleWords(int bitCount)
        {
            if(bitCount==int.MaxValue)
            {
                return int.MaxValue;
            }

            return (bitCount+BitsPerWord*2-1)>>6<<6;
        }

        /// <summary>
        /// Counts set bits, scanning only the words that hold bits below size; all-ones words skip
        /// BitCount.
        /// </summary>
        public int Q2C()
        {
            var count=0;
            var wordCount=(sgm()+BitsPerWord-1)/BitsPerWord;
            for(var i=0;i<wordCount;i++)
            {
                var word=words[i];
                if(word==-1)
                {
                    count+=BitsPerWord;
                }
                else if(word!=0)
                {
                    count+=BitCount(word);
                }
            }

            return count;
        }

        /// <summary>
        /// Population count by pairwise sums. The low 31 bits are added up in fields of 2, 4, 8, 16
        /// and then 32 bits. The sign bit is masked off first so that the arithmetic shifts see a
        /// non-negative value, and it is added back at the end. For example, 11 (binary 1011) gives
        /// 3, and -1 gives 31+1=32.
        /// </summary>
        private static int BitCount(int word)
        {
            var bits=word&int.MaxValue;
            bits=(bits&1431655765)+((bits>>1)&1431655765);
            bits=(bits&858993459)+((bits>>2)&858993459);
            bits=(bits&252645135)+((bits>>4)&252645135);
            bits=(bits&0b_1111_1111_0000_0000_1111_1111)+((bits>>8)&0b_1111_1111_0000_0000_1111_1111);
            bits=(bits&0b_0000_0000_0000_0000_1111_1111_1111_1111)+((bits>>16)&0b_0000_0000_0000_0000_1111_1111_1111_1111);
            return bits+(int)((uint)word>>BitsPerWord-1);
        }

        /// <summary>
        /// In-place union. Nothing happens when other is this set or is empty. Only words up to
        /// other's last used word are ORed, after growing this array if needed. For example, other
        /// with size 70 has its last bit 69 in word 2, so words 0..2 are ORed. size becomes the
        /// larger of the two.
        /// </summary>
        public void Q2z(GrowableBitSet other)
        {
            if(this==other||other.sgm()==0)
            {
                return;
            }

            var lastBit=other.sgm()-1;
            var lastWord=lastBit/BitsPerWord;
            if(lastWord>=words.Length)
            {
                EnsureCapacity(lastBit);
            }

            for(var i=0;i<=lastWord;i++)
            {
                words[i]|=other.words[i];
            }

            SetSize(Math.Max(sgm(),other.sgm()));
        }

        /// <summary>
        /// Clears one bit. Indices at or past size are already clear, so they change nothing;
        /// negative indices throw.
        /// </summary>
        public void qgd(int index)
        {
            if(index<0)
            {
                throw new IndexOutOfRangeException();
            }

            if(index>=sgm())
            {
                return;
            }

            var wordIndex=index/BitsPerWord;
            words[wordIndex]&=~(1<<((int)((uint)index%BitsPerWord)));
            // Only clearing the highest set bit changes size, and then words are scanned downward
            // for the next highest set bit. With bits {3, 40} and size 41, clearing 40 empties
            // word 1; word 0 is 8 with 28 leading zeros, so size becomes 32-28=4.
            if(sgm()!=index+1)
            {
                return;
            }

            for(var i=wordIndex;i>=0;i--)
            {
                var word=words[i];
                if(word!=0)
                {
                    SetSize(i*BitsPerWord+BitsPerWord-LeadingZeroCount(word));
                    return;
                }
            }

            SetSize(0);
        }

        /// <summary>
        /// Bits at or past size read false without touching the array. A negative index is always
        /// below size, so it still reaches the throw.
        /// </summary>
        public bool ogW(int index)
        {
            if(index>=sgm())
            {
                return false;
            }

            if(index<0)
            {
                throw new IndexOutOfRangeException();
            }

            var wordIndex=index/BitsPerWord;
            return (words[wordIndex]&(1<<((int)((uint)index%BitsPerWord))))!=0;
        }

        /// <summary>
        /// Grows the array when the bit's word lies past its end, and extends size when this
        /// becomes the highest set bit.
        /// </summary>
        public void Cg2(int index)
        {
            if(index<0)
            {
                throw new IndexOutOfRangeException();
            }

            var wordIndex=index/BitsPerWord;
            if(wordIndex>words.Length-1)
            {
                EnsureCapacity(index);
            }

            words[wordIndex]|=1<<((int)((uint)index%BitsPerWord));
            if(index>=sgm())
            {
                SetSize(index+1);
            }
        }

        /// <summary>
        /// Replaces the array with one large enough for bit index, rounded to 64 bits, copying only
        /// the words in use. For example, index 69 needs 70 bits, which rounds to 128, so 4 words.
        /// </summary>
        private void EnsureCapacity(int index)
        {
            var newWords=new int[RoundUpToDoubleWords(index+1)/BitsPerWord];
            if(sgm()>0)
            {
                Array.Copy(words,0,newWords,0,(sgm()+BitsPerWord-1)/BitsPerWord);
            }

            words=newWords;
        }

        /// <summary>
        /// Capacity of the current array in bits, not the logical size.
        /// </summary>
        public int qg7()
        {
            return words.Length*BitsPerWord;
        }

        public int sgm()
        {
            return size;
        }

        private void SetSize(int value)
        {
            size=value;
        }

        /// <summary>
        /// Lists set indices in ascending order, such as {1, 5, 9}; an empty set prints {}.
        /// </summary>
        public override string ToString()
        {
            var builder=new System.Text.StringBuilder(sgm()+2);
            builder.Append('{');
            var separatorNeeded=false;
            for(var i=0;i<sgm();i++)
            {
                if(ogW(i))
                {
                    if(separatorNeeded)
                    {
                        builder.Append(", ");
                    }

                    builder.Append(i);
                    if(!separatorNeeded)
                    {
                        separatorNeeded=true;
                    }
                }
            }

            builder.Append('}');
            return builder.ToString();
        }

        /// <summary>
        /// Shallow copy whose word array is replaced by a new one trimmed to the words that size
        /// needs, rounded to 64 bits. The copy's capacity can be smaller than the source's, and
        /// later changes to either do not reach the other.
        /// </summary>
        public object Clone()
        {
            var copy=(GrowableBitSet)MemberwiseClone();
            var wordCount=RoundUpToDoubleWords(sgm())/BitsPerWord;
            copy.words=new int[wordCount];
            Array.Copy(words,0,copy.words,0,wordCount);
            copy.SetSize(sgm());
            return copy;
        }

        /// <summary>
        /// Equal when both have the same size and the same words up to the last one in use;
        /// capacities may differ.
        /// </summary>
        public override bool Equals(object obj)
        {
            if(this==obj)
            {
                return true;
            }

            if(obj is GrowableBitSet)
            {
                var other=(GrowableBitSet)obj;
                if(sgm()==other.sgm())
                {
                    for(var i=(sgm()+BitsPerWord-1)/BitsPerWord-1;i>=0;i--)
                    {
                        if(words[i]!=other.words[i])
                        {
                            return false;
                        }
                    }

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Index of the first set bit at or after fromIndex, or -1 if none lies below size. A
        /// partial first word is masked first: fromIndex 35 gives word 1, bit 3, and -1&lt;&lt;3
        /// drops bits 32..34 before the trailing zeros are counted.
        /// </summary>
        public int PgX(int fromIndex)
        {
            if(fromIndex<0)
            {
                throw new IndexOutOfRangeException(IndexOutOfRangeMessage+fromIndex);
            }

            if(fromIndex>=sgm())
            {
                return -1;
            }

            var wordIndex=fromIndex/BitsPerWord;
            var bitIndex=fromIndex%BitsPerWord;
            int lastWord;
            if(bitIndex!=0)
            {
                var word=words[wordIndex];
                word&=-1<<bitIndex;
                if(word!=0)
                {
                    return BitsPerWord*wordIndex+TrailingZeroCount(word);
                }

                wordIndex++;
            }

            // Whole words from here up to the one holding bit size-1.
            lastWord=(sgm()-1)/BitsPerWord;
            var i=wordIndex;
            for(;i<=lastWord;i++)
            {
                if(words[i]!=0)
                {
                    return i*BitsPerWord+TrailingZeroCount(words[i]);
                }
            }

            return -1;
        }

        /// <summary>
        /// Sets the bits in [fromIndex, toIndex), so toIndex itself stays clear, and an empty range
        /// does nothing. For (30, 35), word 0 gets bits 30 and 31 from -1&lt;&lt;30, word 1 gets
        /// its low three bits from uint.MaxValue&gt;&gt;29, and size grows to at least 35.
        /// </summary>
        public void Qg5(int fromIndex,int toIndex)
        {
            if(fromIndex<0||toIndex<0||toIndex<fromIndex)
            {
                throw new IndexOutOfRangeException();
            }

            if(toIndex<=fromIndex)
            {
                return;
            }

            var firstWord=fromIndex/BitsPerWord;
            var lastWord=toIndex/BitsPerWord;
            // Capacity is checked against toIndex-1, the last bit set. When toIndex is a multiple
            // of 32, lastWord can lie past the array, but endBit is then 0 and that word is never
            // touched.
            if((toIndex-1)/BitsPerWord>=words.Length)
            {
                EnsureCapacity(toIndex-1);
            }

            var endBit=toIndex%BitsPerWord;
            var startBit=fromIndex%BitsPerWord;
            if(firstWord<lastWord)
            {
                words[firstWord]|=-1<<startBit;
                if(endBit>0)
                {
                    words[lastWord]|=(int)(uint.MaxValue>>(BitsPerWord-endBit));
                }

                var i=firstWord+1;
                for(;i<lastWord;i++)
                {
                    words[i]=-1;
                }
            }
            else
            {
                int mask;
                if(endBit>0)
                {
                    mask=((int)(uint.MaxValue>>(BitsPerWord-endBit)))&(-1<<startBit);
                }
                else
                {
                    mask=-1<<startBit;
                }

                words[firstWord]|=mask;
            }

            if(sgm()<toIndex)
            {
                SetSize(toIndex);
            }
        }

        /// <summary>
        /// Clears the bits in [fromIndex, toIndex). Bits at or past size are already clear, so the
        /// range is cut to size, and nothing happens if it starts there or ends up empty.
        /// </summary>
        public void kgy(int fromIndex,int toIndex)
        {
            if(fromIndex<0||toIndex<0||toIndex<fromIndex)
            {
                throw new IndexOutOfRangeException();
            }

            if(fromIndex>=sgm())
            {
                return;
            }

            if(toIndex>sgm())
            {
                toIndex=sgm();
            }

            if(toIndex<=fromIndex)
            {
                return;
            }

            var firstWord=fromIndex/BitsPerWord;
            var lastWord=toIndex/BitsPerWord;
            var startBit=fromIndex%BitsPerWord;
            // Spanning case: the first word keeps only its bits below startBit, the last word
            // keeps only its bits from endBit up, and any words between are zeroed. With endBit 0
            // the last word lies past the range and is left alone, which matters when toIndex
            // equals the capacity.
            if(firstWord<lastWord)
            {
                if(startBit>0)
                {
                    words[firstWord]&=(int)(uint.MaxValue>>(BitsPerWord-startBit));
                }
                else
                {
                    words[firstWord]=0;
                }

                var endBit=toIndex%BitsPerWord;
                if(endBit>0)
                {
                    words[lastWord]&=-1<<endBit;
                }

                var i=firstWord+1;
                for(;i<lastWord;i++)
                {
                    words[i]=0;
                }
            }
            else
            {
                // Single-word case: the mask keeps the bits below startBit and those at or above
                // toIndex%32, clearing the ones between.
                int mask;
                if(startBit>0)
                {
                    mask=((int)(uint.MaxValue>>(BitsPerWord-startBit)))|(-1<<(toIndex%BitsPerWord));
                }
                else
                {
                    mask=-1<<(toIndex%BitsPerWord);
                }

                words[firstWord]&=mask;
            }

            // Clearing up to size may remove the highest set bits, so size is recomputed from
            // firstWord downward. With bits {2, 33}, kgy(10, 40) cuts toIndex to 34 and clears bit
            // 33; word 0 still holds bit 2, so size becomes 3.
            if(sgm()<=toIndex)
            {
                for(var k=firstWord;k>=0;k--)
                {
                    var word=words[k];
                    if(word!=0)
                    {
                        SetSize(k*BitsPerWord+BitsPerWord-LeadingZeroCount(word));
                        return;
                    }
                }

                SetSize(0);
            }
        }

        /// <summary>
        /// Counts the zero bits above the highest set bit without branches. Each step tests whether
        /// the upper part of the remaining window is empty, adds that width and shifts the window
        /// up, narrowing from 16 to 8, 4 and 2 bits; the last two bits are settled from top. For
        /// example, 8 gives 28, 1 gives 31, and 0 gives 32.
        /// </summary>
        private static int LeadingZeroCount(int value)
        {
            var shift=(-(int)((uint)value>>16)>>16)&16;
            var count=16-shift;
            var bits=(int)((uint)value>>shift);
            shift=(int)((uint)(bits-256)>>16)&8;
            count+=shift;
            bits<<=shift;
            shift=(int)((uint)(bits-4096)>>16)&4;
            count+=shift;
            bits<<=shift;
            shift=(int)((uint)(bits-16384)>>16)&2;
            count+=shift;
            var top=(int)((uint)(bits<<shift)>>14);
            shift=top&~(top>>1);
            return count+2-shift;
        }

        /// <summary>
        /// Counts the zero bits below the lowest set bit, giving 32 for zero. Starting from 31,
        /// each left shift by 16, 8, 4, 2 and 1 that leaves a nonzero value shows a set bit in the
        /// low part, so that width is subtracted. For 8, the shifts by 16, 8 and 4 stay nonzero
        /// (31-16-8-4=3), and the shifts by 2 and 1 push the bit out.
        /// </summary>
        private static int TrailingZeroCount(int value)
        {
            if(value==0)
            {
                return BitsPerWord;
            }

            int shifted;
            var count=BitsPerWord-1;
            shifted=value<<(BitsPerWord/2);
            if(shifted!=0)
            {
                count-=BitsPerWord>>1;
                value=shifted;
            }

            shifted=value<<(BitsPerWord/4);
            if(shifted!=0)
            {
                count-=BitsPerWord>>2;
                value=shifted;
            }

            shifted=value<<(BitsPerWord/8);
            if(shifted!=0)
            {
                count-=BitsPerWord>>3;
                value=shifted;
            }

            shifted=value<<(BitsPerWord/16);
            if(shifted!=0)
            {
                count-=BitsPerWord>>4;
                value=shifted;
            }

            shifted=value<<1;
            if(shifted!=0)
            {
                count--;
            }

            return count;
        }

        /// <summary>
        /// Combines the first word with size, using size alone when the array has no words.
        /// </summary>
        public override int GetHashCode()
        {
            if(words.Length==0)
            {
                return sgm();
            }

            return words[0]^sgm();
        }
    }

    /// <summary>
    /// Fixed-capacity FIFO over an array one slot longer than the capacity, so head==tail means
    /// empty and a full queue leaves one slot unused. Enqueue and dequeue wrap at limit back to
    /// first. No method checks for full or empty, so callers must keep between 0 and capacity
    /// items.
    /// </summary>
    internal sealed class RingQueue<T>
    {
        private readonly T[] items;
        /// <summary>
        /// Set to 0, with limit one past the last slot; together they mark the wrap points.
        /// </summary>
        private readonly int first;
        private readonly int limit;
        private int head;
        private int tail;

        public RingQueue(int capacity)
        {
            items=new T[capacity+1];
            tail=head=first=0;
            limit=first+capacity+1;
        }

        /// <summary>
        /// Enqueues the source items in order; source must not hold more than capacity items.
        /// </summary>
        public RingQueue(T[] source,int capacity):this(capacity)
        {
            for(var i=0;i<source.Length;i++)
            {
                agx(source[i]);
            }
        }

        /// <summary>
        /// Builds an iterator over the collection and passes it to the iterator constructor.
        /// </summary>
        public RingQueue(ICollection<T> source,int capacity):this(CollectionUtil.CreateIterator(source),capacity)
        {
        }

        internal RingQueue(IForwardIterator<T> source,int capacity):this(capacity)
        {
            while(source.HasNext)
            {
                agx(source.Next());
            }
        }

        public RingQueue(zaldaNia.Utils.YList<T> source,int capacity):this(capacity)
        {
            for(zaldaNia.Utils.ListCell<T> cell=source.FirstCell;cell!=null;cell=cell.Next)
            {
                agx(cell.Info);
            }
        }

        public RingQueue(zaldaNia.Utils.ILinkedItemEnumerable<T> source,int capacity):this(capacity)
        {
            foreach(var item in source)
            {
                agx(item);
            }
        }

        /// <summary>
        /// Peeks at the oldest item without removing it; callers check Empty first.
        /// </summary>
        public T Top()
        {
            return items[head];
        }

        /// <summary>
        /// Dequeues the oldest item. The slot is not cleared, so the array keeps the reference
        /// until it is overwritten.
        /// </summary>
        public T Ugu()
        {
            var item=items[head++];
            if(head==limit)
            {
                head=first;
            }

            return item;
        }

        /// <summary>
        /// Same steps as Ugu.
        /// </summary>
        public T BgR()
        {
            var item=items[head++];
            if(head==limit)
            {
                head=first;
            }

            return item;
        }

        /// <summary>
        /// Enqueues at tail, with the same steps as agx.
        /// </summary>
        public void Rge(T item)
        {
            items[tail++]=item;
            if(tail==limit)
            {
                tail=first;
            }
        }

        public void agx(T item)
        {
            items[tail++]=item;
            if(tail==limit)
            {
                tail=first;
            }
        }

        /// <summary>
        /// Empties the queue by resetting both indices; stored references stay in the array.
        /// </summary>
        public void YgP()
        {
            tail=head=first;
        }

        /// <summary>
        /// A negative tail-head means the data wraps, so the slot count is added back. With
        /// capacity 4, limit is 5; head 3 and tail 1 give -2+5=3 items, in slots 3, 4 and 0.
        /// </summary>
        public int PgO()
        {
            var count=tail-head;
            if(count>=0)
            {
                return count;
            }

            return limit-first+count;
        }

        public int Ygr()
        {
            return items.Length-1;
        }

        public bool Empty
        {
            get
            {
                return head==tail;
            }
        }

        /// <summary>
        /// Prints the count, then the items oldest first: from head up to tail or limit, and then,
        /// if the data wraps, from first up to tail.
        /// </summary>
        public override string ToString()
        {
            var text="size=["+PgO().ToString()+"]";
            int i;
            for(i=head;i<tail&&i<limit;i++)
            {
                text+=" "+items[i].ToString();
            }

            if(tail<head)
            {
                for(i=first;i<tail;i++)
                {
                    text+=" "+items[i].ToString();
                }
            }

            return text;
        }
    }

    /// <summary>
    /// Fixed-capacity LIFO. top is the index of the newest item and -1 when empty. Peek, pop and
    /// push do no checks of their own, so an empty pop or a push past capacity throws from the
    /// array index.
    /// </summary>
    internal sealed class ArrayStack<T>
    {
        private readonly T[] items;
        private int top;

        public ArrayStack(int capacity)
        {
            items=new T[capacity];
            top=-1;
        }

        public T Top()
        {
            return items[top];
        }

        /// <summary>
        /// Returns the newest item and moves top down; the slot is not cleared.
        /// </summary>
        public T hgJ()
        {
            return items[top--];
        }

        public void CgT(T item)
        {
            items[++top]=item;
        }

        /// <summary>
        /// Empties the stack by resetting top only.
        /// </summary>
        public void pgU()
        {
            top=-1;
        }

        /// <summary>
        /// Item count, one more than the top index.
        /// </summary>
        public int ygn()
        {
            return top+1;
        }

        public int VgH()
        {
            return items.Length;
        }

        public bool Empty
        {
            get
            {
                return top<0;
            }
        }
    }

    /// <summary>
    /// Each enumeration gets a new enumerator over source. Within one enumerator, items already
    /// pulled are kept, so Reset can replay them without enumerating source again.
    /// </summary>
    internal sealed class CachingEnumerable<T>:System.Collections.Generic.IEnumerable<T>
    {
        private readonly IEnumerable<T> source;

        public CachingEnumerable(IEnumerable<T> source)
        {
            this.source=source;
        }

        public IEnumerator<T> GetEnumerator()
        {
            return new CachingEnumerator(source.GetEnumerator());
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private sealed class CachingEnumerator:IEnumerator<T>
        {
            private int index;
            private readonly List<T> cache;
            private readonly IEnumerator<T> source;
            private bool exhausted;

            public CachingEnumerator(IEnumerator<T> source)
            {
                cache=new List<T>();
                // int.MaxValue marks the state before the first MoveNext: Current throws, and
                // MoveNext's replay test fails, so the first call pulls from source.
                index=int.MaxValue;
                this.source=source;
            }

            public T Current
            {
                get
                {
                    if(index<cache.Count)
                    {
                        return cache[index];
                    }

                    throw new InvalidOperationException();
                }
            }

            /// <summary>
            /// Drops the cache and disposes the source enumerator.
            /// </summary>
            public void Dispose()
            {
                cache.Clear();
                source.Dispose();
            }

            /// <summary>
            /// Replays the cache while index is behind its last entry. Once caught up, it pulls the
            /// next source item and appends it, and after source ends it records that so source is
            /// not asked again. After three items and a Reset, three calls replay cache[0..2] and
            /// the fourth pulls from source.
            /// </summary>
            public bool MoveNext()
            {
                if(index<cache.Count-1)
                {
                    index++;
                    return true;
                }

                if(exhausted)
                {
                    return false;
                }

                if(source.MoveNext())
                {
                    var item=source.Current;
                    cache.Add(item);
                    index=cache.Count-1;
                    return true;
                }

                exhausted=true;
                return false;
            }

            /// <summary>
            /// Rewinds to just before the first cached item; source is not reset.
            /// </summary>
            public void Reset()
            {
                index=-1;
            }

            object System.Collections.IEnumerator.Current
            {
                get
                {
                    return Current;
                }
            }
        }
    }

    /// <summary>
    /// Presents a TSource sequence as TResult by casting each element when it is read through
    /// IEnumerable&lt;TResult&gt;.
    /// </summary>
    internal sealed class CastingEnumerable<TSource,TResult>:System.Collections.Generic.IEnumerable<TResult>
    {
        private readonly IEnumerable<TSource> source;

        public CastingEnumerable(IEnumerable<TSource> source)
        {
            this.source=source;
        }

        IEnumerator<TResult> System.Collections.Generic.IEnumerable<TResult>.GetEnumerator()
        {
            return new CastingEnumerator<TSource,TResult>(source.GetEnumerator());
        }

        /// <summary>
        /// Returns source's own enumerator, uncast. A foreach over a variable typed as this class
        /// binds to this public method and yields object elements; typed elements come only through
        /// the IEnumerable&lt;TResult&gt; interface.
        /// </summary>
        public System.Collections.IEnumerator GetEnumerator()
        {
            return source.GetEnumerator();
        }
    }

    internal sealed class CastingEnumerator<TSource,TResult>:System.Collections.Generic.IEnumerator<TResult>
    {
        private readonly IEnumerator<TSource> source;

        public CastingEnumerator(IEnumerator<TSource> source)
        {
            this.source=source;
        }

        public TResult Current
        {
            get
            {
                // Casting through object lets the compiler accept a conversion between two
                // unrelated type parameters. At run time it is a reference or unboxing cast, which
                // throws when the element cannot be converted.
                return (TResult)(object)source.Current;
            }
        }

        public void Dispose()
        {
            source.Dispose();
        }

        public bool MoveNext()
        {
            return source.MoveNext();
        }

        public void Reset()
        {
            source.Reset();
        }

        /// <summary>
        /// Returns the element uncast.
        /// </summary>
        object System.Collections.IEnumerator.Current
        {
            get
            {
                return source.Current;
            }
        }
    }

    /// <summary>
    /// Adapts a non-generic enumerator to IEnumerator&lt;T&gt; by casting each Current to T; the
    /// cast throws when an element is not a T.
    /// </summary>
    internal sealed class TypedEnumerator<T>:System.Collections.Generic.IEnumerator<T>
    {
        private readonly System.Collections.IEnumerator source;

        public TypedEnumerator(System.Collections.IEnumerator source)
        {
            this.source=source;
        }

        public T Current
        {
            get
            {
                return(T)source.Current;
            }
        }

        /// <summary>
        /// Does nothing; the wrapped enumerator is not disposed here.
        /// </summary>
        public void Dispose()
        {
        }

        public bool MoveNext()
        {
            return source.MoveNext();
        }

        public void Reset()
        {
            source.Reset();
        }

        object System.Collections.IEnumerator.Current
        {
            get
            {
                return source.Current;
            }
        }
    }
}
