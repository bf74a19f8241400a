/*
 * Carries a quote's totals and category and brand quantity breakdowns without the line items
 * themselves.
 */
using System.Collections.Generic;

namespace BelveTix.RequestQuote.Models
{
    public class QuoteSummaryDto
    {
        public int TotalUniqueParts { get; set; }
        public int TotalDeviceQuantity { get; set; }
        public Dictionary<string, int> CategoryBreakdown { get; set; } = new();
        public Dictionary<string, int> BrandBreakdown { get; set; } = new();
    }
}
