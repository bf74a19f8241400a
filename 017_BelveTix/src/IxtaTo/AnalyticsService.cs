using System.Net.Http;
using System.Text.Json;
using SytaRa.Services;
using Serilog;

namespace BelveTix.IxtaTo;
 
/// <summary>
/// Implementation of analytics service.
/// Uses IPutFileService to avoid direct HTTP calls (DIP).
/// Uses ILicenseClientRegistry to ensure device-specific clients (SRP).
/// </summary>
public class AnalyticsService : IAnalyticsService
{
    /// <summary>
    /// Serializer options are built but never read by any method in this class.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        Converters =
        {
            new System.Text.Json.Serialization.JsonStringEnumConverter(JsonNamingPolicy.CamelCase)
        }
    };

    /// <summary>
    /// The factory argument is ignored; uploads go through IPutFileService resolved at call time.
    /// </summary>
    public AnalyticsService(IHttpClientFactory httpClientFactory)
    {
        // Parameter kept for DI compatibility, but we use IPutFileService instead
    }

    /// <summary>
    /// Uploads analytics ZIP file to server using IPutFileService.
    /// Follows LSP: Uses interface, not concrete implementation.
    /// </summary>
    public async Task UploadAnalyticsAsync(
        string filePath, 
        string projectId, 
        SytaRa.AsyncTasks.DTOs.LicenseDto licenseDto)
    {
        // Every failure, including a false result from the upload, is logged here and then
        // rethrown, so callers always see the exception.
        try
        {
            // SRP: Ensure client registry is initialized before using IPutFileService
            EnsureClientRegistryInitialized(licenseDto);
            
            // Resolved only after the registry call succeeds, so the upload runs against the
            // device-specific client set up for this license.
            var putFileService = BelveTix.DependencyInjection.ServiceLocator.GetRequiredService<IPutFileService>();
            
            // Use IPutFileService instead of direct HTTP call
            var result = await putFileService.PutFileAsync(filePath, projectId, CancellationToken.None);
            
            // A false return is turned into an exception so callers cannot mistake a failed upload
            // for success.
            if (result)
            {
                Log.Logger.Information("Analytics file uploaded successfully: {FilePath}", filePath);
            }
            else
            {
                throw new InvalidOperationException("Analytics file upload failed");
            }
        }
        catch (Exception ex)
        {
            Log.Logger.Error(ex, "Failed to upload analytics file: {FilePath}", filePath);
            // Bare throw keeps the original stack trace after logging.
            throw;
        }
    }
    
    /// <summary>
    /// Ensures client registry is initialized with device-specific credentials.
    /// Follows SRP: Separate responsibility for client registry initialization.
    /// </summary>
    private static void EnsureClientRegistryInitialized(SytaRa.AsyncTasks.DTOs.LicenseDto licenseDto)
    {
        var clientRegistry = BelveTix.DependencyInjection.ServiceLocator.GetRequiredService<ILicenseClientRegistry>();
        // Must run before any IPutFileService call; a false return means the license lacked
        // required fields.
        var initialized = clientRegistry.EnsureClientFor(licenseDto);
        
        if (!initialized)
        {
            throw new InvalidOperationException("Cannot initialize device-specific client for analytics upload. License DTO is missing required fields.");
        }
    }
}
