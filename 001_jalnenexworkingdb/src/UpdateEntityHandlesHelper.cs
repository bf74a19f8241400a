using Microsoft.EntityFrameworkCore;

#nullable enable

namespace jalnenex.workingdb;

/// <summary>
/// Helper to update drawing and entity handles in working database
/// Runs set-based UPDATE statements inside a single transaction with foreign key checks disabled
/// Uses minimal memory footprint - doesn't load entire tables into memory
/// </summary>
public static class UpdateEntityHandlesHelper
{
    // All tables whose foreign key constraints are disabled during the update
    private static readonly string[] FkTables = new[]
    {
        "tblDeviceAssemblyLinks",
        "tblDevicesEntity",
        "tblLoopLinks",
        "tblTemplateGroupLinks",
        "tblRiserDevicesEntity",
        "tblPanelSequenceOfOperation",
        "tblCoordinationCipassConfigurations",
        "tblNetworkMembersEntity",
        "tblCoordationCautionNotesEntities",
        "tblDrawingsEntity"
    };

    /// <summary>
    /// Updates entity handles in all linked tables from tmp_entity_list
    /// Runs in its own transaction, which is committed on success and rolled back on failure
    /// Validation should be done BEFORE calling this method
    /// </summary>
    /// <param name="dc">WorkingDbModel context</param>
    /// <returns>ValidationResult with count of updated records or error details</returns>
    public static ValidationResult UpdateEntityHandles(WorkingDbModel dc)
    {
        // Everything below, including the ALTER TABLE statements, runs in this transaction. If
        // Commit is never reached, disposing it rolls all the updates back.
        using var transaction = dc.Database.BeginTransaction();

        var fkDisabled = false;

        try
        {
            var entityCount = dc.TmpEntityLists.Count();
            Serilog.Log.Information("[UpdateEntityHandles] tmp_entity_list has {Count} entries", entityCount);

            // With no mappings, commit and return 0 without touching any constraints.
            if (entityCount == 0)
            {
                transaction.Commit();
                return ValidationResult.Ok(0);
            }

            var updatedCount = 0;

            // Set before disabling, so the finally block still re-enables constraints if disabling
            // fails partway through the table list.
            fkDisabled = true;
            DisableAllForeignKeys(dc);

            var sql = "";
            var rowsAffected = 0;

            // 1. DrawingsEntity - Update RelatedEntityHandle where it matches old handle
            sql = @"
                UPDATE dbo.tblDrawingsEntity
                SET RelatedEntityHandle = t.EntityHandle
                FROM dbo.tblDrawingsEntity d
                INNER JOIN dbo.tmp_entity_list t ON d.RelatedEntityHandle = t.PreviousEntityHandle";
            rowsAffected = dc.Database.ExecuteSqlRaw(sql);
            // updatedCount sums rows per statement. A row changed by several statements is counted
            // each time; for example, an assembly whose Id and ParentId both match adds 2.
            updatedCount += rowsAffected;
            Serilog.Log.Information("[UpdateEntityHandles] Updated tblDrawingsEntity.RelatedEntityHandle: {Count} rows", rowsAffected);

            // 2. DrawingsEntity.Id - Update Id where it matches old handle
            sql = @"
                UPDATE dbo.tblDrawingsEntity
                SET Id = t.EntityHandle
                FROM dbo.tblDrawingsEntity d
                INNER JOIN dbo.tmp_entity_list t ON d.Id = t.PreviousEntityHandle";
            rowsAffected = dc.Database.ExecuteSqlRaw(sql);
            updatedCount += rowsAffected;
            Serilog.Log.Information("[UpdateEntityHandles] Updated tblDrawingsEntity.Id: {Count} rows", rowsAffected);

            // 3. DeviceAssemblyLinks - Update BOTH EntityHandle AND SpecificLinkName
            sql = @"
                UPDATE dbo.tblDeviceAssemblyLinks
                SET EntityHandle = t.EntityHandle, SpecificLinkName = t.EntityHandle
                FROM dbo.tblDeviceAssemblyLinks d
                INNER JOIN dbo.tmp_entity_list t ON d.EntityHandle = t.PreviousEntityHandle";
            rowsAffected = dc.Database.ExecuteSqlRaw(sql);
            updatedCount += rowsAffected;
            Serilog.Log.Information("[UpdateEntityHandles] Updated tblDeviceAssemblyLinks (EntityHandle & SpecificLinkName): {Count} rows", rowsAffected);

            // 4. DevicesEntity - Update BOTH AssemblyId AND DeviceId
            sql = @"
                UPDATE dbo.tblDevicesEntity
                SET AssemblyId = COALESCE(t.EntityHandle, d.AssemblyId), DeviceId = COALESCE(t2.EntityHandle, d.DeviceId)
                FROM dbo.tblDevicesEntity d
                LEFT JOIN dbo.tmp_entity_list t ON d.AssemblyId = t.PreviousEntityHandle
                LEFT JOIN dbo.tmp_entity_list t2 ON d.DeviceId = t2.PreviousEntityHandle
                WHERE t.PreviousEntityHandle IS NOT NULL OR t2.PreviousEntityHandle IS NOT NULL";
            // AssemblyId and DeviceId are each matched and remapped on their own old handle.
            rowsAffected = dc.Database.ExecuteSqlRaw(sql);
            updatedCount += rowsAffected;
            Serilog.Log.Information("[UpdateEntityHandles] Updated tblDevicesEntity (AssemblyId & DeviceId): {Count} rows", rowsAffected);

            // 5. LoopLinks - Update BOTH LeadDeviceId AND SpecificLinkName
            sql = @"
                UPDATE dbo.tblLoopLinks
                SET LeadDeviceId = t.EntityHandle, SpecificLinkName = t.EntityHandle
                FROM dbo.tblLoopLinks d
                INNER JOIN dbo.tmp_entity_list t ON d.LeadDeviceId = t.PreviousEntityHandle";
            rowsAffected = dc.Database.ExecuteSqlRaw(sql);
            updatedCount += rowsAffected;
            Serilog.Log.Information("[UpdateEntityHandles] Updated tblLoopLinks (LeadDeviceId & SpecificLinkName): {Count} rows", rowsAffected);

            // 6. RiserDevicesEntity - Update BOTH RiserId AND DeviceId
            sql = @"
                UPDATE dbo.tblRiserDevicesEntity
                SET RiserId = COALESCE(t.EntityHandle, d.RiserId), DeviceId = COALESCE(t2.EntityHandle, d.DeviceId)
                FROM dbo.tblRiserDevicesEntity d
                LEFT JOIN dbo.tmp_entity_list t ON d.RiserId = t.PreviousEntityHandle
                LEFT JOIN dbo.tmp_entity_list t2 ON d.DeviceId = t2.PreviousEntityHandle
                WHERE t.PreviousEntityHandle IS NOT NULL OR t2.PreviousEntityHandle IS NOT NULL";
            // As in step 4, each column is matched and remapped on its own old handle.
            rowsAffected = dc.Database.ExecuteSqlRaw(sql);
            updatedCount += rowsAffected;
            Serilog.Log.Information("[UpdateEntityHandles] Updated tblRiserDevicesEntity (RiserId & DeviceId): {Count} rows", rowsAffected);

            // 7. PanelSequenceOfOperation - Update BOTH DeviceId AND SpecificLinkName
            sql = @"
                UPDATE dbo.tblPanelSequenceOfOperation
                SET DeviceId = t.EntityHandle, SpecificLinkName = t.EntityHandle
                FROM dbo.tblPanelSequenceOfOperation d
                INNER JOIN dbo.tmp_entity_list t ON d.DeviceId = t.PreviousEntityHandle";
            rowsAffected = dc.Database.ExecuteSqlRaw(sql);
            updatedCount += rowsAffected;
            Serilog.Log.Information("[UpdateEntityHandles] Updated tblPanelSequenceOfOperation (DeviceId & SpecificLinkName): {Count} rows", rowsAffected);

            // 8. NetworkMembersEntity - Update BOTH NetworkId AND DeviceId
            sql = @"
                UPDATE dbo.tblNetworkMembersEntity
                SET NetworkId = COALESCE(t.EntityHandle, d.NetworkId), DeviceId = COALESCE(t2.EntityHandle, d.DeviceId)
                FROM dbo.tblNetworkMembersEntity d
                LEFT JOIN dbo.tmp_entity_list t ON d.NetworkId = t.PreviousEntityHandle
                LEFT JOIN dbo.tmp_entity_list t2 ON d.DeviceId = t2.PreviousEntityHandle
                WHERE t.PreviousEntityHandle IS NOT NULL OR t2.PreviousEntityHandle IS NOT NULL";
            rowsAffected = dc.Database.ExecuteSqlRaw(sql);
            updatedCount += rowsAffected;
            Serilog.Log.Information("[UpdateEntityHandles] Updated tblNetworkMembersEntity (NetworkId & DeviceId): {Count} rows", rowsAffected);

            // 9. TemplateGroupLinks - Update BOTH TemplateGroupId AND EntityHandle
            sql = @"
                UPDATE dbo.tblTemplateGroupLinks
                SET TemplateGroupId = t.EntityHandle, EntityHandle = t.EntityHandle
                FROM dbo.tblTemplateGroupLinks d
                INNER JOIN dbo.tmp_entity_list t ON d.TemplateGroupId = t.PreviousEntityHandle";
            rowsAffected = dc.Database.ExecuteSqlRaw(sql);
            updatedCount += rowsAffected;
            Serilog.Log.Information("[UpdateEntityHandles] Updated tblTemplateGroupLinks (TemplateGroupId & EntityHandle): {Count} rows", rowsAffected);

            // 10. CoordinationCipassConfigurations - Update DeviceId
            sql = @"
                UPDATE dbo.tblCoordinationCipassConfigurations
                SET DeviceId = t.EntityHandle
                FROM dbo.tblCoordinationCipassConfigurations d
                INNER JOIN dbo.tmp_entity_list t ON d.DeviceId = t.PreviousEntityHandle";
            rowsAffected = dc.Database.ExecuteSqlRaw(sql);
            updatedCount += rowsAffected;
            Serilog.Log.Information("[UpdateEntityHandles] Updated tblCoordinationCipassConfigurations: {Count} rows", rowsAffected);

            // 11. CoordationCautionNotesEntities - Update EntityHandle
            sql = @"
                UPDATE dbo.tblCoordationCautionNotesEntities
                SET EntityHandle = t.EntityHandle
                FROM dbo.tblCoordationCautionNotesEntities d
                INNER JOIN dbo.tmp_entity_list t ON d.EntityHandle = t.PreviousEntityHandle";
            rowsAffected = dc.Database.ExecuteSqlRaw(sql);
            updatedCount += rowsAffected;
            Serilog.Log.Information("[UpdateEntityHandles] Updated tblCoordationCautionNotesEntities: {Count} rows", rowsAffected);

            // 12. AssembliesEntity - Update Id
            sql = @"
                UPDATE dbo.tblAssembliesEntity
                SET Id = t.EntityHandle
                FROM dbo.tblAssembliesEntity d
                INNER JOIN dbo.tmp_entity_list t ON d.Id = t.PreviousEntityHandle";
            // tblAssembliesEntity is not in FkTables, so its constraints stay active during steps
            // 12 to 14, and every new value must already satisfy them.
            rowsAffected = dc.Database.ExecuteSqlRaw(sql);
            updatedCount += rowsAffected;
            Serilog.Log.Information("[UpdateEntityHandles] Updated tblAssembliesEntity.Id: {Count} rows", rowsAffected);

            // 13. AssembliesEntity - Update ParentId
            sql = @"
                UPDATE dbo.tblAssembliesEntity
                SET ParentId = t.EntityHandle
                FROM dbo.tblAssembliesEntity d
                INNER JOIN dbo.tmp_entity_list t ON d.ParentId = t.PreviousEntityHandle";
            // ParentId is matched on old handles, so running this after the Id step still finds
            // the rows.
            rowsAffected = dc.Database.ExecuteSqlRaw(sql);
            updatedCount += rowsAffected;
            Serilog.Log.Information("[UpdateEntityHandles] Updated tblAssembliesEntity.ParentId: {Count} rows", rowsAffected);

            // 14. AssembliesEntity - Update AutocadHandle
            sql = @"
                UPDATE dbo.tblAssembliesEntity
                SET AutocadHandle = t.EntityHandle
                FROM dbo.tblAssembliesEntity d
                INNER JOIN dbo.tmp_entity_list t ON d.AutocadHandle = t.PreviousEntityHandle";
            rowsAffected = dc.Database.ExecuteSqlRaw(sql);
            updatedCount += rowsAffected;
            Serilog.Log.Information("[UpdateEntityHandles] Updated tblAssembliesEntity.AutocadHandle: {Count} rows", rowsAffected);

            // WITH CHECK re-validates existing rows. Any violation throws, goes to the catch
            // block, and the transaction rolls back.
            dc.Database.ExecuteSqlRaw("ALTER TABLE dbo.[tblAssembliesEntity] WITH CHECK CHECK CONSTRAINT ALL");

            // Re-enable FKs
            EnableAllForeignKeys(dc);
            // Cleared so the finally block does not re-enable the constraints a second time.
            fkDisabled = false;

            transaction.Commit();

            Serilog.Log.Information("[UpdateEntityHandles] Total records updated successfully: {Count}", updatedCount);
            return ValidationResult.Ok(updatedCount);
        }
        catch (Exception ex)
        {
            // There is no explicit Rollback; the uncommitted transaction is rolled back when it is
            // disposed after the finally block.
            Serilog.Log.Error(ex, "[UpdateEntityHandles] Error updating entity handles");
            return ValidationResult.Fail(ex);
        }
        finally
        {
            // Ensure FKs are re-enabled even if an exception occurred
            // CRITICAL: Must re-enable FKs before transaction ends
            if (fkDisabled)
            {
                // This runs after a failure, inside the still-open transaction. A failure here is
                // only logged, and the rollback on dispose also undoes the NOCHECK changes.
                try
                {
                    EnableAllForeignKeys(dc);
                }
                catch (Exception fkEx)
                {
                    Serilog.Log.Error(fkEx, "[UpdateEntityHandles] Error re-enabling foreign key constraints");
                }
            }
        }
    }

    /// <summary>
    /// Disables all foreign key constraints in the working database
    /// </summary>
    private static void DisableAllForeignKeys(WorkingDbModel context)
    {
        // Table names come only from the constant FkTables array and are bracketed before being
        // put into SQL.
        foreach (var table in FkTables)
        {
            // NOCHECK CONSTRAINT disables FKs in current direction (table -> referenced table)
            var disableSql = $"ALTER TABLE dbo.[{table}] NOCHECK CONSTRAINT ALL";
            context.Database.ExecuteSqlRaw(disableSql);
        }

        Serilog.Log.Debug("[UpdateEntityHandles] Disabled {Count} foreign key constraint sets", FkTables.Length);
    }

    /// <summary>
    /// Enables all foreign key constraints in the working database
    /// </summary>
    private static void EnableAllForeignKeys(WorkingDbModel context)
    {
        // WITH CHECK scans existing rows in each table. A stale link left behind by the updates
        // makes this throw, which fails the whole operation.
        foreach (var table in FkTables)
        {
            // CHECK CONSTRAINT ALL re-enables FKs with validation
            var enableSql = $"ALTER TABLE dbo.[{table}] WITH CHECK CHECK CONSTRAINT ALL";
            context.Database.ExecuteSqlRaw(enableSql);
        }

        Serilog.Log.Debug("[UpdateEntityHandles] Re-enabled {Count} foreign key constraint sets", FkTables.Length);
    }
}
