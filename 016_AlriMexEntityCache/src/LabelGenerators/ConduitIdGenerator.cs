using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using System.Linq; 
using Serilog;
using AlriMex.EntityCache.Core;

namespace AlriMex.EntityCache.LabelGenerators
{
    /// <summary>
    /// Generates numeric conduit IDs for segments based on unique segment label strings
    /// </summary>
    public class ConduitIdGenerator : IConduitIdGenerator
    {
        /// <summary>
        /// The cache supplies the segment list, and the label generator supplies each segment's
        /// label text.
        /// </summary>
        private readonly ProjectCache _cache;
        private readonly ISegmentLabelGenerator _segmentLabels;
        private readonly ILogger<ConduitIdGenerator> _logger;

        // Mapping from segment label string to numeric ID
        private Dictionary<string, string> _labelToNumericIdMap;
        
        // Lock for thread safety during map updates
        private readonly object _lockObj = new object();
        /// <summary>
        /// The cache and label generator are required. The logger may be null, so every log call
        /// uses ?. to skip logging.
        /// </summary>
        public ConduitIdGenerator(
            ProjectCache cache,
            ISegmentLabelGenerator segmentLabels,
            ILogger<ConduitIdGenerator> logger = null)
        {
            _cache = cache ?? throw new ArgumentNullException(nameof(cache));
            _segmentLabels = segmentLabels ?? throw new ArgumentNullException(nameof(segmentLabels));
            _logger = logger;
        }

        /// <summary>
        /// Gets the conduit ID (number) for a segment based on its unique label
        /// </summary>
        /// <param name="segmentId">The GUID of the segment</param>
        /// <returns>String representation of conduit ID number, or empty if not found</returns>
        public string GetConduitId(Guid segmentId)
        {
            try
            {
                // Ensure our cached map is initialized
                if (_labelToNumericIdMap == null)
                {
                    // The map is built lazily on first use, or on the first use after
                    // InvalidateAll. The second null check inside the lock stops two threads that
                    // both saw null from building it twice.
                    lock (_lockObj)
                    {
                        if (_labelToNumericIdMap == null)
                        {
                            UpdateMapping();
                        }
                    }
                }

                // Get the segment label
                var labelResult = _segmentLabels.GenerateSegmentLabels(segmentId);
                // This uses the same label rule as UpdateMapping, so the lookup key matches the
                // keys stored in the map.
                string label = GetEffectiveLabel(labelResult);

                // Segments with no label never get a number and return an empty string.
                if (string.IsNullOrEmpty(label))
                {
                    return string.Empty;
                }

                // Look up the numeric ID for this label
                if (_labelToNumericIdMap.TryGetValue(label, out string numericId))
                {
                    return numericId;
                }
                
                // A label that appeared after the map was built has no number until InvalidateAll
                // triggers a rebuild.
                return string.Empty;
            }
            catch (Exception ex)
            {
                // Any failure, including one from the label generator, is logged and returns an
                // empty string instead of throwing.
                _logger?.LogError(ex, "Error getting conduit ID for segment {SegmentId}", segmentId);
                return string.Empty;
            }
        }
        
        /// <summary>
        /// Gets the effective label from a label result
        /// </summary>
        private static string GetEffectiveLabel(SegmentLabelResult result)
        {
            if (result == null)
                return string.Empty;
                
            // When IsOverridden is set, the calculated label is used instead of SegmentLabel. A
            // null result from either gives an empty string.
            string label = result.IsOverridden ? result.CalculatedSegmentLabel : result.SegmentLabel;
            return label ?? string.Empty;
        }

        /// <summary>
        /// Invalidates all cached data, forcing recalculation
        /// </summary>
        public void InvalidateAll()
        {
            lock (_lockObj)
            {
                // The next GetConduitId call rebuilds the whole map from the current cache
                // contents.
                _labelToNumericIdMap = null;
            }
        }

        /// <summary>
        /// Updates the mapping from segment labels to numeric IDs
        /// </summary>
        private void UpdateMapping()
        {
            try
            {
                _logger?.LogDebug("Updating segment label to conduit ID mapping");
                
                // We need to use Select to convert CachedEntity to SegmentTable
                var segments = _cache.Segments.GetAll().Select(cs => cs.Entity).ToList();
                
                // Step 1: Calculate all segment labels
                var labelToDataMap = new Dictionary<string, int>();
                // This records segment to label and is filled but not read back in this method.
                var segmentLabels = new Dictionary<Guid, string>();
                
                foreach (var segment in segments)
                {
                    var labelResult = _segmentLabels.GenerateSegmentLabels(segment.SegmentId);
                    string label = GetEffectiveLabel(labelResult);
                    
                    if (string.IsNullOrEmpty(label))
                        continue;
                        
                    segmentLabels[segment.SegmentId] = label;
                    
                    // Add to unique labels dictionary with initial data
                    if (!labelToDataMap.ContainsKey(label))
                    {
                        labelToDataMap[label] = 0;
                    }
                    // The count of segments sharing a label is kept, but only the distinct keys
                    // affect the numbering.
                    labelToDataMap[label]++;
                }
                
                // Step 2: Create sequential numbering
                var newMapping = new Dictionary<string, string>();
                int counter = 1;
                
                // Numbers follow the labels' sort order from the default string comparer, not the
                // order segments appear in the cache. For example, labels "B", "A", "B" give A=1
                // and B=2, so segments that share a label share one number.
                foreach (var label in labelToDataMap.Keys.OrderBy(l => l))
                {
                    newMapping[label] = counter.ToString();
                    counter++;
                }

                // The map is assigned only after it is fully built, so a reader never sees a
                // half-filled map.
                _labelToNumericIdMap = newMapping;
                _logger?.LogDebug("Updated {Count} segment labels with conduit IDs 1-{MaxId}", 
                    newMapping.Count, counter - 1);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error updating segment label to conduit ID mapping");
                // After a failure, an empty map is stored so that later calls return empty strings
                // instead of retrying on every call. Only InvalidateAll causes another build
                // attempt.
                _labelToNumericIdMap = new Dictionary<string, string>();
            }
        }
    }
}
