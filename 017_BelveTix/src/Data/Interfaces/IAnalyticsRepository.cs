using SytaRa;
using jalnenex.workingdb;

namespace BelveTix.Data.Interfaces
{
    /// <summary>
    /// Repository interface for analytics project operations.
    /// </summary>
    public interface IAnalyticsRepository
    {
        /// <summary>
        /// Retrieves BOM data from the list of circuits.
        /// </summary>
        /// <param name="db">The WorkingDbModel context.</param>
        /// <returns>The BOM file data for the project.</returns>
        BomFile GetBomData(WorkingDbModel db);

        /// <summary>
        /// Retrieves the ProjectInfo object for the current project.
        /// </summary>
        /// <param name="db">The WorkingDbModel context.</param>
        /// <returns>The ProjectInfo object, or null if not found.</returns>
        ProjectInfo GetProjectInfo(WorkingDbModel db);
    }
}
