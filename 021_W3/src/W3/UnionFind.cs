/*
 * Disjoint-set forest over Element objects that each carry an arbitrary value. Find uses path
 * compression and Union attaches the smaller tree under the larger, so size is meaningful only on
 * roots. Detach cuts a single parent link.
 */
using System.Collections.Generic;

namespace W3
{
    internal sealed class UnionFind
    {
        public UnionFind.Element CreateElement(object value)
        {
            return new UnionFind.Element(value);
        }

        /// <summary>
        /// Two passes: the first walks up to the root, and the second repoints every node on the
        /// path directly at it. Example: for the chain a-&gt;b-&gt;c, Find(a) returns c and leaves
        /// both a and b pointing to c.
        /// </summary>
        public UnionFind.Element Find(UnionFind.Element element)
        {
            UnionFind.Element parent = element.parent;
            if (parent == null)
                return element;
            UnionFind.Element root = element;
            for (; root.parent != null; root = root.parent)
            {
            }
            for (; (object)parent != (object)root; parent = element.parent)
            {
                element.parent = root;
                element = parent;
            }
            return root;
        }

        public bool AreInSameSet(UnionFind.Element first, UnionFind.Element second)
        {
            return (object)this.Find(first) == (object)this.Find(second);
        }

        public void Union(UnionFind.Element first, UnionFind.Element second)
        {
            first = this.Find(first);
            second = this.Find(second);
            if ((object)first == (object)second)
                return;
            // On equal sizes, first is placed under second.
            if (first.size > second.size)
            {
                second.parent = first;
                first.size += second.size;
            }
            else
            {
                first.parent = second;
                second.size += first.size;
            }
        }

        /// <summary>
        /// Only the direct link is cut, and the parent's size is reset to 1 regardless of its other
        /// children; the detached element's own size is unchanged.
        /// </summary>
        internal void Detach(UnionFind.Element element)
        {
            UnionFind.Element parent = element.parent;
            if (parent == null)
                return;
            parent.size = 1;
            element.parent = null;
        }

        public void DetachAll(ICollection<UnionFind.Element> elements)
        {
            foreach (UnionFind.Element element in elements)
                this.Detach(element);
        }

        public object GetValue(UnionFind.Element element)
        {
            return element.value;
        }

        internal sealed class Element
        {
            internal UnionFind.Element parent;
            internal int size;
            internal object value;

            internal Element(object value)
            {
                this.size = 1;
                this.parent = null;
                this.value = value;
            }
        }
    }
}
