// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;

  /// <summary>
  /// The compaction stage of the orthogonal layouts: OrthogonalLayoutCore under the setter names
  /// its callers use.
  /// </summary>
  internal partial class OrthogonalCompactionStage : OrthogonalLayoutCore
  {
    public static readonly NodeDataKey<int> B2KM = NodeInfoKey;

    protected OrthogonalRepresentation e2Kx => representation;

    protected LayoutGraph h2K8 => graph;

    protected double O2KG => sizeParameter;

    public short S2KX() => GetMode();

    public void m2KN(short value) => SetMode(value);

    public void c2K5(short value) => SetCompactionStyle(value);

    public void K2KA(int value) => SetIterationCount(value);

    public void w2Kd(BusComponentAssigner value) => SetSettings(value);

    public void l2HC(bool value) => SetFirstOption(value);

    public void t2Kg(bool value) => SetSecondOption(value);

    public void m2Kl(bool value) => SetThirdOption(value);
  }
}
