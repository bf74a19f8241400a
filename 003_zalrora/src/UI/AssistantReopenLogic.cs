/*
 * Holds the banners shown when a conversation is reopened from this PC's history, and marks the
 * whole partial class as Windows-only.
 */
using AlriMex.Assistant.Contract;

namespace zalrora.UI;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static partial class AssistantReopenLogic
{
    public const string LocalStoreBanner = "Reopened from this PC's history. The assistant may not remember the earlier turns.";

    public const string LocalStoreNewConversationBanner = "Reopened from this PC's history. The assistant starts fresh from here, and new questions start a new conversation.";
}
