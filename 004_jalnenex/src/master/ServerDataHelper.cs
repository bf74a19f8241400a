/*
 * Copies table rows from one SQL Server database into another, and prepares and checks local and
 * remote database connections. Each copy opens a source and a target connection and reads the
 * column lists of both. Then, for each table, it creates an empty `<table>_Temp` in the target,
 * bulk-loads the source rows into it, MERGEs them into the real table on a GUID key column and
 * drops the temp table, all inside one target transaction that is rolled back and rethrown on any
 * failure in the loop. BulkMergeAndCopyServer does this for whole tables, while
 * BulkMergeAndCopyServerTemplates narrows the rows through SourceQuery strings built from template
 * and device GUIDs and hands each one to BulkCopyCommonTables. The local path creates and starts a
 * LocalDB instance and seeds and attaches the database file, using connection settings loaded once
 * from a JSON settings file and cached in a static field shared by every caller.
 */
using jalnenex.master.Controls;
using jalnenex.master.Enums;
using jalnenex.serverdb;
using jalnenex.serverdb.Data;
using jalnenex.serverdb.Models;
using ClosedXML.Excel;
using MartinCostello.SqlLocalDb;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using System.Collections.Specialized;
using System.Data;
using System.Windows;
using Telerik.Windows.Controls;
using Telerik.Windows.Zip;

namespace jalnenex.master
{
    public partial class ServerDataHelper
    {
        /// <summary>
        /// Backing cache for ConnectionWindowSettingsInstance; it stays null until the first get
        /// and is then shared by every static method here that reads local settings.
        /// </summary>
        private static ConnectionWindowSettings _connectionWindowSettings;
        /// <summary>
        /// Empty constructor; the copy and connection helpers below are static and use no instance
        /// state.
        /// </summary>
        public ServerDataHelper()
        {
        }

        /// <summary>
        /// Table names the template copy passes to GetColumnSchema. Every TableName used by a
        /// strategy there appears in this set, which matters because a table left out would get no
        /// columns from the schema lists, and BulkCopyCommonTables would then build a MERGE with an
        /// empty column list. The comparer ignores case only for lookups in this set; the SQL IN
        /// filter built from it matches by the database's collation.
        /// </summary>
        private static readonly HashSet<string> CopiedTables = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "system",
            "system_block",
            "system_point",
            "point",
            "location",
            "listing",
            "template_system_block_point",
            "AutosaveMetadata",
            "AutosaveProjectMetadata",
            "AutosaveSettings",
            "AutosaveUserMetadata",
            "device_default_column",
            "block_definition",
            "device_block_point",
            "device",
            "device_block_point_column",
            "device_default",
            "device_block_definition",
            "device_block_point_variable",
            "block_snapshot",
            "layout_snapshot",
            "block_definition_snapshot",
            "The_summary",
            "template",
            "template_system",
            "template_system_block"
        };
        /// <summary>
        /// Lazily loaded connection settings shared by all callers in the process; the settings
        /// file is read on first use and the result reused until the setter replaces the cached
        /// value.
        /// </summary>
        public static ConnectionWindowSettings ConnectionWindowSettingsInstance
        {
            get
            {
                // The ??= deserializes only while the field is null; when the settings file yields
                // null, a default ConnectionWindowSettings is cached instead, so the getter does
                // not return null.
                return _connectionWindowSettings ??= Classes.SettingsHelper.DeserializeJsonFile<ConnectionWindowSettings>(ConnectionWindowSettings.SettingsKeyName) ?? new ConnectionWindowSettings();
            }
            set
            {
                // Replacing the cache affects every later reader; assigning null makes the next
                // get reload from the settings file.
                _connectionWindowSettings = value;
            }
        }
        /// <summary>
        /// Upserts every row of the 26 tables listed below from the source database into the
        /// target. Target rows with a matching key are overwritten column by column, missing ones
        /// are inserted, and target rows absent from the source are left alone. A failure rolls
        /// back the target transaction and rethrows, so the method either returns true or throws.
        /// </summary>
        public static bool BulkMergeAndCopyServer(string sourceConnectionString, string targetConnectionString)
        {
            {
                // get reference to the control
                using var progressDialog = new jalnenex.Dialogs.JalnenexProgressDialog();
                progressDialog.AutoClose = false;
                progressDialog.CancelButton = false;
                progressDialog.Marquee = false;
                progressDialog.ShowTimeRemaining = false;
                progressDialog.CompactPaths = false;
                progressDialog.CancelButton = true;
                // The dialog is shown before the connections open, so it is already on screen
                // while connecting and reading schemas.
                progressDialog.Show();
                progressDialog.Title = "Copying Cloud";
                using var targetConnection = new SqlConnection(targetConnectionString);
            
                using var sourceConnection = new SqlConnection(sourceConnectionString);
                // DataSource comes from the parsed connection string, so it can be shown before
                // Open is called.
                progressDialog.Line1 = $"Copying data from [{sourceConnection.DataSource}] to [{targetConnection.DataSource}]";
                
                // The connections were just created, so these checks always open them; the target
                // must be open before BeginTransaction and the source before its readers run.
                if (targetConnection.State != System.Data.ConnectionState.Open)
                {
                    targetConnection.Open();
                }
                if (sourceConnection.State != System.Data.ConnectionState.Open)
                {
                    sourceConnection.Open();
                }
                // 1. Retrieve Table Schema and Column Information
                var sourceColumnSchema = sourceConnection.GetSchema("Columns").AsEnumerable()
                    .Select(r => new
                    {
                        TableCatalog = r["TABLE_CATALOG"],
                        TableSchema = r["TABLE_SCHEMA"],
                        TableName = r["TABLE_NAME"],
                        ColumnName = r["COLUMN_NAME"],
                        DataType = r["DATA_TYPE"],
                    });
                // GetSchema("Columns") runs now and returns one row per column of every table and
                // view in each database; the Select projection is deferred, so every filter inside
                // the loop rescans these in-memory DataTables rather than querying the server
                // again.
                var targetColumnSchema = targetConnection.GetSchema("Columns").AsEnumerable()
                    .Select(r => new
                    {
                        TableCatalog = r["TABLE_CATALOG"],
                        TableSchema = r["TABLE_SCHEMA"],
                        TableName = r["TABLE_NAME"],
                        ColumnName = r["COLUMN_NAME"],
                        DataType = r["DATA_TYPE"],
                    });

                // in the case of copying, we're bulk copying everything in the source to the target, and then merging back in the target.


                // 3. Copy, Merge (Upsert), and Clean Up
                using var transaction = targetConnection.BeginTransaction();
                // Every temp-table create, bulk copy, MERGE and drop below runs on this one target
                // transaction, so a failure on the tenth table also undoes the nine tables already
                // merged.
                try
                {
                    // Maps each table to the key column its MERGE matches on; Add throws on a
                    // repeated key, so a table listed twice fails before any row is copied. The
                    // key column must exist in both databases, since the MERGE reads source.[key]
                    // from the shared column list.
                    Dictionary<string, string> tableAndColumnList = new Dictionary<string, string>();
                    tableAndColumnList.Add("system_point", "system_point_guid");
                    tableAndColumnList.Add("AutosaveUserMetadata", "AutosaveUserMetadataGuid");
                    tableAndColumnList.Add("device_default_column", "default_column_guid");
                    tableAndColumnList.Add("block_definition", "block_definition_guid");
                    tableAndColumnList.Add("device_block_point", "device_block_point_guid");
                    tableAndColumnList.Add("point", "point_guid");
                    tableAndColumnList.Add("location", "location_guid");
                    tableAndColumnList.Add("system", "system_guid");
                    tableAndColumnList.Add("system_block", "system_block_guid");
                    tableAndColumnList.Add("listing", "listing_guid");
                    tableAndColumnList.Add("template", "template_guid");
                    tableAndColumnList.Add("template_system_block_point", "template_system_block_point_guid");
                    tableAndColumnList.Add("AutosaveMetadata", "AutosaveMetadataGuid");
                    tableAndColumnList.Add("AutosaveProjectMetadata", "AutosaveProjectMetadataGuid");
                    tableAndColumnList.Add("device", "device_guid");
                    tableAndColumnList.Add("device_block_point_column", "device_block_point_column_guid");
                    tableAndColumnList.Add("template_system_block", "template_system_block_guid");
                    tableAndColumnList.Add("device_default", "device_default_guid");
                    tableAndColumnList.Add("device_block_definition", "device_block_definition_guid");
                    tableAndColumnList.Add("device_block_point_variable", "device_block_point_variable_guid");
                    tableAndColumnList.Add("block_snapshot", "block_snapshot_guid");
                    tableAndColumnList.Add("layout_snapshot", "layout_snapshot_guid");
                    tableAndColumnList.Add("block_definition_snapshot", "block_definition_snapshot_guid");
                    tableAndColumnList.Add("template_system", "template_system_guid");
                    // The_summary's key is summary_guid rather than a name built from the table
                    // name, and the Autosave tables differ the same way, so keys can't be derived
                    // by appending _guid.
                    tableAndColumnList.Add("The_summary", "summary_guid");
                    tableAndColumnList.Add("AutosaveSettings", "AutosaveSettingsGuid");

                    progressDialog.Value = 0;
                    // Maximum is the table count, 26, and Value rises by one per finished table,
                    // so after 13 tables the bar stands at half.
                    progressDialog.Maximum = tableAndColumnList.Count;
                    foreach (var tableAndColumnEntry in tableAndColumnList)
                    {
                        progressDialog.Line2 = $"TableName: {tableAndColumnEntry.Key}";
                        // The == comparison is case-sensitive and ignores schema, so a table whose
                        // stored name differs in case yields no columns, and same-named tables in
                        // two schemas contribute their columns together.
                        var targetColumns = targetColumnSchema
                            .Where(r => r.TableName.ToString() == tableAndColumnEntry.Key)
                            .Select(r => r.ColumnName.ToString()).ToList();
                        var sourceColumns = sourceColumnSchema
                            .Where(r => r.TableName.ToString() == tableAndColumnEntry.Key)
                            .Select(r => r.ColumnName.ToString()).ToList();

                        // columns are restricted to those available in both source and target
                        var columnList = sourceColumns.Intersect(targetColumns).ToList();
                        // Columns named exactly timestamp, matched case-sensitively, are dropped
                        // from the mapping, the UPDATE and the INSERT, so the target never
                        // receives that column's value from the source.
                        List<string> columnsToRemove = new List<string>();
                        foreach(var columnName in columnList.Where(a => a.Equals("timestamp")))
                        {
                            columnsToRemove.Add(columnName);
                        }
                        // For source columns a, b, timestamp and target columns a, timestamp, c
                        // the intersection is a, timestamp, and this step leaves only a.
                        columnList = columnList.Except(columnsToRemove).ToList();

                        // Drops any leftover `<table>_Temp` and recreates it with SELECT INTO ...
                        // WHERE 1 = 0, which copies the target table's column layout with no rows.
                        // It is an ordinary user table (type 'U') in the target database, and
                        // because it is created inside the transaction a rollback removes it too.
                        using var createTempCommand = new SqlCommand($"IF OBJECT_ID('{tableAndColumnEntry.Key}_Temp', 'U') IS NOT NULL " +
                            $"DROP TABLE {tableAndColumnEntry.Key}_Temp; " +
                            $"SELECT * INTO {tableAndColumnEntry.Key}_Temp FROM {tableAndColumnEntry.Key} WHERE 1 = 0;", targetConnection, transaction);
                        // 2400 seconds is 40 minutes per command; the bulk copy below has its own
                        // 300-second limit.
                        createTempCommand.CommandTimeout = 2400;
                        // Each generated statement is written to the console before it runs, which
                        // shows the exact SQL for a failing table.
                        Console.WriteLine(createTempCommand.CommandText); createTempCommand.ExecuteNonQuery();

                        // Reads the whole source table on the source connection, outside the
                        // target transaction.
                        using var sourceCommand = new SqlCommand($"SELECT * FROM [{tableAndColumnEntry.Key}]", sourceConnection);
                        Console.WriteLine(sourceCommand.CommandText);
                        sourceCommand.CommandTimeout = 2400;
                        // With using var inside the foreach body, the reader and commands are
                        // disposed at the end of each iteration, so one table's reader is closed
                        // before the next table's SELECT runs on the same source connection.
                        using var reader = sourceCommand.ExecuteReader();


                        // Passing the external transaction makes every 5000-row batch part of it,
                        // so none commits on its own: 12,000 rows go in as batches of 5000, 5000
                        // and 2000, and a rollback undoes all three.
                        using var bulkCopy = new SqlBulkCopy(targetConnection, SqlBulkCopyOptions.Default, transaction);
                        {
                            // Mapping by name makes column order irrelevant; only shared columns
                            // are mapped, so source-only columns are skipped and temp columns left
                            // unmapped receive NULL or their default.
                            foreach (var column in columnList)
                            {
                                bulkCopy.ColumnMappings.Add(column.ToString(), column.ToString()); // Ensure all source and target columns are mapped
                            }
                            bulkCopy.BulkCopyTimeout = 300; // Set a timeout for the bulk copy operation
                            bulkCopy.BatchSize = 5000; // Set the batch size for bulk copy
                            bulkCopy.DestinationTableName = $"{tableAndColumnEntry.Key}_Temp"; // Target temporary table
                            bulkCopy.WriteToServer(reader);
                        }

                        // With columns a_guid and name these give "a_guid,name", "target.a_guid =
                        // source.a_guid,target.name = source.name" and
                        // "source.a_guid,source.name".
                        var columnListData = string.Join(",", columnList);
                        var updateColumns = string.Join(",", columnList.Select(a => $"target.{a} = source.{a}"));
                        var sourceInsertColumns = string.Join(",", columnList.Select(a => $"source.{a}"));
                        // A matched row is updated in full, key column included with its unchanged
                        // value, and an unmatched one is inserted; there is no WHEN NOT MATCHED BY
                        // SOURCE clause, so target-only rows survive. SQL Server rejects a MERGE
                        // that would update the same target row twice, so the temp table must not
                        // hold two rows with the same key.
                        using var upsertCommand = new SqlCommand($"MERGE [{tableAndColumnEntry.Key}] AS target " +
                            $"USING (SELECT {columnListData} FROM [{tableAndColumnEntry.Key}_Temp]) AS source ({columnListData}) " +
                            $"ON target.[{tableAndColumnEntry.Value}] = source.[{tableAndColumnEntry.Value}] " +
                            $"WHEN MATCHED THEN " +
                            $"UPDATE SET {updateColumns} " +
                            $"WHEN NOT MATCHED THEN " +
                            $"INSERT ({columnListData}) " +
                            $"VALUES ({sourceInsertColumns}); ", targetConnection, transaction);

                        upsertCommand.CommandTimeout = 2400;
                        Console.WriteLine(upsertCommand.CommandText);
                        upsertCommand.ExecuteNonQuery();

                        // The temp table is dropped as soon as its MERGE finishes, so only one
                        // `_Temp` table exists at a time during the run.
                        using var dropTempCommand = new SqlCommand($"IF OBJECT_ID('{tableAndColumnEntry.Key}_Temp', 'U') IS NOT NULL " +
                            $"DROP TABLE {tableAndColumnEntry.Key}_Temp", targetConnection, transaction);
                        dropTempCommand.CommandTimeout = 2400;
                        Console.WriteLine(dropTempCommand.CommandText);
                        dropTempCommand.ExecuteNonQuery();
                        progressDialog.Value += 1;
                    }

                    // Commits only after all 26 tables have merged; their temp tables are already
                    // gone by then.
                    transaction.Commit();

                }
                catch (Exception ex)
                {
                    // Rollback undoes every merged table and the temp-table creates and drops
                    // before the exception reaches the caller.
                    transaction.Rollback();
                    throw ex;
                }
                progressDialog.Close();
            }
            // Reached only after the commit has succeeded.
            return true;
        }
        /// <summary>
        /// Copies the shared lookup tables in full, then only the device rows and template rows
        /// tied to templateGuids and deviceGuids. The caller's deviceGuids list is extended in
        /// place with each template's devices and their child devices, and it keeps those additions
        /// after the call. Returns true, or throws after rolling back.
        /// </summary>
        public static bool BulkMergeAndCopyServerTemplates(string sourceConnectionString, string targetConnectionString, List<Guid> templateGuids, List<Guid> deviceGuids)
        {
            {
                // get reference to the control
                using var progressDialog = new jalnenex.Dialogs.JalnenexProgressDialog();
                progressDialog.AutoClose = false;
                progressDialog.CancelButton = false;
                progressDialog.Marquee = false;
                progressDialog.ShowTimeRemaining = false;
                progressDialog.CompactPaths = false;
                progressDialog.CancelButton = true;
                progressDialog.Show();
                progressDialog.Title = "Copying Cloud";
                using var targetConnection = new SqlConnection(targetConnectionString);
                using var sourceConnection = new SqlConnection(sourceConnectionString);
                // Line1 stays fixed for the whole run while Line2 names the table in progress.
                progressDialog.Line1 = $"Copying All Templates";

                if (targetConnection.State != System.Data.ConnectionState.Open)
                {
                    targetConnection.Open();
                }
                if (sourceConnection.State != System.Data.ConnectionState.Open)
                {
                    sourceConnection.Open();
                }
                // 1. Retrieve Table Schema and Column Information
                var sourceSchema = GetColumnSchema(sourceConnection, CopiedTables);
                // Both schema lists are read once, limited to the CopiedTables names and to base
                // tables, and reused for every strategy in all three phases.
                var targetSchema = GetColumnSchema(targetConnection, CopiedTables);

                
                using var transaction = targetConnection.BeginTransaction();
                // Three phases share the transaction: common tables, then device tables, then
                // template tables; a cancel or an error in any phase rolls back all of them.
                try
                {
                    // These 11 tables are copied in full whatever templates were chosen, since
                    // each SourceQuery selects the whole table, as BulkMergeAndCopyServer does.
                    List<TableCopyStrategy> copyStrategy = new List<TableCopyStrategy>();
                    copyStrategy.Add(new TableCopyStrategy
                    {
                        TableName = "system",
                        AssociatedGuidString = "system_guid",
                        SourceQuery = "SELECT * FROM [system]"
                    });
                    copyStrategy.Add(new TableCopyStrategy
                    {
                        TableName = "system_block",
                        AssociatedGuidString = "system_block_guid",
                        SourceQuery = "SELECT * FROM [system_block]"
                    });
                    copyStrategy.Add(new TableCopyStrategy
                    {
                        TableName = "system_point",
                        AssociatedGuidString = "system_point_guid",
                        SourceQuery = "SELECT * FROM [system_point]"
                    });
                    copyStrategy.Add(new TableCopyStrategy
                    {
                        TableName = "point",
                        AssociatedGuidString = "point_guid",
                        SourceQuery = "SELECT * FROM [point]"
                    });
                    copyStrategy.Add(new TableCopyStrategy
                    {
                        TableName = "location",
                        AssociatedGuidString = "location_guid",
                        SourceQuery = "SELECT * FROM [location]"
                    });
                    copyStrategy.Add(new TableCopyStrategy
                    {
                        TableName = "listing",
                        AssociatedGuidString = "listing_guid",
                        SourceQuery = "SELECT * FROM [listing]"
                    });
                    copyStrategy.Add(new TableCopyStrategy
                    {
                        TableName = "template_system_block_point",
                        AssociatedGuidString = "template_system_block_point_guid",
                        SourceQuery = "SELECT * FROM [template_system_block_point]"
                    });
                    copyStrategy.Add(new TableCopyStrategy
                    {
                        TableName = "AutosaveMetadata",
                        AssociatedGuidString = "AutosaveMetadataGuid",
                        SourceQuery = "SELECT * FROM [AutosaveMetadata]"
                    });
                    copyStrategy.Add(new TableCopyStrategy
                    {
                        TableName = "AutosaveProjectMetadata",
                        AssociatedGuidString = "AutosaveProjectMetadataGuid",
                        SourceQuery = "SELECT * FROM [AutosaveProjectMetadata]"
                    });
                    copyStrategy.Add(new TableCopyStrategy
                    {
                        TableName = "AutosaveSettings",
                        AssociatedGuidString = "AutosaveSettingsGuid",
                        SourceQuery = "SELECT * FROM [AutosaveSettings]"
                    });
                    copyStrategy.Add(new TableCopyStrategy
                    {
                        TableName = "AutosaveUserMetadata",
                        AssociatedGuidString = "AutosaveUserMetadataGuid",
                        SourceQuery = "SELECT * FROM [AutosaveUserMetadata]"
                    });
                    progressDialog.Value = 0;
                    // The bar is reset for each phase: 11 steps here, 14 for the device tables,
                    // and three per template, so six for two templates.
                    progressDialog.Maximum = copyStrategy.Count;
                    foreach (var strategy in copyStrategy)
                    {
                        // Cancel is checked only between tables, so a table in progress finishes
                        // its MERGE first; the thrown OperationCanceledException reaches the catch
                        // below and rolls back everything merged so far.
                        if (progressDialog.HasUserCancelled)
                        {
                            throw new OperationCanceledException("User cancelled the operation.");
                        }
                        progressDialog.Line2 = $"{strategy.TableName}";
                        BulkCopyCommonTables(targetSchema, strategy, sourceSchema, targetConnection, transaction, sourceConnection);
                        progressDialog.Value += 1;
                    }

                    // Template strategies are collected in this loop but run last, after the
                    // device phase.
                    List<TableCopyStrategy> templateCopyStrategy = new List<TableCopyStrategy>();
                    foreach (var templateGuid in templateGuids)
                    {
                        List<Guid> templateDeviceGuids = new List<Guid>();
                        // Finds the distinct devices behind each template's blocks through
                        // device_block_definition; the GUID is inlined as a quoted literal in its
                        // default hyphenated form.
                        using (var templateDeviceCommand = new SqlCommand("select distinct device_block_definition.device_guid from template_system_block inner join device_block_definition on device_block_definition.device_block_definition_guid = template_system_block.device_block_definition_guid " +
                            $"where template_system_block.template_guid = '{templateGuid}'", sourceConnection))
                        using (var templateDeviceReader = templateDeviceCommand.ExecuteReader())
                        {
                            // The using blocks close this reader before the next source command
                            // runs, so the source connection never carries two open readers at
                            // once.
                            while (templateDeviceReader.Read())
                            {
                                // A value that doesn't parse as a GUID throws FormatException,
                                // which rolls back the whole copy.
                                templateDeviceGuids.Add(Guid.Parse(templateDeviceReader["device_guid"].ToString()));
                            }
                        }
                        // Adds the template's devices to deviceGuids without duplicates, keeping
                        // first-seen order: for deviceGuids [A] and template devices [B, A] the
                        // list becomes [A, B].
                        foreach (var deviceGuid in templateDeviceGuids)
                        {
                            if (!deviceGuids.Contains(deviceGuid))
                            {
                                deviceGuids.Add(deviceGuid);
                            }
                        }
                        // Three strategies per template GUID, each filtered on template_guid; two
                        // templates give six entries, in template, template_system,
                        // template_system_block order for each.
                        templateCopyStrategy.Add(new TableCopyStrategy
                        {
                            TableName = "template",
                            AssociatedGuidString = "template_guid",
                            SourceQuery = "SELECT * FROM [template] " + $"where template_guid = '{templateGuid}'"
                        });
                        templateCopyStrategy.Add(new TableCopyStrategy
                        {
                            TableName = "template_system",
                            AssociatedGuidString = "template_system_guid",
                            SourceQuery = "SELECT * FROM [template_system] " + $"where template_guid = '{templateGuid}'"
                        });
                        templateCopyStrategy.Add(new TableCopyStrategy
                        {
                            TableName = "template_system_block",
                            AssociatedGuidString = "template_system_block_guid",
                            SourceQuery = "SELECT * FROM [template_system_block] " + $"where template_guid = '{templateGuid}'"
                        });
                    }

                    // Device rows are copied only inside this branch, when at least one device
                    // GUID is known after the template lookups. Template rows are copied after it
                    // either way.
                    if (deviceGuids.Any())
                    {
                        // Children are fetched one level deep with a single query: if B's parent
                        // is A and C's parent is B, starting from [A] adds B but not C.
                        string childDeviceClause = " where parent_device_guid in (" + string.Join(",", deviceGuids.Select(a => $"'{a}'")) + ")";
                        List<Guid> childDeviceGuids = new List<Guid>();
                        using (var childDeviceCommand = new SqlCommand("select device_guid as child_device_guid from device" + childDeviceClause, sourceConnection))
                        using (var childDeviceReader = childDeviceCommand.ExecuteReader())
                        {
                            while (childDeviceReader.Read())
                            {
                                childDeviceGuids.Add(Guid.Parse(childDeviceReader["child_device_guid"].ToString()));
                            }
                        }
                        // A child joins the list only if it is new, so a device that is both
                        // selected and a child appears once.
                        foreach (var childDeviceGuid in childDeviceGuids)
                        {
                            if (!deviceGuids.Contains(childDeviceGuid))
                            {
                                deviceGuids.Add(childDeviceGuid);
                            }
                        }
                        // Built after the children are added, so every device query below covers
                        // them as well; with three devices the IN list holds three quoted GUID
                        // literals. The appended clause uses an unqualified device_guid, which in
                        // the joined queries must resolve to exactly one table.
                        string deviceInClause = " where device_guid in (" + string.Join(",", deviceGuids.Select(a => $"'{a}'")) + ")";

                        // Fourteen device strategies run in list order, each as its own
                        // temp-table-and-MERGE pass.
                        List<TableCopyStrategy> deviceCopyStrategy = new List<TableCopyStrategy>();
                        // Rows are picked through the owning device_default row's device_guid.
                        deviceCopyStrategy.Add(new TableCopyStrategy
                        {
                            TableName = "device_default_column",
                            AssociatedGuidString = "default_column_guid",
                            SourceQuery = "SELECT device_default_column.* " +
                            "from device_default_column inner join device_default on device_default.device_default_guid = device_default_column.device_default_guid " +
                            $"where device_default.device_guid in ({string.Join(",", deviceGuids.Select(a => $"'{a}'"))})"
                        });
                        // block_definition is merged three times along three routes: definitions
                        // used by template blocks of the chosen devices, those referenced by
                        // device_block_definition, and those referenced by device_default. A
                        // definition reached by two routes is merged twice with the same values;
                        // each pass has its own temp table and MERGE, so no duplicate-key conflict
                        // arises across routes.
                        deviceCopyStrategy.Add(new TableCopyStrategy
                        {
                            TableName = "block_definition",
                            AssociatedGuidString = "block_definition_guid",
                            SourceQuery = "SELECT * FROM [block_definition] where block_definition_guid in (select template_system_block.block_definition_guid from template_system_block inner join device_block_definition on device_block_definition.device_block_definition_guid = template_system_block.device_block_definition_guid" + deviceInClause + ")"
                        });
                        // Second route: block definitions referenced directly by the devices'
                        // device_block_definition rows.
                        deviceCopyStrategy.Add(new TableCopyStrategy
                        {
                            TableName = "block_definition",
                            AssociatedGuidString = "block_definition_guid",
                            SourceQuery = "SELECT * FROM [block_definition] where block_definition_guid in (select block_definition_guid from device_block_definition" + deviceInClause + ")"
                        });
                        // Third route: block definitions referenced by the devices' device_default
                        // rows.
                        deviceCopyStrategy.Add(new TableCopyStrategy
                        {
                            TableName = "block_definition",
                            AssociatedGuidString = "block_definition_guid",
                            SourceQuery = "SELECT * FROM [block_definition] where block_definition_guid in (select block_definition_guid from device_default" + deviceInClause + ")"
                        });
                        // Points are reached through device_block_definition; selecting
                        // device_block_point.* keeps the joined table's columns out of the reader,
                        // so the name mapping sees only this table's columns.
                        deviceCopyStrategy.Add(new TableCopyStrategy
                        {
                            TableName = "device_block_point",
                            AssociatedGuidString = "device_block_point_guid",
                            SourceQuery = "SELECT device_block_point.* " +
                            "from device_block_point inner join device_block_definition on device_block_definition.device_block_definition_guid = device_block_point.device_block_definition_guid " +
                            $"where device_block_definition.device_guid in ({string.Join(",", deviceGuids.Select(a => $"'{a}'"))})"
                        });
                        // The device rows themselves, including the child devices added above.
                        deviceCopyStrategy.Add(new TableCopyStrategy
                        {
                            TableName = "device",
                            AssociatedGuidString = "device_guid",
                            SourceQuery = "SELECT * FROM [device]" + deviceInClause
                        });
                        // Two joins walk from a column row to its point and then to the point's
                        // block definition to reach device_guid.
                        deviceCopyStrategy.Add(new TableCopyStrategy
                        {
                            TableName = "device_block_point_column",
                            AssociatedGuidString = "device_block_point_column_guid",
                            SourceQuery = "SELECT device_block_point_column.* " +
                            "from device_block_point_column inner join device_block_point on device_block_point.device_block_point_guid = device_block_point_column.device_block_point_guid inner join device_block_definition on device_block_definition.device_block_definition_guid = device_block_point.device_block_definition_guid " +
                            $"where device_block_definition.device_guid in ({string.Join(",", deviceGuids.Select(a => $"'{a}'"))})"
                        });
                        // device_default here and device_block_definition below are filtered
                        // directly on their own device_guid column.
                        deviceCopyStrategy.Add(new TableCopyStrategy
                        {
                            TableName = "device_default",
                            AssociatedGuidString = "device_default_guid",
                            SourceQuery = "SELECT * FROM [device_default]" + deviceInClause
                        });
                        deviceCopyStrategy.Add(new TableCopyStrategy
                        {
                            TableName = "device_block_definition",
                            AssociatedGuidString = "device_block_definition_guid",
                            SourceQuery = "SELECT * FROM [device_block_definition]" + deviceInClause
                        });
                        // Variables are reached through their point and its
                        // device_block_definition, the same path as device_block_point_column.
                        deviceCopyStrategy.Add(new TableCopyStrategy
                        {
                            TableName = "device_block_point_variable",
                            AssociatedGuidString = "device_block_point_variable_guid",
                            SourceQuery = "SELECT device_block_point_variable.* " +
                            "from device_block_point_variable inner join device_block_point on device_block_point.device_block_point_guid = device_block_point_variable.device_block_point_guid inner join device_block_definition on device_block_definition.device_block_definition_guid = device_block_point.device_block_definition_guid " +
                            $"where device_block_definition.device_guid in ({string.Join(",", deviceGuids.Select(a => $"'{a}'"))})"
                        });
                        // The appended clause follows the join, so its unqualified device_guid has
                        // to resolve to device_default alone for the query to compile.
                        deviceCopyStrategy.Add(new TableCopyStrategy
                        {
                            TableName = "block_snapshot",
                            AssociatedGuidString = "block_snapshot_guid",
                            SourceQuery = "SELECT block_snapshot.* FROM [block_snapshot] inner join device_default on device_default.device_default_guid = block_snapshot.device_default_guid" + deviceInClause
                        });
                        // Same join and device filter as block_snapshot, applied to layout
                        // snapshots.
                        deviceCopyStrategy.Add(new TableCopyStrategy
                        {
                            TableName = "layout_snapshot",
                            AssociatedGuidString = "layout_snapshot_guid",
                            SourceQuery = "SELECT layout_snapshot.* FROM [layout_snapshot] inner join device_default on device_default.device_default_guid = layout_snapshot.device_default_guid" + deviceInClause
                        });
                        // These snapshots are chosen by block_definition_guid from the devices'
                        // device_block_definition rows, not through device_default.
                        deviceCopyStrategy.Add(new TableCopyStrategy
                        {
                            TableName = "block_definition_snapshot",
                            AssociatedGuidString = "block_definition_snapshot_guid",
                            SourceQuery = "SELECT block_definition_snapshot.* FROM [block_definition_snapshot] where block_definition_snapshot.block_definition_guid in (select block_definition_guid from device_block_definition" + deviceInClause + ")"
                        });
                        // The_summary is matched on block_id rather than a GUID. The IN subquery
                        // returns a summary shared by several snapshots once, so the temp table
                        // holds no duplicate keys for the MERGE.
                        deviceCopyStrategy.Add(new TableCopyStrategy
                        {
                            TableName = "The_summary",
                            AssociatedGuidString = "summary_guid",
                            SourceQuery = "SELECT The_summary.* " +
                            "from The_summary where The_summary.block_id in (select block_snapshot.block_id from block_snapshot inner join device_default on device_default.device_default_guid = block_snapshot.device_default_guid " +
                            $"where device_default.device_guid in ({string.Join(",", deviceGuids.Select(a => $"'{a}'"))}))"
                        });
                        // Value restarts at zero so this phase fills the bar from empty.
                        progressDialog.Value = 0;
                        progressDialog.Maximum = deviceCopyStrategy.Count;
                        foreach (var strategy in deviceCopyStrategy)
                        {
                            if (progressDialog.HasUserCancelled)
                            {
                                throw new OperationCanceledException("User cancelled the operation.");
                            }
                            progressDialog.Line2 = $"{strategy.TableName}";
                            BulkCopyCommonTables(targetSchema, strategy, sourceSchema, targetConnection, transaction, sourceConnection);
                            progressDialog.Value += 1;
                        }
                    }
                    progressDialog.Value = 0;
                    progressDialog.Maximum = templateCopyStrategy.Count;
                    // Template rows go last, after the devices and block definitions that the
                    // templates' blocks point at have been merged.
                    foreach (var strategy in templateCopyStrategy)
                    {
                        if (progressDialog.HasUserCancelled)
                        {
                            throw new OperationCanceledException("User cancelled the operation.");
                        }
                        progressDialog.Line2 = $"{strategy.TableName}";
                        BulkCopyCommonTables(targetSchema, strategy, sourceSchema, targetConnection, transaction, sourceConnection);
                        progressDialog.Value += 1;
                    }

                    // A single commit covers all three phases.
                    transaction.Commit();

                }
                catch (Exception)
                {
                    // Rollback covers the common, device and template phases alike; throw; keeps
                    // the original stack trace, including for a user cancel.
                    transaction.Rollback();
                    throw;
                }
                
                progressDialog.Close();
            }
            // Reached only after a successful commit.
            return true;
        }

        /// <summary>
        /// Returns one entry per column of each named base table in the connection's database;
        /// views are excluded by TABLE_TYPE. Names are inlined as quoted literals, so {"system",
        /// "point"} becomes IN ('system','point'); an empty set would give IN (), which SQL Server
        /// rejects. Results are not filtered by schema, so same-named tables in two schemas both
        /// contribute.
        /// </summary>
        static List<ColumnSchemaInfo> GetColumnSchema(SqlConnection connection, HashSet<string> tableNames)
        {
            string tableNamesString = string.Join(",", tableNames.Select(a => $"'{a}'"));
            string queryString = @"SELECT " +
            "t.TABLE_CATALOG AS TableCatalog, " +
            "t.TABLE_SCHEMA AS TableSchema, " +
            "t.TABLE_NAME AS TableName, " +
            "c.COLUMN_NAME AS ColumnName, " +
            "c.DATA_TYPE AS DataType " +
            "FROM INFORMATION_SCHEMA.TABLES t " +
            "INNER JOIN INFORMATION_SCHEMA.COLUMNS c " +
            "ON t.TABLE_CATALOG = c.TABLE_CATALOG " +
            "AND t.TABLE_SCHEMA = c.TABLE_SCHEMA " +
            "AND t.TABLE_NAME = c.TABLE_NAME " +
            "WHERE t.TABLE_TYPE = 'BASE TABLE' " +
            "AND t.TABLE_NAME IN (" + tableNamesString + ")";

            List<ColumnSchemaInfo> list = new List<ColumnSchemaInfo>();

            using var command = new SqlCommand(queryString, connection);
            // A 60-second limit, far below the 2400 seconds the data commands get.
            command.CommandTimeout = 60;
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // ColumnSchemaInfo keeps DataType and the catalog fields, but the copy code
                // compares only TableName and ColumnName.
                list.Add(new ColumnSchemaInfo
                {
                    TableCatalog = reader["TableCatalog"].ToString(),
                    TableSchema = reader["TableSchema"].ToString(),
                    TableName = reader["TableName"].ToString(),
                    ColumnName = reader["ColumnName"].ToString(),
                    DataType = reader["DataType"].ToString()
                });

            }
            return list;
        }

        /// <summary>
        /// Merges the rows returned by strategy.SourceQuery into strategy.TableName using the same
        /// temp-table-and-MERGE sequence as the whole-table copy, but on the caller's transaction.
        /// SourceQuery must be a complete SELECT statement whose result columns carry the table's
        /// column names.
        /// </summary>
        static void BulkCopyCommonTables(List<ColumnSchemaInfo> targetSchemaInfo, TableCopyStrategy strategy, List<ColumnSchemaInfo> sourceSchemaInfo, SqlConnection targetConnection, SqlTransaction transaction, SqlConnection sourceConnection)
        {
            // Equals here is ordinal and case-sensitive, unlike the CopiedTables set, so
            // strategy.TableName must match the name stored in the database exactly; these filters
            // already leave out the timestamp column.
            var targetColumns = targetSchemaInfo.Where(a => a.TableName.Equals(strategy.TableName) && a.ColumnName != "timestamp").Select(a => a.ColumnName).ToList();
            var sourceColumns = sourceSchemaInfo.Where(a => a.TableName.Equals(strategy.TableName) && a.ColumnName != "timestamp").Select(a => a.ColumnName).ToList();

            // columns are restricted to those available in both source and target
            List<string> columnList = sourceColumns.Intersect(targetColumns).ToList();
            List<string> columnsToRemove = columnList.Where(a => a.Equals("timestamp")).ToList();
            columnList = columnList.Except(columnsToRemove).ToList();

            // Same temp-table pattern as the whole-table copy: any leftover is dropped and an
            // empty copy of the target table's layout is created in the caller's transaction.
            using var createTempCommand = new SqlCommand($"IF OBJECT_ID('{strategy.TableName}_Temp', 'U') IS NOT NULL " +
                $"DROP TABLE {strategy.TableName}_Temp; " +
                $"SELECT * INTO {strategy.TableName}_Temp FROM {strategy.TableName} WHERE 1 = 0;", targetConnection, transaction);
            createTempCommand.CommandTimeout = 2400;
            Console.WriteLine(createTempCommand.CommandText);
            createTempCommand.ExecuteNonQuery();

            // SourceQuery runs verbatim on the source connection; every column in columnList must
            // appear in its result, because SqlBulkCopy fails when a name mapping has no matching
            // source column.
            using var sourceCommand = new SqlCommand(strategy.SourceQuery, sourceConnection);
            sourceCommand.CommandTimeout = 2400;
            Console.WriteLine(sourceCommand.CommandText);
            using var reader = sourceCommand.ExecuteReader();


            // Batches of 5000 rows join the caller's transaction, so a later rollback anywhere in
            // the run removes them.
            using var bulkCopy = new SqlBulkCopy(targetConnection, SqlBulkCopyOptions.Default, transaction);
            {
                foreach (var column in columnList)
                {
                    bulkCopy.ColumnMappings.Add(column.ToString(), column.ToString()); // Ensure all source and target columns are mapped
                }
                bulkCopy.BulkCopyTimeout = 300; // Set a timeout for the bulk copy operation
                bulkCopy.BatchSize = 5000; // Set the batch size for bulk copy
                bulkCopy.DestinationTableName = $"{strategy.TableName}_Temp"; // Target temporary table
                bulkCopy.WriteToServer(reader);
            }

            // Lists are built as in the whole-table copy: names joined with commas, SET pairs as
            // target.x = source.x, insert values as source.x.
            var columnListData = string.Join(",", columnList);
            var updateColumns = string.Join(",", columnList.Select(a => $"target.{a} = source.{a}"));
            var sourceInsertColumns = string.Join(",", columnList.Select(a => $"source.{a}"));
            // Matches on strategy.AssociatedGuidString; the temp table holds only rows from this
            // SourceQuery, so only those target rows are updated or inserted and all others stay
            // untouched.
            using var upsertCommand = new SqlCommand($"MERGE [{strategy.TableName}] AS target " +
                $"USING (SELECT {columnListData} FROM [{strategy.TableName}_Temp]) AS source ({columnListData}) " +
                $"ON target.[{strategy.AssociatedGuidString}] = source.[{strategy.AssociatedGuidString}] " +
                $"WHEN MATCHED THEN " +
                $"UPDATE SET {updateColumns} " +
                $"WHEN NOT MATCHED THEN " +
                $"INSERT ({columnListData}) " +
                $"VALUES ({sourceInsertColumns});", targetConnection, transaction);

            upsertCommand.CommandTimeout = 2400;
            Console.WriteLine(upsertCommand.CommandText);
            upsertCommand.ExecuteNonQuery();

            // Dropped in the same transaction, so a later strategy for the same table, as with
            // block_definition, recreates it from scratch.
            using var dropTempCommand = new SqlCommand($"IF OBJECT_ID('{strategy.TableName}_Temp', 'U') IS NOT NULL " +
                $"DROP TABLE {strategy.TableName}_Temp", targetConnection, transaction);
            dropTempCommand.CommandTimeout = 2400;
            Console.WriteLine(dropTempCommand.CommandText);
            dropTempCommand.ExecuteNonQuery();
        }
        /// <summary>
        /// Forwards the saved server's fields; WindowsAuth selects integrated security and any
        /// other auth type passes false for it. A null setting throws NullReferenceException before
        /// any connection is made.
        /// </summary>
        public static string CreateServerDbSqlClientConnectionString(bool marsActive, PreviousServer setting)
        {
            return ServerConnectionHelper.CreateSqlClientConnectionString(marsActive,
            setting.AuthConnectionType == ConnectionTypeEnum.WindowsAuth,
            setting.UserName,
            setting.Password,
            setting.ServerName,
            setting.DatabaseName,
            null,
            false);
        }
        /// <summary>
        /// Builds a Windows-authenticated connection string to the local server named by the static
        /// LocalServerName, with the database name taken from the cached settings instance;
        /// marsActive true adds MultipleActiveResultSets=True.
        /// </summary>
        public static string CreateLocalFirecadDbSqlClientConnectionString(bool marsActive)
        {
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();

            builder.IntegratedSecurity = true;

            builder.DataSource = ConnectionWindowSettings.LocalServerName;
            builder.MultipleActiveResultSets = marsActive;
            builder.Encrypt = false;
            builder.Pooling = true;
            builder.ConnectTimeout = 30;
            builder.InitialCatalog = ConnectionWindowSettingsInstance.LocalDatabaseName;
            return builder.ConnectionString;
        }
        /// <summary>
        /// Returns an unopened connection; the caller opens and disposes it.
        /// </summary>
        static SqlConnection CreateServerDbSqlClient(bool marsActive, PreviousServer setting)
        {
            return new SqlConnection(CreateServerDbSqlClientConnectionString(marsActive, setting));
        }
        /// <summary>
        /// Runs in order: optional detach, optional reset after a Yes/No prompt, create-or-start of
        /// the LocalDB instance, seeding and attaching the database file, and finally the catalog
        /// check for setting. A failure in detach or reset shows a warning and returns before the
        /// instance is started again.
        /// </summary>
        public static void ValidateLocalServerDatabase(bool reset, PreviousServer setting, bool detach)
        {
            using (var api = new SqlLocalDbApi())
            {
                if (detach)
                {
                    try
                    {
                        // Stops the instance with KillProcess and a 10-second timeout, then
                        // deletes it; the delete passes false here and true in the reset and retry
                        // paths.
                        api.StopInstance(ConnectionWindowSettings.SqlLocalInstanceName, StopInstanceOptions.KillProcess, TimeSpan.FromSeconds(10));
                        api.DeleteInstance(ConnectionWindowSettings.SqlLocalInstanceName, false);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Failed to delete local server: " + ex.Message, "Unable to locally manage server.", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                }
                if (reset)
                {
                    // The default button is No, so only an explicit Yes continues; any other
                    // answer returns with nothing changed.
                    if (!(MessageBox.Show(
                        $"Are you sure you want to delete your local Database and reset to factory settings?{Environment.NewLine}NOTE: Your existing local DB will be renamed so that you can retrieve your Database if necessary.",
                        "Reset Local Database",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning,
                        MessageBoxResult.No) == MessageBoxResult.Yes))
                    {
                        return;
                    }
                    try
                    {
                        api.StopInstance(ConnectionWindowSettings.SqlLocalInstanceName, StopInstanceOptions.KillProcess, TimeSpan.FromSeconds(10));
                        api.DeleteInstance(ConnectionWindowSettings.SqlLocalInstanceName, true);
                        if (Directory.Exists(ConnectionWindowSettingsInstance.LocalDataDirectory))
                        {
                            // The old data directory is renamed rather than deleted, by appending
                            // ReplacedOn_ and a 14-digit yyyyMMddHHmmss stamp to its path; with
                            // the directory gone, the setup loop below creates a new one and
                            // copies a fresh seed file into it.
                            Directory.Move(ConnectionWindowSettingsInstance.LocalDataDirectory, ConnectionWindowSettingsInstance.LocalDataDirectory + $"ReplacedOn_{DateTime.Now:yyyyMMddHHmmss}");
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Failed to reset local server: " + ex.Message,
                            "Reset Local Database", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                }
                // retry allows exactly one recovery: the first failure deletes the instance and
                // loops, and a second failure is rethrown.
                bool retry = false;
                while (true)
                {
                    try
                    {
                        // GetOrCreateInstance creates the named instance only when it does not
                        // exist, so this loop also works after the deletes in the reset or catch
                        // paths.
                        api.GetOrCreateInstance(ConnectionWindowSettings.SqlLocalInstanceName);
                        api.StartInstance(ConnectionWindowSettings.SqlLocalInstanceName);
                        // SMO Server object for the local server name; its Databases collection
                        // decides below whether to attach.
                        var serverP = new Server(ConnectionWindowSettings.LocalServerName);

                        if (!Directory.Exists(ConnectionWindowSettingsInstance.LocalDataDirectory))
                        {
                            Directory.CreateDirectory(ConnectionWindowSettingsInstance.LocalDataDirectory);
                        }
                        // The seed file is copied only when the local file is missing, so an
                        // existing local database file is not overwritten here.
                        if (!File.Exists(ConnectionWindowSettingsInstance.LocalDbFilePath))
                        {
                            File.Copy(
                                ConnectionWindowSettings.LocalDatabaseFilePath,
                                ConnectionWindowSettingsInstance.LocalDbFilePath,
                                true);
                        }

                        // Attaches only when the server does not already list the database name;
                        // RebuildLog attaches the data file alone and has SQL Server build a new
                        // log file.
                        if (!serverP.Databases.Contains(ConnectionWindowSettingsInstance.LocalDatabaseName))
                        {
                            serverP.AttachDatabase(
                                ConnectionWindowSettingsInstance.LocalDatabaseName,
                                new StringCollection { ConnectionWindowSettingsInstance.LocalDbFilePath },
                                AttachOptions.RebuildLog);
                        }
                        break;
                    }
                    catch (Exception)
                    {
                        if (retry)
                        {
                            throw;
                        }
                        retry = true;
                        // Stops and deletes the instance before the second attempt, so
                        // GetOrCreateInstance starts from a new instance.
                        api.StopInstance(ConnectionWindowSettings.SqlLocalInstanceName, StopInstanceOptions.KillProcess, TimeSpan.FromSeconds(10));
                        api.DeleteInstance(ConnectionWindowSettings.SqlLocalInstanceName, true);
                    }
                }
            }

            try
            {
                ValidateServerDatabase(setting);
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Returns the names of non-system databases on the saved server, or an empty list when s
        /// is null. InitialCatalog is left empty, so no particular database has to exist for the
        /// listing to work.
        /// </summary>
        internal static List<string> GetRemoteServerDatabaseNames(PreviousServer s)
        {
            List<string> dbs = new List<string>();
            if (s != null)
            {
                var SqlConnectionStringBuilder = new SqlConnectionStringBuilder();
                // Only SqlServerAuth sends a user name and password; every other auth type uses
                // integrated security.
                if (s.AuthConnectionType == ConnectionTypeEnum.SqlServerAuth)
                {
                    SqlConnectionStringBuilder.UserID = s.UserName;
                    SqlConnectionStringBuilder.Password = s.Password;
                    SqlConnectionStringBuilder.IntegratedSecurity = false;
                }
                else
                {
                    SqlConnectionStringBuilder.IntegratedSecurity = true;
                }
                SqlConnectionStringBuilder.DataSource = s.ServerName;
                SqlConnectionStringBuilder.MultipleActiveResultSets = true;
                SqlConnectionStringBuilder.Encrypt = false;
                SqlConnectionStringBuilder.Pooling = true;
                SqlConnectionStringBuilder.ConnectTimeout = 30;
                SqlConnectionStringBuilder.InitialCatalog = string.Empty;

                using (SqlConnection con = new SqlConnection(SqlConnectionStringBuilder.ToString()))
                {
                    ServerConnection sc = new ServerConnection(con);
                    Server serverP = new Server(sc);
                    // IsSystemObject filters out the system databases, so a server with only those
                    // returns an empty list.
                    dbs = serverP.Databases.OfType<Database>().Where(a => !a.IsSystemObject).Select(a => a.Name).ToList();
                }
            }
            return dbs;

        }
        /// <summary>
        /// Runs the SMO listing on a thread-pool thread; exceptions surface when the task is
        /// awaited.
        /// </summary>
        internal static Task<List<string>> GetRemoteServerDatabaseNamesAsync(PreviousServer s)
        {
            return Task.Run<List<string>>(() =>
            {
                return GetRemoteServerDatabaseNames(s);
            });
        }
        /// <summary>
        /// Runs query as a batch against the database named in the setting's connection string,
        /// found through SMO by the connection's DatabaseName; returns true or throws.
        /// </summary>
        internal static bool CreateDatabaseFromScript(string query, PreviousServer s)
        {
            using (SqlConnection con = CreateServerDbSqlClient(false, s))
            {
                ServerConnection sc = new ServerConnection(con);
                Server serverP = new Server(sc);
                // DatabaseName comes from InitialCatalog in the string built by
                // CreateServerDbSqlClientConnectionString.
                Database db = serverP.Databases[sc.DatabaseName];
                db.ExecuteNonQuery(query);
            }
            return true;
        }
        /// <summary>
        /// Connection and query errors fault the returned task rather than being turned into false.
        /// </summary>
        public static Task<bool> TestCurrentServerConnectionAsync(PreviousServer setting)
        {
            // Move the calls to the server and all it's components to a new thread
            return Task.Run(() =>
            {
                return TestCurrentServerConnection(setting);
            });
        }
        /// <summary>
        /// Returns false without connecting when setting is null; otherwise it runs three queries
        /// and returns the last one's result, while login or permission errors propagate as
        /// exceptions.
        /// </summary>
        public static bool TestCurrentServerConnection(PreviousServer setting)
        {
            bool test = false;
            if (setting != null)
            {
                using (SqlConnection con1 = CreateServerDbSqlClient(false, setting))
                {
                    System.Data.Common.DbCommand cmd = new SqlCommand("SELECT * FROM sysmessages where description = \'16055\'", con1);
                    con1.Open();
                    // The results of the first two queries are discarded; ExecuteScalar gives null
                    // when no row matches, so these queries fail only when they cannot run at all.
                    cmd.ExecuteScalar();
                    cmd.CommandText = "SELECT * FROM sys.schemas where name = \'jalnenex_templates\'";
                    cmd.ExecuteScalar();
                    // COUNT(*) is 1 when the login can access the current database. Cast to bit,
                    // it reads back as bool true, whose ToString is "True", and bool.Parse turns
                    // that into true; a count of 0 traces to false the same way.
                    cmd.CommandText = "SELECT CAST(COUNT(*) AS bit) FROM sys.databases where has_dbaccess(name) = 1 and database_id = DB_ID();";
                    test = bool.Parse(cmd.ExecuteScalar().ToString());
                    con1.Close();
                }
            }
            return test;
        }
        /// <summary>
        /// Deflate-compresses the BlockDefinition bytes of each DefaultBlockDefinition not yet
        /// marked compressed, marks it compressed and clears BlockImageL. SaveChanges is not called
        /// here, so the changes persist only if the caller saves dc. Returns false when setting is
        /// null or the user cancels, and true once every row is processed.
        /// </summary>
        public static bool CompressBlockTable(PreviousServer setting, ref ServerDataMdfContext dc)
        {
            if (setting != null)
            {
                // get reference to the control
                using var pD = new jalnenex.Dialogs.JalnenexProgressDialog();
                pD.AutoClose = false;
                pD.CancelButton = true;
                pD.Marquee = false;
                pD.Show();
                pD.Line1 = "Updating Local Database.";
                pD.Title = "Copying Cloud";
                pD.ShowTimeRemaining = false;
                pD.Line1 = "Queuing compression of blocks retrieved from the internet.";
                // IsCompressed null or false selects unprocessed rows; this count sets the bar's
                // Maximum and runs as a separate query from the list below.
                pD.Maximum = dc.DefaultBlockDefinitions.Count(a => a.IsCompressed == null || (a.IsCompressed != null && a.IsCompressed == false));
                // ToList loads every candidate row before any is changed, so editing entities does
                // not re-run the query during the loop.
                foreach (DefaultBlockDefinition db in dc.DefaultBlockDefinitions.Where(a => a.IsCompressed == null || (a.IsCompressed != null && a.IsCompressed == false)).ToList())
                {
                    pD.Line1 = "Updating Local Database.";
                    pD.Line2 = db.BlockName;
                    using var ms = new MemoryStream();
                    // Level9 is the highest-numbered Deflate level; the using block disposes cs
                    // before ms.ToArray below, so everything the compressed stream writes up to
                    // its disposal is already in ms.
                    using (var cs = new CompressedStream(ms, StreamOperationMode.Write, new DeflateSettings() { CompressionLevel = CompressionLevel.Level9 }))
                    using (var memoryStream = new MemoryStream(db.BlockDefinition))
                    {
                        memoryStream.CopyTo(cs);
                        cs.Flush();
                    }
                    // BlockDefinition now holds compressed bytes, and IsCompressed = true keeps a
                    // later run from compressing them a second time.
                    db.BlockDefinition = ms.ToArray();
                    db.IsCompressed = true;
                    db.BlockImageL = null;

                    // Cancel is checked after the row is changed, so on false the current row and
                    // all earlier rows are already modified in the context.
                    if (pD.HasUserCancelled)
                    {
                        return false;
                    }
                    pD.Value++;
                }

                pD.Line1 = "Done compressing default block data.";
                pD.Line2 = string.Empty;
                return true;
            }

            return false;
        }
        /// <summary>
        /// Brings the catalog database on the saved server up to date: building the context with
        /// options runs its pending migrations. Returns whether the login can then reach the
        /// database; a failure is rethrown when throwOnError is set, else reported as false.
        /// </summary>
        internal static bool ValidateServerDatabase(PreviousServer setting, bool throwOnError)
        {
            try
            {
                // Uses the MARS-enabled connection string for the saved server; a null setting
                // throws inside the try, so it also becomes false when throwOnError is off.
                var options = new DbContextOptionsBuilder<ServerDataMdfContext>()
                    .UseSqlServer(CreateServerDbSqlClientConnectionString(true, setting)).Options;
                using (new ServerDataMdfContext(options))
                {
                }
                // The login check runs only if building and disposing the context did not throw.
                return TestCurrentServerConnection(setting);
            }
            catch (Exception) when (!throwOnError)
            {
                // With throwOnError false, every exception from context creation and the login
                // check becomes false.
                return false;
            }
        }
        /// <summary>
        /// Always passes throwOnError false, so the task completes with false on failure instead of
        /// faulting.
        /// </summary>
        internal static Task<bool> ValidateServerDatabase(PreviousServer setting)
        {
            return Task.Run(() =>
            {
                return ValidateServerDatabase(setting, false);
            });
        }

        /// <summary>
        /// One table pass: TableName names both the target table and its `_Temp` copy,
        /// AssociatedGuidString is the MERGE key column, and SourceQuery selects the rows to merge.
        /// A table may appear in several strategies, as block_definition does.
        /// </summary>
        private sealed class TableCopyStrategy
        {
            public string TableName { get; set; }
            public string AssociatedGuidString { get; set; }
            public string SourceQuery { get; set; }
        }

        /// <summary>
        /// One column as returned by GetColumnSchema, with every field kept as a string.
        /// </summary>
        public class ColumnSchemaInfo
        {
            public string TableCatalog { get; set; }
            public string TableSchema { get; set; }
            public string TableName { get; set; }
            public string ColumnName { get; set; }
            public string DataType { get; set; }
        }
    }
}
