using System;

namespace jalnenex.workingdb
{
    /// <summary>
    /// Helper class to get cached reference data for segments
    /// </summary>
    public static partial class CacheHelper
    {
        /// <summary>
        /// Gets CableIdQty from cached PatternCable for a segment
        /// </summary>
        public static string GetCableIdQty(Guid segmentId)
        {
            try
            {
                // The context is resolved again on every call, so callers that read several labels
                // pay for several lookups.
                dynamic ctx = ResolveServiceByName();
                if (ctx == null) return string.Empty;
                
                // Dispatch is dynamic, so a missing FindForSegment member, a null result or a
                // failed lookup throws at run time rather than at compile time; the catch below
                // turns every such case into empty text.
                var patternCable = ctx.PatternCables.FindForSegment(segmentId);
                // The cast to string runs before ??, so a null label becomes empty text, while a
                // non-string value throws and is caught.
                return (string)patternCable.CableIdQty ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Gets SegmentLabel from cached PatternSegment for a segment
        /// </summary>
        public static string GetSegmentLabel(Guid segmentId)
        {
            try
            {
                dynamic ctx = ResolveServiceByName();
                if (ctx == null) return string.Empty;
                
                // Find is resolved at run time; if it returns null, reading SegmentLabel throws
                // and the caller gets empty text rather than an exception.
                var patternSegment = ctx.PatternSegments.Find(segmentId);
                return (string)patternSegment.SegmentLabel ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Gets CalculatedSegmentLabel from cached PatternSegment for a segment
        /// </summary>
        public static string GetCalculatedSegmentLabel(Guid segmentId)
        {
            try
            {
                dynamic ctx = ResolveServiceByName();
                if (ctx == null) return string.Empty;
                
                var patternSegment = ctx.PatternSegments.Find(segmentId);
                return (string)patternSegment.CalculatedSegmentLabel ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Gets LineTypeLabel from cached PatternSegment for a segment
        /// </summary>
        public static string GetLineTypeLabel(Guid segmentId)
        {
            try
            {
                dynamic ctx = ResolveServiceByName();
                if (ctx == null) return string.Empty;
                
                var patternSegment = ctx.PatternSegments.Find(segmentId);
                return (string)patternSegment.LineTypeLabel ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
