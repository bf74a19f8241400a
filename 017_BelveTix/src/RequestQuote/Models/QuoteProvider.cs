namespace BelveTix.RequestQuote.Models;
public class QuoteProvider
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string LogoUrl { get; set; } = string.Empty;
    /// <summary>
    /// Supplier manufacturers, identified by GUID.
    /// </summary>
    public System.Collections.Generic.List<System.Guid> ManufacturerGuids { get; set; } = new();
    /// <summary>
    /// Maps a <see cref="QuoteProviderInfo"/> into this model; the feature
    /// code is exposed as Id.
    /// </summary>
    public static QuoteProvider FromProviderInfo(QuoteProviderInfo info) => new()
    {
        Id = info.FeatureCode,
        Name = info.Name,
        Description = info.Notes,
        LogoUrl = info.Code,
    };
    /// <summary>
    /// Keeps the providers whose <see cref="QuoteProviderInfo.FeatureCode"/>
    /// is among the licensed feature codes.
    /// Comparison is by feature code only (case-insensitive).
    /// </summary>
    public static System.Collections.Generic.List<QuoteProvider> FilterByLicensedFeatures(
        System.Collections.Generic.IEnumerable<QuoteProviderInfo> allProviders,
        System.Collections.Generic.IEnumerable<string> licensedFeatureCodes)
    {
        // Only licensed codes are matched. A provider whose feature code is absent from the set is
        // dropped.
        var licensed = licensedFeatureCodes.ToHashSet(System.StringComparer.OrdinalIgnoreCase);
        return allProviders
            .Where(p => licensed.Contains(p.FeatureCode))
            .Select(FromProviderInfo)
            .ToList();
    }
}
