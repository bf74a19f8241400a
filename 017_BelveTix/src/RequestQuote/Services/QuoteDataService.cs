/*
 * Builds quote summaries and CSV exports from line items read out of the working database. Both
 * GetQuoteSummary overloads fetch items through the repository, with or without a manufacturer
 * filter, and pass them to CalculateSummary, which sums quantities per category and per brand.
 * GenerateCsv writes any item list as semicolon-separated rows, quoting each text value.
 */
using jalnenex.workingdb;
using BelveTix.Data.Interfaces;
using BelveTix.RequestQuote.Interfaces;
using BelveTix.RequestQuote.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace BelveTix.RequestQuote.Services
{
    /// <summary>
    /// Service implementation for quote data operations
    /// </summary>
    public class QuoteDataService : IQuoteDataService
    {
        private readonly IQuoteRepository _repository;

        public QuoteDataService(IQuoteRepository repository)
        {
            _repository = repository;
        }

        /// <summary>
        /// Gets quote summary from current AutoCAD document
        /// </summary>
        public QuoteSummary GetQuoteSummary(WorkingDbModel db)
        {
            var lineItems = _repository.GetQuoteLineItems(db);
            var summary = CalculateSummary(lineItems);
            return summary;
        }

        /// <summary>
        /// Gets quote summary from current AutoCAD document with manufacturer GUIDs filter
        /// </summary>
        public QuoteSummary GetQuoteSummary(WorkingDbModel db, List<Guid> manufacturerGuids)
        {
            var lineItems = _repository.GetQuoteLineItems(db, manufacturerGuids);
            var summary = CalculateSummary(lineItems);
            return summary;
        }

        /// <summary>
        /// Items with a blank category or brand are left out of that breakdown but still count in
        /// the totals; for example, items of quantity 3 in category X and 2 with no category give a
        /// breakdown of X: 3 and a device total of 5.
        /// </summary>
        private static QuoteSummary CalculateSummary(List<QuoteLineItem> lineItems)
        {
            var categoryBreakdown = lineItems
                .Where(x => !string.IsNullOrWhiteSpace(x.CategoryName))
                .GroupBy(x => x.CategoryName)
                .ToDictionary(g => g.Key, g => g.Sum(x => x.Quantity));

            var brandBreakdown = lineItems
                .Where(x => !string.IsNullOrWhiteSpace(x.BrandName))
                .GroupBy(x => x.BrandName)
                .ToDictionary(g => g.Key, g => g.Sum(x => x.Quantity));

            // Line items sharing a part number count once in TotalUniqueParts, and both grouping
            // and Distinct use exact, case-sensitive string matching.
            var summary = new QuoteSummary
            {
                LineItems = lineItems,
                TotalUniqueParts = lineItems.Select(x => x.ManufacturerPartNo).Distinct().Count(),
                TotalDeviceQuantity = lineItems.Sum(x => x.Quantity),
                CategoryBreakdown = categoryBreakdown,
                BrandBreakdown = brandBreakdown
            };
            return summary;
        }

        /// <summary>
        /// Generates CSV content from line items
        /// </summary>
        public string GenerateCsv(List<QuoteLineItem> lineItems)
        {
            // An empty list still yields the header row alone.
            var sb = new StringBuilder();

            // Add headers
            sb.AppendLine("Brand;ManufacturerPartNumber;SecondaryPartNumber;Category;Quantity");

            // Add data rows
            foreach (var item in lineItems)
            {
                // Quantity is written unquoted, while every text field goes through
                // EscapeCsvValue.
                sb.AppendLine($"{EscapeCsvValue(item.BrandName)};" +
                             $"{EscapeCsvValue(item.ManufacturerPartNo)};" +
                             $"{EscapeCsvValue(item.SecondaryPartNo)};" +
                             $"{EscapeCsvValue(item.CategoryName)};" +
                             $"{item.Quantity}");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Every value comes back wrapped in double quotes: null or empty gives an empty quoted
        /// field, and embedded quotes are doubled, so ab"c becomes "ab""c".
        /// </summary>
        private static string EscapeCsvValue(string value)
        {
            if (string.IsNullOrEmpty(value))
                return "\"\"";

            // If value contains comma, newline or quote, wrap in quotes and escape quotes
            if (value.Contains('"') || value.Contains(',') || value.Contains('\n'))
            {
                return "\"" + value.Replace("\"", "\"\"") + "\"";
            }

            return "\"" + value + "\"";
        }
    }
}
