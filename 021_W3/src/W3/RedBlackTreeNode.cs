namespace W3
{
    /**
     * Central base class for all tree-like data structures that internally rely on a random access tree represented
     * by tree nodes.
     */
    internal class RedBlackTreeNode<T> where T : class
    {
        /// <summary>
        /// Plain links. Only SetLeft and SetRight keep the child's parent pointer consistent.
        /// </summary>
        internal RedBlackTreeNode<T> parent;
        internal RedBlackTreeNode<T> left;
        internal RedBlackTreeNode<T> right;

        /// <summary>
        /// The payload of this node.
        /// </summary>
        internal T data;

        /// <summary>
        /// Colour flag used by the tree algorithms. This class does not interpret its values.
        /// </summary>
        internal sbyte color;

        public RedBlackTreeNode(T data)
        {
            this.data = data;
        }

        /// <summary>
        /// Does not clear the parent of any previous left child. Callers must detach it themselves.
        /// </summary>
        internal void SetLeft(RedBlackTreeNode<T> node)
        {
            left = node;
            if (node != null)
            {
                node.parent = this;
            }
        }

        internal void SetRight(RedBlackTreeNode<T> node)
        {
            right = node;
            if (node != null)
            {
                node.parent = this;
            }
        }

        public RedBlackTreeNode<T> Left() => left;

        public RedBlackTreeNode<T> Right() => right;

        public override string ToString() => $"{data} / {color}";
    }
}
