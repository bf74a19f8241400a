/*
 * Three automatic origin choices, None, Drawn or Legacy, with None as the zero default.
 */
namespace zalrora.Helpers.CircuitLines;

public enum AutoOrigin
{
    None = 0,
    Drawn = 1,
    Legacy = 2,
}
