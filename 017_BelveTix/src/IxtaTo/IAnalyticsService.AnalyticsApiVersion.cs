using SytaRa.AsyncTasks.DTOs;

namespace BelveTix.IxtaTo;

/// <summary>
/// Service for sending usage analytics to the analytics API.
/// </summary>
public interface IAnalyticsService
{
    /// <summary>
    /// Uploads analytics data to the analytics API.
    /// </summary>
    /// <param name="filePath">Path to the analytics JSON file</param>
    /// <param name="projectId">The project ID</param>
    /// <param name="licenseDto">License information (contains OrganizationId and Email)</param>
    /// <returns>Task representing the upload operation</returns>
    Task UploadAnalyticsAsync(string filePath, string projectId, LicenseDto licenseDto);
}
