/*
 * Wraps an AIFunction: each call is delegated unchanged, and only the returned value is rewritten
 * by UntrustedText.WrapResult.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.AI;

namespace AlriMex.Assistant.Engine;

/// <summary>Wraps a tool so the text it returns to the MODEL is delimited
/// and labeled as DATA, not instructions, via
/// <see cref="UntrustedText.WrapResult"/>.</summary>
internal sealed class UntrustedResultFunction : DelegatingAIFunction
{
    public UntrustedResultFunction(AIFunction inner) : base(inner) { }

    protected override async ValueTask<object?> InvokeCoreAsync(
        AIFunctionArguments arguments, CancellationToken cancellationToken)
    {
        // The arguments and the cancellation token are forwarded to the wrapped function
        // untouched.
        var raw = await base.InvokeCoreAsync(arguments, cancellationToken).ConfigureAwait(false);
        return UntrustedText.WrapResult(raw);
    }
}
