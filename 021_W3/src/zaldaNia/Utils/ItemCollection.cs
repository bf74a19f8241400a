using System;
using System.Collections.Generic;
using System.Linq;
using zaldaNia.Annotations;
using zaldaNia.Internal;
namespace zaldaNia.Utils {
	/// <summary>
	/// Describes a collection of objects, which is parametrized by value types.
	/// </summary>
	/// <remarks>
	/// There several mechanisms for describing the collection of objects.
	/// <ul>
	/// <li>Explicit enumeration of the objects.</li>
	/// <li><see cref="IMapper{TItem,TValue}">value mappings</see> or callbacks to describe the objects.</li>
	/// <li>Combinations of the other mechanisms to "exclude" objects from the collection.</li>
	/// </ul>
	/// This mechanism is/would be used for coloring items of a set, for declaring the boundaries of an ordering constraint/group,
	/// declaring flow subsystems, etc.
	/// </remarks>
	public sealed class ItemCollection<TItem> where TItem : class {
		private ICollection<TItem> items;
		private IEnumerable<TItem> source;
		private ItemCollection<TItem> excludes;
		[CanBeNull] private IMapper<TItem, bool> mapper;
		[CanBeNull] private Predicate<TItem> predicate;
		[CanBeNull] private TItem item;

		internal ItemCollection() {
		}

		/// <summary>
		/// The value mapping callback to describe the collection of the items.
		/// </summary>
		/// <remarks>
		/// If present, it takes precedence over the <see cref="Items"/> the <see cref="Source"/>, and the <see cref="Predicate"/>.
		/// Otherwise, <see cref="Items"/> or <see cref="Source"/> may be present, and <see cref="Predicate"/> is used as last resort.
		/// </remarks>
		[CanBeNull] public IMapper<TItem, bool> Mapper {
			get => mapper;
			set {
				// Every setter clears all other descriptions first, so only the last one assigned
				// stays in effect; Excludes is the exception and survives.
				Reset();
				mapper = value;
			}
		}

		/// <summary>
		/// The predicate to describe the collection of the items.
		/// </summary>
		/// <remarks>
		/// If present, it takes precedence only over the <see cref="Source"/>, otherwise it is used as last resort.
		/// </remarks>
		[CanBeNull]
		public Predicate<TItem> Predicate {
			get => predicate;
			set {
				Reset();
				predicate = value;
			}
		}

		/// <summary>
		/// The explicit enumeration of the items to describe the collection.
		/// </summary>
		[NotNull]
		public ICollection<TItem> Items {
			// Reading Items creates an empty list, which makes Items count as specified from then
			// on even if nothing is added.
			get => items ??= new List<TItem>();
			set {
				Reset();
				items = value;
			}
		}

		/// <summary>
		/// The source of items to describe the collection.
		/// </summary>
		[CanBeNull]
		public IEnumerable<TItem> Source {
			get => source;
			set {
				Reset();
				source = value;
			}
		}

		/// <summary>
		/// A single item that constitutes the collection.
		/// </summary>
		[CanBeNull] 
		public TItem Item {
			get => item;
			set {
				Reset();
				item = value;
			}
		}

		/// <summary>
		/// An exclusion collection to exclude items from.
		/// </summary>
		/// <remarks>
		/// The exclusion collection can recursively contain another exclusion collection etc.
		/// </remarks>
		[NotNull]
		public ItemCollection<TItem> Excludes {
			get => excludes ??= new ItemCollection<TItem>();
			set => excludes = value;
		}

		/// <summary>
		/// Clones this collection to be used as a mapping.
		/// </summary>
		/// <remarks>
		/// Any changes to this collection won't be reflected in the returned object.
		/// </remarks>
		/// <returns>
		/// A <see cref="IMapper{TItem,Boolean}">value mapping</see> as product of this collection, or <c>null</c>, if this collection is unspecified and doesn't contain anything.
		/// </returns>
		[CanBeNull]
		internal IMapper<TItem, bool> CreateMapping() {
			// Exclusions that describe nothing are ignored, so an Excludes object created only by
			// reading the property does not change the result.
			var excludesAreSpecified = excludes != null && excludes.IsSpecified();
			if (item != null) {
				// A single item is decided once here: if the exclusions already contain it the
				// mapping is constant false, otherwise it is true only for that exact reference.
				var theItem = item;
				return excludesAreSpecified && excludes.IsDominatingItem(theItem) ? Mappers.FromConstant<TItem, bool>(false) : Mappers.FromDelegate<TItem, bool>(o => ReferenceEquals(o, theItem));
			}
			if (mapper != null) {
				if (excludesAreSpecified) {
					// The exclusion mapping is built now and captured, so later changes to
					// Excludes do not reach the returned mapper.
					var excludesMapping = excludes.CreateMapping();
					var theMapper = mapper;
					return Mappers.FromDelegate<TItem, bool>(o => theMapper[o] && !excludesMapping[o]);
				}
				return mapper;
			}
			if (predicate != null) {
				if (excludesAreSpecified) {
					var excludesMapping = excludes.CreateMapping();
					var thePredicate = predicate;
					return Mappers.FromDelegate<TItem, bool>(o => thePredicate(o) && !excludesMapping[o]);
				}
				return Mappers.FromDelegate<TItem, bool>(predicate.Invoke);
			}

			// When both are set, items wins over source; the dictionary defaults to false, so
			// anything not listed maps to false.
			if (items != null || source != null) {
				var dictMapper = new DictionaryMapper<TItem, bool>(false);
				var excludesMapper = excludesAreSpecified ? excludes.CreateMapping() : null;
				// Exclusions are applied while copying, so an excluded entry is never stored as
				// true.
				foreach (var tItem in items ?? source) {
					if (!excludesAreSpecified || !excludesMapper[tItem]) {
						dictMapper[tItem] = true;
					}
				}
				return dictMapper;
			}

			// With exclusions only, the collection means everything except the excluded items, for
			// example exclusions of one node give true for every other node.
			if (excludesAreSpecified) {
				var excludesMapping = excludes.CreateMapping();
				return Mappers.FromDelegate<TItem, bool>(o => !excludesMapping[o]);
			}
			return null;
		}

		/// <summary>
		/// Applies the description this holder holds to the specified domain with simple operations.
		/// </summary>
		/// <remarks>
		/// This method doesn't match domains with implicitly defined elements like mappers and callbacks.
		/// </remarks>
		/// <param name="domain">The domain to match, or <c>null</c> if none needs to be considered and the description is the sole determinator of the returned collection.</param>
		/// <returns>The collection product of this description and the domain, may share the instance to avoid copying.</returns>
		[CanBeNull]
		internal IEnumerable<TItem> FilterDomain([NotNull] IEnumerable<TItem> domain) {
			if (excludes != null && excludes.IsSpecified()) {
				return FilterDomainWithExcludes(domain);
			}
			return FilterDomainWithoutExcludes(domain);
		}

		[CanBeNull]
		private IEnumerable<TItem> FilterDomainWithoutExcludes([NotNull] IEnumerable<TItem> domain) {
			if (item != null) {
				// The single item is returned only if the domain holds it; with no match the
				// result is empty rather than null.
				return domain.Contains(item) ? new[]{item} : Array.Empty<TItem>();
			}
			if (mapper != null) {
				return domain.Where(IsInMapper);
			}
			if (predicate != null) {
				return domain.Where(IsInPredicate);
			}
			if (items != null) {
				// When the domain is the same instance, it is returned as is and nothing is
				// copied; otherwise Intersect also drops duplicates.
				return domain == items ? items : items.Intersect(domain);
			}
			if (source != null) {
				return domain == source ? source : source.Intersect(domain);
			}
			// Null means nothing is described, and callers treat the whole domain as matching.
			return null;
		}

		/// <summary>
		/// Finds an element in the description applied to the domain.
		/// </summary>
		/// <remarks>
		/// This methods doesn't match domains with implicitly defined elements like mappers and callbacks.
		/// </remarks>
		/// <param name="domain">The domain to match against, or <c>null</c> if the descriptions is pre-filtered and only an element may be found there.</param>
		/// <returns>An element within the described subspace of the domain payload, or <c>null</c> if the domain doesn't contain a part that matches.</returns>
		[CanBeNull]
		internal TItem FindValue([NotNull] IEnumerable<TItem> domain) {
			if (item != null) {
				// An item that the exclusions already contain yields no value, even if the domain
				// holds it.
				if (excludes != null && excludes.IsSpecified() && excludes.IsDominatingItem(item)) {
					return default;
				}
				return domain.Contains(item) ? item : default;
			}
			return FilterDomain(domain)?.FirstOrDefault();
		}

		private bool IsDominatingItem(TItem tItem) {
			// Membership in nested exclusions cancels membership here, so a chain alternates: an
			// item in the exclusions of the exclusions is included again.
			if (excludes != null && excludes.IsSpecified() && excludes.IsDominatingItem(tItem)) {
				return false;
			}
			if (item != null) {
				// Unlike IsTheItem, this uses the == operator; because TItem is only constrained
				// to class, that compares references.
				return item == tItem;
			}
			if (source != null) {
				return source.Contains(tItem);
			}
			if (items != null) {
				return items.Contains(tItem);
			}
			if (mapper != null) {
				return mapper[tItem];
			}
			return predicate != null && predicate(tItem);
		}

		private void Reset() {
			mapper = null;
			predicate = null;
			source = null;
			items = null;
			item = null;
		}

		internal bool IsSpecified() {
			// Specified if any description is set here or anywhere down the exclusion chain.
			return item != null || mapper != null || predicate != null || items != null || source != null || excludes != null && excludes.IsSpecified();
		}

		[NotNull]
		private IEnumerable<TItem> FilterDomainWithExcludes([NotNull] IEnumerable<TItem> domain) {
			// If this level describes nothing, the whole domain is the starting set before
			// exclusions are removed.
			IEnumerable<TItem> withoutExcludedDomain = FilterDomainWithoutExcludes(domain) ?? domain;
			if (excludes != null && excludes.IsSpecified()) {
				// A predicate, item or mapper in the exclusions is applied directly; any nested
				// exclusions of those exclusions are not consulted on this path.
				if (excludes.predicate != null) {
					var excludedPredicate = excludes.predicate;
					return withoutExcludedDomain.Where(elem => !excludedPredicate(elem));
				}
				if (excludes.item != null) {
					var excludedItem = excludes.item;
					return withoutExcludedDomain.Where(elem => !ReferenceEquals(elem, excludedItem));
				}
				if (excludes.mapper != null) {
					var excludedMapper = excludes.mapper;
					return withoutExcludedDomain.Where(elem => !excludedMapper[elem]);
				}
				// otherwise, we miss the domain we have to consider and have to copy a subset anyway...
				var list = withoutExcludedDomain.ToList();
				// Listed or sourced exclusions are filtered against the copied list, which also
				// applies their own nested exclusions through FilterDomain.
				var excludedSubset = excludes.FilterDomain(list);
				if (excludedSubset != null) {
					return list.Except(excludedSubset);
				}
				return list;
			}
			return withoutExcludedDomain;
		}
		
		private bool IsTheItem(TItem tItem) => ReferenceEquals(tItem, item);
		private bool IsInMapper(TItem tItem) => mapper[tItem];

		private bool IsInPredicate(TItem tItem) => predicate(tItem);
	}
}
