using AlriMex.EntityCache.Core;
using BelveTix.Reports.Circuit.Models.BatteryCalc;
using jalnenex.workingdb;

namespace BelveTix.Data.Interfaces
{
    /// <summary>
    /// Defines the contract for battery calculation repository operations.
    /// </summary>
    public interface IBatteryCalcRepository
    {
        /// <summary>
        /// Retrieves battery source data for battery calculation reports.
        /// Returns a flat list of all SourceBattery components from NAC panels grouped by BatteryFunctionType.
        /// </summary>
        /// <param name="db">The database working model.</param>
        /// <param name="projectCache">The project cache for device metadata lookup.</param>
        /// <param name="selectedPanels">List of selected panels to filter batteries by.</param>
        /// <param name="cancellationToken">Token to cancel the operation.</param>
        /// <returns>List of battery source information.</returns>
        List<BatterySourceInfo> GetBatterySources(WorkingDbModel db, ProjectCache projectCache, List<PanelSelection> selectedPanels, CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets assembly components that have the specified device as parent.
        /// </summary>
        /// <param name="db">The working database model.</param>
        /// <param name="drawingId">The drawing ID of the parent device.</param>
        /// <param name="entityHandle">The entity handle of the parent device.</param>
        /// <param name="includeComponentsWithNoCurrent">If false, filters out components with NoCurrent = true.</param>
        /// <param name="cancellationToken">Token to cancel the operation.</param>
        /// <returns>A list of assembly components.</returns>
        List<AssemblyComponentInfo> GetAssemblyComponents(WorkingDbModel db, Guid drawingId, string entityHandle, bool includeComponentsWithNoCurrent, CancellationToken cancellationToken = default);

        /// <summary>
        /// Retrieves all panels that have circuits with NoSourceBattery=false.
        /// </summary>
        /// <param name="db">The database working model.</param>
        /// <param name="projectCache">The project cache for device metadata lookup.</param>
        /// <returns>List of panel information tuples (drawing id, entity handle, part number).</returns>
        List<(Guid DrawingId, string EntityHandle, string PartNo)> GetRequiredPanels(WorkingDbModel db, ProjectCache projectCache);
    }
}
