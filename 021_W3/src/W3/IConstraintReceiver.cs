// Missing from the first commit; written from its callers and implementers (ConstraintCollectingStageBase, ConstrainedComponentLayout's
// ConstraintCollector): the receiver that hX1n.nX1H hands each recorded constraint to.
namespace W3
{
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  internal partial interface IConstraintReceiver
  {
    /// <summary>Keeps the nodes' coordinates within the range from the first to the second value.</summary>
    void lNDP(YList<Node> nodes, double x, double y);

    /// <summary>Keeps the nodes within the given area.</summary>
    void lNDP(YList<Node> nodes, double x, double y, double width, double height);

    /// <summary>Places the second nodes after the first ones in the orientation.</summary>
    void TNwY(YList<Node> first, YList<Node> second, ConstraintOrientation orientation, double distance);

    /// <summary>Places the second node after the first one in the orientation.</summary>
    void xNwE(Node first, Node second, double distance, ConstraintOrientation orientation);

    void IND8(YList<Node> nodes, ConstraintOrientation orientation);

    void IND8(YList<Node> nodes, ConstraintOrientation orientation, double distance);

    void SNw1(YList<Node> nodes, ConstraintOrientation orientation);

    void LNwA(YList<Node> nodes);

    void jNwm(double first, double second);

    void GNDO();

    void MNw3(bool value);

    void lNwu(YList<Edge> edges, IMapper<Edge, double?> values);

    void GNwl(YList<Node> nodes, ConstraintOrientation orientation);

    void xNDx(YList<Node> nodes, ConstraintOrientation orientation);

    void xNDx(YList<Node> nodes, ConstraintOrientation orientation, double distance);
  }
}
