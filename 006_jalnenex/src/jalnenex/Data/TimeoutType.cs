using jalnenex.workingdb;
using AlriMex.Infrastructure.Database;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace jalnenex.Data
{
    /// <summary>
    /// Timeout class selected for a database context.
    /// </summary>
    public enum TimeoutType
    {
        Default,
        UI,
        Report,
        Validation,
        Long,
        BulkLoad
    }
}
