// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  /// <summary>
  /// A node of the balanced search tree SortedTree: its item, its left and right child, its parent and
  /// its balance (right height less left height).
  /// </summary>
  internal partial class SortedTreeNode<T>
  {
    public SortedTreeNode(T item)
    {
      Item = item;
    }

    /// <summary>The item.</summary>
    public T Item { get; set; }

    /// <summary>The left child.</summary>
    public SortedTreeNode<T> LeftChild { get; set; }

    /// <summary>The right child.</summary>
    public SortedTreeNode<T> RightChild { get; set; }

    /// <summary>The parent, null at the root.</summary>
    public SortedTreeNode<T> Parent { get; private set; }

    /// <summary>The balance: right height less left height.</summary>
    public sbyte Balance { get; set; }

    public SortedTreeNode<T> Left() => LeftChild;

    public SortedTreeNode<T> Right() => RightChild;

    /// <summary>Makes the node (which may be null) the left child.</summary>
    public void SetLeft(SortedTreeNode<T> child)
    {
      LeftChild = child;
      if (child != null) child.Parent = this;
    }

    /// <summary>Makes the node (which may be null) the right child.</summary>
    public void SetRight(SortedTreeNode<T> child)
    {
      RightChild = child;
      if (child != null) child.Parent = this;
    }

    public override string ToString() => Item?.ToString();
  }
}
