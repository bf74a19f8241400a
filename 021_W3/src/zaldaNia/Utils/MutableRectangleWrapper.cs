/*
 * Pairs a MutableRectangle with the object used to lock it. Without a sync root, or with null, the
 * wrapper falls back to one static object, so all such wrappers share that lock.
 */
using zaldaNia.Geometry;
namespace zaldaNia.Utils
{
  internal sealed class MutableRectangleWrapper
  {
    internal MutableRectangleWrapper( MutableRectangle bbox ) : this( bbox, s_lockDummy ) { }

    internal MutableRectangleWrapper( MutableRectangle bbox, object syncRoot )
    {
      m_bbox = bbox;
      m_syncRoot = syncRoot ?? s_lockDummy;
    }

    internal object SyncRoot( )
    {
      return m_syncRoot;
    }

    internal MutableRectangle ReferenceRectangle( )
    {
      return m_bbox;
    }

    readonly object m_syncRoot;
    readonly MutableRectangle m_bbox;
    static readonly object s_lockDummy = new object( );
  }
}
