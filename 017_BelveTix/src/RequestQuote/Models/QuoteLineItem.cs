/*
 * One quoted product line with brand, part numbers, panel model and category as strings defaulting
 * to empty, plus an integer quantity.
 */
namespace BelveTix.RequestQuote.Models;
public class QuoteLineItem
{
    public string BrandName { get; set; } = string.Empty;
    public string ManufacturerPartNo { get; set; } = string.Empty;
    public string SecondaryPartNo { get; set; } = string.Empty;
    public string PanelModel { get; set; } = string.Empty;
    public string CategoryName { get; set; } = string.Empty;
    public int Quantity { get; set; }
}
