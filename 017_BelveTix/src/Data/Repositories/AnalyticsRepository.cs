/*
 * Reads the working database: device rows from a shared SQL query become a BOM file, which is
 * empty when no rows return, and the first ProjectInfo row, or null, is returned.
 */
using jalnenex.workingdb;
using BelveTix.Data.Interfaces;
using SytaRa;
using Microsoft.EntityFrameworkCore;

namespace BelveTix.Data.Repositories
{
    public class AnalyticsRepository : IAnalyticsRepository
    {
        public BomFile GetBomData(WorkingDbModel db)
        {

            var devices = db.Database.SqlQuery<SytaRa.VectorDb.Json.DeviceRow>(AnalyticsHelper.Sql).ToList();
            if (!devices.Any())
                return new BomFile();

            return AnalyticsHelper.CreateBomFile(devices);
        }
        public ProjectInfo? GetProjectInfo(WorkingDbModel db)
        {
            var projectInfo = db.ProjectInfos.FirstOrDefault();
            return projectInfo;
        }
    }
}
