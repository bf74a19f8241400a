/*
 * Binds the implementer to a reopened conversation by its identifier.
 */
namespace AlriMex.Assistant.Contract;

public interface IAssistantReopenedConversation
{
    void BindReopened(string conversationId);
}
