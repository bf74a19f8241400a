/*
 * Adapts an InstanceConfiguration keyed by layout items to the IMapper interface, passing each
 * indexer read, indexer write and Clear call straight through to it.
 */
using zaldaNia.Utils;

namespace zaldaNia.Layout.Internal
{
	sealed class ItemMapper<TValue> : IMapper<ILayoutItem, TValue>
  {
    /// <summary>
    /// Set once in the constructor and never replaced, so Clear empties this same instance.
    /// </summary>
    private readonly InstanceConfiguration<ILayoutItem, TValue> map;

    public TValue this[ILayoutItem key]
    {
      //wrap internal configuration
      get { return map[key]; }
      set { map[key] = value; }
    }

    public void Clear()
    {
      map.Clear();
    }

		public ItemMapper()
		{
			map = new InstanceConfiguration<ILayoutItem, TValue>();
		}
	}
}
