using System;
using System.Collections.Generic;
using System.Linq;
using W3;
using zaldaNia.Layout;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout.Organic;
using zaldaNia.Utils;

namespace zaldaNia.Layout.Organic
{
  /// <summary>
  /// Contains the organic constraints for a layout.
  /// <para>
  /// This class represents user settable constraints that force nodes to be in specific parts of the final layout or that define other constraints with respect to other layout elements.
  /// </para>
  /// </summary>
  /// <typeparam name="TNode">The type that is used to refer to nodes.</typeparam>
  public sealed class OrganicConstraintData<TNode> where TNode : class
  {
    /// <summary>
    /// Each call to an Add method only records an operation here; nothing is built until
    /// FreezeConstraints runs, so nodes added to a returned collection afterwards still count.
    /// </summary>
    private readonly List<Action<IReadOnlyList<TNode>, ConstraintCollection<TNode>>> operations = new List<Action<IReadOnlyList<TNode>, ConstraintCollection<TNode>>>();

    /// <summary>
    /// Freezes all constraints.
    /// </summary>
    internal void FreezeConstraints<TEdge, TNodeLabel, TEdgeLabel>(zaldaNia.Layout.GraphAdapterImp246Generic<TNode, TEdge, TNodeLabel, TEdgeLabel> specification)
      where TEdge : class
      where TNodeLabel : class
      where TEdgeLabel : class
    {
      // With no recorded operations no constraint mapper is registered at all, rather than an
      // empty one.
      if (operations.Count == 0)
      {
        // no constraints have been set - nothing to do here
        return;
      }

      // A single factory collects the output of every operation, so all constraints end up in one
      // shared set.
      var factory = new ConstraintCollection<TNode>();

      var domain = specification.Nodes;
      // Operations run in the order the Add methods were called.
      foreach (var operation in operations)
      {
        // Every operation gets the same domain, so constraints naming nodes outside the layout are
        // filtered against one consistent node list.
        operation(domain, factory);
      }
      // The domain is queried again here rather than reusing the local list, so the mapper covers
      // exactly the nodes the specification reports at this point.
      var constraints = factory.CreateMapper(specification.Nodes);

      // The lookup is lazy: a node is resolved in the frozen constraints only when the layout asks
      // for it.
      var constraintMapper = Mappers.FromDelegate<TNode, ConstraintNode>(
          (node) => constraints[node]);

      // The mapper is registered under the organic layout's key, where the layout looks for
      // constraints.
      LayoutData<TNode, TEdge, TNodeLabel, TEdgeLabel>.LoadData<ConstraintNode>(specification, OrganicLayout.Kgev, constraintMapper);
    }

    #region Public API

    /// <summary>
    /// Adds a constraint where the minimum distance between two given nodes is enforced.
    /// </summary>
    /// <param name="node1">The first node.</param>
    /// <param name="node2">The second node.</param>
    /// <param name="minimumDistance">The minimum distance.</param>
    public void AddMinimumDistance([NotNull] TNode node1, [NotNull] TNode node2, double minimumDistance)
    {
      operations.Add((domain, factory) =>
      {
        // A pair with either node outside the domain is dropped silently instead of failing.
        if (domain.Contains(node1) && domain.Contains(node2))
        {
          factory.coC(node1, new LayoutConstraint.NodeDistanceConstraint(minimumDistance), node2);
        }
      });
    }
    
    /// <summary>
    /// Adds a constraint where the bounds to contain nodes are "floating", that is, their size is fix, but they
    /// can be moved by the layout.
    /// </summary>
    /// <param name="size">The requested size of this constraint.</param>
    /// <returns>A <see cref="ItemCollection{TNode}"/> containing all the nodes this constraint should be applied to. Add nodes here after the constraint is defined.</returns>
    [NotNull]
    public ItemCollection<TNode> AddFloatingBounds(SizeD size)
    {
      // The collection is returned empty and read only when the operation runs, so callers fill it
      // after this method returns.
      var result = new ItemCollection<TNode>();
      operations.Add(
          (domain, factory) => factory.DGd(result.FilterDomain(domain), new LayoutConstraint.SizeConstraint(size.Width, size.Height)));
      return result;
    }

    /// <summary>
    /// Adds a constraint where the bounds to contain nodes are "fixed", that is nodes are confined to be within the given
    /// bounds.
    /// </summary>
    /// <param name="rectangle">The requested bounds of this constraint.</param>
    /// <returns>A <see cref="ItemCollection{TNode}"/> containing all the nodes this constraint should be applied to. Add nodes here after the constraint is defined.</returns>
    [NotNull]
    public ItemCollection<TNode> AddPinnedBounds(RectD rectangle)
    {
      var result = new ItemCollection<TNode>();
      operations.Add(
          (domain, factory) => factory.DGd(result.FilterDomain(domain),
              new LayoutConstraint.BoundsConstraint(rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height)));
      return result;
    }

    /// <summary>
    /// Adds a constraint that ensures a maximum distance between two given nodes in a given orientation.
    /// </summary>
    /// <param name="node1">The first node.</param>
    /// <param name="node2">The second node.</param>
    /// <param name="distance">The desired maximum distance.</param>
    /// <param name="axis">The orientation relative to which the distance is measured.</param>
    public void AddMaximumDistance([NotNull] TNode node1, [NotNull] TNode node2, double distance, ConstraintOrientation axis)
    {
      operations.Add((domain, factory) =>
      {
        // As with the minimum distance, both nodes must be in the domain or the constraint is
        // skipped.
        if (domain.Contains(node1) && domain.Contains(node2))
        {
          factory.coC(node1, new LayoutConstraint.OrientedNodeDistanceConstraint(distance, axis), node2);
        }
      });
    }

    /// <summary>
    /// Returns a collection that can be used to add nodes to which the fixed distance constraint should be applied.
    /// </summary>
    /// <param name="axis">The axis on which the constraint needs to be satisfied.</param>
    /// <returns>A collection to which the nodes are added.</returns>
    [NotNull]
    public ItemCollection<TNode> AddFixedDistances(ConstraintOrientation axis)
    {
      var result = new ItemCollection<TNode>();
      operations.Add(
          (domain, factory) =>
          {
            factory.DGd(result.FilterDomain(domain), new LayoutConstraint.SequenceConstraint(axis));
          });
      return result;
    }

    /// <summary>
    /// Adds a separation constraint.
    /// <para>
    /// Separation constraints are used for creating a spatial separation between disjoint subsets of the
    /// node set.
    /// </para>
    /// </summary>
    /// <param name="axis">The orientation in which the separation is to be satisfied.</param>
    /// <param name="minimumDistance">The minimum distance between the two sets.</param>
    [NotNull]
    public SeparationConstraint AddSeparationConstraint(
        ConstraintOrientation axis,
        double minimumDistance)
    {
      var result = new SeparationConstraint();
      operations.Add(
          (domain, factory) =>
              factory.xG2(result.FirstSet.FilterDomain(domain), new LayoutConstraint.SeparationConstraint(axis, minimumDistance),
                  result.SecondSet.FilterDomain(domain)));
      return result;
    }

    /// <summary>
    /// Adds an alignment along the specified axis.
    /// </summary>
    /// <param name="axis">The orientation in which the alignment is to be satisfied.</param>
    /// <param name="range">The range for aligned nodes.</param>
    /// <returns>A <see cref="ItemCollection{TNode}"/> containing all the nodes this constraint should be applied to. Add nodes here after the constraint is defined.</returns>
    [NotNull]
    public ItemCollection<TNode> AddAlignmentConstraint(ConstraintOrientation axis, double range = 0)
    {
      var result = new ItemCollection<TNode>();
      operations.Add(
          (domain, factory) =>
              factory.DGd(result.FilterDomain(domain), new LayoutConstraint.AlignmentConstraint(axis, range)));
      return result;
    }

    /// <summary>
    /// Adds a node order constraint for a given axis.
    /// Returns an <see cref="ItemMapping{TNode,TValue}"/> from <typeparamref name="TNode"/> to <see cref="IComparable"/> values
    /// that define the order of the mapped nodes along the axis.
    /// </summary>
    /// <param name="axis">The axis on which the order constraint needs to be satisfied.</param>
    /// <returns>The map where for some nodes comparable values can be specified; nodes without a value are not ordered.</returns>
    /// <seealso cref="IComparable"/>
    [NotNull]
    public ItemMapping<TNode, IComparable> AddOrderConstraint(ConstraintOrientation axis)
    {
      var comparables = new ItemMapping<TNode, IComparable>();
      operations.Add(
          delegate (IReadOnlyList<TNode> domain, ConstraintCollection<TNode> factory)
          {
            // The mapping is read when the layout runs, so values set after this call are used.
            var comparableMapping = comparables.CreateMapping();
            var optimizedNodes = domain.ToArray();
            // Nodes without a value sort last under Comparer, which the loop below depends on.
            ArrayOps.StableSort<TNode, TNode>(optimizedNodes, new Comparer(comparableMapping));
            var orderedNodes = new List<TNode>();
            foreach (var node in optimizedNodes)
            {
              // Because unmapped nodes come last, the first null ends the mapped prefix and the
              // loop can stop. Example: values {a:2, b:null, c:1} sort to c, a, b and give the
              // order c, a.
              if (comparableMapping[node] == null)
              {
                break;
              }
              orderedNodes.Add(node);
            }
            // The constraint gets only the ordered prefix; unmapped nodes are left unconstrained.
            factory.DGd(orderedNodes, new LayoutConstraint.OrderConstraint(axis));
          });
      return comparables;
    }

    /// <summary>
    /// Adds a constraint that ensures a regular arrangement along a given axis.
    /// </summary>
    /// <param name="axis">The orientation in which the arrangement is to be satisfied.</param>
    /// <param name="distance">The preferred distance between the nodes.</param>
    /// <returns>A <see cref="ItemCollection{TNode}"/> containing all the nodes this constraint should be applied to. Add nodes here after the constraint is defined.</returns>
    [NotNull]
    public ItemCollection<TNode> AddRegularAlignmentConstraint(ConstraintOrientation axis, double distance = -1)
    {
      var result = new ItemCollection<TNode>();
      operations.Add(
          (domain, factory) =>
              factory.DGd(result.FilterDomain(domain), new LayoutConstraint.DistributionConstraint(axis, distance)));
      return result;
    }

    /// <summary>
    /// Adds an ellipse constraint with an optional aspect ratio that works for a set of nodes. 
    /// </summary>
    /// <param name="regularPlacement">If set to <see langword="true" /> then the nodes are arranged in a regular pattern on the ellipse.</param>
    /// <param name="aspectRatio">The aspect ratio of the ellipse.</param>
    /// <returns>A set of nodes to which this constraint should be applied.</returns>
    [NotNull]
    public ItemCollection<TNode> AddEllipse(bool regularPlacement, double aspectRatio = 0)
    {
      var result = new ItemCollection<TNode>();
      operations.Add(
          (domain, factory) =>
              factory.DGd(result.FilterDomain(domain), new LayoutConstraint.FlaggedValueConstraint(regularPlacement, aspectRatio)));
      return result;
    }

    /// <summary>
    /// Adds a rectangle constraint with a given aspect ratio to the given nodes.
    /// </summary>
    /// <param name="aspectRatio">The aspect ratio of the rectangle.</param>
    /// <returns>A set of nodes to which this constraint should be applied.</returns>
    [NotNull]
    public ItemCollection<TNode> AddRectangle(double aspectRatio = 0)
    {
      var result = new ItemCollection<TNode>();
      operations.Add(
          (domain, factory) => factory.DGd(result.FilterDomain(domain), new LayoutConstraint.ValueConstraint(aspectRatio)));
      return result;
    }

    #endregion

    #region Similarity separation constraints

    /// <summary>
    /// A separation constraint.
    /// <para>
    /// Separation constraints are used for creating a spatial separation between disjoint subsets of the
    /// node set.
    /// </para>
    /// </summary>
    public sealed class SeparationConstraint
    {
      [NotNull]
      private readonly ItemCollection<TNode> firstSet = new ItemCollection<TNode>();
      [NotNull]
      private readonly ItemCollection<TNode> secondSet = new ItemCollection<TNode>();

      /// <summary>
      /// The nodes of the first set of this constraint.
      /// </summary>
      [NotNull]
      public ItemCollection<TNode> FirstSet
      {
        get
        {
          return firstSet;
        }
      }

      /// <summary>
      /// The nodes of the second set of this constraint.
      /// </summary>
      [NotNull]
      public ItemCollection<TNode> SecondSet
      {
        get
        {
          return secondSet;
        }
      }
    }

    #endregion

    /// <summary>
    /// Comparer on <see cref="IComparable"/> values defined by a <see cref="IMapper{TKey,TValue}"/>.
    /// </summary>
    private sealed class Comparer : IComparer<TNode>
    {
      /// <summary>
      /// Only read, never changed, so the order stays the same for the whole sort.
      /// </summary>
      private readonly IMapper<TNode, IComparable> comparables;

      /// <summary>
      /// Initializes a new comparer on <see cref="IComparable"/> values defined by a <see cref="IMapper{TKey,TValue}"/>.
      /// </summary>
      /// <param name="comparableMapping">The mapper from nodes to comparables.</param>
      public Comparer([NotNull] IMapper<TNode, IComparable> comparableMapping)
      {
        comparables = comparableMapping;
      }

      /// <summary>
      /// Compares the nodes by their comparable values; nodes without a value are sorted last.
      /// </summary>
      /// <param name="x">The first node.</param>
      /// <param name="y">The second node.</param>
      /// <returns>A negative, zero, or positive value if the comparable of the first node is lower, equal, or greater than that of the second node.</returns>
      public int Compare(TNode x, TNode y)
      {
        var cx = comparables[x];
        var cy = comparables[y];
        // Two nodes without a value count as equal, so their relative order is up to the sort.
        if (cx == null && cy == null)
        {
          return 0;
        }
        if (cx == null)
        {
          // A null value ranks after any non-null one, which puts unmapped nodes at the end.
          return 1;
        }
        if (cy == null)
        {
          return -1;
        }
        
        return cx.CompareTo(cy);
      }
    }
  }
}
