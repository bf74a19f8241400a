/*
 * Copies the rows staged in EntityValidationTable into the working tables of the same context:
 * entities, segments, assembly configurations, entity properties, device types, circuits, circuit
 * limits and circuit devices. It then deletes rows left dangling and clears the staging rows.
 * ValidateEntities runs the private steps in a fixed order inside one transaction, either the
 * caller's or one it opens itself, and returns a ValidationResult carrying a BulkCacheImpact of
 * row counts. The steps mix raw SQL, ExecuteDelete and tracked inserts flushed with SaveChanges,
 * all on the same context. PART staging rows are deleted only after the steps that read them, and
 * SEGMENT rows only after the segment insert and update.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using SytaRa.Configuration;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Serilog;

namespace jalnenex.workingdb
{
    public static partial class EntityValidationHelper
    {

        /// <summary>
        /// Validates and synchronizes entities in the validation table with the main entity table.
        /// </summary>
        /// <param name="dc">The working database context.</param>
        /// <returns>A ValidationResult containing success status and any error information.</returns>
        public static ValidationResult ValidateEntities(WorkingDbModel dc)
        {
            // A transaction already open on the context belongs to the caller. In that case this
            // method neither commits nor rolls it back, and every step below simply runs inside
            // it.
            IDbContextTransaction existingTransaction = dc.Database.CurrentTransaction;
            bool OriginalDetectChangesEnabled = dc.ChangeTracker.AutoDetectChangesEnabled;
            // Automatic change detection is off for the whole run and is restored in the finally
            // block. The tracked inserts below still reach the database because AddRange marks
            // each new entity as Added explicitly, so SaveChanges needs no DetectChanges scan to
            // find them.
            dc.ChangeTracker.AutoDetectChangesEnabled = false;
            // Owning the transaction makes the sync all-or-nothing. A failure at any step rolls
            // back every insert, update and delete made so far, including the raw SQL and
            // ExecuteDelete statements issued through the same context.
            IDbContextTransaction transaction = existingTransaction ?? dc.Database.BeginTransaction();
            // sw is restarted before each step and read right after it into the t values, while
            // totalTimer spans the whole run.
            Stopwatch totalTimer = Stopwatch.StartNew();
            Stopwatch sw = new Stopwatch();

            try
            {
                // Inserts
                sw.Restart();
                // The tuple comes back as (rows added to EntitiesTable, rows added to
                // SegmentTable). The first value feeds impact.EntityRows and the second feeds
                // impact.SegmentRows further down.
                var (NoAssemblyInserts, assemblyInserts) = InsertedNoAssemblyEntities(dc);
                var t1 = sw.ElapsedMilliseconds;
                sw.Restart();
                // The order matters. This step and InsertedAssemblyConfigurations both skip
                // targets whose key is already in EntitiesTable, so they must run before
                // InsertedEntityRows adds the PART rows there; afterwards those targets would
                // count as existing and get no configurations.
                InsertedAssemblyMainEntities(dc);
                var t2 = sw.ElapsedMilliseconds;
                sw.Restart();
                InsertedAssemblyConfigurations(dc);
                var t3 = sw.ElapsedMilliseconds;
                sw.Restart();
                InsertedEntityRows(dc);
                var t3_5 = sw.ElapsedMilliseconds;
                sw.Restart();
                // Returns the number of staging copies that InsertedEntities appended to
                // EntityValidationTable; the count is added to the EntityRows total below.
                int insertedValidationEntities = InsertedEntities(dc);
                var t4 = sw.ElapsedMilliseconds;
                sw.Restart();
                InsertedProperties(dc);
                var t4_5 = sw.ElapsedMilliseconds;
                sw.Restart();
                // Returns two maps keyed by target entity. One maps each source device type id to
                // the id the target now uses, the other maps each source configuration id to the
                // target's configuration id. Both are handed to CopyConnections when connection
                // copying is enabled.
                var (newDeviceTypeGuids, assemblyConfigurationIds) = InsertedDeviceTypes(dc);
                var t5 = sw.ElapsedMilliseconds;
                sw.Restart();
                // Runs after the device types are inserted, so it sees the copied rows. Its
                // RecordsAffected is later added to impact.DeviceTypesDeleted.
                ValidationResult deviceTypeValidation = DeviceTypeValidationHelper.ValidateDeviceTypes(dc);
                var t6 = sw.ElapsedMilliseconds;
                // A failed device type validation is returned unchanged, without the impact
                // counts, and none of the later steps run.
                if (!deviceTypeValidation.Success)
                {
                    // Only a transaction opened here is rolled back. With a caller's transaction,
                    // the work done so far stays pending until the caller commits or rolls back.
                    if (existingTransaction == null) transaction.Rollback();
                    return deviceTypeValidation;
                }

                // Only copy connections if the feature is enabled via configuration
                if (ValidationBehaviorSettings.CopyDeviceConnections)
                {
                    CopyDeviceConnectionsHelper.CopyConnections(dc, newDeviceTypeGuids, assemblyConfigurationIds, null);
                }

                sw.Restart();
                InsertedAssemblyCircuits(dc);
                var t6_5 = sw.ElapsedMilliseconds;
                sw.Restart();
                // Circuits come after the device type steps and before limits and circuit devices.
                // InsertedCircuitLimits needs the new circuit ids, and InsertedCircuitDevices adds
                // origin devices to circuits created here.
                InsertedCircuits(dc);
                var t7 = sw.ElapsedMilliseconds;
                sw.Restart();
                InsertedCircuitLimits(dc);
                var t8 = sw.ElapsedMilliseconds;
                sw.Restart();
                InsertedCircuitDevices(dc);
                var t9 = sw.ElapsedMilliseconds;
                sw.Restart();


                // The deletes run after all inserts, so rows just inserted that point at removed
                // templates or configurations are removed as well. The returned counts start the
                // impact record that the following lines extend.
                var impact = DeleteRemovedEntities(dc);
                var t11 = sw.ElapsedMilliseconds;
                // EntityRows and SegmentRows are assigned, not added. The object
                // DeleteRemovedEntities returns leaves both at their defaults, so nothing is lost.
                impact.EntityRows = NoAssemblyInserts + insertedValidationEntities;
                impact.SegmentRows = assemblyInserts;
                // Adds the validation step's RecordsAffected to the device types that
                // DeleteRemovedEntities deleted.
                impact.DeviceTypesDeleted += deviceTypeValidation.RecordsAffected;
                sw.Restart();
                // PART staging rows are deleted only now, after the entity, property, device type,
                // circuit and circuit device steps that select them.
                ClearEntityValidationRows(dc);
                var t12 = sw.ElapsedMilliseconds;
                sw.Restart();
                // SEGMENT staging rows are still present here because InsertedSegments and
                // UpdatedExistingSegments both read them; ClearSegmentValidationRows follows both.
                InsertedSegments(dc);
                var t13 = sw.ElapsedMilliseconds;
                sw.Restart();
                // += because SegmentRows already holds the SegmentTable inserts counted in the
                // first step.
                impact.SegmentRows += UpdatedExistingSegments(dc);
                var t14 = sw.ElapsedMilliseconds;
                sw.Restart();
                // Runs after UpdatedExistingSegments so that the update still had the staging rows
                // to read.
                ClearSegmentValidationRows(dc);
                var t15 = sw.ElapsedMilliseconds;
                sw.Restart();
                // Runs after the deletes, so only surviving circuits are refreshed. It also runs
                // after the circuit device inserts, so unnamed circuits can take a name from their
                // devices.
                UpdateExistingCircuits(dc);
                var t16 = sw.ElapsedMilliseconds;
                sw.Restart();
                ClearRemainingValidationRows(dc);
                var t17 = sw.ElapsedMilliseconds;

                // Commits only a transaction opened here; a caller's transaction is left open.
                if (existingTransaction == null) transaction.Commit();
                // Ok(0) reports zero records, and the row counts travel in BulkChanges instead.
                var res = ValidationResult.Ok(0);
                res.BulkChanges = impact; // include impact
                return res;
            }
            catch (Exception ex)
            {
                // The exception is not rethrown. It is logged and returned as a failed
                // ValidationResult, after a transaction opened here has been rolled back.
                if (existingTransaction == null) transaction.Rollback();
                Log.Error(ex, "Error during entity validation sync");
                return ValidationResult.Fail(ex);
            }
            finally
            {
                // Restores the caller's setting on every path, including the early return after a
                // failed device type validation.
                dc.ChangeTracker.AutoDetectChangesEnabled = OriginalDetectChangesEnabled;
            }
        }

        /// <summary>
        /// Bulk inserts staged rows in raw SQL. The LEFT JOIN with both key columns IS NULL keeps
        /// only staging rows whose original key has no row in the target table. Rows with a null
        /// original key match nothing, so they are always kept.
        /// </summary>
        private static (int NoAssemblyInserts, int AssemblyInserts) InsertedNoAssemblyEntities(WorkingDbModel dc)
        {
            // The first statement takes SEGMENT rows only. The inner join to DeviceTypes keeps
            // just those whose DeviceID names a device type, supplies Description and Name from
            // it, and writes NodeName as the row's own handle.
            var noAssemblySw = Stopwatch.StartNew();

            // Single-pass bulk insert entities that have no assembly or belong to no assembly
            int assemblyInsertCount = dc.Database.ExecuteSqlRaw(@"
                INSERT INTO jalnenex.SegmentTable 
                (
                    EntityHandle, DrawingId, DeviceId, LocX, LocY, MinX, MinY, MaxX, MaxY, BlockRotation, BlockScale, 
                    [Group], Elevation, Label, IsExisting, ExcludeFromBOM, RiserColumn, SuppressPanelLabel, SuppressNodeLabel,
                    SuppressCircuitLabel, SuppressAddressLabel, SuppressWattsLabel, SuppressCandelaLabel, ShowDecibelsLabel,
                    ApplySubAddressing, SuppressEOL, ShowBranchNo, VerticalConstraintGroup, Description, DeviceType, NodeName
                )
                SELECT v.EntityHandle, v.DrawingId, v.DeviceId, v.LocX, v.LocY, v.MinX, v.MinY, v.MaxX, v.MaxY,
                v.BlockRotation, v.BlockScale,
                e.[Group], e.Elevation, e.Label, e.IsExisting, e.ExcludeFromBOM, e.RiserColumn, e.SuppressPanelLabel, e.SuppressNodeLabel,
                e.SuppressCircuitLabel, e.SuppressAddressLabel, e.SuppressWattsLabel, e.SuppressCandelaLabel, e.ShowDecibelsLabel,
                e.ApplySubAddressing, e.SuppressEOL, e.ShowBranchNo, e.VerticalConstraintGroup, dt.Description, dt.Name, v.EntityHandle
                FROM jalnenex.EntityValidationTable v
                JOIN jalnenex.DeviceTypes dt ON v.DeviceID = dt.DeviceTypeID
                LEFT JOIN jalnenex.SegmentTable e ON v.OriginalDrawingId = e.DrawingId AND v.OriginalEntityHandle = e.EntityHandle
                WHERE v.EntityType = 'SEGMENT' 
                AND e.DrawingId IS NULL AND e.EntityHandle IS NULL;
            ");
            // The second statement takes every type except DEVICE_LABEL, CABLE_LABEL and
            // DEVICE_TAG. A SEGMENT row goes here only when its DeviceID is NULL, so no segment
            // lands in both tables, and a SEGMENT whose DeviceID matches no device type goes to
            // neither. IsMissing is written as 0 and IsErased comes from the staging row.
            int noAssemblyInsertCount = dc.Database.ExecuteSqlRaw(@"
                INSERT INTO jalnenex.EntitiesTable
                (
                    EntityHandle, DrawingId, DeviceId, LocX, LocY, MinX, MinY, MaxX, MaxY,
                    BlockRotation, BlockScale, [Group], Elevation, Label, IsExisting,
                    ExcludeFromBOM, RiserColumn, SuppressPanelLabel, SuppressNodeLabel,  
                    SuppressCircuitLabel, SuppressAddressLabel, SuppressWattsLabel,   
                    SuppressCandelaLabel, ShowDecibelsLabel, ApplySubAddressing,       
                    SuppressEOL, ShowBranchNo, IsErased, IsMissing, VerticalConstraintGroup
                )
                SELECT v.EntityHandle, v.DrawingId, v.DeviceId, v.LocX, v.LocY, v.MinX, v.MinY, v.MaxX, v.MaxY,
                v.BlockRotation, v.BlockScale,
                e.[Group], e.Elevation, e.Label, e.IsExisting, e.ExcludeFromBOM, e.RiserColumn, e.SuppressPanelLabel, e.SuppressNodeLabel,
                e.SuppressCircuitLabel, e.SuppressAddressLabel, e.SuppressWattsLabel, e.SuppressCandelaLabel, e.ShowDecibelsLabel,
                e.ApplySubAddressing, e.SuppressEOL, e.ShowBranchNo, v.IsErased, 0, e.VerticalConstraintGroup
                FROM jalnenex.EntityValidationTable v
                LEFT JOIN jalnenex.EntitiesTable e ON v.OriginalDrawingId = e.DrawingId AND v.OriginalEntityHandle = e.EntityHandle
                WHERE (v.EntityType <> 'DEVICE_LABEL') 
                AND v.EntityType <> 'CABLE_LABEL'
                AND v.EntityType <> 'DEVICE_TAG'
                AND (v.EntityType <> 'SEGMENT' OR v.DeviceID IS NULL) 
                AND e.DrawingId IS NULL AND e.EntityHandle IS NULL


            ");
            dc.Database.ExecuteSqlRaw(NoAssemblyCleanupSql);
            // The EntitiesTable count comes first in the tuple, even though the SegmentTable
            // insert ran first.
            return (noAssemblyInsertCount, assemblyInsertCount);
        }

        /// <summary>
        /// Creates one AssemblyConfiguration per assembly part for each PART staging row that has
        /// no original entity. AssemblyPartsTables expands the row's DeviceId into its sub-parts.
        /// </summary>
        private static void InsertedAssemblyMainEntities(WorkingDbModel dc)
        {
            // Entities that already exist in the working drawing
            var existingEntities = dc.EntitiesTables.Select(e => new { e.DrawingId, e.EntityHandle }).ToHashSet();

            // Only rows with both halves of the original key null are taken here. A row with just
            // one half set is matched neither here nor by InsertedAssemblyConfigurations, which
            // needs both halves.
            var validationEntities = dc.EntityValidationTables
                .Where(v => v.EntityType == "PART" && v.OriginalEntityHandle == null && v.OriginalDrawingId == null)
                .ToList();

            // Returning early skips the parts lookup and SaveChanges when there is nothing to
            // expand.
            if (!validationEntities.Any())
            {
                return;
            }

            // Rows without a DeviceId cannot name an assembly, so they are left out of the lookup
            // and of the expansion below.
            var assemblyIDs = validationEntities.Where(v => v.DeviceId.HasValue).Select(v => v.DeviceId.Value).ToHashSet();

            // Contains on the local set is turned into a server-side filter, so only parts of the
            // named assemblies are loaded.
            var assemblyParts = dc.AssemblyPartsTables
                .Where(p => assemblyIDs.Contains(p.AssemblyDeviceId))
                .ToList();

            // No parts means none of the staged devices is an assembly, so there is nothing to
            // configure.
            if (!assemblyParts.Any())
            {
                return;
            }

            // Create new AssemblyConfiguration entities
            var newConfigurations = validationEntities
                .Where(v => v.DeviceId.HasValue)
                .SelectMany(v => assemblyParts.Where(p => p.AssemblyDeviceId == v.DeviceId.Value), (v, p) => new { v, p })
                .Where(x => !existingEntities.Contains(new { x.v.DrawingId, x.v.EntityHandle }))
                .Select(x => new AssemblyConfiguration
                {
                    AssemblyConfigurationId = Guid.NewGuid(),
                    AssemblyDeviceId = x.p.AssemblyDeviceId,
                    SubPartDeviceId = x.p.SubPartDeviceId,
                    DrawingId = x.v.DrawingId,
                    EntityHandle = x.v.EntityHandle,
                    NodeName = x.p.NodeName
                })
                .ToList();

            // Insert new configurations
            if (newConfigurations.Any())
            {
                // The list holds one configuration per pair of staging row and matching part, each
                // with a fresh Guid. Example: a row whose device has three assembly parts yields
                // three rows with the same DrawingId and EntityHandle, one per SubPartDeviceId,
                // unless that key is already in EntitiesTable.
                dc.AssemblyConfigurations.AddRange(newConfigurations);
                dc.SaveChanges();
            }
        }

        /// <summary>
        /// Copies assembly configurations from original entities onto the copied PART entities.
        /// </summary>
        private static void InsertedAssemblyConfigurations(WorkingDbModel dc)
        {
            // Copy AssemblyConfigurations from the original entities to the new entities
            var existingEntities = dc.EntitiesTables.Select(e => new { e.DrawingId, e.EntityHandle }).ToHashSet();

            // Only rows with a full original key can be matched to a source configuration by
            // drawing and handle.
            var validationEntities = dc.EntityValidationTables
                .Where(v => v.EntityType == "PART" && v.OriginalEntityHandle != null && v.OriginalDrawingId != null)
                .ToList();

            // Source configurations are those that no DeviceType references through
            // AssemblyConfigurationId. They are loaded, then paired in memory with each staging
            // row whose original key equals the configuration's key, and targets already in
            // EntitiesTable are dropped. Example: one source configuration copied to two new
            // handles gives two new configurations with fresh ids.
            var newConfigurations = dc.AssemblyConfigurations
                .Where(ac => !dc.DeviceTypes.Any(dt => dt.AssemblyConfigurationId == ac.AssemblyConfigurationId))
                .ToList()
                .SelectMany(ac => validationEntities
                    .Where(v => v.OriginalDrawingId == ac.DrawingId && v.OriginalEntityHandle == ac.EntityHandle),
                    (ac, v) => new { Configuration = ac, Validation = v })
                .Where(x => !existingEntities.Contains(new { x.Validation.DrawingId, x.Validation.EntityHandle }))
                .Select(x => new AssemblyConfiguration
                {
                    AssemblyConfigurationId = Guid.NewGuid(),
                    AssemblyDeviceId = x.Configuration.AssemblyDeviceId,
                    SubPartDeviceId = x.Configuration.SubPartDeviceId,
                    DrawingId = x.Validation.DrawingId,
                    EntityHandle = x.Validation.EntityHandle,
                    NodeName = x.Configuration.NodeName
                })
                .ToList();

            if (newConfigurations.Any())
            {
                dc.AssemblyConfigurations.AddRange(newConfigurations);
                dc.SaveChanges();
            }
        }

        /// <summary>
        /// Adds an EntitiesTable row for each PART staging row whose (DrawingId, EntityHandle) is
        /// not yet in the table. Position and block data come from the staging row, and display
        /// attributes come from the original entity when it can be found.
        /// </summary>
        private static void InsertedEntityRows(WorkingDbModel dc)
        {
            // Loaded after the raw SQL inserts of the first step, so rows those inserts added
            // already count as existing and are skipped.
            var existingEntities = dc.EntitiesTables.Select(e => new { e.DrawingId, e.EntityHandle }).ToHashSet();

            var validationEntities = dc.EntityValidationTables
                .Where(v => v.EntityType == "PART")
                .ToList();

            // ToDictionary throws ArgumentException if EntitiesTable holds two rows with the same
            // (DrawingId, EntityHandle), so that pair must be unique.
            var entitiesByKey = dc.EntitiesTables
                .ToList()
                .ToDictionary(e => (e.DrawingId, e.EntityHandle), e => e);

            var newEntities = new List<EntitiesTable>();
            foreach (var validationEntity in validationEntities)
            {
                // The anonymous key must match the set's anonymous type in property names, order
                // and types; otherwise Contains never finds it.
                if (existingEntities.Contains(new { validationEntity.DrawingId, validationEntity.EntityHandle }))
                    continue;

                // Take the attributes from the original entity when there is one
                EntitiesTable source = null;
                // Both halves of the original key are needed for the lookup. Otherwise source
                // stays null and every attribute taken from it below is written as null.
                if (validationEntity.OriginalDrawingId.HasValue && validationEntity.OriginalEntityHandle != null)
                {
                    // A missing original entity also leaves source null, with the same result.
                    entitiesByKey.TryGetValue((validationEntity.OriginalDrawingId.Value, validationEntity.OriginalEntityHandle), out source);
                }

                // Missing staging values get defaults: a null DeviceId becomes Guid.Empty, and
                // null coordinates or extents become 0.
                newEntities.Add(new EntitiesTable
                {
                    DrawingId = validationEntity.DrawingId,
                    EntityHandle = validationEntity.EntityHandle,
                    IsErased = validationEntity.IsErased,
                    IsMissing = false,
                    DeviceId = validationEntity.DeviceId ?? Guid.Empty,
                    LocX = validationEntity.LocX.GetValueOrDefault(),
                    LocY = validationEntity.LocY.GetValueOrDefault(),
                    MinX = validationEntity.MinX.GetValueOrDefault(),
                    MinY = validationEntity.MinY.GetValueOrDefault(),
                    MaxX = validationEntity.MaxX.GetValueOrDefault(),
                    MaxY = validationEntity.MaxY.GetValueOrDefault(),
                    BlockRotation = validationEntity.BlockRotation,
                    BlockScale = validationEntity.BlockScale,
                    Group = source?.Group,
                    Elevation = source?.Elevation,
                    Label = source?.Label,
                    IsExisting = source?.IsExisting,
                    ExcludeFromBOM = source?.ExcludeFromBOM,
                    RiserColumn = source?.RiserColumn,
                    SuppressPanelLabel = source?.SuppressPanelLabel,
                    SuppressNodeLabel = source?.SuppressNodeLabel,
                    SuppressCircuitLabel = source?.SuppressCircuitLabel,
                    SuppressAddressLabel = source?.SuppressAddressLabel,
                    SuppressWattsLabel = source?.SuppressWattsLabel,
                    SuppressCandelaLabel = source?.SuppressCandelaLabel,
                    ShowDecibelsLabel = source?.ShowDecibelsLabel,
                    ApplySubAddressing = source?.ApplySubAddressing,
                    SuppressEOL = source?.SuppressEOL,
                    ShowBranchNo = source?.ShowBranchNo,
                    VerticalConstraintGroup = source?.VerticalConstraintGroup
                });
            }

            if (newEntities.Any())
            {
                dc.EntitiesTables.AddRange(newEntities);
                dc.SaveChanges();
            }
        }

        /// <summary>
        /// Appends copies of staging rows back into EntityValidationTable, with Action 'Add' and an
        /// empty record id. It returns how many rows were added.
        /// </summary>
        private static int InsertedEntities(WorkingDbModel dc)
        {
            // Candidates are non-PART rows missing at least one half of the original key. Example:
            // a SEGMENT row with handle H1 and no original handle is copied with handle H1, while
            // one with original handle H0 but no original drawing is copied with handle H0. When
            // the candidate's OriginalEntityHandle is NULL, the subquery's != comparison is never
            // true, so NOT EXISTS holds and the candidate is kept.
            Stopwatch stepSw = Stopwatch.StartNew();
            // For a segment the new handle is its OriginalEntityHandle, or its own handle when it
            // has no original, so each segment keeps a single row. A row is skipped when another SEGMENT row already uses that handle with
            // a different original handle. The entity index falls back to the index of the
            // original entity when the row has none.
            int idValSw = dc.Database.ExecuteSqlRaw(@"
INSERT INTO jalnenex.EntityValidationTable (
    EntityHandle, EntityValidationTableRecID, Action, DeviceID, LocX, LocY, MinX, MinY, MaxX, MaxY,
    IsErased, IsDuplicate, OriginalDrawingID, OriginalEntityHandle, OriginalEntityIndex, OriginalDeviceID, 
    OriginalMinX, OriginalMinY, OriginalMaxX, OriginalMaxY, BlockRotation, BlockScale, DrawingID, EntityType
)
SELECT 
    -- For segments, use OriginalEntityHandle (EntitiesTable ID) for EntityHandle since we only have one row per segment, or the segment's own handle when it has no original
    -- For other entity types, use the original EntityHandle
    CASE WHEN to1.EntityType = 'SEGMENT' THEN COALESCE(to1.OriginalEntityHandle, to1.EntityHandle) ELSE to1.EntityHandle END, 
    '', -- Empty string for EntityValidationTableRecID
    'Add', -- Action
    to1.DeviceID,
    to1.LocX,
    to1.LocY,
    to1.MinX,
    to1.MinY,
    to1.MaxX,
    to1.MaxY,
    to1.IsErased, 
    to1.IsDuplicate, 
    to1.OriginalDrawingId, 
    to1.OriginalEntityHandle, 
    COALESCE(to1.OriginalEntityIndex, e.EntityIndex),
    to1.OriginalDeviceId, 
    to1.OriginalMinX,
    to1.OriginalMinY,
    to1.OriginalMaxX,
    to1.OriginalMaxY,
    to1.BlockRotation,  
    to1.BlockScale,        
    to1.DrawingId,
    to1.EntityType        
FROM jalnenex.EntityValidationTable to1
LEFT JOIN entities e ON to1.OriginalEntityHandle = e.EntityHandle AND to1.OriginalDrawingID = e.DrawingID
WHERE (to1.OriginalEntityHandle IS NULL OR to1.OriginalDrawingID IS NULL) 
    AND to1.EntityType != 'PART'
    AND NOT EXISTS (
        SELECT 1 FROM jalnenex.EntityValidationTable to2 
        WHERE to2.EntityHandle = CASE WHEN to1.EntityType = 'SEGMENT' THEN COALESCE(to1.OriginalEntityHandle, to1.EntityHandle) ELSE to1.EntityHandle END
        AND to2.EntityType = 'SEGMENT'
        AND to2.OriginalEntityHandle IS NOT NULL
        AND to2.OriginalEntityHandle != to1.OriginalEntityHandle
    )

           ");
            return idValSw;
        }

        /// <summary>
        /// Copies entity properties from the original entity to each copied PART entity, skipping
        /// property names the target already has. Render configuration values are renumbered so
        /// that each copy gets a new number.
        /// </summary>
        private static void InsertedProperties(WorkingDbModel dc)
        {
            // Copied parts are PART rows with a full original key that differs from their own key
            // in drawing or handle; InsertedDeviceTypes selects the same rows.
            var validationEntities = dc.EntityValidationTables
                .Where(v => v.EntityType == "PART"
                    && ((v.DrawingId != v.OriginalDrawingId) || (v.EntityHandle != v.OriginalEntityHandle))
                    && v.OriginalDrawingId != null
                    && v.OriginalEntityHandle != null)
                .ToList();

            // When nothing has been copied, the method returns before any property is loaded. The
            // render configuration values read next come from every drawing, with the name matched
            // case-insensitively, so numbering continues from the highest number in the whole
            // table.
            if (!validationEntities.Any())
            {
                return;
            }

            // Get existing alba configurations that we want to renumber against
            var existingAlbaConfigs = dc.EntityPropertiesTables
                .Where(epd => epd.EntityPropertyName.ToLower() == "render configuration")
                .Select(epd => epd.EntityPropertyValue)
                .ToList();

            // Properties of the original entities
            var sourceEntityKeys = validationEntities
                .Where(v => v.OriginalDrawingId.HasValue)
                .Select(v => (v.OriginalDrawingId.Value, v.OriginalEntityHandle))
                .ToHashSet();
            // Only the drawing filter is sent to the database; the exact (drawing, handle) pairs
            // are checked in memory after loading.
            var sourceDrawingIds = sourceEntityKeys.Select(k => k.Item1).Distinct().ToList();
            var sourceProperties = dc.EntityPropertiesTables
                .Where(epd => sourceDrawingIds.Contains(epd.DrawingId))
                .ToList()
                .Where(epd => sourceEntityKeys.Contains((epd.DrawingId, epd.EntityHandle)))
                .ToList();

            // Get existing entity property combinations for target entities
            var targetDrawingIds = validationEntities.Select(v => v.DrawingId).Distinct().ToList();
            // The whole properties table is loaded and then narrowed to the target drawings. The
            // set is extended as properties are queued, so a source with two properties of the
            // same name gives the target only the first.
            var existingCombinations = dc.EntityPropertiesTables
                .ToList()
                .Where(epd => targetDrawingIds.Contains(epd.DrawingId))
                .Select(epd => (epd.DrawingId, epd.EntityHandle, epd.EntityPropertyName))
                .ToHashSet();

            // Create new properties
            var newProperties = new List<EntityPropertiesTable>();

            // Example: a source with Label and render configuration properties, copied to a target
            // that already has Label, gives the target only a new render configuration property.
            foreach (var validationEntity in validationEntities)
            {
                foreach (var sourceProperty in sourceProperties
                    .Where(epd => epd.DrawingId == validationEntity.OriginalDrawingId && epd.EntityHandle == validationEntity.OriginalEntityHandle)
                    .ToList())
                {
                    // Check if this combination already exists
                    if (!existingCombinations.Contains((validationEntity.DrawingId, validationEntity.EntityHandle, sourceProperty.EntityPropertyName)))
                    {
                        // Values of any property other than render configuration are copied as
                        // they are.
                        var newPropertyValue = sourceProperty.EntityPropertyValue;

                        // Apply renumbering logic for alba configurations
                        if (sourceProperty.EntityPropertyName.Equals("render configuration", StringComparison.OrdinalIgnoreCase))
                        {
                            // Example: source value Config2, with existing values Config1, Config2
                            // and Config7, gives base Config, highest number 7 and new value
                            // Config8. The new value joins the list, so the next copy in this run
                            // gets Config9.
                            newPropertyValue = GetNextAlbaConfigurationName(sourceProperty.EntityPropertyValue, existingAlbaConfigs);
                            // Track the property value we just generated so it's included in future checks
                            existingAlbaConfigs.Add(newPropertyValue);
                        }

                        // Create new property record
                        newProperties.Add(new EntityPropertiesTable
                        {
                            EntityPropertyId = Guid.NewGuid(),
                            EntityPropertyName = sourceProperty.EntityPropertyName,
                            EntityPropertyValue = newPropertyValue,
                            IsAttribute = sourceProperty.IsAttribute,
                            DrawingId = validationEntity.DrawingId,
                            EntityHandle = validationEntity.EntityHandle,
                            LabelOrder = sourceProperty.LabelOrder
                        });

                        // Track this combination as inserted
                        existingCombinations.Add((validationEntity.DrawingId, validationEntity.EntityHandle, sourceProperty.EntityPropertyName));
                    }
                }
            }

            // Insert new properties
            if (newProperties.Any())
            {
                dc.EntityPropertiesTables.AddRange(newProperties);
                dc.SaveChanges();
            }
        }

        /// <summary>
        /// Renumbers Alba names as needed to ensure unique numbering.  
        /// </summary>
        private static string GetNextAlbaConfigurationName(string proposedName, List<string> existingNames)
        {
            // Null or empty names are returned unchanged and never renumbered. A name without
            // trailing digits keeps its whole text as base, so Alpha with no numbered Alpha values
            // in the list becomes Alpha1.
            if (string.IsNullOrEmpty(proposedName))
                return proposedName;

            // Strip any numeric suffix to get the base name
            string baseName = ExtractAlbaConfigurationBaseName(proposedName);

            // Find the highest number already in use
            int nextNumber = GetNextAlbaConfigurationNumber(existingNames, baseName);

            // Return base name with next available number
            return baseName + (nextNumber + 1);
        }

        /// <summary>
        /// Extracts the base name by stripping any trailing digits from a potential alba configuration name.
        /// </summary>
        private static string ExtractAlbaConfigurationBaseName(string name)
        {
            // Null or empty input is returned as is.
            if (string.IsNullOrEmpty(name))
                return name;

            // Split off a trailing number
            var match = System.Text.RegularExpressions.Regex.Match(name, @"^(.+?)(\d+)$");
            // The lazy first group leaves all trailing digits to the second, so Panel12 splits
            // into Panel and 12. The first group needs at least one character, so an all-digit
            // name such as 123 splits into 1 and 23, and a single digit does not match and is
            // returned whole.
            if (!match.Success)
                return name; // No numeric suffix found

            return match.Groups[1].Value;
        }

        /// <summary>
        /// Gets the highest number in use for an alba configuration base name.
        /// </summary>
        private static int GetNextAlbaConfigurationNumber(List<string> existingNames, string baseName)
        {
            // Returns the highest number found, not the next one; zero when no name matches, so
            // the caller's first number is 1.
            int maxNumber = 0;

            foreach (var existingName in existingNames)
            {
                // The comparison ignores case, and null entries in the list are skipped.
                if (existingName != null && existingName.StartsWith(baseName, StringComparison.OrdinalIgnoreCase))
                {
                    // The rest after the base must parse as an int. With base Config, Config12
                    // gives 12, while ConfigA1 and plain Config give nothing. A negative parse
                    // never raises the starting 0.
                    string remainder = existingName.Substring(baseName.Length);
                    if (int.TryParse(remainder, out int num))
                    {
                        if (num > maxNumber)
                            maxNumber = num;
                    }
                }
            }

            return maxNumber;
        }

        /// <summary>
        /// Inserts device types and assembly configurations for entities copied from other entities.
        /// </summary>
        /// <param name="dc">Working database context</param>
        /// <returns>Tuple of dictionaries: (newDeviceTypeGuids, assemblyConfigurationIds)</returns>
        private static (
            Dictionary<(Guid drawingId, string entityHandle, Guid deviceTypeId), Guid> newDeviceTypeGuids,
            Dictionary<(Guid drawingId, string entityHandle, Guid assemblyConfigurationId), Guid> assemblyConfigurationIds
        ) InsertedDeviceTypes(WorkingDbModel dc)
        {
            // Get validation entities that were copied from another entity
            var potentiallyLockedEntities = dc.EntityValidationTables
                .Where(v => v.EntityType == "PART"
                    && (
                        (v.OriginalDrawingId != v.DrawingId) ||
                        (v.EntityHandle != v.OriginalEntityHandle)
                       )
                    && v.OriginalDrawingId != null
                    && v.OriginalEntityHandle != null)
                .ToList();

            // With no copied parts, both maps come back empty rather than null, so callers can use
            // them directly.
            if (!potentiallyLockedEntities.Any())
            {
                return (new Dictionary<(Guid drawingId, string entityHandle, Guid deviceTypeId), Guid>(),
                    new Dictionary<(Guid drawingId, string entityHandle, Guid assemblyConfigurationId), Guid>());
            }

            // Step 1: Assign new ids to the device types of each original entity
            var newDeviceTypeGuids = new Dictionary<(Guid drawingId, string entityHandle, Guid deviceTypeId), Guid>();
            // Records the source device type's configuration id under each key, so the copy loop
            // below can point the new device type at the target's configuration.
            var sourceAssemblyConfigurationIds = new Dictionary<(Guid drawingId, string entityHandle, Guid deviceTypeId), Guid?>();
            // The key is (target drawing, target handle, source device type id), and each gets a
            // fresh Guid. Example: an original with two device types copied to one target gives
            // two keys and two new Guids.
            foreach (var validationEntity in potentiallyLockedEntities)
            {
                // One query per staging row fetches the device types on its original entity.
                foreach (var sourceDeviceType in dc.DeviceTypes
                    .Where(dt => dt.DrawingId == validationEntity.OriginalDrawingId && dt.EntityHandle == validationEntity.OriginalEntityHandle)
                    .ToList())
                {
                    var key = (validationEntity.DrawingId, validationEntity.EntityHandle, sourceDeviceType.DeviceTypeId);
                    // A repeated key keeps its first Guid and its first source configuration.
                    if (!newDeviceTypeGuids.ContainsKey(key))
                    {
                        newDeviceTypeGuids[key] = Guid.NewGuid(); // New GUID for new entity
                        sourceAssemblyConfigurationIds[key] = sourceDeviceType.AssemblyConfigurationId;
                    }
                }
            }

            // Step 2: For each validation entity, copy AssemblyConfigurations for new entities
            var assemblyConfigurationIds = new Dictionary<(Guid drawingId, string entityHandle, Guid assemblyConfigurationId), Guid>();
            // All configurations are loaded once. This snapshot includes those saved by
            // InsertedAssemblyMainEntities and InsertedAssemblyConfigurations, but not the ones
            // queued in the loop below.
            var allConfigurations = dc.AssemblyConfigurations.ToList();
            var newConfigurations = new List<AssemblyConfiguration>();

            foreach (var validationEntity in potentiallyLockedEntities)
            {
                foreach (var sourceConfig in allConfigurations
                    .Where(ac => ac.DrawingId == validationEntity.OriginalDrawingId && ac.EntityHandle == validationEntity.OriginalEntityHandle)
                    .ToList())
                {
                    // Keyed by target entity and source configuration id, which is the shape used
                    // to look up a device type's configuration further down.
                    var configKey = (validationEntity.DrawingId, validationEntity.EntityHandle, sourceConfig.AssemblyConfigurationId);
                    if (!assemblyConfigurationIds.ContainsKey(configKey))
                    {
                        // Reuse a matching configuration already on the new entity
                        var existingConfig = allConfigurations.FirstOrDefault(ac =>
                            ac.DrawingId == validationEntity.DrawingId
                            && ac.EntityHandle == validationEntity.EntityHandle
                            && ac.AssemblyDeviceId == sourceConfig.AssemblyDeviceId
                            && ac.SubPartDeviceId == sourceConfig.SubPartDeviceId);
                        // A configuration already on the target with the same AssemblyDeviceId and
                        // SubPartDeviceId is reused, so copies made by
                        // InsertedAssemblyConfigurations are not doubled here.
                        if (existingConfig != null)
                        {
                            assemblyConfigurationIds[configKey] = existingConfig.AssemblyConfigurationId;
                        }
                        else
                        {
                            // Otherwise a new configuration is queued. Its id goes into the map
                            // first, so device types can refer to it before it is saved.
                            var newConfigId = Guid.NewGuid();
                            assemblyConfigurationIds[configKey] = newConfigId;
                            newConfigurations.Add(new AssemblyConfiguration
                            {
                                AssemblyConfigurationId = newConfigId,
                                AssemblyDeviceId = sourceConfig.AssemblyDeviceId,
                                SubPartDeviceId = sourceConfig.SubPartDeviceId,
                                DrawingId = validationEntity.DrawingId,
                                EntityHandle = validationEntity.EntityHandle,
                                NodeName = sourceConfig.NodeName
                            });
                        }
                    }
                }
            }

            // Configurations are saved before device types are added, so the
            // AssemblyConfigurationId values on the new device types already exist in the
            // database.
            if (newConfigurations.Any())
            {
                dc.AssemblyConfigurations.AddRange(newConfigurations);
                dc.SaveChanges();
            }

            // Device types already present per entity and selection group
            var existingTargetTypes = (from dt in dc.DeviceTypes
                                       join dtt in dc.DeviceTypeTemplates on dt.DeviceTypeTemplateId equals (Guid?)dtt.DeviceTypeTemplateId
                                       join dg in dc.DeviceTypeTemplateGroups on dtt.DeviceTypeTemplateGroupId equals (Guid?)dg.DeviceTypeTemplateGroupId
                                       select new { dt.DrawingId, dt.EntityHandle, dg.SelectionGroup, dt.DeviceTypeId })
                                       .ToList();
            // Only device types that join through a template to a template group appear in
            // existingTargetTypes, so a target device type without a template or group never
            // blocks a copy. The key set groups them by drawing, handle and SelectionGroup.
            var existingTargetKeys = existingTargetTypes
                .Select(x => new { x.DrawingId, x.EntityHandle, x.SelectionGroup })
                .ToHashSet();

            // Bulk lookups for the original device types, templates and template groups
            var sourceDeviceTypeIds = newDeviceTypeGuids.Keys.Select(k => k.deviceTypeId).Distinct().ToList();
            // Source device types, then their templates, then their template groups are fetched in
            // three bulk queries. This lets each entry's SelectionGroup be found without a query
            // per entry.
            var existingNewDeviceTypes = dc.DeviceTypes
                .Where(dt => sourceDeviceTypeIds.Contains(dt.DeviceTypeId))
                .ToDictionary(dt => dt.DeviceTypeId);

            var templateIds = existingNewDeviceTypes.Values.Select(dt => dt.DeviceTypeTemplateId).Distinct().ToList();
            var existingTemplates = dc.DeviceTypeTemplates
                .Where(dtt => templateIds.Contains((Guid?)dtt.DeviceTypeTemplateId))
                .ToDictionary(dtt => dtt.DeviceTypeTemplateId);

            var templateGroupIds = existingTemplates.Values.Select(dtt => dtt.DeviceTypeTemplateGroupId).Distinct().ToList();
            var existingTemplateGroups = dc.DeviceTypeTemplateGroups
                .Where(dg => templateGroupIds.Contains((Guid?)dg.DeviceTypeTemplateGroupId))
                .ToDictionary(dg => dg.DeviceTypeTemplateGroupId);

            var deviceTypeConnectionInfo = new List<DeviceType>();
            // Each entry either keeps its new Guid and becomes a new DeviceType, or is redirected
            // to a device type that the target already has in the same selection group.
            foreach (var entry in newDeviceTypeGuids)
            {
                var (validationDrawingId, validationEntityHandle, origDeviceTypeId) = entry.Key;
                var newDeviceTypeId = entry.Value;
                if (!existingNewDeviceTypes.TryGetValue(origDeviceTypeId, out var existingDeviceType))
                    continue; // Skip if no device type found

                // selectionGroup stays null when the source has no template, the template has no
                // group, or either is missing from the lookups.
                string selectionGroup = null;
                if (existingDeviceType.DeviceTypeTemplateId.HasValue
                    && existingTemplates.TryGetValue(existingDeviceType.DeviceTypeTemplateId.Value, out var template)
                    && template.DeviceTypeTemplateGroupId.HasValue
                    && existingTemplateGroups.TryGetValue(template.DeviceTypeTemplateGroupId.Value, out var templateGroup))
                {
                    selectionGroup = templateGroup.SelectionGroup;
                }

                // The probe must use the same property names, order and types as the set's
                // anonymous type for equality to hold. Example: if the target already has a device
                // type in selection group X, the source's type in X is not copied, and the map
                // entry takes the target's own DeviceTypeId instead.
                if (existingTargetKeys.Contains(new { DrawingId = (Guid?)validationDrawingId, EntityHandle = validationEntityHandle, SelectionGroup = selectionGroup }))
                {
                    // The new entity already has a device type for this selection group
                    var existingTarget = existingTargetTypes.FirstOrDefault(x =>
                        x.DrawingId == validationDrawingId
                        && x.EntityHandle == validationEntityHandle
                        && x.SelectionGroup == selectionGroup);
                    // With several matches, FirstOrDefault takes the first one in query order.
                    if (existingTarget != null)
                        newDeviceTypeGuids[entry.Key] = existingTarget.DeviceTypeId;
                }
                else
                {
                    // Map the AssemblyConfigurationId of the original device type to the copied configuration
                    Guid? assemblyConfigId = null;
                    // The indexer cannot miss, because every key of newDeviceTypeGuids was stored
                    // in sourceAssemblyConfigurationIds in the same earlier loop.
                    Guid? originalAssemblyConfigId = sourceAssemblyConfigurationIds[entry.Key];
                    // The copy points at the target configuration mapped from the source's
                    // configuration. When the source had none, or no mapping exists,
                    // AssemblyConfigurationId stays null.
                    if (originalAssemblyConfigId.HasValue
                        && assemblyConfigurationIds.TryGetValue((validationDrawingId, validationEntityHandle, originalAssemblyConfigId.Value), out var mappedConfigId))
                    {
                        assemblyConfigId = mappedConfigId;
                    }

                    // Every column is copied from the source except the id, drawing, handle and
                    // configuration, which belong to the target.
                    deviceTypeConnectionInfo.Add(new DeviceType
                    {
                        DeviceTypeId = newDeviceTypeId,
                        DeviceId = existingDeviceType.DeviceId,
                        Name = existingDeviceType.Name,
                        Description = existingDeviceType.Description,
                        TypeId = existingDeviceType.TypeId,
                        ReqdQuantity = existingDeviceType.ReqdQuantity,
                        ReqdStandbyCurrent = existingDeviceType.ReqdStandbyCurrent,
                        ReqdAlarmCurrent = existingDeviceType.ReqdAlarmCurrent,
                        ShowLabel = existingDeviceType.ShowLabel,
                        LabelFormat = existingDeviceType.LabelFormat,
                        ReqWatts = existingDeviceType.ReqWatts,
                        Candelas = existingDeviceType.Candelas,
                        Temp = existingDeviceType.Temp,
                        Decibels = existingDeviceType.Decibels,
                        CAX = existingDeviceType.CAX,
                        CAY = existingDeviceType.CAY,
                        CAZ = existingDeviceType.CAZ,
                        DBDisp = existingDeviceType.DBDisp,
                        DBDist = existingDeviceType.DBDist,
                        Area = existingDeviceType.Area,
                        WattString = existingDeviceType.WattString,
                        CandelaString = existingDeviceType.CandelaString,
                        ReqdBatteryCurrent = existingDeviceType.ReqdBatteryCurrent,
                        MainCircuitTypeId = existingDeviceType.MainCircuitTypeId,
                        CircuitIndex = existingDeviceType.CircuitIndex,
                        VoltageTypeId = existingDeviceType.VoltageTypeId,
                        CircuitGroup = existingDeviceType.CircuitGroup,
                        CircuitSubGroup = existingDeviceType.CircuitSubGroup,
                        CircuitDescription = existingDeviceType.CircuitDescription,
                        PassthroughCurrent = existingDeviceType.PassthroughCurrent,
                        Voltage = existingDeviceType.Voltage,
                        MinVoltage = existingDeviceType.MinVoltage,
                        MaxQtyPerCircuit = existingDeviceType.MaxQtyPerCircuit,
                        DeviceTypeTemplateId = existingDeviceType.DeviceTypeTemplateId,
                        EntityHandle = validationEntityHandle,
                        DrawingId = validationDrawingId,
                        AssemblyConfigurationId = assemblyConfigId,
                        VoltageTypeGuid = existingDeviceType.VoltageTypeGuid,
                        IsHidden = existingDeviceType.IsHidden,
                        IsLocked = existingDeviceType.IsLocked,
                        UseDeviceBatteryCurrentValues = existingDeviceType.UseDeviceBatteryCurrentValues,
                        UseSubPointAddressing = existingDeviceType.UseSubPointAddressing,
                        AdditionalCurrentAlarm = existingDeviceType.AdditionalCurrentAlarm,
                        AdditionalCurrentStandby = existingDeviceType.AdditionalCurrentStandby,
                        AdditionalWatts = existingDeviceType.AdditionalWatts,
                        ResetCircuitVoltage = existingDeviceType.ResetCircuitVoltage,
                        UseStandbyCurrentForVoltageCalcs = existingDeviceType.UseStandbyCurrentForVoltageCalcs
                    });
                }
            }

            if (deviceTypeConnectionInfo.Any())
            {
                dc.DeviceTypes.AddRange(deviceTypeConnectionInfo);
                dc.SaveChanges();
            }
            // For redirected entries, the first map now holds the target's existing id instead of
            // the Guid generated earlier.
            return (newDeviceTypeGuids, assemblyConfigurationIds);
        }

        /// <summary>
        /// Creates circuits from circuit templates for the PART staging rows. A row's DeviceId is
        /// matched to CircuitTemplateDevices, and each circuit template in that device's template
        /// group yields one circuit on the row's entity.
        /// </summary>
        private static void InsertedCircuits(WorkingDbModel dc)
        {
            // Only the drawing, handle and DeviceId of the PART rows are needed. The list is
            // materialized, so the joins below are in-memory joins that read the whole
            // CircuitTemplateDevices and CircuitTemplates tables, and rows with a null DeviceId
            // match no template device.
            var entityDevices = dc.EntityValidationTables
                .Where(v => v.EntityType == "PART")
                .Select(v => new { v.DrawingId, v.EntityHandle, v.DeviceId })
                .ToList();

            // Existing circuits are keyed by drawing, handle and template. Circuits without a
            // drawing or template cannot match a new one, so they are left out.
            var existingCircuitKeys = dc.Circuits
                .Where(c => c.DrawingId != null && c.CircuitTemplateId != null)
                .ToList()
                .Select(c => (c.DrawingId.Value, c.EntityHandle, c.CircuitTemplateId.Value))
                .ToHashSet();

            // One circuit per entity and matching circuit template
            var newCircuits = entityDevices
                .Join(dc.CircuitTemplateDevices, e => e.DeviceId, ctd => (Guid?)ctd.DeviceId, (e, ctd) => new { Entity = e, TemplateDevice = ctd })
                .Join(dc.CircuitTemplates, x => x.TemplateDevice.CircuitTemplateGroupId, ct => ct.CircuitTemplateGroupId,
                    (x, ct) => new { x.Entity.DrawingId, x.Entity.EntityHandle, Template = ct })
                .ToList()
                .Where(x => !existingCircuitKeys.Contains((x.DrawingId, x.EntityHandle, x.Template.CircuitTemplateId)))
                .Select(x => CreateCircuitFromTemplate(x.Template, x.DrawingId, x.EntityHandle, null))
                .ToList();

            // Example: a device listed in one template group that has two circuit templates gives
            // its entity two circuits, minus any that already exist with the same template.
            if (newCircuits.Any())
            {
                dc.Circuits.AddRange(newCircuits);
                dc.SaveChanges();
            }
        }

        /// <summary>
        /// For each template-linked circuit in the database, adds every limit of its template that
        /// the circuit does not yet have, keyed by (CircuitId, LimitTemplateId). This covers
        /// circuits just created by InsertedCircuits as well as older ones.
        /// </summary>
        private static void InsertedCircuitLimits(WorkingDbModel dc)
        {
            // Limits without a LimitTemplateId stay out of the key set and never block an insert.
            var existingLimitKeys = dc.CircuitLimits
                .Where(cl => cl.LimitTemplateId != null)
                .ToList()
                .Select(cl => (cl.CircuitId, cl.LimitTemplateId.Value))
                .ToHashSet();

            // The join runs in the database, and the filter against existing keys runs in memory
            // after ToList. LimitNo and CircuitLimitValue are not set here; UpdateExistingCircuits
            // fills them from the limit template later in the run.
            var newLimits = (from c in dc.Circuits
                             join t in dc.CircuitLimitTemplates on c.CircuitTemplateId equals (Guid?)t.CircuitTemplateId
                             select new { c.CircuitId, Template = t })
                .ToList()
                .Where(x => !existingLimitKeys.Contains((x.CircuitId, x.Template.LimitTemplateId)))
                .Select(x => new CircuitLimit
                {
                    LimitId = Guid.NewGuid(),
                    CircuitId = x.CircuitId,
                    LimitTemplateId = x.Template.LimitTemplateId,
                    TypeId = x.Template.TypeId,
                    QuantityLimit = x.Template.QuantityLimit,
                    QuantityThreshhold = x.Template.QuantityThreshhold,
                    UnitLoadLimit = x.Template.UnitLoadLimit,
                    AddressStartOverride = x.Template.AddressStartOverride
                })
                .ToList();

            if (newLimits.Any())
            {
                dc.CircuitLimits.AddRange(newLimits);
                dc.SaveChanges();
            }
        }

        /// <summary>
        /// Gives each circuit on a staged PART entity an origin CircuitDevice, unless the circuit
        /// already has one. It must run before ClearEntityValidationRows deletes those staging
        /// rows.
        /// </summary>
        private static void InsertedCircuitDevices(WorkingDbModel dc)
        {
            // Circuits that already have an origin device
            var circuitsWithOrigin = dc.CircuitDevices
                .Where(cd => cd.IsOrigin == true)
                .Select(cd => cd.CircuitId)
                .ToHashSet();

            var validationEntities = dc.EntityValidationTables
                .Where(v => v.EntityType == "PART")
                .ToList()
                .Select(v => (v.DrawingId, v.EntityHandle))
                .ToHashSet();

            // Circuits without a drawing or handle cannot belong to a staged entity and are
            // filtered out in the query; the rest are checked in memory. A qualifying circuit gets
            // one new row, because the origin set is built once and each circuit appears once in
            // the list.
            var newCircuitDevices = dc.Circuits
                .Where(c => c.DrawingId != null && c.EntityHandle != null)
                .ToList()
                .Where(c => !circuitsWithOrigin.Contains(c.CircuitId)
                    && validationEntities.Contains((c.DrawingId.Value, c.EntityHandle)))
                .Select(c => new CircuitDevice
                {
                    CircuitDeviceId = Guid.NewGuid(),
                    CircuitId = c.CircuitId,
                    DrawingId = c.DrawingId.Value,
                    EntityHandle = c.EntityHandle,
                    IsOrigin = true
                })
                .ToList();

            if (newCircuitDevices.Any())
            {
                dc.CircuitDevices.AddRange(newCircuitDevices);
                dc.SaveChanges();
            }
        }

        /// <summary>
        /// Deletes rows left without their template, configuration, circuit or entity, deleting
        /// children before the circuits they reference, and returns the counts per table. Each
        /// ExecuteDelete runs one DELETE at once inside the current transaction and bypasses the
        /// change tracker.
        /// </summary>
        private static BulkCacheImpact DeleteRemovedEntities(WorkingDbModel dc)
        {
            Stopwatch stepSw = Stopwatch.StartNew();
            // These three counts stay 0 when no circuit references a removed assembly
            // configuration.
            int limDelCount = 0;
            int devDelCount = 0;
            int unmatchedAssemblyCircuitDelCount = 0;

            // CircuitLimits whose limit template no longer exists
            int limitTemplateDelCount = dc.CircuitLimits
                .Where(cl => cl.LimitTemplateId != null && !dc.CircuitLimitTemplates.Any(t => t.LimitTemplateId == cl.LimitTemplateId.Value))
                .ExecuteDelete();

            // Devices and limits of the circuits removed by the next two deletes go first
            var templateCircuitIds = dc.Circuits
                .Where(c => (c.CircuitTemplateId != null && !dc.CircuitTemplates.Any(ct => ct.CircuitTemplateId == c.CircuitTemplateId.Value))
                    || dc.CircuitTemplates.Any(ct => ct.CircuitTemplateId == c.CircuitTemplateId
                        && !dc.CircuitTemplateDevices.Any(ctd => ctd.CircuitTemplateGroupId == ct.CircuitTemplateGroupId)))
                .Select(c => c.CircuitId)
                .ToList();
            // templateCircuitIds covers exactly the circuits that the next two Circuit deletes
            // remove: circuits whose template is gone, and circuits whose template group has no
            // template devices. Their devices and limits are deleted first, so none is left
            // pointing at a deleted circuit.
            int templateDevDelCount = dc.CircuitDevices.Where(cd => templateCircuitIds.Contains(cd.CircuitId)).ExecuteDelete();
            int templateLimDelCount = dc.CircuitLimits.Where(cl => templateCircuitIds.Contains(cl.CircuitId)).ExecuteDelete();

            // Circuits whose circuit template no longer exists
            int circuitDelCount = dc.Circuits
                .Where(c => c.CircuitTemplateId != null && !dc.CircuitTemplates.Any(ct => ct.CircuitTemplateId == c.CircuitTemplateId.Value))
                .ExecuteDelete();

            // Circuits whose template has no template devices left
            int circuitDelCountB = dc.Circuits
                .Where(c => dc.CircuitTemplates
                    .Any(ct => ct.CircuitTemplateId == c.CircuitTemplateId
                        && !dc.CircuitTemplateDevices.Any(ctd => ctd.CircuitTemplateGroupId == ct.CircuitTemplateGroupId)))
                .ExecuteDelete();

            // Collects circuits whose AssemblyConfigurationId names no existing configuration.
            // Their ids are read first so their devices and limits can be removed before the
            // circuits themselves.
            var deletedCircuitIds = dc.Circuits
                .Where(c => c.AssemblyConfigurationId.HasValue && !dc.AssemblyConfigurations.Any(ac => ac.AssemblyConfigurationId == c.AssemblyConfigurationId.Value))
                .Select(c => c.CircuitId)
                .ToList();
            // The three deletes are skipped when the list is empty.
            if (deletedCircuitIds.Any())
            {
                // Delete circuits of removed assembly configurations together with their devices and limits
                devDelCount = dc.CircuitDevices.Where(cd => deletedCircuitIds.Contains(cd.CircuitId)).ExecuteDelete();
                limDelCount = dc.CircuitLimits.Where(cl => deletedCircuitIds.Contains(cl.CircuitId)).ExecuteDelete();
                unmatchedAssemblyCircuitDelCount = dc.Circuits.Where(c => deletedCircuitIds.Contains(c.CircuitId)).ExecuteDelete();
            }

            // Device types of removed assembly configurations
            int deviceTypesDelCount = dc.DeviceTypes
                .Where(dt => dt.AssemblyConfigurationId.HasValue && !dc.AssemblyConfigurations.Any(ac => ac.AssemblyConfigurationId == dt.AssemblyConfigurationId.Value))
                .ExecuteDelete();

            // CircuitDevices whose circuit no longer exists
            int circuitDevicesUnmappedCircuitDelCount = dc.CircuitDevices
                .Where(cd => !dc.Circuits.Any(c => c.CircuitId == cd.CircuitId))
                .ExecuteDelete();

            // Delete all CircuitDevices that reference deleted EntitiesTable records
            int circuitDevicesUnmappedEntityDelCount1 = dc.CircuitDevices
                .Where(cd => !dc.EntitiesTables
                    .Any(e => e.DrawingId == cd.DrawingId && e.EntityHandle == cd.EntityHandle))
                .ExecuteDelete();

            // The orphan CircuitDevices deletes run after all circuit deletes, so they catch
            // devices of circuits removed by any path above. Example: two circuits with missing
            // templates, one whose group has no devices and one with a removed configuration give
            // CircuitsDeleted 4.
            return new BulkCacheImpact
            {
                CircuitsDeleted = circuitDelCount + circuitDelCountB + unmatchedAssemblyCircuitDelCount,
                CircuitLimitsDeleted = limitTemplateDelCount + templateLimDelCount + limDelCount,
                CircuitDevicesDeleted = templateDevDelCount + devDelCount + circuitDevicesUnmappedCircuitDelCount + circuitDevicesUnmappedEntityDelCount1,
                DeviceTypesDeleted = deviceTypesDelCount
            };
        }

        /// <summary>
        /// Deletes all PART staging rows in one statement. ValidateEntities calls it after the
        /// steps that read those rows.
        /// </summary>
        private static void ClearEntityValidationRows(WorkingDbModel dc)
        {
            dc.EntityValidationTables
                .Where(v => v.EntityType == "PART")
                .ExecuteDelete();
        }

        /// <summary>
        /// Adds a minimal segment row for each SEGMENT validation row whose key is new. Only the
        /// key is set; UpdatedExistingSegments runs next and refreshes the existing segments from
        /// the validation rows.
        /// </summary>
        private static void InsertedSegments(WorkingDbModel dc)
        {
            var existingSegments = dc.SegmentTables.Select(s => new { s.DrawingId, s.EntityHandle }).ToHashSet();

            // Staging rows are loaded and compared in memory against the existing keys. A new
            // SegmentTable row, holding only id and key, is queued for each key that is not yet
            // present.
            var newSegments = dc.EntityValidationTables
                .Where(v => v.EntityType == "SEGMENT")
                .ToList()
                .Where(v => !existingSegments.Contains(new { v.DrawingId, v.EntityHandle }))
                .Select(v => new SegmentTable
                {
                    SegmentId = Guid.NewGuid(),
                    DrawingId = v.DrawingId,
                    EntityHandle = v.EntityHandle
                })
                .ToList();

            if (newSegments.Any())
            {
                dc.SegmentTables.AddRange(newSegments);
                dc.SaveChanges();
            }
        }

        /// <summary>
        /// Runs UpdateExistingSegmentsSql and returns the rows affected as ExecuteSqlRaw reports
        /// them. ValidateEntities adds that count to SegmentRows.
        /// </summary>
        private static int UpdatedExistingSegments(WorkingDbModel dc)
        {
            var sw = Stopwatch.StartNew();
            return dc.Database.ExecuteSqlRaw(UpdateExistingSegmentsSql);
        }

        /// <summary>
        /// Runs after UpdatedExistingSegments, which still reads the SEGMENT staging rows.
        /// </summary>
        private static void ClearSegmentValidationRows(WorkingDbModel dc)
        {
            dc.EntityValidationTables
                .Where(v => v.EntityType == "SEGMENT")
                .ExecuteDelete();
        }

        /// <summary>
        /// Sends three UPDATE statements in one batch. Template-linked circuits take the template's
        /// values, limits linked to a limit template take its LimitNo and value, and circuits still
        /// without a name are named after a device type.
        /// </summary>
        private static void UpdateExistingCircuits(WorkingDbModel dc)
        {
            var sw = Stopwatch.StartNew();

            // The first UPDATE rewrites every template-linked circuit, not only new ones, so any
            // change to those columns on such circuits is replaced. The third runs after it, so a
            // circuit whose template has an empty name is named in the same call: CircuitName and
            // CircuitLabel both take the Name of the device type on the earliest-created
            // CircuitDevice. EXISTS restricts this to circuits with at least one device joined to
            // a device type, so the subqueries never come back empty.
            dc.Database.ExecuteSqlRaw(@"
            -- Directly update Circuit table from CircuitTemplate
            UPDATE c
            SET 
                c.CircuitName = ct.CircuitName,
                c.CircuitLabel = ct.CircuitLabel,
                c.CableId = ct.CableId,
                c.CircuitLimit = ct.CircuitLimit,
                c.ClassGuid = ct.ClassGuid,
                c.CurrentLimit = ct.CurrentLimit,
                c.Voltage = ct.Voltage,
                c.Watts = ct.Watts,
                c.GenerateCircuitReport = ct.GenerateCircuitReport,
                c.Panel = ct.Panel,
                c.Building = ct.Building,
                c.ReportOrder = ct.ReportOrder,
                c.IncludeInDeviceScheduleReport = ct.IncludeInDeviceScheduleReport,
                c.IncludeInDecibelLossReport = ct.IncludeInDecibelLossReport,
                c.TTapWirefill = ct.TTapWirefill,
                c.MaxCircuitLength = ct.MaxCircuitLength,
                c.MinVoltage = ct.MinVoltage,
                c.CurrentThreshhold = ct.CurrentThreshhold,
                c.WattThreshhold = ct.WattThreshhold,
                c.LockAddresses = ct.LockAddresses,
                c.ShowEOL = ct.ShowEOL,
                c.EOLValueString = ct.EOLValueString,
                c.DefaultLayer = ct.DefaultLayer,
                c.DefaultColorIndex = ct.DefaultColorIndex,
                c.UsePowerLimitedCurrent = ct.UsePowerLimitedCurrent,
                c.PowerLimitedCurrent = ct.PowerLimitedCurrent,
                c.PowerLimitedStandbyCurrent = ct.PowerLimitedStandbyCurrent,
                c.UsePowerLimitedStandbyCurrent = ct.UsePowerLimitedStandbyCurrent
            FROM jalnenex.Circuit c
            INNER JOIN jalnenex.CircuitTemplate ct ON c.CircuitTemplateId = ct.CircuitTemplateId
            WHERE c.CircuitTemplateId IS NOT NULL;
    
            -- Directly update CircuitLimit table from CircuitLimitTemplate
            UPDATE cl
            SET
                cl.LimitNo = ctl.LimitNo,
                cl.CircuitLimitValue = ctl.CircuitLimitValue
            FROM jalnenex.CircuitLimit cl
            INNER JOIN jalnenex.CircuitLimitTemplate ctl ON cl.LimitTemplateId = ctl.LimitTemplateId
            INNER JOIN jalnenex.Circuit c ON cl.CircuitId = c.CircuitId
            WHERE cl.LimitTemplateId IS NOT NULL
              AND c.CircuitTemplateId IS NOT NULL;

            -- Update CircuitLabel for existing circuits with empty names based on first device type name
            UPDATE c
            SET c.CircuitName = (
                SELECT TOP 1 dt.Name 
                FROM jalnenex.CircuitDevices cd
                JOIN jalnenex.DeviceTypes dt ON cd.DeviceTypeId = dt.DeviceTypeId
                WHERE cd.CircuitId = c.CircuitId
                ORDER BY cd.CreationDate ASC
            ),
            c.CircuitLabel = (
                SELECT TOP 1 dt.Name 
                FROM jalnenex.CircuitDevices cd
                JOIN jalnenex.DeviceTypes dt ON cd.DeviceTypeId = dt.DeviceTypeId
                WHERE cd.CircuitId = c.CircuitId
                ORDER BY cd.CreationDate ASC
            )
            FROM jalnenex.Circuit c
            WHERE (c.CircuitName IS NULL OR c.CircuitName = '')
              AND EXISTS (
                SELECT 1
                FROM jalnenex.CircuitDevices cd
                JOIN jalnenex.DeviceTypes dt ON cd.DeviceTypeId = dt.DeviceTypeId
                WHERE cd.CircuitId = c.CircuitId
            );
");
        }

        /// <summary>
        /// Deletes the staging rows whose EntityType equals RemainingValidationEntityType. It is
        /// the last step before the commit.
        /// </summary>
        private static void ClearRemainingValidationRows(WorkingDbModel dc)
        {
            dc.EntityValidationTables
                .Where(v => v.EntityType == RemainingValidationEntityType)
                .ExecuteDelete();
        }

        /// <summary>
        /// Builds an unsaved Circuit with a fresh id from the template's values, attached to the
        /// given drawing, handle and configuration. It copies the same template columns that the
        /// first UPDATE in UpdateExistingCircuits refreshes, so a column added to one list should
        /// also be added to the other to keep new and refreshed circuits alike.
        /// </summary>
        private static Circuit CreateCircuitFromTemplate(CircuitTemplate template, Guid? drawingId, string entityHandle, Guid? assemblyConfigurationId)
        {
            return new Circuit
            {
                CircuitId = Guid.NewGuid(),
                CircuitName = template.CircuitName,
                CircuitLabel = template.CircuitLabel,
                CableId = template.CableId,
                CircuitLimit = template.CircuitLimit,
                ClassGuid = template.ClassGuid,
                CurrentLimit = template.CurrentLimit,
                Voltage = template.Voltage,
                Watts = template.Watts,
                GenerateCircuitReport = template.GenerateCircuitReport,
                Panel = template.Panel,
                Building = template.Building,
                ReportOrder = template.ReportOrder,
                IncludeInDeviceScheduleReport = template.IncludeInDeviceScheduleReport,
                IncludeInDecibelLossReport = template.IncludeInDecibelLossReport,
                TTapWirefill = template.TTapWirefill,
                MaxCircuitLength = template.MaxCircuitLength,
                MinVoltage = template.MinVoltage,
                CurrentThreshhold = template.CurrentThreshhold,
                WattThreshhold = template.WattThreshhold,
                LockAddresses = template.LockAddresses,
                ShowEOL = template.ShowEOL,
                EOLValueString = template.EOLValueString,
                CircuitTemplateId = template.CircuitTemplateId,
                DrawingId = drawingId,
                EntityHandle = entityHandle,
                AssemblyConfigurationId = assemblyConfigurationId,
                DefaultLayer = template.DefaultLayer,
                DefaultColorIndex = template.DefaultColorIndex,
                UsePowerLimitedCurrent = template.UsePowerLimitedCurrent,
                PowerLimitedCurrent = template.PowerLimitedCurrent,
                PowerLimitedStandbyCurrent = template.PowerLimitedStandbyCurrent,
                UsePowerLimitedStandbyCurrent = template.UsePowerLimitedStandbyCurrent
            };
        }
    }
}
