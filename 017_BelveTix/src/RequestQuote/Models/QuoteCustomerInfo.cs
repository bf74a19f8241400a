/*
 * Contact and project details of the customer asking for a quote; each field defaults to an empty
 * string.
 */
namespace BelveTix.RequestQuote.Models;
public class QuoteCustomerInfo
{
    public string FullName { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
    public string Company { get; set; } = string.Empty;
    public string ProjectName { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
}
