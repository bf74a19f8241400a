using jalnenex.workingdb;
using BelveTix.RequestQuote.Models;

namespace BelveTix.Data.Interfaces
{
    /// <summary>
    /// Repository interface for quote-related data operations.
    /// </summary>
    public interface IQuoteRepository
    {
        /// <summary>
        /// Retrieves all quote line items with aggregated quantities.
        /// Excludes devices marked as already ordered/delivered.
        /// </summary>
        /// <param name="db">Database context containing the data</param>
        /// <returns>List of quote line items</returns>
        List<QuoteLineItem> GetQuoteLineItems(WorkingDbModel db);

        /// <summary>
        /// Retrieves quote line items for devices from specific manufacturers with aggregated quantities.
        /// Used for multi-layout projects where each layout targets specific manufacturers.
        /// </summary>
        /// <param name="db">Database context containing the data</param>
        /// <param name="manufacturerGuids">List of manufacturer GUIDs to filter by</param>
        /// <returns>List of quote line items filtered by manufacturer GUIDs</returns>
        List<QuoteLineItem> GetQuoteLineItems(WorkingDbModel db, List<Guid> manufacturerGuids);
    }
}
