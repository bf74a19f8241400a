namespace BelveTix.RequestQuote.Models;
/// <summary>
/// Registry entry of a quote provider. Distinct from <see cref="QuoteProvider"/>.
/// </summary>
public class QuoteProviderInfo
{
    /// <summary>
    /// Registry fields. FromProviderInfo copies FeatureCode into QuoteProvider.Id.
    /// </summary>
    public string Code { get; set; } = string.Empty;
    public string FeatureCode { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string LogoUrl { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
}
