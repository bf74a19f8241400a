using Microsoft.Extensions.AI;

namespace AlriMex.Assistant.Engine;

/// <summary>
/// On the last allowed round of the tool loop, ends the loop after that round's last call, so
/// the turn stops at the round limit. A failure of that call is returned as an error result
/// rather than thrown.
/// </summary>
internal sealed class PausingFunction : DelegatingAIFunction
{
    private readonly int _maxRounds;

    public PausingFunction(AIFunction inner, int maxRounds) : base(inner)
    {
        _maxRounds = maxRounds;
    }

    protected override async ValueTask<object?> InvokeCoreAsync(
        AIFunctionArguments arguments, CancellationToken cancellationToken)
    {
        var context = FunctionInvokingChatClient.CurrentContext;
        // Iteration counts from zero, so with a limit of 5 the last round is iteration 4; only
        // that round's last call ends the loop.
        if (context is null || context.Iteration < _maxRounds - 1
            || context.FunctionCallIndex != context.FunctionCount - 1)
        {
            return await base.InvokeCoreAsync(arguments, cancellationToken).ConfigureAwait(false);
        }

        // Set before the call so the loop stops after this round even if the call fails.
        context.Terminate = true;
        try
        {
            return await base.InvokeCoreAsync(arguments, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // What the loop would have made of this exception on its ordinary path.
            return UntrustedText.WrapToolResult("Error: Function failed. Exception: " + ex.Message);
        }
    }
}
