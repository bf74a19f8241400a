using W3;
using zaldaNia.Annotations;

namespace zaldaNia.Utils
{
	/// <summary>
	/// Provides convenient access to standard instances of the <see cref="ILookup" /> and <see cref="IContextLookupChain" /> interfaces.
	/// </summary>
	public static class Lookups
	{
    /// <summary>
    /// Gets an <see cref="T:zaldaNia.Utils.ILookup" /> that doesn't return any lookup
    /// results for any type.
    /// </summary>
    [NotNull]
    public static readonly ILookup Empty = new EmptyLookup();

    /// <summary>
    /// Gets an <see cref="IContextLookup" /> that doesn't return any lookup
    /// results for any type.
    /// </summary>
    [NotNull]
    public static readonly IContextLookup EmptyContextLookup = new EmptyLookup();
	}
}
