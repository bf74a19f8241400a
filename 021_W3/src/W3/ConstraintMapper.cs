/*
 * Translates constraints written over item objects into constraints over backend objects stored in
 * a PredicateOntology, and maps query results back to items. A TwoWayMap pairs each item with its
 * backend. Adding a constraint creates a backend through the BackendFactory for any item that has
 * none yet and records the pair, while queries only look up existing backends and return empty
 * results for unmapped items. Results from the ontology are mapped backend by backend, and
 * backends without an item are dropped. A tuple is discarded when a side that was present ends up
 * empty. RegisterMappings lets callers seed a map from an IMapper before any constraints are
 * added.
 */
using System.Collections.Generic;
using System.Linq;
using zaldaNia.Annotations;
using zaldaNia.Utils;

namespace W3
{
  /// <summary>
  /// All three type parameters are reference types, so null can stand for "no mapping" in every
  /// lookup below.
  /// </summary>
  internal sealed class ConstraintMapper<TItem, TBackend, TPredicate> where TItem : class where TBackend : class where TPredicate : class
  {
    /// <summary>
    /// Receives the shared ontology each time an item needs a new backend; GetOrCreateBackend
    /// stores the result in Maps.
    /// </summary>
    internal delegate TBackend BackendFactory(PredicateOntology<TBackend, TPredicate> constraints);
    internal readonly PredicateOntology<TBackend, TPredicate> Constraints;
    internal readonly TwoWayMap<TItem, TBackend> Maps;
    internal readonly BackendFactory CreateBackend;
    internal ConstraintMapper(PredicateOntology<TBackend, TPredicate> constraints, TwoWayMap<TItem, TBackend> maps, BackendFactory backendFactory)
    {
      // A null ontology or map is replaced by a fresh empty one, so both readonly fields are
      // non-null after construction; the factory is stored as given.
      this.Constraints = constraints != null ? constraints : new PredicateOntology<TBackend, TPredicate>();
      this.Maps = maps != null ? maps : new TwoWayMap<TItem, TBackend>();
      this.CreateBackend = backendFactory;
      return;
    }
    internal IEnumerable<System.Tuple<ICollection<TItem>, TPredicate, ICollection<TItem>>> GetTriples()
    {
      // Deferred LINQ: each triple from Constraints.WGE is mapped back to items when enumerated,
      // and triples that MapTriple rejects come back null and are filtered out.
      return this.Constraints.WGE().Select(tuple => this.MapTriple(tuple)).Where(tuple => tuple != null);
    }
    /// <summary>
    /// Each backend in Item1 and Item3 is looked up through Maps.x2x() and skipped if it maps to
    /// null. An empty subject list yields null. A null Item3 is kept as null, but a non-null Item3
    /// that maps to nothing also yields null. Example: subjects {b1, b2} with only b1 mapped to i1
    /// and Item3 null gives ([i1], key, null).
    /// </summary>
    private System.Tuple<ICollection<TItem>, TPredicate, ICollection<TItem>> MapTriple(System.Tuple<ICollection<TBackend>, TPredicate, ICollection<TBackend>> tuple)
    {
      var m = tuple.Item1;
      var key = tuple.Item2;
      var list1 = new List<TItem>();
      foreach (var backend in m)
      {
        var item = this.Maps.x2x()[backend];
        if (item != null)
        {
          list1.Add(item);
        }
      }
      if (list1.Count == 0)
      {
        return null;
      }
      var n = tuple.Item3;
      if (n == null)
      {
        return System.Tuple.Create<ICollection<TItem>, TPredicate, ICollection<TItem>>(list1, key, null);
      }
      var list2 = new List<TItem>();
      foreach (var backend in n)
      {
        var item = this.Maps.x2x()[backend];
        if (item != null)
        {
          list2.Add(item);
        }
      }
      if (list2.Count == 0)
      {
        return null;
      }
      return System.Tuple.Create<ICollection<TItem>, TPredicate, ICollection<TItem>>(list1, key, list2);
    }
    /// <summary>
    /// Uses the same per-backend mapping as MapTriple: a null partner collection passes through
    /// unchanged, but a non-null one whose backends all map to null yields null rather than an
    /// empty list.
    /// </summary>
    private System.Tuple<TPredicate, ICollection<TItem>> MapPair(System.Tuple<TPredicate, ICollection<TBackend>> r)
    {
      var predicate = r.Item1;
      var backends = r.Item2;
      if (backends == null)
      {
        return System.Tuple.Create<TPredicate, ICollection<TItem>>(predicate, null);
      }
      var list = new List<TItem>();
      foreach (var backend in backends)
      {
        var item = this.Maps.x2x()[backend];
        if (item != null)
        {
          list.Add(item);
        }
      }
      if (list.Count == 0)
      {
        return null;
      }
      return System.Tuple.Create<TPredicate, ICollection<TItem>>(predicate, list);
    }
    internal bool IsConstraintsFlagSet()
    {
      return this.Constraints.DoH();
    }
    /// <summary>
    /// Looks up the backend with Maps.g2y; on null, the factory builds one from the shared ontology
    /// and the pair is registered with Maps.o2R before it is returned.
    /// </summary>
    private TBackend GetOrCreateBackend(TItem item)
    {
      var rtn = this.Maps.g2y(item);
      if (rtn == null)
      {
        rtn = this.CreateBackend(this.Constraints);
        this.Maps.o2R(item, rtn);
      }
      return rtn;
    }
    private List<TBackend> ToBackendList([CanBeNull] IEnumerable<TItem> items)
    {
      var backends = new List<TBackend>();
      // Every item gets a backend here, so adding a constraint also maps previously unknown items;
      // the output keeps the input order.
      backends.AddRange(items.Select(item => this.GetOrCreateBackend(item)));
      return backends;
    }
    internal void AddConstraint([NotNull] TItem subject, TPredicate predicate, [CanBeNull] TItem obj = null)
    {
      // A null object becomes a null objects sequence, which selects the subject-only path in
      // AddConstraints.
      this.AddConstraints(new TItem[1]
      {
        subject
      }, predicate, obj == null ? null : new TItem[1]
      {
        obj
      });
    }
    internal void AddConstraints([NotNull] IEnumerable<TItem> subjects, TPredicate predicate, [CanBeNull] IEnumerable<TItem> objects = null)
    {
      // Subjects are mapped before the branch, so their backends are created even for the
      // subject-only form.
      var subject = this.ToBackendList(subjects);
      if (objects == null)
      {
        // The subject-only form goes to Constraints.DGd; with objects, the mapped object list goes
        // to Constraints.xG2.
        this.Constraints.DGd(subject, predicate);
      }
      else
      {
        var obj = objects == null ? null : this.ToBackendList(objects);
        this.Constraints.xG2(subject, predicate, obj);
      }
      return;
    }
    internal IEnumerable<System.Tuple<TPredicate, ICollection<TItem>>> GetRelations(TItem value)
    {
      // Only looks up an existing backend and never creates one, so an unknown item yields an
      // empty sequence.
      var a = this.Maps[value];
      if (a == null)
      {
        IEnumerable<System.Tuple<TPredicate, ICollection<TItem>>> rtn1 = Enumerable.Empty<System.Tuple<TPredicate, ICollection<TItem>>>();
        return rtn1;
      }
      // Unlike GetNonEmptyRelations, null results from MapPair are kept, so entries can be null
      // where all partners map to null.
      return this.Constraints.yo9(a).Select(r => this.MapPair(r));
    }
    internal IEnumerable<TPredicate> GetPredicates(TItem first, TItem second)
    {
      // Both items must already have backends; if either is missing, no predicates are returned.
      var a = this.Maps[first];
      var b = this.Maps[second];
      if (a == null || b == null)
      {
        IEnumerable<TPredicate> rtn1 = Enumerable.Empty<TPredicate>();
        return rtn1;
      }
      return this.Constraints.foK(a, b);
    }
    internal IEnumerable<TPredicate> GetPredicates(TItem item)
    {
      var a = this.Maps[item];
      if (a == null)
      {
        IEnumerable<TPredicate> rtn1 = Enumerable.Empty<TPredicate>();
        return rtn1;
      }
      return this.Constraints.jok(a);
    }
    internal IEnumerable<System.Tuple<TPredicate, ICollection<TItem>>> GetNonEmptyRelations(TItem item)
    {
      var a = Maps[item];
      if (a == null)
      {
        return Enumerable.Empty<System.Tuple<TPredicate, ICollection<TItem>>>();
      }
      // Same as GetRelations, but drops relations whose partner collection mapped to nothing.
      return Constraints.yo9(a).Select(tuple => MapPair(tuple)).Where(tuple => tuple != null);
    }
    internal bool HasConstraints(TItem value)
    {
      // An item without a backend counts as having no constraints.
      var a = this.Maps[value];
      if (a == null)
      {
        return false;
      }
      return this.Constraints.RoV(a);
    }
    internal void RemoveItem(TItem value)
    {
      // Only the ontology is called, through VG7; this method does not modify Maps.
      var a = this.Maps[value];
      if (a != null)
      {
        this.Constraints.VG7(a);
      }
      return;
    }
    internal void RemoveConstraint([NotNull] TItem subject, [NotNull] TPredicate predicate, [CanBeNull] TItem obj)
    {
      // The lookups are not checked here, so whatever they return, including null, goes straight
      // to QGy; a null obj is also passed on as null.
      var subject1 = this.Maps[subject];
      var backendObject1 = obj == null ? null : this.Maps[obj];
      this.Constraints.QGy(subject1, predicate, backendObject1);
      return;
    }
    internal void RemovePredicate(TItem item, TPredicate predicate)
    {
      var a = this.Maps[item];
      this.Constraints.EGQ(a, predicate);
    }
    internal void RemovePredicate(TPredicate predicate)
    {
      this.Constraints.QGA(predicate);
      return;
    }
    /// <summary>
    /// Static, so a map can be filled before any ConstraintMapper exists. For each item the mapper
    /// resolves to a non-null backend, func runs on that backend and the pair is recorded in maps.
    /// The return value is func's result for the last mapped item, or null when items is null or
    /// empty, or when nothing maps.
    /// </summary>
    [CanBeNull]
    internal static TResult RegisterMappings<TSource, TResult>([CanBeNull] IEnumerable<TSource> items, [NotNull] IMapper<TSource, TBackend> mapper, TwoWayMap<TItem, TBackend> maps, System.Func<TBackend, TResult> func) where TSource : class, TItem where TResult : class
    {
      TResult rtn = default(TResult);
      if (items != null)
      {
        foreach (var item in items)
        {
          var a = mapper[item];
          if (a != null)
          {
            rtn = func(a);
            maps.o2R(item, a);
          }
        }
      }
      return rtn;
    }
  }
}
