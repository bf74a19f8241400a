namespace zaldaNia.Layout.Hierarchical {

  /// <summary>
  /// Representation of curve connection styles that can be used to create smooth small curves in the hierarchy bends.
  /// </summary>
  public sealed class RoutingStyleDescriptor {
    /// <summary>
    /// Holds the value checked by CurveUTurnSymmetry. It starts at 0.0 because the constructor
    /// never sets it.
    /// </summary>
    double curveUTurnSymmetry;

    /// <summary>
    /// Initializes a new instance of the <see cref="RoutingStyleDescriptor"/> class with the given options.
    /// </summary>
    /// <param name="routingStyle">the routing style that is used for normal edges and edges to groups where edge control points are not available.</param>
    /// <param name="controlPointCreation">whether to set control points for edges or not</param>
    public RoutingStyleDescriptor(RoutingStyle routingStyle = RoutingStyle.Orthogonal,
        bool controlPointCreation = false) {
      // Every edge kind starts with the same style passed to the constructor.
      SelfLoopRoutingStyle = routingStyle;
      BackLoopRoutingStyle = routingStyle;
      DefaultRoutingStyle = routingStyle;
      SameLayerEdgeRoutingStyle = routingStyle;
      GroupedEdgeRoutingStyle = routingStyle;
      // Taken from the constructor argument, which defaults to false.
      CreateControlPoints = controlPointCreation;
    }

    RoutingStyle backLoopRoutingStyle;
    /// <summary>
    /// Gets/sets the routing style that is used for back loop edges.
    /// </summary>
    public RoutingStyle BackLoopRoutingStyle {
      get {
        return backLoopRoutingStyle;
      }
      set {
        backLoopRoutingStyle = value;
      }
    }

    RoutingStyle groupedEdgeRoutingStyle;
    /// <summary>
    /// Gets/sets the routing style that is used for edges to/from groups.
    /// </summary>
    public RoutingStyle GroupedEdgeRoutingStyle {
      get {
        return groupedEdgeRoutingStyle;
      }
      set {
        groupedEdgeRoutingStyle = value;
      }
    }

    RoutingStyle defaultRoutingStyle;
    /// <summary>
    /// Gets/sets the routing style that is used for normal edges (i.e. edges between top-level nodes or nodes inside of the same group).
    /// </summary>
    public RoutingStyle DefaultRoutingStyle {
      get {
        return defaultRoutingStyle;
      }
      set {
        defaultRoutingStyle = value;
      }
    }

    RoutingStyle sameLayerEdgeRoutingStyle;
    /// <summary>
    /// Gets/sets the routing style that is used for edges between nodes that are mapped to the same layer.
    /// </summary>
    public RoutingStyle SameLayerEdgeRoutingStyle {
      get {
        return sameLayerEdgeRoutingStyle;
      }
      set {
        sameLayerEdgeRoutingStyle = value;
      }
    }


    RoutingStyle selfLoopRoutingStyle;
    /// <summary>
    /// Gets/sets the routing style that is used for self loops.
    /// </summary>
    /// <remarks>
    /// The default is <see cref="RoutingStyle.Orthogonal"/>.
    /// </remarks>
    public RoutingStyle SelfLoopRoutingStyle {
      get {
        return selfLoopRoutingStyle;
      }
      set {
        selfLoopRoutingStyle = value;
      }
    }

    /// <summary>
    /// Selects whether source ends of edges connected to side ports should be smoothly curved 
    /// or be routed in an orthogonal fashion.
    /// </summary>
    public CurveConnectionStyle SourceCurveConnectionStyle { get; set; }


    /// <summary>
    /// Selects whether target ends of edges connected to side ports should be smoothly curved 
    /// or be routed in an orthogonal fashion.
    /// </summary>
    public CurveConnectionStyle TargetCurveConnectionStyle { get; set; }

    /// <summary>
    /// Plain stored flag. The constructor does not set it, so it starts as false.
    /// </summary>
    bool curveShortcuts;
    /// <summary>
    /// Convenience option that allows to configure the ports of the nodes such that edges won't have to make unnecessary orthogonal turns.
    /// </summary>
    public bool CurveShortcuts {
      get {
        return curveShortcuts;
      }
      set {
        curveShortcuts = value;
      }
    }

    /// <summary>
    /// Gets/sets how symmetric the main and side part of the u-shaped edge turn are in case of <see cref="CurveConnectionStyle.Smooth"/>.
    /// </summary>
    /// <exception cref="System.ArgumentException">the argument value is out of range (less then 0.0 or greater then 1.0)</exception>
    public double CurveUTurnSymmetry {
      get {
        return curveUTurnSymmetry;
      }
      // Accepts values from 0.0 to 1.0 inclusive. Anything outside that range throws, and the
      // stored value is left unchanged.
      set {
        if (value < 0.0d) {
          throw new System.ArgumentException("Curve u-turn symmetry must not be negative");
        }
        if (value > 1.0d) {
          throw new System.ArgumentException(
              "Curve u-turn symmetry has to be less or equal to one");
        }
        curveUTurnSymmetry = value;
      }
    }

    bool createControlPoints;
    /// <summary>
    /// Gets or sets whether this algorithm should create control points for edge routing or respect incoming control points and route edges ports-to-bend unaware.
    /// </summary>
    public bool CreateControlPoints {
      get {
        return createControlPoints;
      }
      set {
        createControlPoints = value;
      }
    }

    /// <summary>
    /// Builds a new descriptor from defaults and then copies the listed properties over. Properties
    /// that are not listed keep their default values in the copy.
    /// </summary>
    internal RoutingStyleDescriptor Copy() {

      return new RoutingStyleDescriptor(RoutingStyle.Orthogonal, false) {
        DefaultRoutingStyle = DefaultRoutingStyle,
        SelfLoopRoutingStyle = SelfLoopRoutingStyle,
        SameLayerEdgeRoutingStyle = SameLayerEdgeRoutingStyle,
        GroupedEdgeRoutingStyle = GroupedEdgeRoutingStyle,
        BackLoopRoutingStyle = BackLoopRoutingStyle,
        CreateControlPoints = CreateControlPoints,
        SourceCurveConnectionStyle = SourceCurveConnectionStyle,
        TargetCurveConnectionStyle = TargetCurveConnectionStyle,
        CurveShortcuts = CurveShortcuts,
        CurveUTurnSymmetry = CurveUTurnSymmetry,
      };
    }
  }
}
