/*
 * Exposes a settable conversation identifier for an assistant conversation holder.
 */
namespace AlriMex.Assistant.Contract;

public interface IAssistantConversation
{
    string ConversationId { get; set; }
}
