/// <summary>
/// An entity group a routing run has added to the riser layout; the run only keeps the list of them.
/// </summary>
internal sealed class EntityRecord
{
}
