using jalnenex.workingdb;

namespace BelveTix.Data.Interfaces
{
    /// <summary>
    /// Repository interface for retrieving entity-based device information.
    /// </summary>
    public interface IEntityRepository
    {
        /// <summary>
        /// Gets all entities that don't have respective Wiring and CircuitAssemblyConfigurationDevice records.
        /// </summary>
        /// <param name="db">The database working model.</param>
        /// <param name="cancellationToken">Token to cancel the operation.</param>
        /// <returns>A list of entities without wiring assignments.</returns>
        List<EntityInfo> GetAllEntities(
            WorkingDbModel db,
            CancellationToken cancellationToken = default);
    }
}
