using Microsoft.Extensions.Logging;
using AlriMex.EntityCache.Core;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlriMex.EntityCache.LabelGenerators
{
    /// <summary>
    /// Efficiently generates custom properties strings using pre-built indexes
    /// </summary>
    public class CustomPropertiesGenerator
    {
        private readonly ProjectCache _cache;
        private readonly ILogger<CustomPropertiesGenerator> _logger;

        // Cache the index for reuse
        private Dictionary<Guid, List<jalnenex.workingdb.CustomPropertiesTable>> _customPropsIndex;
        /// <summary>
        /// The lock is static, so it is shared by every instance even though each instance keeps
        /// its own index.
        /// </summary>
        private static readonly object _indexLock = new object();

        public CustomPropertiesGenerator(ProjectCache cache, ILogger<CustomPropertiesGenerator> logger = null)
        {
            _cache = cache ?? throw new ArgumentNullException(nameof(cache));
            _logger = logger;
        }

        /// <summary>
        /// Gets or builds the custom properties index with double-checked locking
        /// </summary>
        private Dictionary<Guid, List<jalnenex.workingdb.CustomPropertiesTable>> GetCustomPropsIndex()
        {
            // First check without lock (fast path)
            if (_customPropsIndex != null)
                return _customPropsIndex;
                
            // Double-checked locking pattern
            lock (_indexLock)
            {
                // Check again inside lock
                if (_customPropsIndex != null)
                    return _customPropsIndex;
                    
                // The index is built once from all custom property rows and grouped by DeviceID.
                // Devices with no rows have no entry, and the lookup returns empty for them.
                _customPropsIndex = _cache.CustomProperties.GetAll()
                    .GroupBy(cp => cp.Entity.DeviceId)
                    .ToDictionary(g => g.Key, g => g.Select(cs => cs.Entity).ToList());
                    
                return _customPropsIndex;
            }
        }

        /// <summary>
        /// Efficiently generates full custom properties string using index lookup
        /// </summary>
        /// <param name="deviceId">The device ID to get properties for</param>
        /// <returns>Concatenated custom properties string</returns>
        public string GenerateCustomPropertiesString(Guid deviceId)
        {
            try
            {
                // Get the display option for delimiter
                var showSingleLine = _cache.Options.Get(1)?.Entity?.ShowPropertiesOnSingleLine ?? false;
                // The delimiter comes from the options row with key 1. If that row or its entity
                // is missing, the option counts as false and "; " is used.
                var delimiter = showSingleLine ? ", " : "; ";
                
                // O(1) index lookup
                if (!GetCustomPropsIndex().TryGetValue(deviceId, out var properties))
                {
                    return string.Empty;
                }

                // Filter fully visible properties, sort by sequence, extract values
                var visibleValues = properties
                    .Where(cp => cp.IsAttribute)
                    .OrderBy(cp => cp.LabelOrder)
                    .ThenBy(cp => cp.CustomPropertyName)
                    .Select(cp => cp.CustomPropertyValue)
                    .ToList();

                // A device whose rows are all hidden gives an empty string, not a delimiter-only
                // string.
                if (!visibleValues.Any())
                {
                    return string.Empty;
                }

                // Values are joined as stored, with no trimming, so null or empty values still
                // take a slot between delimiters.
                return string.Join(delimiter, visibleValues);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error generating custom properties string for device {DeviceId}", deviceId);
                return string.Empty;
            }
        }

        /// <summary>
        /// End cap version - gets ALL properties regardless of FullyVisibleAttribute
        /// </summary>
        /// <param name="deviceId">The device ID to get properties for</param>
        /// <returns>Concatenated custom properties string with all properties</returns>
        public string GenerateAllCustomPropertiesString(Guid deviceId)
        {
            try
            {
                // Get the display option for delimiter
                var showSingleLine = _cache.Options.Get(1)?.Entity?.ShowPropertiesOnSingleLine ?? false;
                // This uses the same delimiter rule as GenerateCustomPropertiesString, so both
                // outputs match in layout.
                var delimiter = showSingleLine ? ", " : "; ";
                
                // O(1) index lookup
                if (!GetCustomPropsIndex().TryGetValue(deviceId, out var properties))
                {
                    return string.Empty;
                }

                // Extract ALL property values (no FullyVisibleAttribute filter)
                var allValues = properties
                    .OrderBy(cp => cp.LabelOrder)
                    .ThenBy(cp => cp.CustomPropertyName)
                    .Select(cp => cp.CustomPropertyValue)
                    .ToList();

                // This path has no visibility filter, so an empty result only means the device's
                // value list was empty.
                if (!allValues.Any())
                {
                    return string.Empty;
                }

                return string.Join(delimiter, allValues);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error generating all custom properties string for device {DeviceId}", deviceId);
                return string.Empty;
            }
        }

        /// <summary>
        /// Invalidates the cached index to force rebuild on next access
        /// </summary>
        public void InvalidateIndex()
        {
            lock (_indexLock)
            {
                // The index is dropped as a whole, so the next lookup for any device rebuilds it
                // from the cache.
                _customPropsIndex = null;
            }
        }
    }
}
