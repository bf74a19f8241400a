/*
 * Which gate stands before the assistant: none, sign-in, terms or credits, with None at zero.
 */
namespace zalrora.UI;

public enum AssistantGateMode
{
    None = 0,
    SignIn = 1,
    Terms = 2,
    Credits = 3,
}
