// Missing from the first commit; written from its only caller, the tree layout's test for its fast path.
namespace zaldaNia.Layout.Tree
{
  /// <summary>
  /// The placers whose result the fast tree layout reproduces, besides the level aligned placer;
  /// the tree layout takes its fast path only when every node has such a placer. No placer of this
  /// version is one, so the fast path runs for level aligned placers alone.
  /// </summary>
  internal abstract class BasicSubtreePlacer
  {
  }
}
