using jalnenex.workingdb;

namespace BelveTix.Data.Interfaces
{
    /// <summary>
    /// Defines the contract for retrieving unique device entities from circuits in the database.
    /// </summary>
    public interface ICircuitDevicesRepository
    {
        /// <summary>
        /// Retrieves all unique device entities from all circuits in the database.
        /// </summary>
        /// <param name="db">The database working model.</param>
        /// <param name="cancellationToken">Token to cancel the operation.</param>
        /// <returns>A list of CircuitDeviceEntityInfo.</returns>
        List<CircuitDeviceEntityInfo> GetUniqueCircuitDeviceEntities(
            WorkingDbModel db,
            CancellationToken cancellationToken = default);
    }
}
