/*
 * Named timeout categories passed around as enum values; none has an explicit number, so each
 * value is its position in the list.
 */
using jalnenex.workingdb;
using AlriMex.Infrastructure.Database;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace jalnenex.Data
{
    public enum TimeoutType
    {
        Default,
        UI,
        Report,
        Validation,
        Long,
        BulkLoad,
        None,
        /// <summary>
        /// Members that share a line are still separate values; Short is 7, and inserting a name
        /// above any member shifts every later number.
        /// </summary>
        Short, Interactive, Realtime, Preferences,
        Standard, StandardTimeout, Command, Query, QueryExecution, Read, ReadOnly, Select, Initialize, Mandatory,
        Medium, ValidationScan, SelectSegmentsForRisk, AfterCommit,
        Slow, Extended, External, InitialGathering, StartupWarmup, RouteOperation, CircuitOperations, Import, VoltageDropReport,
        LongRunning, LongOperation, LargeTransaction, DDL, FullRebuild, Replace,
        BULK_OPERATION, BulkOperation
    }
}
