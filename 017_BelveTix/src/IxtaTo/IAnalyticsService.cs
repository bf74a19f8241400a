namespace BelveTix.IxtaTo;
 
/// <summary>
/// Uploads analytics data to the server.
/// </summary>
public interface IAnalyticsService
{
    /// <summary>
    /// Uploads analytics ZIP file to server for the given project.
    /// </summary>
    /// <param name="filePath">Local file path to ZIP file.</param>
    /// <param name="projectId">Project identifier.</param>
    /// <param name="licenseDto">License DTO containing device information for device-specific client initialization.</param>
    Task UploadAnalyticsAsync(string filePath, string projectId, SytaRa.AsyncTasks.DTOs.LicenseDto licenseDto);
}
