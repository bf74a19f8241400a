/*
 * Sends quote requests to the back end as camelCase JSON: one call lists the available providers
 * and another posts a new quote. Each call first ensures a license-specific client is registered,
 * then creates the named client and sends through it. Non-success status codes throw through
 * EnsureSuccessStatusCode.
 */
using SytaRa.AsyncTasks.DTOs;
using SytaRa.Services;
using BelveTix.DependencyInjection;
using BelveTix.RequestQuote.Interfaces;
using BelveTix.RequestQuote.Models;
using Serilog;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace BelveTix.RequestQuote.Services
{
    /// <summary>
    /// Calls the quote back end through the "PribelixApi" named client, which needs a
    /// license-specific client registered first.
    /// </summary>
    public class QuoteApiService : IQuoteApiService
    {
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly JsonSerializerOptions _jsonOptions;

        public QuoteApiService(IHttpClientFactory httpClientFactory)
        {
            _httpClientFactory = httpClientFactory;
            // Properties are written in camelCase and read case-insensitively; enums travel as
            // camelCase strings, and integer enum values are still accepted when reading.
            _jsonOptions = new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                PropertyNameCaseInsensitive = true,
                Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) }
            };
        }

        /// <summary>
        /// Must run before each call that creates the "PribelixApi" client, because the registry
        /// sets it up for the given license; a false result stops the call with an exception
        /// instead of sending an unauthenticated request.
        /// </summary>
        private static void EnsurePribelixClientRegistered(LicenseDto licenseDto)
        {
            var registry = ServiceLocator.GetRequiredService<ILicenseClientRegistry>();
            if (!registry.EnsureClientFor(licenseDto))
            {
                throw new InvalidOperationException("Failed to register license client for quote API calls.");
            }
        }

        public async Task<List<QuoteProviderInfo>> GetProvidersAsync(LicenseDto licenseDto, CancellationToken cancellationToken = default)
        {
            EnsurePribelixClientRegistered(licenseDto);
            var httpClient = _httpClientFactory.CreateClient("PribelixApi");
            // The relative path resolves against the client's base address, so whether that
            // address ends in a slash decides if its last segment is kept; a null base address
            // makes this constructor throw.
            var requestUri = new Uri(httpClient.BaseAddress, "quotes/providers");

            var response = await httpClient.GetAsync(requestUri, cancellationToken);
            response.EnsureSuccessStatusCode();

            var responseContent = await response.Content.ReadAsStringAsync(cancellationToken);
            // A JSON null body yields an empty list instead of null.
            return JsonSerializer.Deserialize<List<QuoteProviderInfo>>(responseContent, _jsonOptions)
                ?? new List<QuoteProviderInfo>();
        }

        public async Task<CreateQuoteResponse> SubmitQuoteAsync(CreateQuoteRequest request, LicenseDto licenseDto, CancellationToken cancellationToken = default)
        {
            EnsurePribelixClientRegistered(licenseDto);
            var httpClient = _httpClientFactory.CreateClient("PribelixApi");

            // Serialized with the same options used to read responses, so request property names
            // go out in camelCase.
            var jsonContent = JsonSerializer.Serialize(request, _jsonOptions);
            var httpContent = new StringContent(jsonContent, Encoding.UTF8, "application/json");

            Log.Logger.Information("Submitting quote request to provider '{0}'.", request.Provider);

            // An empty relative URI posts to the client's base address itself.
            var response = await httpClient.PostAsync(string.Empty, httpContent, cancellationToken);
            response.EnsureSuccessStatusCode();

            var responseContent = await response.Content.ReadAsStringAsync(cancellationToken);
            // Unlike the provider list, a JSON null here throws instead of returning a default.
            return JsonSerializer.Deserialize<CreateQuoteResponse>(responseContent, _jsonOptions)
                ?? throw new InvalidOperationException("Failed to deserialize quote response.");
        }
    }
}
