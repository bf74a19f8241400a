using System;
namespace zaldaNia.Layout.Hierarchical
{
    /// <summary>
    /// Single row or column alignment setting describing alignment along a certain axis.
    /// </summary>
    /// <see cref="M:zaldaNia.Layout.Hierarchical.HierarchicalLayouter.SetGroupAlignmentPolicy(zaldaNia.Layout.Graph.Node,zaldaNia.Layout.Hierarchical.GroupAlignmentPolicy)" />
    /// <see cref="M:zaldaNia.Layout.Hierarchical.HierarchicalLayouter.GetGroupAlignmentPolicy(zaldaNia.Layout.Graph.Node)" />
    public enum GroupAlignmentPolicy : sbyte
    {
        /// <summary>Top alignment, left alignment respectively</summary>
        Top = 0x0010 | 0x0002,
        /// <summary>Center alignment</summary>
        Center = 0x0040 | 0x0002,
        /// <summary>Bottom alignment, right alignment respectively</summary>
        Bottom = 0x0020 | 0x0002,
    }
}
