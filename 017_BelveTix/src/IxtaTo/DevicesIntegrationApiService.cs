/*
 * Wraps calls to a remote devices API for company buildings, fire alarm systems and device
 * uploads, each authenticated by a company code and API key. Every public method first ensures a
 * license client exists for the current license, then creates the named "feni-api" HttpClient and
 * posts to a path relative to it. Responses are read as strings and deserialized with shared
 * case-insensitive options. The lookup methods turn an empty body into an empty result, while
 * creation and upload report failure differently. The upload method sends a local file as
 * multipart form data instead of a JSON body.
 */
using BelveTix.DependencyInjection;
using SytaRa.AsyncTasks.DTOs;
using SytaRa.Licensing;
using SytaRa.Services;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BelveTix.IxtaTo;

/// <inheritdoc cref="IDevicesIntegrationApiService"/>
public class DevicesIntegrationApiService : IDevicesIntegrationApiService
{
    /// <summary>
    /// Each call creates a fresh client from this factory by the name "feni-api". The relative
    /// request paths below only resolve if that registration supplies a base address.
    /// </summary>
    private readonly IHttpClientFactory _httpFactory;
    private readonly JsonSerializerOptions _json;

    public DevicesIntegrationApiService(IHttpClientFactory httpFactory)
    {
        _httpFactory = httpFactory;
        // Used only when reading responses, so server property casing need not match the C# names.
        // Request bodies use default options, so anonymous members such as company_code are sent
        // exactly as written.
        _json = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
    }

    /// <summary>
    /// Called before every request, so nothing goes out unless the registry reports a client for
    /// the given license. A false result becomes an InvalidOperationException.
    /// </summary>
    private static void EnsureLicenseClient(LicenseDto license)
    {
        var registry = ServiceLocator.GetRequiredService<ILicenseClientRegistry>();
        if (!registry.EnsureClientFor(license))
            throw new InvalidOperationException("اطلاعات لایسنس مقداردهی نشده است.");
    }

    /// <inheritdoc/>
    public async Task<bool> ValidateIxtaToCredentials(string companyCode, string apiKey)
    {
        // A non-success status returns false instead of throwing. Transport errors still surface
        // as exceptions.
        EnsureLicenseClient(LicenseStatusHelper.GetLicenseDto());
        var client = _httpFactory.CreateClient("feni-api");
        var content = new StringContent(JsonSerializer.Serialize(new { company_code = companyCode, api_key = apiKey }), Encoding.UTF8, "application/json");
        var response = await client.PostAsync("/api/devices/validate_ixtato_credentials.json", content);
        return response.IsSuccessStatusCode;
    }

    /// <inheritdoc/>
    public async Task<IxtaToBuildings> GetBuildingsAsync(string companyCode, string apiKey)
    {
        EnsureLicenseClient(LicenseStatusHelper.GetLicenseDto());
        var client = _httpFactory.CreateClient("feni-api");
        var content = new StringContent(JsonSerializer.Serialize(new { company_code = companyCode, api_key = apiKey }), Encoding.UTF8, "application/json");
        var response = await client.PostAsync("/api/devices/get_buildings.json", content);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"دریافت ساختمان‌ها ناموفق بود: {response.StatusCode}");
        var responseContent = await response.Content.ReadAsStringAsync();
        var result = JsonSerializer.Deserialize<IxtaToBuildings>(responseContent, _json);
        // Deserialize yields null when the body is the JSON literal null, which is replaced here
        // by an empty building list.
        return result ?? new IxtaToBuildings(Enumerable.Empty<IxtaToBuilding>());
    }

    /// <inheritdoc/>
    public async Task<IxtaToFireAlarmSystems> GetFireAlarmSystemsAsync(string companyCode, string apiKey, int buildingId)
    {
        EnsureLicenseClient(LicenseStatusHelper.GetLicenseDto());
        var client = _httpFactory.CreateClient("feni-api");
        var content = new StringContent(JsonSerializer.Serialize(new { company_code = companyCode, api_key = apiKey }), Encoding.UTF8, "application/json");
        var response = await client.PostAsync($"/api/buildings/{buildingId}/get_fire_alarm_systems.json", content);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"دریافت سیستم‌های اعلام حریق ناموفق بود: {response.StatusCode}");
        var responseContent = await response.Content.ReadAsStringAsync();
        var result = JsonSerializer.Deserialize<IxtaToFireAlarmSystems>(responseContent, _json);
        // The null-body fallback uses 0 and null for the first two constructor arguments and an
        // empty system list.
        return result ?? new IxtaToFireAlarmSystems(0, null, Enumerable.Empty<IxtaToFireAlarmSystem>());
    }

    /// <inheritdoc/>
    public async Task<IxtaToFireAlarmSystem> CreateFireAlarmSystemAsync(string companyCode, string apiKey, int buildingId, string name)
    {
        EnsureLicenseClient(LicenseStatusHelper.GetLicenseDto());
        var client = _httpFactory.CreateClient("feni-api");
        var payload = new { company_code = companyCode, api_key = apiKey, name = name };
        var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
        var response = await client.PostAsync($"/api/buildings/{buildingId}/fire_alarm_systems.json", content);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"ایجاد سیستم اعلام حریق ناموفق بود: {response.StatusCode}");
        var responseContent = await response.Content.ReadAsStringAsync();
        // Unlike the lookups, creation has no empty fallback, so a null body is an error.
        return JsonSerializer.Deserialize<IxtaToFireAlarmSystem>(responseContent, _json)
               ?? throw new InvalidOperationException("پاسخ غیرمنتظره از سرور.");
    }

    /// <inheritdoc/>
    public async Task<UploadResult> UploadDevicesAsync(string companyCode, string apiKey, int buildingId, int fireAlarmId, string filePath)
    {
        EnsureLicenseClient(LicenseStatusHelper.GetLicenseDto());
        var client = _httpFactory.CreateClient("feni-api");
        // Set on the newly created client before its first request, which allows a long-running
        // upload of up to fifteen minutes.
        client.Timeout = TimeSpan.FromMinutes(15);
        using var multipartForm = new MultipartFormDataContent();
        // A missing or unreadable file throws here, before any request is sent. The stream is
        // released when this content is disposed.
        using var fileStreamContent = new StreamContent(File.OpenRead(filePath));
        fileStreamContent.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        // The server reads the file from the form field "method_input_file", using the local file
        // name without its directory.
        multipartForm.Add(fileStreamContent, "method_input_file", Path.GetFileName(filePath));
        multipartForm.Add(new StringContent(companyCode), "company_code");
        multipartForm.Add(new StringContent(apiKey), "api_key");
        var uploadUrl = $"/api/buildings/{buildingId}/buildings_fire_alarm_systems/{fireAlarmId}/upload_from_autocad.json";
        var response = await client.PostAsync(uploadUrl, multipartForm);
        // Failure surfaces as the standard HttpRequestException from EnsureSuccessStatusCode,
        // without the custom messages used above.
        response.EnsureSuccessStatusCode();
        var responseContent = await response.Content.ReadAsStringAsync();
        return JsonSerializer.Deserialize<UploadResult>(responseContent, _json);
    }
}
