/*
 * Progress of a precheck, from NotRun at zero through Running to Done.
 */
namespace zalrora.UI;

public enum PrecheckState
{
    NotRun = 0,
    Running = 1,
    Done = 2,
}
