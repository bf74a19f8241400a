/*
 * Holds a quote's line items together with totals and per-category and per-brand quantity sums
 * built from them.
 */
using System.Collections.Generic;

namespace BelveTix.RequestQuote.Models
{
    /// <summary>
    /// Summary of quote information including line items and statistics
    /// </summary>
    public class QuoteSummary
    {
        public int TotalUniqueParts { get; set; }
        public int TotalDeviceQuantity { get; set; }
        /// <summary>
        /// Keys are names; values are the summed quantities of the items carrying that name.
        /// </summary>
        public Dictionary<string, int> CategoryBreakdown { get; set; } = new Dictionary<string, int>();
        public Dictionary<string, int> BrandBreakdown { get; set; } = new Dictionary<string, int>();
        public List<QuoteLineItem> LineItems { get; set; } = new List<QuoteLineItem>();
    }
}
