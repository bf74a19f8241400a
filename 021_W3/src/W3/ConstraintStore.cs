// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  /// <summary>
  /// A store of constraints between items: each entry is (first item, constraint, second item),
  /// where the second item may be null for a constraint on one item alone (e.g. at head).
  /// </summary>
  internal partial class ConstraintStore<T1, T2>
  {
    private readonly List<Tuple<T1, T2, T1>> entries = new List<Tuple<T1, T2, T1>>();
    private readonly Dictionary<T1, List<Tuple<T1, T2, T1>>> byItem = new Dictionary<T1, List<Tuple<T1, T2, T1>>>();

    /// <summary>Adds the constraint; when <paramref name="unique"/> is set, an equal entry is not added twice.</summary>
    public void AddConstraint(T1 first, T2 constraint, T1 second, bool unique)
    {
      if (unique && g7Em(first, second).Any(c => Equals(c, constraint)))
      {
        return;
      }
      var entry = Tuple.Create(first, constraint, second);
      entries.Add(entry);
      Index(first, entry);
      if (second != null && !Equals(second, first))
      {
        Index(second, entry);
      }
    }

    private void Index(T1 item, Tuple<T1, T2, T1> entry)
    {
      if (!byItem.TryGetValue(item, out var list))
      {
        byItem[item] = list = new List<Tuple<T1, T2, T1>>();
      }
      list.Add(entry);
    }

    private IEnumerable<Tuple<T1, T2, T1>> EntriesOf(T1 item)
    {
      return item != null && byItem.TryGetValue(item, out var list) ? list : Enumerable.Empty<Tuple<T1, T2, T1>>();
    }

    private void RemoveEntries(IEnumerable<Tuple<T1, T2, T1>> toRemove)
    {
      foreach (var entry in toRemove.ToList())
      {
        entries.Remove(entry);
        Unindex(entry.Item1, entry);
        if (entry.Item3 != null)
        {
          Unindex(entry.Item3, entry);
        }
      }
    }

    private void Unindex(T1 item, Tuple<T1, T2, T1> entry)
    {
      if (byItem.TryGetValue(item, out var list) && list.Remove(entry) && list.Count == 0)
      {
        byItem.Remove(item);
      }
    }

    /// <summary>All constraints as (first item, constraint, second item).</summary>
    public IEnumerable<Tuple<T1, T2, T1>> P7EH() => entries;

    /// <summary>Whether the store holds no constraint.</summary>
    public bool C7Eb() => entries.Count == 0;

    /// <summary>Whether the item takes part in a constraint.</summary>
    public bool V7E3(T1 item) => EntriesOf(item).Any();

    /// <summary>The constraints whose first item is the given one.</summary>
    public IEnumerable<T2> c7EN(T1 item) => EntriesOf(item).Where(e => Equals(e.Item1, item)).Select(e => e.Item2);

    /// <summary>The constraints whose first item is the given one, with their second items.</summary>
    public IEnumerable<Tuple<T2, T1>> M7E1(T1 item) => EntriesOf(item).Where(e => Equals(e.Item1, item)).Select(e => Tuple.Create(e.Item2, e.Item3));

    /// <summary>The constraints the item takes part in, each with the item at its other end.</summary>
    public IEnumerable<Tuple<T2, T1>> W7Eu(T1 item) => EntriesOf(item).Select(e => Tuple.Create(e.Item2, Equals(e.Item1, item) ? e.Item3 : e.Item1));

    /// <summary>The constraints from <paramref name="first"/> to <paramref name="second"/>.</summary>
    public IEnumerable<T2> g7Em(T1 first, T1 second) => EntriesOf(first).Where(e => Equals(e.Item1, first) && Equals(e.Item3, second)).Select(e => e.Item2);

    /// <summary>Removes the constraint of the item that has no second item.</summary>
    public void a7Eo(T1 item, T2 constraint) => u7EQ(item, constraint, default(T1));

    /// <summary>Removes the constraint between the two items.</summary>
    public void u7EQ(T1 first, T2 constraint, T1 second)
    {
      RemoveEntries(EntriesOf(first).Where(e => Equals(e.Item1, first) && Equals(e.Item2, constraint) && Equals(e.Item3, second)).Take(1));
    }

    /// <summary>Removes every constraint the item takes part in.</summary>
    public void g7ED(T1 item) => RemoveEntries(EntriesOf(item));

    /// <summary>Moves the constraints of <paramref name="oldItem"/> to <paramref name="newItem"/>.</summary>
    public void j7EJ(T1 oldItem, T1 newItem)
    {
      var moved = EntriesOf(oldItem).ToList();
      RemoveEntries(moved);
      foreach (var e in moved)
      {
        AddConstraint(Equals(e.Item1, oldItem) ? newItem : e.Item1, e.Item2, Equals(e.Item3, oldItem) ? newItem : e.Item3, false);
      }
    }

    /// <summary>Removes all constraints.</summary>
    public void M7ES()
    {
      entries.Clear();
      byItem.Clear();
    }

    /// <summary>
    /// Copies the constraints into <paramref name="target"/>, each item replaced by the one
    /// <paramref name="map"/> gives for it (made once per item).
    /// </summary>
    public Dictionary<T1, TN> s7Ee<TN>(ConstraintStore<TN, T2> target, Func<T1, TN> map)
    {
      var items = new Dictionary<T1, TN>();
      TN Get(T1 item)
      {
        if (!items.TryGetValue(item, out TN mapped))
        {
          items[item] = mapped = map(item);
        }
        return mapped;
      }
      foreach (var e in entries)
      {
        target.AddConstraint(Get(e.Item1), e.Item2, e.Item3 == null ? default(TN) : Get(e.Item3), false);
      }
      return items;
    }

    /// <summary>
    /// Gives each of <paramref name="items"/> a new element made by <paramref name="create"/>,
    /// copies the constraints among them into <paramref name="target"/>, and returns the map from
    /// item to element.
    /// </summary>
    public IMapper<T1, TN> S7Ex<TN>(IEnumerable<T1> items, Func<TN> create, ConstraintStore<TN, T2> target)
    {
      var elements = new Dictionary<T1, TN>();
      foreach (T1 item in items)
      {
        if (item != null && !elements.ContainsKey(item))
        {
          elements[item] = create();
        }
      }
      foreach (var e in entries)
      {
        if (!elements.TryGetValue(e.Item1, out TN first))
        {
          continue;
        }
        TN second = default(TN);
        if (e.Item3 != null && !elements.TryGetValue(e.Item3, out second))
        {
          continue;
        }
        target.AddConstraint(first, e.Item2, second, false);
      }
      return Mappers.FromDelegate<T1, TN>(item => item != null && elements.TryGetValue(item, out TN element) ? element : default(TN), null);
    }
  }
}
