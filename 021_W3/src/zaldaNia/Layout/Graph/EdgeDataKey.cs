using zaldaNia.Annotations;

namespace zaldaNia.Layout.Graph
{
    /// <summary>
    /// Defines a data key class suited for use with <see cref="Edge"/> properties in a <see cref="LayoutGraph"/>.
    /// </summary>
    /// <typeparamref name="TValue"></typeparamref>
    public sealed class EdgeDataKey<TValue> : DataKey<TValue>
    {
        /// <summary>
        /// Creates a new instance of this class with a unique <paramref name="id"/>.
        /// </summary>
        /// <param name="id">A unique identifier for this key instance, or null to denote a unique id. If <paramref name="id"/>
        /// is not unique within the <see cref="LayoutGraph"/> of the <see cref="LayoutGraph.Context"/> when this key is
        /// being registered, an exception will be thrown.</param>
        /// <param name="fallbackValue">an (optional) fallback value that will be returned when using this dataKey to access
        /// data that has no value stored for a certain item (default is the value that
        /// this DataKeys's type is initialized by default, i.e. <code>null</code> for reference types and the equivalent
        /// of <code>0</code> for value types like <code>double</code>).</param>
        public EdgeDataKey([CanBeNull] string id = null, [CanBeNull]TValue fallbackValue = default)
            : base(id, fallbackValue)
        {
        }
    }
}
