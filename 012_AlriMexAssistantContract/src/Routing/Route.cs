/*
 * Where a classified question goes: main lane, support lane, or refusal.
 */
namespace AlriMex.Assistant.Contract.Routing;

public enum Route
{
    Main,
    Support,
    Refuse
}
