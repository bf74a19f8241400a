using System;
using System.Linq;

namespace jalnenex.workingdb
{
    /// <summary>
    /// Helper class for reading conduit data from the cache
    /// </summary>
    public static partial class CacheHelper
    {
        /// <summary>
        /// Gets conduit ID from cache
        /// </summary>
        /// <param name="segmentId">The segment ID to look up</param>
        /// <returns>Conduit ID if found in cache, null otherwise</returns>
        public static int? GetConduitIdFromCache(Guid segmentId)
        {
            try
            {
                // Each call resolves the cache again, so a cache that becomes available later is
                // picked up without restarting.
                dynamic cache = ResolveServiceByName();
                if (cache == null)
                    return null;

                string conduitIdString = cache.Caching.GetConduitIDBySegmentId(segmentId);
                if (string.IsNullOrEmpty(conduitIdString))
                    return null;

                // TryParse rejects text that is not a whole number or falls outside the int range,
                // so such a value gives null rather than a truncated or partial id.
                if (int.TryParse(conduitIdString, out int conduitId))
                    return conduitId;

                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Gets required cable area from cache
        /// </summary>
        /// <param name="segmentId">The segment ID to look up</param>
        /// <returns>Required cable area if found in cache, null otherwise</returns>
        public static decimal? GetRequiredCableArea(Guid segmentId)
        {
            try
            {
                dynamic cache = ResolveServiceByName();
                if (cache == null)
                    return null;

                dynamic conduit = cache.Caching.GetConduitBySegmentId(segmentId);

                // The dynamic cast to decimal? lets a null property pass through as null; a
                // missing conduit or missing property throws at runtime and lands in the catch
                // below.
                var requiredCableArea = (decimal?)conduit.RequiredCableArea;
                return requiredCableArea;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Gets conduit label from cache
        /// </summary>
        /// <param name="segmentId">The segment ID to look up</param>
        /// <returns>Conduit label if found in cache, empty string otherwise</returns>
        public static string GetConduitLabel(Guid segmentId)
        {
            try
            {
                dynamic cache = ResolveServiceByName();
                if (cache == null)
                    return String.Empty;

                dynamic conduit = cache.Caching.GetConduitBySegmentId(segmentId);

                // A null label becomes an empty string, so callers never receive null from this
                // method.
                return (string)conduit.Label ?? String.Empty;
            }
            catch
            {
                return String.Empty;
            }
        }

        /// <summary>
        /// Gets conductor count from cache
        /// </summary>
        /// <param name="segmentId">The segment ID to look up</param>
        /// <returns>Conductor count if found in cache, null otherwise</returns>
        public static decimal? GetConductorCount(Guid segmentId)
        {
            try
            {
                dynamic cache = ResolveServiceByName();
                if (cache == null)
                    return null;

                dynamic conduit = cache.Caching.GetConduitBySegmentId(segmentId);

                // Declared decimal? to match the cast; a fractional count is returned unchanged.
                var conductorCount = (decimal?)conduit.ConductorCount;
                return conductorCount;
            }
            catch
            {
                return null;
            }
        }
    }
}
