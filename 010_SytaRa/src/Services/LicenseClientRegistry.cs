/*
 * Keeps the named client-credentials entry in the options cache matched to the current license.
 * EnsureClientFor builds a client from the configured authority plus the license, then replaces
 * the cached entry under ClientName. It skips the replacement when the license equals the last one
 * applied.
 */
using SytaRa.AsyncTasks.DTOs;
using SytaRa.Options;

using Duende.AccessTokenManagement;
using IdentityModel.Client;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using System;

namespace SytaRa.Services;

public sealed class LicenseClientRegistry : ILicenseClientRegistry
{
    public const string ClientName = "firecad-auth";
    private readonly AuthOptions _auth;
    private readonly IOptionsMonitorCache<ClientCredentialsClient> _cache;
    private readonly ILogger<LicenseClientRegistry> _logger;

    /// <summary>
    /// Last license written to the cache, compared with == so that repeated calls with it leave the
    /// cache untouched.
    /// </summary>
    private LicenseDto? _last;

    public LicenseClientRegistry(
        IOptions<AuthOptions> auth,
        IOptionsMonitorCache<ClientCredentialsClient> cache,
        ILogger<LicenseClientRegistry> logger)
    {
        _auth = auth.Value;
        _cache = cache;
        _logger = logger;
    }

    public bool EnsureClientFor(LicenseDto lic)
    {
        try
        {
            if (lic is null)
                throw new ArgumentNullException(nameof(lic));
            
            AuthOptions a = _auth ?? throw new InvalidOperationException("Missing Auth options");
            ClientCredentialsClient client = CreateClientCredentialsClient(lic, a);

            // Already correct
            if (_last == lic)
                return true;

            // Removing first is needed because TryAdd does not overwrite an existing entry, so a
            // new license would otherwise keep the old credentials.
            _cache.TryRemove(ClientName);
            _cache.TryAdd(ClientName, client);

            _last = lic;
            return true;
        }
        catch
        {
            // Any exception, including a null license, is logged and returned as false.
            _logger.LogError("Failed.");
            return false;
        }
    }

    /// <summary>
    /// Trailing slashes on Authority are trimmed so the endpoint is Authority plus a single
    /// /connect/token. Id and Key go in the POST body as client id and secret, and ProductName as
    /// scope.
    /// </summary>
    private static ClientCredentialsClient CreateClientCredentialsClient(LicenseDto s, AuthOptions a)
        => new ClientCredentialsClient()
        {
            TokenEndpoint = $"{a.Authority.TrimEnd('/')}/connect/token",

            ClientId = s.Id,
            ClientSecret = s.Key,
            Scope = s.ProductName,
            ClientCredentialStyle = ClientCredentialStyle.PostBody,
        };
}
