#pragma warning disable

using System;
using zaldaNia.Algorithms;
using zaldaNia.Layout;
using zaldaNia.Layout.Tree;
using zaldaNia.Layout.Radial;
using zaldaNia.Layout.Graph;
using zaldaNia.Geometry;
using zaldaNia.Utils;

namespace W3
{
    /// <summary>
    /// Node of the tree that is used to arrange nodes radially.
    /// </summary>
    internal class RadialTreeNode
    {
        internal double Radius;
        internal double StartAngle;
        internal double SectorSize;
        internal double Offset;
        internal double MinExtent;
        internal double MaxExtent;
        internal double Spacing;
        internal int Index;
        internal int Depth;
        internal double Size;
        internal RadialTreeNode Parent;
        internal YList<RadialTreeNode> Children;
        internal YList<RadialTreeNode> Siblings;

        /// <summary>
        /// The constructor of the class creates a new instance and sets the specified values.
        /// </summary>
        /// <param name="depth">the depth of this node in the tree-hierarchy</param>
        /// <param name="index">the index of this node</param>
        public RadialTreeNode(int depth, int index)
        {
            Depth = depth;
            Index = index;
        }

        internal double GetCenterAngle()
        {
            // The middle of the sector. For example, a start of 1.0 with a size of 0.5 gives 1.25.
            return StartAngle + SectorSize / 2;
        }

        /// <summary>
        /// Clears only the angular and extent values. Radius, spacing, size and the tree links stay
        /// as they are.
        /// </summary>
        internal void Reset()
        {
            StartAngle = 0;
            SectorSize = 0;
            MinExtent = 0;
            MaxExtent = 0;
            Offset = 0;
        }

        /// <summary>
        /// This method adds a new child to this node.
        /// </summary>
        public void AddChild(RadialTreeNode child)
        {
            if (Children == null)
            {
                Children = new YList<RadialTreeNode>();
            }
            Children.Add(child);
        }

        /// <summary>
        /// This method adds a new right sibling to this node.
        /// </summary>
        public void AddSibling(RadialTreeNode sibling)
        {
            if (Siblings == null)
            {
                Siblings = new YList<RadialTreeNode>();
            }
            Siblings.Add(sibling);
        }

        /// <summary>
        /// This method returns true if this node has children, false otherwise.
        /// </summary>
        public bool HasChildren()
        {
            return Children != null && Children.tRP != 0;
        }

        public void SortChildren()
        {
            if (Children != null)
            {
                // Sorts by ascending depth. This is a stable comparison, since depths are small
                // ints.
                Children.Sort((o1, o2) => o1.Depth - o2.Depth);
            }
        }
    }
}
