/*
 * Request body for creating a quote: provider, source, customer details, summary and a
 * Base64-encoded CSV.
 */
namespace BelveTix.RequestQuote.Models;
public class CreateQuoteRequest
{
    public string Provider { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
    public QuoteCustomerInfo Customer { get; set; } = new();
    public QuoteSummaryDto Summary { get; set; } = new();
    public string CsvBase64 { get; set; } = string.Empty;
}
