/*
 * Declares building a quote summary from a working database, optionally limited to a list of
 * manufacturer GUIDs, and rendering line items as CSV text.
 */
using System;
using System.Collections.Generic;
using jalnenex.workingdb;
using BelveTix.RequestQuote.Models;

namespace BelveTix.RequestQuote.Interfaces
{
    public interface IQuoteDataService
    {
        QuoteSummary GetQuoteSummary(WorkingDbModel db);

        QuoteSummary GetQuoteSummary(WorkingDbModel db, List<Guid> manufacturerGuids);

        string GenerateCsv(List<QuoteLineItem> lineItems);
    }
}
