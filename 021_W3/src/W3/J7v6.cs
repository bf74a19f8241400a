// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Layout.Graph;

  internal partial class J7v6
  {
    /// <summary>
    /// The key of a port group at a node: two keys are equal when they name the same node and an
    /// equal port group id.
    /// </summary>
    internal partial class Tyar
    {
      private readonly Node node;
      private readonly object portGroup;

      internal Tyar(Node node, object portGroup)
      {
        this.node = node;
        this.portGroup = portGroup;
      }

      public override bool Equals(object obj)
      {
        return obj is Tyar other && other.node == node && Equals(other.portGroup, portGroup);
      }

      public override int GetHashCode()
      {
        return (node != null ? node.GetHashCode() * 31 : 0) + (portGroup != null ? portGroup.GetHashCode() : 0);
      }
    }
  }
}
