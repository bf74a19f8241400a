/*
 * Result of creating a quote: id, reference number, status, delivery status and creation time.
 */
namespace BelveTix.RequestQuote.Models;
public class CreateQuoteResponse
{
    public Guid Id { get; set; }
    public string ReferenceNumber { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string DeliveryStatus { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
}
