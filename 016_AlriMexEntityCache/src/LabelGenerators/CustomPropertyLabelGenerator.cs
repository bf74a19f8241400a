/*
 * Builds a device's custom-properties text by scanning the cached custom properties on every call,
 * and clears two named cached results on the circuit devices linked to a device. No index is kept
 * here, so a string reflects the cache contents at the moment of the call.
 */
using AlriMex.EntityCache.Core;
using System;
using System.Linq;
using Microsoft.Extensions.Logging;
using jalnenex.workingdb;

namespace AlriMex.EntityCache.LabelGenerators
{
    /// <summary>
    /// Generates custom property labels using cached data
    /// </summary>
    public class CustomPropertyLabelGenerator : ICustomPropertyLabelGenerator
    {
        private readonly ProjectCache _cache;
        private readonly ILogger<CustomPropertyLabelGenerator> _logger;

        public CustomPropertyLabelGenerator(
            ProjectCache cache,
            ILogger<CustomPropertyLabelGenerator> logger = null)
        {
            _cache = cache ?? throw new ArgumentNullException(nameof(cache));
            _logger = logger;
        }
        public string GenerateCustomPropertiesString(Guid deviceId)
        {
            // Use default delimiter (typically "; " for multi-line)
            return GenerateCustomPropertiesString(deviceId, "; ");
        }
        public string GenerateCustomPropertiesString(Guid deviceId, string delimiter)
        {
            try
            {
                // Scans every cached property on each call; values are trimmed before the
                // emptiness test, so a whitespace-only value is dropped, and ties in LabelOrder
                // keep their enumeration order because OrderBy is stable.
                var customProps = _cache.CustomProperties.GetAll()
                    .Where(cs => cs.Entity.DeviceId == deviceId)
                    .OrderBy(cs => cs.Entity.LabelOrder)
                    .Select(cs => cs.Entity.CustomPropertyValue?.Trim())
                    .Where(value => !string.IsNullOrEmpty(value))
                    .ToList();

                if (customProps.Count == 0)
                {
                    return string.Empty;
                }

                // Example: trimmed values "A" and "B" with "; " give "A; B".
                return string.Join(delimiter, customProps).Trim();
            }
            catch (Exception ex)
            {
                // A failure returns the same empty string as a device with no values, so callers
                // cannot tell the two apart.
                _logger?.LogError(ex, "Error generating custom properties string for device {DeviceId}", deviceId);
                return string.Empty;
            }
        }

        /// <summary>
        /// Only circuit devices whose DeviceId matches are touched; the two cache keys are cleared
        /// on each one.
        /// </summary>
        public void InvalidateCustomProperties(Guid deviceId)
        {
            // Invalidate cache for CircuitDevice entities that have this CustomPropertyGUID
            foreach (var circuitDevice in _cache.CircuitDevices.GetAll()
                .Where(cs => cs.Entity.DeviceId == deviceId))
            {
                // Invalidate both commercial and commercial tags
                circuitDevice.InvalidateCache("GetCustomPropertyCommercial");
                circuitDevice.InvalidateCache("GetCustomPropertyCommercialTags");
            }
        }
    }
}
