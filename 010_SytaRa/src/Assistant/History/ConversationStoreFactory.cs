using System;
using System.Threading;
using System.Threading.Tasks;
using SytaRa.Licensing;
using Serilog;

namespace SytaRa.Assistant.History;

/// <summary>
/// The configurable conversation-store provider seam: <c>auto</c> resolves to the Cloud store for a
/// AlriMex-API identity and the local file store otherwise; <c>none</c> turns history off.
/// </summary>
public static class ConversationStoreFactory
{
    /// <summary>The `conversationStore` values: <c>auto</c> (the default), <c>local</c>,
    /// <c>alrimex-api</c>, <c>none</c>.</summary>
    public const string Auto = "auto";
    /// <summary>
    /// The values are compared after trimming and lower-casing, so configuration matching is
    /// case-insensitive.
    /// </summary>
    public const string Local = "local";
    public const string AlriMexApi = "alrimex-api";
    public const string None = "none";

    /// <summary>
    /// The provider actually used for a configured value and the identity's API choice:
    /// <c>auto</c> follows the identity; an explicit provider wins, except <c>alrimex-api</c>
    /// without a AlriMex-API identity — there is no credential for the cloud, so history is turned
    /// off with a warning.
    /// </summary>
    public static string Resolve(string? configured, bool alriMexApiIdentity)
    {
        switch (configured?.Trim().ToLowerInvariant())
        {
            // Unset is the same as auto: the store follows the identity.
            case null or "":
            case Auto:
                return alriMexApiIdentity ? AlriMexApi : Local;
            case Local:
            case None:
                // The normalised form is returned, so callers can compare it with the constants
                // directly.
                return configured.Trim().ToLowerInvariant();
            case AlriMexApi:
                if (alriMexApiIdentity)
                    return AlriMexApi;
                Log.Warning("Assistant conversationStore={Store} requested without a AlriMex-API identity; using the local history store.", AlriMexApi);
                // There is no credential for the cloud, so history is turned off; Create treats
                // None as no store at all.
                return None;
            default:
                Log.Warning("Unknown assistant.conversationStore={Store}; falling back to {Provider}.", configured, Auto);
                // An unknown value behaves like auto after logging a warning.
                return alriMexApiIdentity ? AlriMexApi : Local;
        }
    }

    /// <summary>
    /// Builds the store for a resolved provider: <c>local</c> → file store rooted at
    /// <paramref name="localRoot"/>; <c>alrimex-api</c> → cloud store over the host-supplied bearer
    /// lookup; <c>none</c> (or a cloud request that cannot be honoured) → null, the same off state
    /// as no store at all.
    /// </summary>
    public static IConversationStore? Create(
        string? provider,
        string? apiBaseUrl,
        Func<CancellationToken, ValueTask<string?>> tokenProvider,
        string? localRoot = null,
        Func<CancellationToken, Task<bool>>? tokenRefused = null)
    {
        // Create also accepts raw values, not only Resolve output. Unset or unknown input gets the
        // local store.
        switch (provider?.Trim().ToLowerInvariant())
        {
            case null or "":
            case Local:
                return new LocalConversationStore(localRoot);
            case AlriMexApi:
                if (string.IsNullOrWhiteSpace(apiBaseUrl) || tokenProvider == null)
                {
                    Log.Warning("Assistant conversationStore={Store} but the cloud store is unwired; history disabled.", AlriMexApi);
                    return null;
                }
                // This refuses cloud history over a non-HTTPS, non-loopback address rather than
                // sending the bearer token there.
                if (!DesignerIdentityLogic.IsAllowedServiceUrl(apiBaseUrl))
                {
                    Log.Warning("Assistant conversationStore={Store} refused: service address must be HTTPS or a loopback URL.");
                    return null;
                }
                // tokenRefused is optional and is passed through unchanged.
                return new FireCadApiConversationStore(apiBaseUrl, tokenProvider, tokenRefused: tokenRefused);
            case None:
                return null;
            default:
                Log.Warning("Unknown assistant.conversationStore={Store}; falling back to {Provider}.", provider, Local);
                return new LocalConversationStore(localRoot);
        }
    }
}
