/*
 * Turns the entity property rows held in a ProjectCache into label text for a single drawing
 * entity. A dictionary built on first use groups all rows by drawing id and upper-cased entity
 * handle. Each public method looks up that key, then filters and sorts the rows. Three of them
 * join "Name=Value" strings with a space or a newline, depending on an options flag. The
 * dictionary is kept until InvalidateIndex clears it, so callers must invalidate after the cache's
 * property data changes or stale rows keep being returned. Every method catches exceptions, logs
 * them when a logger exists, and returns an empty string.
 */
using AlriMex.EntityCache.Core;
using Microsoft.Extensions.Logging;

namespace AlriMex.EntityCache.LabelGenerators;

/// <summary>
/// Generates entity properties strings for labels.
/// Queries cache for EntityPropertiesTable and formats as "Name=Value" pairs.
/// </summary>
public class EntityPropertiesGenerator
{
    private readonly ProjectCache _cache;
    private readonly ILogger<EntityPropertiesGenerator>? _logger;
    
    // Pre-computed index for O(1) lookup instead of O(N) scan per entity
    // GroupBy ensures unique keys by merging duplicate entries
    private Dictionary<(Guid, string), List<jalnenex.workingdb.EntityPropertiesTable>>? _propertiesIndex;
    /// <summary>
    /// The lock is static, so index builds and invalidations are serialized across all instances,
    /// even though each instance holds its own dictionary.
    /// </summary>
    private static readonly object _indexLock = new object();

    /// <summary>
    /// The cache is required. The logger is optional, and without it failures are swallowed
    /// silently and show up only as empty strings.
    /// </summary>
    public EntityPropertiesGenerator(ProjectCache cache, ILogger<EntityPropertiesGenerator>? logger = null)
    {
        _cache = cache ?? throw new ArgumentNullException(nameof(cache));
        _logger = logger;
    }

    /// <summary>
    /// Builds or returns cached index for entity properties lookup
    /// Keyed by (GuidDrawing, EntityHandleUpper) for O(1) access
    /// </summary>
    private Dictionary<(Guid, string), List<jalnenex.workingdb.EntityPropertiesTable>> GetPropertiesIndex()
    {
        // Fast path without locking. The second check inside the lock stops two threads that both
        // saw null from building the dictionary twice.
        if (_propertiesIndex != null)
            return _propertiesIndex;

        lock (_indexLock)
        {
            if (_propertiesIndex != null)
                return _propertiesIndex;

            // A null handle is keyed as an empty string, and upper-casing makes lookups ignore
            // case, so "1a2f" and "1A2F" land in the same bucket. GroupBy makes the keys unique,
            // so ToDictionary cannot throw on duplicate rows.
            var properties = _cache.EntityProperties.GetAll()
                .Select(e => e.Entity)
                .GroupBy(p => (p.DrawingId, (p.EntityHandle ?? string.Empty).ToUpperInvariant()))
                .ToDictionary(g => g.Key, g => g.ToList());

            // The field is set only after the whole dictionary is built, so readers on the
            // unlocked fast path never see a partial index.
            _propertiesIndex = properties;
            return _propertiesIndex;
        }
    }

    /// <summary>
    /// Generates entity properties string for an entity
    /// Format: "PropName1=Value1 PropName2=Value2"
    /// </summary>
    public string GenerateEntityPropertiesString(Guid drawingId, string entityHandle)
    {
        try
        {
            // Only an explicit true gives a single line. Missing options, a missing entity
            // section, or false all fall back to newline separators.
            var showOnSingleLine = _cache.Options.Get(1)?.Entity?.ShowPropertiesOnSingleLine == true;
            var index = GetPropertiesIndex();
            // Normalized the same way as the index key, so the handle's case and nulls match the
            // stored buckets.
            var key = (drawingId, (entityHandle ?? string.Empty).ToUpperInvariant());

            if (!index.TryGetValue(key, out var drawingEntityProperties))
                return string.Empty;

            // Rows with blank names are dropped. Rows whose name and value match ignoring case are
            // collapsed to the first one in list order, so "Size=dn50" and "SIZE=DN50" yield one
            // entry with the first row's casing. The result is then sorted by value type, ordinal
            // name, ordinal value and drawing id.
            var propertyStrings = drawingEntityProperties
                .Where(p => !string.IsNullOrWhiteSpace(p.EntityPropertyName))
                .GroupBy(p => (PropertyName: (p.EntityPropertyName ?? string.Empty).ToUpperInvariant(),
                               PropertyValue: (p.EntityPropertyValue ?? string.Empty).ToUpperInvariant()))
                .Select(g => g.First())
                .OrderBy(p => p.EntityPropertyValueTypeSwapi)
                .ThenBy(p => p.EntityPropertyName ?? string.Empty, StringComparer.Ordinal)
                .ThenBy(p => p.EntityPropertyValue ?? string.Empty, StringComparer.Ordinal)
                .ThenBy(p => p.DrawingId)
                .Select(p => $"{p.EntityPropertyName}={p.EntityPropertyValue}")
                .ToList();

            // An entity whose rows all have blank names returns empty rather than a string of
            // separators.
            if (!propertyStrings.Any())
                return string.Empty;

            // For example, rows A=1 and B=2 give "A=1 B=2" on a single line, or "A=1\nB=2"
            // otherwise.
            return string.Join(showOnSingleLine ? " " : "\n", propertyStrings);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error generating entity properties for Drawing {DrawingId}, Handle {Handle}", 
                drawingId, entityHandle);
            return string.Empty;
        }
    }

    /// <summary>
    /// Generates ALL entity properties string for an entity (without removing duplicate entries).
    /// Format: "PropName1=Value1 PropName2=Value2"
    /// </summary>
    public string GenerateAllEntityPropertiesString(Guid drawingId, string entityHandle)
    {
        try
        {
            var showOnSingleLine = _cache.Options.Get(1)?.Entity?.ShowPropertiesOnSingleLine == true;
            var index = GetPropertiesIndex();
            var key = (drawingId, (entityHandle ?? string.Empty).ToUpperInvariant());

            if (!index.TryGetValue(key, out var drawingEntityProperties))
                return string.Empty;

            // Same filter and sort order as GenerateEntityPropertiesString, but with no
            // collapsing, so repeated name/value rows each produce their own entry.
            var propertyStrings = drawingEntityProperties
                .Where(p => !string.IsNullOrWhiteSpace(p.EntityPropertyName))
                .OrderBy(p => p.EntityPropertyValueTypeSwapi)
                .ThenBy(p => p.EntityPropertyName ?? string.Empty, StringComparer.Ordinal)
                .ThenBy(p => p.EntityPropertyValue ?? string.Empty, StringComparer.Ordinal)
                .ThenBy(p => p.DrawingId)
                .Select(p => $"{p.EntityPropertyName}={p.EntityPropertyValue}")
                .ToList();

            if (!propertyStrings.Any())
                return string.Empty;

            return string.Join(showOnSingleLine ? " " : "\n", propertyStrings);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error generating all entity properties for Drawing {DrawingId}, Handle {Handle}", 
                drawingId, entityHandle);
            return string.Empty;
        }
    }

    /// <summary>
    /// Generates entity properties string for specific property names only
    /// Format: "PropName1=Value1 PropName2=Value2" (only for matching properties)
    /// </summary>
    public string GenerateEntityPropertiesStringByNames(Guid drawingId, string entityHandle, List<string> propertyNames)
    {
        try
        {
            // Returns early for a null or empty name list, before reading options or building the
            // index.
            if (propertyNames == null || propertyNames.Count == 0)
                return string.Empty;

            var showOnSingleLine = _cache.Options.Get(1)?.Entity?.ShowPropertiesOnSingleLine == true;
            var index = GetPropertiesIndex();
            var key = (drawingId, (entityHandle ?? string.Empty).ToUpperInvariant());

            if (!index.TryGetValue(key, out var drawingEntityProperties))
                return string.Empty;

            // Requested names match property names ignoring case, and repeated names in the list
            // have no extra effect.
            var propertyNameSet = new HashSet<string>(propertyNames, StringComparer.OrdinalIgnoreCase);

            // Every row whose name is requested is kept, repeats included. The final order comes
            // only from the OrderBy chain.
            var propertyStrings = drawingEntityProperties
                .Where(p => !string.IsNullOrWhiteSpace(p.EntityPropertyName)
                            && propertyNameSet.Contains(p.EntityPropertyName ?? string.Empty))
                .GroupBy(p => p.EntityPropertyName ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .SelectMany(g => g)
                .OrderBy(p => p.EntityPropertyValueTypeSwapi)
                .ThenBy(p => p.EntityPropertyName ?? string.Empty, StringComparer.Ordinal)
                .ThenBy(p => p.EntityPropertyValue ?? string.Empty, StringComparer.Ordinal)
                .ThenBy(p => p.DrawingId)
                .Select(p => $"{p.EntityPropertyName}={p.EntityPropertyValue}")
                .ToList();

            if (!propertyStrings.Any())
                return string.Empty;

            return string.Join(showOnSingleLine ? " " : "\n", propertyStrings);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error generating entity properties by names for Drawing {DrawingId}, Handle {Handle}", 
                drawingId, entityHandle);
            return string.Empty;
        }
    }

    /// <summary>
    /// Gets specific property value by property name using a pre-computed
    /// (GuidDrawing, EntityHandle) index - O(N properties for entity) rather than full scan.
    /// </summary>
    public string GetPropertyValue(Guid drawingId, string entityHandle, string propertyName)
    {
        try
        {
            var index = GetPropertiesIndex();
            var key = (drawingId, (entityHandle ?? string.Empty).ToUpperInvariant());

            if (!index.TryGetValue(key, out var drawingEntityProperties))
                return string.Empty;

            // Unlike the other methods, the name comparison here is exact and case-sensitive, and
            // the first match in index list order wins. An empty result means either the property
            // is missing or its value is empty.
            var property = drawingEntityProperties.FirstOrDefault(p => 
                p.EntityPropertyName == propertyName);
            
            return property?.EntityPropertyValue ?? string.Empty;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error getting property '{PropertyName}' for Drawing {DrawingId}, Handle {Handle}", 
                propertyName, drawingId, entityHandle);
            return string.Empty;
        }
    }

    /// <summary>
    /// Invalidates the properties index (call when cache is updated)
    /// </summary>
    public void InvalidateIndex()
    {
        // Taking the same lock keeps a clear from interleaving with a build in progress. The next
        // lookup rebuilds the index from the cache.
        lock (_indexLock)
        {
            _propertiesIndex = null;
        }
    }
}
