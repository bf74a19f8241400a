namespace AlriMex.EntityCache.LabelGenerators;

/// <summary>
/// Base interface for label generators.
/// Generators compute string labels from one or more cached entities.
/// Generators are stateless - any computed values are cached in the CacheProvider.
/// </summary>
/// <typeparam name="TKey">The type of the primary key for the generated label</typeparam>
public interface ILabelGenerator<TKey>
{
    /// <summary>
    /// Generates the label for the specified key.
    /// </summary>
    /// <param name="key">The primary key/ID of the label to generate</param>
    /// <returns>The generated label string, or empty/null if no label should be generated</returns>
    string GenerateLabel(TKey key);

    /// <summary>
    /// Generates labels for multiple keys. Bulk invocation pattern.
    /// </summary>
    /// <param name="keys">Multiple keys to generate labels for</param>
    /// <returns>Dictionary mapping keys to their generated labels</returns>
    Dictionary<TKey, string> GenerateLabels(IEnumerable<TKey> keys);

    /// <summary>
    /// Invalidates cached computation data for a label.
    /// Called when the label needs to be recomputed (e.g., underlying entity changed).
    /// </summary>
    void InvalidateLabel(TKey key);

    /// <summary>
    /// Invalidates all cached computation data for this generator.
    /// </summary>
    void InvalidateAll();
}
