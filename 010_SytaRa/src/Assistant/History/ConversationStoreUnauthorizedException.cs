using System;

namespace SytaRa.Assistant.History;

/// <summary>Thrown by cloud history calls when AlriMex-API returns 401/403.</summary>
public class ConversationStoreUnauthorizedException : Exception
{
    /// <summary>
    /// A 401 or 403 from the cloud history calls surfaces as this type, or as the 403 subtype
    /// below.
    /// </summary>
    public ConversationStoreUnauthorizedException(string message) : base(message)
    {
    }
}

/// <summary>403 from cloud history; messaging should not treat as transient sign-in loss.</summary>
public sealed class ConversationStoreForbiddenException : ConversationStoreUnauthorizedException
{
    /// <summary>
    /// Catching the base type also catches this one, so a handler that must tell them apart has to
    /// test for the subtype first.
    /// </summary>
    public ConversationStoreForbiddenException(string message) : base(message)
    {
    }
}
