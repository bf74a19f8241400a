/*
 * Runs two raw SQL commands over the context's own connection and turns each result row into a
 * GetCompatibleDeviceResult, then sets up the EF Core model for the context. Both query methods
 * share one pattern: borrow the connection, open it only if it is closed, bind two nullable Guid
 * parameters, read each row by column name, and close the connection only if they opened it.
 * OnModelCreating sends one ModelBuilder through a fixed sequence of configuration helpers. The
 * AssemblyConfiguration and AssemblyPartsTable helpers each set up their entity's columns and key
 * first and then its relationships.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.EntityFrameworkCore;

namespace jalnenex.workingdb
{
    public partial class WorkingDbModel : DbContext
    {
        /// <summary>
        /// Returns one result per row of the command named by StringCache.jh(-1296346868), or an
        /// empty list when there are no rows. A null argument is sent as DBNull rather than left
        /// out, so the SQL always receives both parameters.
        /// </summary>
        public List<GetCompatibleDeviceResult> GetConnectedDevice(Guid? CircuitId, Guid? DrawingId)
        {
            var results = new List<GetCompatibleDeviceResult>();
            // The connection belongs to the DbContext, so this method must not dispose it; it only
            // records whether it opened the connection itself.
            var connection = Database.GetDbConnection();
            var openedHere = false;
            // If the caller already opened the connection, it stays open afterwards, because
            // openedHere remains false and the finally block skips Close.
            if (connection.State != ConnectionState.Open)
            {
                connection.Open();
                openedHere = true;
            }

            try
            {
                using (var command = connection.CreateCommand())
                {
                    // The context timeout is copied only when one is set; otherwise the command
                    // keeps the provider's default timeout.
                    if (Database.GetCommandTimeout().HasValue)
                    {
                        command.CommandTimeout = Database.GetCommandTimeout().Value;
                    }
                    command.CommandType = CommandType.Text;
                    // The SQL text and every parameter and column name are fetched from
                    // StringCache.jh by integer key. The same key, -1296346903, names both the
                    // second parameter and the column read back later.
                    command.CommandText = StringCache.jh(-1296346868);

                    var circuitParameter = command.CreateParameter();
                    circuitParameter.ParameterName = StringCache.jh(-1296346956);
                    circuitParameter.Direction = ParameterDirection.Input;
                    circuitParameter.DbType = DbType.Guid;
                    if (CircuitId.HasValue)
                    {
                        circuitParameter.Value = CircuitId.Value;
                    }
                    else
                    {
                        // Size is set to -1 only on the null branch; a parameter with a value
                        // keeps whatever size the provider gives it.
                        circuitParameter.Size = -1;
                        circuitParameter.Value = DBNull.Value;
                    }
                    command.Parameters.Add(circuitParameter);

                    var drawingParameter = command.CreateParameter();
                    drawingParameter.ParameterName = StringCache.jh(-1296346903);
                    drawingParameter.Direction = ParameterDirection.Input;
                    drawingParameter.DbType = DbType.Guid;
                    if (DrawingId.HasValue)
                    {
                        drawingParameter.Value = DrawingId.Value;
                    }
                    else
                    {
                        drawingParameter.Size = -1;
                        drawingParameter.Value = DBNull.Value;
                    }
                    command.Parameters.Add(drawingParameter);

                    using (var reader = command.ExecuteReader())
                    {
                        // Column names are captured once per result set, so each row can check
                        // whether a column exists without calling GetOrdinal, which throws when
                        // the name is absent.
                        var columnNames = Enumerable.Range(0, reader.FieldCount).Select(i => reader.GetName(i)).ToArray();
                        while (reader.Read())
                        {
                            var row = new GetCompatibleDeviceResult();

                            var drawingIdColumn = StringCache.jh(-1296346903);
                            // Contains on the string array compares names exactly, so a column
                            // whose name differs only in letter case is treated as missing. A
                            // missing or NULL column leaves DrawingId at its default instead of
                            // throwing.
                            if (columnNames.Contains(drawingIdColumn) && !reader.IsDBNull(reader.GetOrdinal(drawingIdColumn)))
                            {
                                // Convert.ChangeType returns a value that is already a Guid
                                // unchanged; any other type throws InvalidCastException here
                                // because Guid does not implement IConvertible.
                                row.DrawingId = (Guid)Convert.ChangeType(reader.GetValue(reader.GetOrdinal(drawingIdColumn)), typeof(Guid));
                            }

                            // The same existence and NULL test guards EntityHandle, so a result
                            // set containing only one of the two columns still produces rows, each
                            // with the other property unset.
                            var entityHandleColumn = StringCache.jh(-1296346855);
                            if (columnNames.Contains(entityHandleColumn) && !reader.IsDBNull(reader.GetOrdinal(entityHandleColumn)))
                            {
                                row.EntityHandle = (string)Convert.ChangeType(reader.GetValue(reader.GetOrdinal(entityHandleColumn)), typeof(string));
                            }

                            results.Add(row);
                        }
                    }
                }
            }
            finally
            {
                // Closing in finally means a connection this method opened is released even when
                // ExecuteReader or a conversion throws partway through the rows.
                if (openedHere)
                {
                    connection.Close();
                }
            }

            return results;
        }

        /// <summary>
        /// Works like GetConnectedDevice step for step and returns the same result type; the only
        /// difference is that the command text comes from key -1296346972. Both parameter keys and
        /// both column keys are the same as in GetConnectedDevice.
        /// </summary>
        public List<GetCompatibleDeviceResult> GetCompatibleDevice(Guid? CircuitId, Guid? DrawingId)
        {
            var devices = new List<GetCompatibleDeviceResult>();
            var dbConnection = Database.GetDbConnection();
            var mustClose = false;
            if (dbConnection.State != ConnectionState.Open)
            {
                dbConnection.Open();
                mustClose = true;
            }

            try
            {
                using (var cmd = dbConnection.CreateCommand())
                {
                    // The timeout is read once into a local here, while GetConnectedDevice calls
                    // GetCommandTimeout twice; the result is the same.
                    var commandTimeout = Database.GetCommandTimeout();
                    if (commandTimeout.HasValue)
                    {
                        cmd.CommandTimeout = commandTimeout.Value;
                    }
                    cmd.CommandType = CommandType.Text;
                    cmd.CommandText = StringCache.jh(-1296346972);

                    var circuitIdParam = cmd.CreateParameter();
                    circuitIdParam.ParameterName = StringCache.jh(-1296346956);
                    circuitIdParam.Direction = ParameterDirection.Input;
                    circuitIdParam.DbType = DbType.Guid;
                    // The branch order is reversed compared with GetConnectedDevice, but each null
                    // argument still becomes DBNull with Size -1, and each non-null one is passed
                    // as its Guid.
                    if (!CircuitId.HasValue)
                    {
                        circuitIdParam.Size = -1;
                        circuitIdParam.Value = DBNull.Value;
                    }
                    else
                    {
                        circuitIdParam.Value = CircuitId.Value;
                    }
                    cmd.Parameters.Add(circuitIdParam);

                    var drawingIdParam = cmd.CreateParameter();
                    drawingIdParam.ParameterName = StringCache.jh(-1296346903);
                    drawingIdParam.Direction = ParameterDirection.Input;
                    drawingIdParam.DbType = DbType.Guid;
                    if (!DrawingId.HasValue)
                    {
                        drawingIdParam.Size = -1;
                        drawingIdParam.Value = DBNull.Value;
                    }
                    else
                    {
                        drawingIdParam.Value = DrawingId.Value;
                    }
                    cmd.Parameters.Add(drawingIdParam);

                    using (var dataReader = cmd.ExecuteReader())
                    {
                        var fields = Enumerable.Range(0, dataReader.FieldCount).Select(index => dataReader.GetName(index)).ToArray();
                        while (dataReader.Read())
                        {
                            var device = new GetCompatibleDeviceResult();

                            var drawingField = StringCache.jh(-1296346903);
                            if (fields.Contains(drawingField) && !dataReader.IsDBNull(dataReader.GetOrdinal(drawingField)))
                            {
                                // The ordinal is looked up a second time after the guard.
                                // GetOrdinal is safe to call here because Contains has already
                                // confirmed the column is present.
                                var drawingOrdinal = dataReader.GetOrdinal(drawingField);
                                device.DrawingId = (Guid)Convert.ChangeType(dataReader.GetValue(drawingOrdinal), typeof(Guid));
                            }

                            var handleField = StringCache.jh(-1296346855);
                            if (fields.Contains(handleField) && !dataReader.IsDBNull(dataReader.GetOrdinal(handleField)))
                            {
                                var handleOrdinal = dataReader.GetOrdinal(handleField);
                                device.EntityHandle = (string)Convert.ChangeType(dataReader.GetValue(handleOrdinal), typeof(string));
                            }

                            devices.Add(device);
                        }
                    }
                }
            }
            finally
            {
                // Same ownership rule as in GetConnectedDevice: close only when this call was the
                // one that opened the connection.
                if (mustClose)
                {
                    dbConnection.Close();
                }
            }

            return devices;
        }

        /// <summary>
        /// EF Core calls this once, when it builds the model. Each helper adds mappings to the same
        /// ModelBuilder, and a later call can change what an earlier call set for the same entity.
        /// </summary>
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // The base configuration is applied first, so every helper below adds to it or
            // overrides it.
            base.OnModelCreating(modelBuilder);
            // The entity setup for AssemblyConfiguration comes before its relations helper, which
            // calls ToTable again and relies on the properties configured here for its foreign
            // keys.
            ConfigureAssemblyConfigurationEntity(modelBuilder);
            ConfigureAssemblyConfigurationRelations(modelBuilder);
            ConfigureAssemblyPartsTableEntity(modelBuilder);
            ConfigureAssemblyPartsTableRelations(modelBuilder);
            ConfigureCable(modelBuilder);
            ConfigureCategory(modelBuilder);
            ConfigureCircuitClass(modelBuilder);
            ConfigureCircuitDeviceColumns(modelBuilder);
            ConfigureCircuitDeviceRelationships(modelBuilder);
            ConfigureCircuitLimit(modelBuilder);
            ConfigureCircuitLimitTable(modelBuilder);
            ConfigureCircuitLimitTemplate(modelBuilder);
            ConfigureCircuitEntity(modelBuilder);
            BuildCircuitModel(modelBuilder);
            BuildCircuitTemplateDeviceModel(modelBuilder);
            BuildCircuitTemplateGroupModel(modelBuilder);
            ConfigureCircuitTemplate(modelBuilder);
            ConfigureConduitTable(modelBuilder);
            ConfigureConduitComputedColumn(modelBuilder);
            ConfigureCustomPropertiesTable(modelBuilder);
            ConfigureDefaultBlockDefinition(modelBuilder);
            ConfigureDeviceDetail(modelBuilder);
            ConfigureDeviceTable(modelBuilder);
            ConfigureDeviceTableComment(modelBuilder);
            ConfigureDeviceType(modelBuilder);
            ConfigureDeviceTypeTableMapping(modelBuilder);
            ConfigureDeviceTypeTemplateDevice(modelBuilder);
            ConfigureDeviceTypeTemplateGroup(modelBuilder);
            ConfigureDeviceTypeTemplateEntity(modelBuilder);
            ConfigureDrawing(modelBuilder);
            ConfigureDynAssignedConduitId(modelBuilder);
            BuildEntitiesTableModel(modelBuilder);
            ConfigureEntitiesTable(modelBuilder);
            ConfigureEntityPropertiesTable(modelBuilder);
            ConfigureEntityPropertiesMapping(modelBuilder);
            ConfigureEntityValidationTable(modelBuilder);
            ConfigureLabelTable(modelBuilder);
            ConfigureLimitType(modelBuilder);
            ConfigureLockedAddress(modelBuilder);
            ConfigureMainCircuitType(modelBuilder);
            ConfigureManufacturer(modelBuilder);
            ConfigureNodeMap(modelBuilder);
            BuildOptionEntity(modelBuilder);
            BuildPreviousSegmentsTableEntity(modelBuilder);
            ConfigurePreviousSegmentsTableMapping(modelBuilder);
            BuildProductLineEntity(modelBuilder);
            ConfigureProjectEntity(modelBuilder);
            ConfigureProjectCode(modelBuilder);
            ConfigureProjectRevision(modelBuilder);
            ConfigureSegmentTable(modelBuilder);
            ConfigureSegmentTableWithCallback(modelBuilder);
            ConfigureSegmentType(modelBuilder);
            ConfigureSegmentTypeTable(modelBuilder);
            ConfigureSystemsTable(modelBuilder);
            ConfigureTemplateDevice(modelBuilder);
            ConfigureTemplateFile(modelBuilder);
            ConfigureTemplate(modelBuilder);
            ConfigureVersionTable(modelBuilder);
            ConfigureVoltageType(modelBuilder);
            ConfigureCircuitDataView(modelBuilder);
            ConfigureVwCircuitDeviceData(modelBuilder);
            ConfigureVwCircuitDeviceDataT2(modelBuilder);
            ConfigureVwCircuitDeviceDataT3(modelBuilder);
            ConfigureVwCircuitDeviceDataT4(modelBuilder);
            ConfigureVwCircuitDeviceDataT5(modelBuilder);
            ConfigureTmpDeviceTemplateItem(modelBuilder);
            BuildDeviceTemplateOptionModel(modelBuilder);
            BuildEntityListModel(modelBuilder);
            ConfigurePnlCircuitFunction(modelBuilder);
            ConfigurePnlDeviceFunction(modelBuilder);
            ConfigurePnlFunctionValuesEnum(modelBuilder);
            ConfigurePnlLoopTypeEnum(modelBuilder);
            ConfigurePnlPointTypeEnum(modelBuilder);
            ConfigureSegmentCircuits(modelBuilder);
            ConfigureSegmentCircuitsTable(modelBuilder);
            ConfigureVwCircuitDeviceHierarchies(modelBuilder);
            // ConfigureRelationships runs last, so any relationship it sets up sees every entity
            // that the earlier helpers have registered.
            ConfigureRelationships(modelBuilder);
        }

        /// <summary>
        /// Maps AssemblyConfiguration to a table and schema, gives each of its six properties a
        /// column name and type, and declares its primary key. All four Guid-style ids share the
        /// column type at key -1296346428 and are required.
        /// </summary>
        private void ConfigureAssemblyConfigurationEntity(ModelBuilder modelBuilder)
        {
            // This overload takes a table name, a schema and a table-builder callback,
            // ConfigureAssemblyConfigurationTable, which EF runs against this table mapping.
            modelBuilder.Entity<AssemblyConfiguration>().ToTable(StringCache.jh(-1296346496), StringCache.jh(-1296346436), ConfigureAssemblyConfigurationTable);

            // ValueGeneratedNever means EF expects the application to supply this id on insert and
            // will not wait for the database to generate one.
            modelBuilder.Entity<AssemblyConfiguration>()
                .Property(e => e.AssemblyConfigurationId)
                .HasColumnName(StringCache.jh(-1296346458))
                .HasColumnType(StringCache.jh(-1296346428))
                .IsRequired()
                .ValueGeneratedNever();

            modelBuilder.Entity<AssemblyConfiguration>()
                .Property(e => e.AssemblyDeviceId)
                .HasColumnName(StringCache.jh(-1296345146))
                .HasColumnType(StringCache.jh(-1296346428))
                .IsRequired()
                .ValueGeneratedNever();

            modelBuilder.Entity<AssemblyConfiguration>()
                .Property(e => e.SubPartDeviceId)
                .HasColumnName(StringCache.jh(-1296346373))
                .HasColumnType(StringCache.jh(-1296346428))
                .IsRequired()
                .ValueGeneratedNever();

            modelBuilder.Entity<AssemblyConfiguration>()
                .Property(e => e.DrawingId)
                .HasColumnName(StringCache.jh(-1296346903))
                .HasColumnType(StringCache.jh(-1296346428))
                .IsRequired()
                .ValueGeneratedNever();

            // EntityHandle is required and capped at 16 characters. Together with DrawingId it
            // forms the composite foreign key to EntitiesTable set up in
            // ConfigureAssemblyConfigurationRelations.
            modelBuilder.Entity<AssemblyConfiguration>()
                .Property(e => e.EntityHandle)
                .HasColumnName(StringCache.jh(-1296346855))
                .HasColumnType(StringCache.jh(-1296346351))
                .IsRequired()
                .ValueGeneratedNever()
                .HasMaxLength(16);

            // NodeName is capped at 255 characters but, unlike the id columns, is not marked as
            // required.
            modelBuilder.Entity<AssemblyConfiguration>()
                .Property(e => e.NodeName)
                .HasColumnName(StringCache.jh(-1296362779))
                .HasColumnType(StringCache.jh(-1296346364))
                .ValueGeneratedNever()
                .HasMaxLength(255);

            // The key is given by the same string passed to HasColumnName for
            // AssemblyConfigurationId, so here that string is resolved as a property name on the
            // entity, not as a column name.
            modelBuilder.Entity<AssemblyConfiguration>().HasKey(StringCache.jh(-1296346458));
        }

        private void ConfigureAssemblyConfigurationRelations(ModelBuilder modelBuilder)
        {
            // The second ToTable call passes only a builder action,
            // ConfigureAssemblyConfigurationTableOptions. It adds to the mapping that
            // ConfigureAssemblyConfigurationEntity set up and keeps the table name and schema
            // chosen there.
            modelBuilder.Entity<AssemblyConfiguration>().ToTable(ConfigureAssemblyConfigurationTableOptions);

            // Many AssemblyConfiguration rows can point at one DeviceTable through
            // SubPartDeviceId. With NoAction, deleting that device does not cascade to these rows.
            modelBuilder.Entity<AssemblyConfiguration>()
                .HasOne(e => e.DeviceTable_SubPartDeviceId)
                .WithMany(d => d.AssemblyConfigurations_SubPartDeviceId)
                .HasForeignKey(StringCache.jh(-1296346373))
                .OnDelete(DeleteBehavior.NoAction);

            // The two-part foreign key is matched to EntitiesTable's principal key in order,
            // DrawingId first and then EntityHandle, so that key must also have exactly two parts
            // in that order.
            modelBuilder.Entity<AssemblyConfiguration>()
                .HasOne(e => e.EntitiesTable)
                .WithMany(d => d.AssemblyConfigurations)
                .HasForeignKey(StringCache.jh(-1296346903), StringCache.jh(-1296346855))
                .OnDelete(DeleteBehavior.NoAction);
        }

        /// <summary>
        /// Maps AssemblyPartsTable the same way as AssemblyConfiguration, but without DrawingId or
        /// EntityHandle and without a table-builder callback. It uses the same schema key,
        /// -1296346436.
        /// </summary>
        private void ConfigureAssemblyPartsTableEntity(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<AssemblyPartsTable>().ToTable(StringCache.jh(-1296346335), StringCache.jh(-1296346436));

            modelBuilder.Entity<AssemblyPartsTable>()
                .Property(e => e.AssemblyPartsTableId)
                .HasColumnName(StringCache.jh(-1296346278))
                .HasColumnType(StringCache.jh(-1296346428))
                .IsRequired()
                .ValueGeneratedNever();

            modelBuilder.Entity<AssemblyPartsTable>()
                .Property(e => e.AssemblyDeviceId)
                .HasColumnName(StringCache.jh(-1296345146))
                .HasColumnType(StringCache.jh(-1296346428))
                .IsRequired()
                .ValueGeneratedNever();

            modelBuilder.Entity<AssemblyPartsTable>()
                .Property(e => e.SubPartDeviceId)
                .HasColumnName(StringCache.jh(-1296346373))
                .HasColumnType(StringCache.jh(-1296346428))
                .IsRequired()
                .ValueGeneratedNever();

            modelBuilder.Entity<AssemblyPartsTable>()
                .Property(e => e.NodeName)
                .HasColumnName(StringCache.jh(-1296362779))
                .HasColumnType(StringCache.jh(-1296346364))
                .ValueGeneratedNever()
                .HasMaxLength(255);

            // As in AssemblyConfiguration, HasKey reuses the column-name string for the id, so
            // that string must resolve to a property on AssemblyPartsTable.
            modelBuilder.Entity<AssemblyPartsTable>().HasKey(StringCache.jh(-1296346278));
        }

        /// <summary>
        /// Gives AssemblyPartsTable only its SubPartDeviceId link to DeviceTable. Unlike
        /// AssemblyConfiguration, it has no relationship to EntitiesTable.
        /// </summary>
        private void ConfigureAssemblyPartsTableRelations(ModelBuilder modelBuilder)
        {
            // Deleting a DeviceTable row does not cascade to AssemblyPartsTable rows that
            // reference it as a sub-part, because this link also uses NoAction.
            modelBuilder.Entity<AssemblyPartsTable>()
                .HasOne(e => e.DeviceTable_SubPartDeviceId)
                .WithMany(d => d.AssemblyPartsTables_SubPartDeviceId)
                .HasForeignKey(StringCache.jh(-1296346373))
                .OnDelete(DeleteBehavior.NoAction);
        }
    }
}
