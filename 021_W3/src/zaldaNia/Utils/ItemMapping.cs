using System.Collections.Generic;
using zaldaNia.Annotations;
namespace zaldaNia.Utils {
	/// <summary>
	/// Describes a mapping of items, which is parametrized by value types.
	/// </summary>
	/// <remarks>
	/// There several mechanisms for describing the collection of objects.
	/// <ul>
	/// <li><see cref="IMapper{TItem,TValue}">value mappings</see> or callbacks to describe the objects.</li>
	/// <li>A dictionary where keys are desired items, and values are available data.</li>
	/// </ul>
	/// This mechanism is/would be used for undirecting mappings, coloring items of a set, for declaring layouts and weights of bends, etc.
	/// </remarks>
	public sealed class ItemMapping<TItem, TValue> {
		private TValue constant;
		private IMapper<TItem, TValue> mapper;
		private IDictionary<TItem, TValue> dictionary;
		[CanBeNull] private DataGetter<TItem, TValue> mapperFunction;
		
		internal ItemMapping(TValue defaultValue = default){
			DefaultValue = defaultValue;
		}

		internal TValue DefaultValue { get; set; }

		internal bool IsConstantSpecified { get; private set; }

		internal bool IsMapperSpecified => mapper != null;

		internal void Reset() {
			constant = default;
			IsConstantSpecified = false;
			mapper = null;
			dictionary = null;
			mapperFunction = null;
		}

		/// <summary>
		/// The delegate used to map from TItem to the corresponding value. 
		/// </summary>
		[CanBeNull]
		public DataGetter<TItem, TValue> MapperFunction {
			get => mapperFunction;
			set {
				Reset();
				mapperFunction = value;
			}
		}

		/// <summary>
		/// The mapping used to map from TItem to the corresponding value.
		/// </summary>
		/// <remarks>
		/// This is the most powerful and also most complex mechanism.
		/// </remarks>
		[NotNull]
		public IMapper<TItem, TValue> Mapper {
			// Reading Mapper creates a dictionary mapper with the current default, and from then
			// on that mapper takes precedence over everything else.
			get => mapper ??= new DictionaryMapper<TItem, TValue>(DefaultValue);
			set {
				Reset();
				mapper = value;
			}
		}

		/// <summary>
		/// The dictionary used to map from TItem to the corresponding value.
		/// </summary>
		[CanBeNull]
		public IDictionary<TItem, TValue> Dictionary {
			get => dictionary;
			set {
				Reset();
				dictionary = value;
			}
		}

		/// <summary>
		/// The constant used to map each TItem to the same corresponding value.
		/// </summary>
		[CanBeNull]
		public TValue Constant {
			get => constant;
			set {
				Reset();
				constant = value;
				// The flag records that a constant was set, so a constant equal to the default
				// value, even null, still counts as specified.
				IsConstantSpecified = true;
			}
		}
		
		/// <summary>
		/// Transforms this description into an instance of <see cref="IMapper{TItemValue, TMappedValue}"/>. 
		/// </summary>
		[CanBeNull]
		internal IMapper<TItem, TValue> CreateMapping() {
			// Precedence is mapper, dictionary, delegate, then constant; the setters clear each
			// other, so only one is normally set.
			if (IsMapperSpecified) {
				return mapper;
			}
			if (dictionary != null) {
				// The dictionary is wrapped with the default value for keys it does not contain.
				return new DictionaryMapper<TItem, TValue>(dictionary, DefaultValue);
			}
			if (MapperFunction != null) {
				return Mappers.FromDelegate(MapperFunction);
			}
			if (IsConstantSpecified) {
				return Mappers.FromConstant<TItem, TValue>(Constant);
			}
			return null;
		}

		internal TValue GetMappedValue(TItem item) {
			if (IsMapperSpecified) {
				var tValue = mapper[item];
				// A null from the mapper falls back to the default, but a dictionary or delegate
				// result is returned as it is.
				return tValue != null ? tValue : DefaultValue;
			}
			if (dictionary != null) {
				return dictionary.TryGetValue(item, out var result) ? result : DefaultValue;
			}
			if (MapperFunction != null) {
				return MapperFunction(item);
			}
			// With nothing specified, every item gets the default value.
			return IsConstantSpecified ? constant : DefaultValue;
		}
		
		internal bool IsSpecified => IsConstantSpecified || mapper != null || dictionary != null || mapperFunction != null;
	}
}
