using jalnenex.MessagePack.Data;
using jalnenex.MessagePack.Models;

namespace jalnenex.MessagePack;
/// <summary>
/// The element counts that name how much a project actually held, for
/// <see cref="ProjectCollapseGuard"/> to weigh an overwrite against.
/// </summary>
/// <param name="Entities">the <c>EntitiesTable</c> rows</param>
/// <param name="Circuits">the circuit sheets</param>
/// <param name="CircuitDevices">the circuit devices</param>
public readonly record struct ProjectShape(int Entities, int Circuits, int CircuitDevices)
{
    /// <summary>
    /// Measures a materialized <see cref="ProjectFile"/>; missing tables count as empty.
    /// </summary>
    public static ProjectShape Of(ProjectFile project) => new(
        project.EntitiesTable?.Count ?? 0,
        project.Circuits?.Count ?? 0,
        project.CircuitDevices?.Count ?? 0);

    /// <summary>
    /// Used in text shown to the user and in logs. Changing the format changes those messages.
    /// </summary>
    public override string ToString() => $"entities={Entities}, circuits={Circuits}, circuit devices={CircuitDevices}";
}
