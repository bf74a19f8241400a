namespace BelveTix.IxtaTo;

/// <summary>
/// Service for communicating with IxtaTo's DevicesIntegration API.
/// </summary>
public interface IDevicesIntegrationApiService
{
    /// <summary>
    /// Validates IxtaTo API credentials using GetBuildingsAsync call.
    /// </summary>
    /// <param name="companyCode">Company code</param>
    /// <param name="apiKey">API key</param>
    /// <returns>True if credentials are valid, false otherwise</returns>
    Task<bool> ValidateIxtaToCredentials(string companyCode, string apiKey);

    /// <summary>
    /// Gets buildings for a company from IxtaTo.
    /// </summary>
    /// <param name="companyCode">Company code</param>
    /// <param name="apiKey">API key</param>
    /// <returns>Buildings response with list of buildings</returns>
    Task<IxtaToBuildings> GetBuildingsAsync(string companyCode, string apiKey);

    /// <summary>
    /// Gets fire alarm systems for a building from IxtaTo.
    /// </summary>
    /// <param name="companyCode">Company code</param>
    /// <param name="apiKey">API key</param>
    /// <param name="buildingId">Building ID</param>
    /// <returns>Fire alarm systems response with list of systems</returns>
    Task<IxtaToFireAlarmSystems> GetFireAlarmSystemsAsync(
        string companyCode,
        string apiKey,
        int buildingId);

    /// <summary>
    /// Creates a fire alarm system in IxtaTo.
    /// </summary>
    /// <param name="companyCode">Company code</param>
    /// <param name="apiKey">API key</param>
    /// <param name="buildingId">Building ID</param>
    /// <param name="name">Fire alarm system name</param>
    /// <returns>Created fire alarm system</returns>
    Task<IxtaToFireAlarmSystem> CreateFireAlarmSystemAsync(
        string companyCode,
        string apiKey,
        int buildingId,
        string name);

    /// <summary>
    /// Uploads devices using the DevicesIntegration API sample file.
    /// </summary>
    /// <param name="companyCode">Company code</param>
    /// <param name="apiKey">API key</param>
    /// <param name="buildingId">Building ID</param>
    /// <param name="fireAlarmId">Fire alarm system ID</param>
    /// <param name="filePath">Path to JSON file to upload</param>
    /// <returns>Upload result</returns>
    Task<UploadResult> UploadDevicesAsync(
        string companyCode,
        string apiKey,
        int buildingId,
        int fireAlarmId,
        string filePath);
}
