/*
 * Formats candela, watt and decibel label text from cached DeviceType entities, reached either by
 * DeviceType ID or by a drawing ID plus entity handle. The ID-based methods read one DeviceType
 * directly, apply their suppress or show flag and print only positive values. The entity-based
 * methods look up a lazily built dictionary that groups DeviceTypes by drawing and handle, and
 * take the first entry that has the value. That dictionary is a snapshot taken at build time, so
 * InvalidateIndex must be called after the cache changes before lookups reflect the changes. Every
 * method logs failures and returns empty.
 */
using jalnenex.workingdb;
using AlriMex.EntityCache.Core;
using Microsoft.Extensions.Logging;

namespace AlriMex.EntityCache.LabelGenerators;

/// <summary>
/// Generates power rating strings (candela, watt, decibel) from cached DeviceType entities.
///
/// Entity-based lookups use an index of DeviceTypes keyed by (DrawingId, EntityHandle).
/// The index is rebuilt lazily on first access and should be invalidated after cache
/// refresh via InvalidateIndex().
/// </summary>
public class PowerRatingsGenerator
{
    private readonly ProjectCache _cache;
    private readonly ILogger<PowerRatingsGenerator>? _logger;
    /// <summary>
    /// Null until the first GetIndex call and again after InvalidateIndex. Rows lacking a drawing
    /// ID or handle are left out. Each list keeps the order GetAll produced, which decides which
    /// DeviceType the entity methods use.
    /// </summary>
    private Dictionary<(Guid DrawingId, string EntityHandle), List<DeviceType>>? _byDrawingEntity;
    /// <summary>
    /// Static, so index builds and invalidations across all instances of this class take turns on
    /// one lock.
    /// </summary>
    private static readonly object _indexLock = new object();

    public PowerRatingsGenerator(ProjectCache cache, ILogger<PowerRatingsGenerator>? logger = null)
    {
        _cache = cache ?? throw new ArgumentNullException(nameof(cache));
        _logger = logger;
    }

    private Dictionary<(Guid DrawingId, string EntityHandle), List<DeviceType>> GetIndex()
    {
        // Fast path without the lock. The repeated check inside the lock stops two threads that
        // both saw null from each building the index.
        if (_byDrawingEntity != null)
        {
            return _byDrawingEntity;
        }
        lock (_indexLock)
        {
            if (_byDrawingEntity != null)
            {
                return _byDrawingEntity;
            }
            _byDrawingEntity = _cache.DeviceTypes.GetAll()
                .Where(d => d.Entity.DrawingId.HasValue && !string.IsNullOrEmpty(d.Entity.EntityHandle))
                .GroupBy(d => (DrawingId: d.Entity.DrawingId!.Value, EntityHandle: d.Entity.EntityHandle!))
                .ToDictionary(g => g.Key, g => g.Select(d => d.Entity).ToList());
            return _byDrawingEntity;
        }
    }

    /// <summary>
    /// Formats candela value for a known DeviceType ID.
    /// Returns &quot;{N} cd&quot; if Candelas has a positive value.
    /// </summary>
    public string GenerateCandelaString(Guid deviceTypeId, bool? suppressCandela)
    {
        try
        {
            // Only an explicit true suppresses; null and false both let the value through.
            if (suppressCandela == true) return string.Empty;
            var dt = _cache.DeviceTypes.Get(deviceTypeId)?.Entity;
            if (dt == null) return string.Empty;
            var candelas = dt.Candelas;
            // Null, zero and negative values give empty. The format 0.# prints at most one decimal
            // place using the current culture, so 110 becomes "110 cd" and 15.5 becomes "15.5 cd".
            if (candelas.HasValue && candelas.Value > 0)
            {
                return $"{candelas.Value:0.#} cd";
            }
            return string.Empty;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "PowerRatingsGenerator: unexpected error generating candela for DeviceType {Id}", deviceTypeId);
            return string.Empty;
        }
    }

    /// <summary>
    /// Formats decibel value for a known DeviceType ID.
    /// Returns an empty string unless showDecibels is true.
    /// </summary>
    public string GenerateDecibelString(Guid deviceTypeId, bool? showDecibels)
    {
        try
        {
            // Here the flag works the other way round: decibels are opt-in, so both null and false
            // return empty.
            if (showDecibels != true) return string.Empty;
            var dt = _cache.DeviceTypes.Get(deviceTypeId)?.Entity;
            if (dt == null) return string.Empty;
            var decibels = dt.Decibels;
            if (decibels.HasValue && decibels.Value > 0)
            {
                return $"{decibels.Value:0.#} dB";
            }
            return string.Empty;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "PowerRatingsGenerator: unexpected error generating decibel for DeviceType {Id}", deviceTypeId);
            return string.Empty;
        }
    }

    /// <summary>
    /// Formats watt value for a known DeviceType ID.
    /// Returns &quot;{N} W&quot; if ReqWatts has a positive value.
    /// </summary>
    public string GenerateWattString(Guid deviceTypeId, bool? suppressWatts)
    {
        try
        {
            if (suppressWatts == true) return string.Empty;
            var dt = _cache.DeviceTypes.Get(deviceTypeId)?.Entity;
            if (dt == null) return string.Empty;
            var watts = dt.ReqWatts;
            if (watts.HasValue && watts.Value > 0)
            {
                return $"{watts.Value:0.#} W";
            }
            return string.Empty;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "PowerRatingsGenerator: unexpected error generating watt for DeviceType {Id}", deviceTypeId);
            return string.Empty;
        }
    }

    public string GenerateCandelaStringForEntity(Guid drawingId, string entityHandle, bool? suppressCandela)
    {
        try
        {
            // The key must match exactly, including the case of entityHandle, because tuple
            // equality compares strings ordinally.
            if (!GetIndex().TryGetValue((drawingId, entityHandle), out var devices))
            {
                return string.Empty;
            }
            // Takes the first DeviceType in the group with any non-null value and prints it
            // without the positive-value check or suppress flag used by GenerateCandelaString.
            var dt = devices.Where(d => d.Candelas != null).FirstOrDefault();
            if (dt == null) return string.Empty;
            // Exactly 1575 is replaced by the fixed text "With Ringer" instead of a number.
            if (dt.Candelas == 1575M) return "With Ringer";
            return $"{dt.Candelas.Value:0.#} cd";
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "PowerRatingsGenerator: unexpected error generating candela for {DrawingId}/{EntityHandle}", drawingId, entityHandle);
            return string.Empty;
        }
    }

    public string GenerateDecibelStringForEntity(Guid drawingId, string entityHandle, bool? showDecibels)
    {
        try
        {
            if (!GetIndex().TryGetValue((drawingId, entityHandle), out var devices))
            {
                return string.Empty;
            }
            var dt = devices.Where(d => d.Decibels != null).FirstOrDefault();
            if (dt == null) return string.Empty;
            // The nullable is formatted directly; the Where above means it has a value here, so
            // this prints like "85 dB".
            return $"{dt.Decibels:0.#} dB";
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "PowerRatingsGenerator: unexpected error generating decibel for {DrawingId}/{EntityHandle}", drawingId, entityHandle);
            return string.Empty;
        }
    }

    public string GenerateWattStringForEntity(Guid drawingId, string entityHandle, bool? suppressWatts)
    {
        try
        {
            if (!GetIndex().TryGetValue((drawingId, entityHandle), out var devices))
            {
                return string.Empty;
            }
            var dt = devices.Where(d => d.ReqWatts != null).FirstOrDefault();
            if (dt == null) return string.Empty;
            // Any non-null wattage is printed, including zero, for example "0 W".
            return $"{dt.ReqWatts:0.#} W";
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "PowerRatingsGenerator: unexpected error generating watt for {DrawingId}/{EntityHandle}", drawingId, entityHandle);
            return string.Empty;
        }
    }

    /// <summary>
    /// The next entity lookup rebuilds the index from the cache's current contents. A caller that
    /// already fetched the old dictionary keeps reading it.
    /// </summary>
    public void InvalidateIndex()
    {
        lock (_indexLock)
        {
            _byDrawingEntity = null;
        }
    }
}

/// <summary>
/// Mutable holder for four decimal figures with no validation, so each one starts at zero until
/// set.
/// </summary>
public class PowerRatingsResult
{
    public decimal StandbyCurrent { get; set; }
    public decimal RequiredCurrent { get; set; }
    public decimal RequiredWatts { get; set; }
    public decimal LengthFromPrevious { get; set; }
}
