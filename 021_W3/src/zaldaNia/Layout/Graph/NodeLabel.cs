using System;
using W3;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout.Labeling;

#pragma warning disable 1591

namespace zaldaNia.Layout.Graph
{
  /// <summary>
  /// Contains a label's size and position information.
  /// </summary>
  /// <remarks>
  /// Unless <see cref="AbsolutePlacement"/> is set, the layout of a NodeLabel is determined relative to
  /// the layout of the <see cref="NodeLabel.Owner">Node</see> that the label is placed at.
  /// </remarks>
  public sealed class NodeLabel : LayoutGraphItemBase
  {
    /// <summary>
    /// Represents the label size.
    /// </summary>
    /// <remarks>
    /// Contains the unrotated dimensions of this label.
    /// </remarks>
    private SizeD labelSize;

    /// <summary>
    /// Gets or sets the oriented rectangle that describes the layout of this NodeLabel.
    /// </summary>
    [NotNull]
    public IOrientedRectangle Layout
    {
      // Absolute labels are placed from the model parameter alone, with a zero-sized area at the
      // origin; relative labels use the owner's current layout, so moving the owner moves the
      // label.
      get
      {
        return AbsolutePlacement
          ? modelParameter.GetLayout(labelSize)
          : modelParameter.GetLayout(Owner.Layout, labelSize);
      }
      set {
        IOrientedRectangle rectangle = OrientedRectangleExtensions.IXwg(value);
        // The parameter is rebuilt from the new rectangle before the size is stored; in absolute
        // mode the current node and label ratios are kept so only the offset and up vector change.
        SetModelParameterInternal(AbsolutePlacement
                           ? LabelModelParameter.FindSimpleParameter(rectangle, modelParameter.GetNodeRatio(), modelParameter.GetLabelRatio())
                           : LabelModelParameter.FindSimpleParameter(Owner.Layout, rectangle));
        SetLayoutInternal(new SizeD(rectangle.Width, rectangle.Height));
      }
    }

    internal double Height { get { return labelSize.Height; } }
    internal double Width { get { return labelSize.Width; } }

    // convenience implementations for internal class hierarchies

    internal SizeD GetLabelSize()
    {
      return labelSize;
    }

    void SetLayoutInternal(SizeD label)
    {
      labelSize = label;
    }

    internal double GetAngle()
    {
      // The angle comes from the negated up vector; the default up vector (0, -1) gives an angle
      // of zero.
      return -Math.Atan2(-modelParameter.GetUpX(), -modelParameter.GetUpY());
    }

    internal void SetAngle(double angle)
    {
      // The angle is changed on a copy of the current layout and written back through Layout, so
      // the model parameter is found again for the rotated rectangle.
      OrientedRectangle r = new OrientedRectangle(Layout);
      r.Angle = angle;
      Layout = r;
    }

    internal PointD GetCenter()
    {
      return AbsolutePlacement
        ? modelParameter.GetLabelCenter(labelSize)
        : modelParameter.GetLabelCenter(Owner.Layout, labelSize);
    }

    internal void SetCenter(PointD c)
    {
      // As with SetAngle, only the center of a copy changes and Layout derives a new parameter,
      // leaving size and orientation as they were.
      OrientedRectangle r = new OrientedRectangle(Layout);
      r.Center = c;
      Layout = r;
    }

    bool absolutePlacement;

    NodeLabelCandidates ownedCandidates;

    LabelModelParameter modelParameter;

    /// <summary>
    /// Indicates whether this label's layout is independent of its <see cref="Owner">owner's</see> layout.
    /// </summary>
    /// <remarks>
    /// If this property is set to <see langword="true"/>, the <see cref="Layout"/> of this item
    /// will be independent of its <see cref="Owner">owner node's</see> <see cref="Node.Layout">layout</see>.
    /// Changing this property keeps the current <see cref="Layout"/>.
    /// </remarks>
    public bool AbsolutePlacement
    {
      get
      {
        return absolutePlacement;
      }
      set
      {
        // The layout is read under the old mode and written back under the new one, so switching
        // modes keeps the label where it is.
        if (absolutePlacement != value)
        {
          IOrientedRectangle layout = Layout;
          absolutePlacement = value;
          Layout = layout;
        }
      }
    }

    internal NodeLabelCandidates GetCandidates()
    {
      return ownedCandidates;
    }

    internal void SetCandidates(NodeLabelCandidates value)
    {
      ownedCandidates = value;
    }

    /// <summary>
    /// Returns the data value associated with <see langword="this"/> item for a given <see cref="NodeLabelDataKey{TData}"/>.
    /// </summary>
    /// <remarks>
    /// This method will return the fallback value given at the construction of <see paramref="dataKey"/> if
    /// no data map has been registered for <see paramref="dataKey"/>.
    /// </remarks>
    /// <exception cref="ArgumentException">
    /// Thrown if this node label has not been assigned to a
    /// <see cref="NodeLabel.Owner"/> that is part of a graph.
    /// </exception>
    [CanBeNull]
    public TData GetData<TData>([NotNull]NodeLabelDataKey<TData> dataKey)
    {
      // The fallback is returned only when the graph has no data map for the key; a label with no
      // owner, or whose owner is in no graph, throws.
      if (Owner?.Graph == null)
      {
        throw new ArgumentException("Cannot get data of an NodeLabel when it has no owning Node or the owning Node is not in a LayoutGraph.");
      }
      var dataMapper = Owner.Graph.Context.GetItemData(dataKey);
      return dataMapper != null ? dataMapper[this] : dataKey.FallbackValue;
    }

    /// <summary>
    /// The <see cref="Node"/> that this label belongs to,
    /// or <see langword="null"/> if no <see cref="Node"/> has been assigned yet.
    /// </summary>
    /// <seealso cref="Node.Labels"/>
    [CanBeNull]
    public Node Owner { get; internal set; }

    /// <summary>
    /// The index of this item in the list of all NodeLabels owned by the same <see cref="Node"/>.
    /// </summary>
    /// <seealso cref="Node"/>
    /// <seealso cref="Node.Labels"/>
    public int Index
    {
      get
      {
        // Owner is dereferenced without a check, so this throws for a label that has no owner.
        return Owner.nodeData.NXY7.IndexOf(this);
      }
    }

    /// <summary>
    /// Sets the model parameter of this NodeLabel to <paramref name="mp"/>.
    /// </summary>
    internal void SetModelParameter(LabelModelParameter mp)
    {
      SetModelParameterInternal(mp);
    }

    /// <summary>
    /// Initializes a label with the given owner.
    /// </summary>
    internal NodeLabel(Node owner, LabelModelParameter position, SizeD size)
    {
      // This constructor needs an owner, while the layout-based one below accepts null and makes
      // the label absolute.
      if (owner == null) throw new InvalidOperationException("Owner must not be null.");
      Owner = owner;
      SetModelParameterInternal(position);
      SetLayoutInternal(size);
    }

    /// <summary>
    /// Initializes a label with the given owner. The model parameter will be automatically
    /// determined from the layout so that the resulting layout will closely match the
    /// given one.
    /// </summary>
    internal NodeLabel(Node owner, IOrientedRectangle layout)
    {
      if (owner == null)
      {
        // With no owner there is no node to be relative to, so the label is placed absolutely from
        // the rectangle alone.
        absolutePlacement = true;
        SetModelParameterInternal(LabelModelParameter.FindSimpleParameter(layout, (PointD?) null, (PointD?) null));
      }
      else
      {
        Owner = owner;
        SetModelParameterInternal(LabelModelParameter.FindSimpleParameter(owner.Layout, layout));
      }
      // The size is taken from the unrotated width and height of the given rectangle.
      SetLayoutInternal(new SizeD(layout.Width, layout.Height));
    }

    internal LabelModelParameter GetModelParameter()
    {
      return modelParameter;
    }

    void SetModelParameterInternal(LabelModelParameter parameter)
    {
      modelParameter = parameter;
    }
  }
}
