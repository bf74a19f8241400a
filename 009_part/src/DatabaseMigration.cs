/*
 * Copies a SQL Server Compact file to a temp path, can back it up beside the original and prune
 * old backups, upgrades the copy's schema version by version, then reads each listed table from
 * the copy and passes it, with an open SqlConnection, to TableCopier.bd. MigrateDatabase drives
 * the whole path and calls UpgradeSchema on the temp copy. Only when UpgradeSchema reports that a
 * step ran is the upgraded copy written back over the original file. After the upgrade, the first
 * row of one query in the copy is created or backfilled, and three commands then run on the
 * SqlConnection. Progress goes through a MigrationContext and ProgressReporter, called in a fixed
 * order around each table, and the temp path is the only state the two methods share.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlServerCe;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

/// <summary>
/// Static and without fields, so nothing carries over between calls; the two methods work together
/// only through the temp file whose path MigrateDatabase passes to UpgradeSchema.
/// </summary>
public static class DatabaseMigration
{
    /// <summary>
    /// Returns false only when filePath is null or empty, before any file is touched, and true for
    /// every run that reaches the end. Backup and schema-upgrade failures are swallowed. A failure
    /// in the first copy, in opening the temp file, in filling the default row, in reading a table
    /// or in the SQL Server commands propagates to the caller, after the finally has disposed the
    /// progress object.
    /// </summary>
    public static bool MigrateDatabase(string filePath, bool createBackup, bool showProgress)
    {
        // GetTempPath returns a path that ends with a directory separator, so joining it directly
        // to GetRandomFileName gives a new file name inside the temp folder. The path is built
        // even when the check below returns false, but nothing is created until the copy.
        string temp = Path.GetTempPath() + Path.GetRandomFileName();
        if (string.IsNullOrEmpty(filePath)) return false;
        // The copy overwrites any file already at temp and throws if filePath does not exist,
        // which nothing here catches. From this point on, every read, repair and upgrade works on
        // the temp copy. The original is written again only by the copy back after a successful
        // upgrade.
        File.Copy(filePath, temp, true);

        // The whole backup block sits inside a catch-all. Any exception, from creating the folder
        // to the final copy, ends the backup silently and the migration goes on without one.
        if (createBackup)
        {
            try
            {
                // dir is the folder of the original file and path is its base name without
                // extension. path is rewritten by the three replacements below and then becomes
                // part of the backup file name.
                var dir = Path.GetDirectoryName(filePath); string 
                    path = Path.GetFileNameWithoutExtension(filePath);
                // The backup folder is a subfolder of dir whose name comes from one resource id.
                // The existence check, the creation, the listing and the final copy all use that
                // same id, so they must change together.
                if (!Directory.Exists(Path.Combine(dir, StringResources.bq(1117131781))))
                    Directory.CreateDirectory(Path.Combine(dir, StringResources.bq(1117131781)));

                // Pruning has its own catch, so a failure while listing or deleting stops only the
                // pruning; the new backup below is still written.
                try
                {
                    int MaxBackups = 30;
                    // Lists the entries in the backup folder that match the resource pattern,
                    // newest LastWriteTime first. Index 0 is therefore the most recent backup and
                    // the end of the list holds the oldest.
                    var files = new DirectoryInfo(Path.Combine(dir, StringResources.bq(1117131781)))
                        .GetFileSystemInfos(StringResources.bq(1117131799)).OrderByDescending(f => f.LastWriteTime).ToList();
                    // Deletion happens only when the count exceeds MaxBackups, and then the 30
                    // newest are removed from the list so that only older ones are deleted. With
                    // 35 backups, entries 0 to 29 stay and the 5 oldest are deleted. With 30 or
                    // fewer, nothing is deleted. Pruning runs before the new copy is written, so
                    // the folder can hold 31 backups afterwards.
                    if (files.Count > MaxBackups)
                    {
                        files.RemoveRange(0, MaxBackups);
                        // A delete that throws ends this loop and is swallowed by the catch below,
                        // so any older entries after it in the list are kept.
                        foreach (var f in files)
                            f.Delete();
                    }
                }
                catch { }

                // The three replacements run in order on the base name, each on the result of the
                // one before, and all use the same replacement text. Singleline lets a dot in a
                // pattern match a newline as well.
                path = Regex.Replace(path, StringResources.bq(1117131811), StringResources.bq(1117131894), RegexOptions.Singleline);
                path = Regex.Replace(path, StringResources.bq(1117131901), StringResources.bq(1117131894), RegexOptions.Singleline);
                path = Regex.Replace(path, StringResources.bq(1117132219),
                    StringResources.bq(1117131894), RegexOptions.Singleline);
                // The format resource receives the cleaned base name as argument 0 and
                // DateTime.Now as argument 1. The source is temp, which has not been upgraded yet,
                // so the backup holds the file as it was before migration. Overwrite true replaces
                // an earlier backup that formats to the same name.
                File.Copy(temp, Path.Combine(dir, StringResources.bq(1117131781), string.Format(StringResources.bq(1117132251), path, DateTime.Now)), true);
            }
            catch { }
        }

        try
        {
            // An unknown or unraised version, an unreadable version value or a failed repair
            // throws out of UpgradeSchema and is swallowed here. The original stays unchanged and the migration
            // goes on with the temp copy as it is.
            if (UpgradeSchema(temp))
                File.Copy(temp, filePath, true);
        }
        catch (Exception) { }

        // Sits outside any try, so a temp file that cannot be opened throws straight out of
        // MigrateDatabase. It runs after the copy back, so the row it inserts or fills exists only
        // in the temp file that the table loop reads, not in filePath.
        using (SqlCeConnection cnn = new SqlCeConnection(ConnectionStrings.bv(temp)))
        {
            if (cnn.State != ConnectionState.Open) cnn.Open();

            // The result set must be updatable and scrollable, because the code both inserts
            // through it and moves to a row by absolute position before updating that row.
            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117132287), cnn))
            {
                using (SqlCeResultSet rdr = cmd.ExecuteResultSet(ResultSetOptions.Updatable | ResultSetOptions.Scrollable))
                {
                    // An empty result gets one new row with thirteen columns set. A nonempty
                    // result has only its first row checked. The five columns backfilled in the
                    // else branch get the same values this insert writes for them, so a null in
                    // any of them ends up as the value a new row would get.
                    if (!rdr.HasRows)
                    {
                        // CreateRecord returns a record laid out like the result set's columns.
                        // GetOrdinal turns each column name taken from a resource into its
                        // position before the value is set.
                        SqlCeUpdatableRecord rec = rdr.CreateRecord();
                        rec.SetValue(rec.GetOrdinal(StringResources.bq(1117132061)), false);
                        rec.SetValue(rec.GetOrdinal(StringResources.bq(1117132085)), StringResources.bq(1117132096));
                        rec.SetValue(rec.GetOrdinal(StringResources.bq(1117132108)), false);
                        rec.SetValue(rec.GetOrdinal(StringResources.bq(1117132121)), false);
                        // The numbers 1, 70, 9, 0 and 10 are written as given. Of the other eight
                        // columns, six get booleans and two get resource strings.
                        rec.SetValue(rec.GetOrdinal(StringResources.bq(1117132137)), 1);
                        rec.SetValue(rec.GetOrdinal(StringResources.bq(1117132152)), 70);
                        rec.SetValue(rec.GetOrdinal(StringResources.bq(1117132425)), 9);
                        rec.SetValue(rec.GetOrdinal(StringResources.bq(1117132440)), 0);
                        rec.SetValue(rec.GetOrdinal(StringResources.bq(1117132452)), 10);
                        rec.SetValue(rec.GetOrdinal(StringResources.bq(1117132477)), StringResources.bq(1117132493));
                        rec.SetValue(rec.GetOrdinal(StringResources.bq(1117132506)), false);
                        rec.SetValue(rec.GetOrdinal(StringResources.bq(1117132539)), true);
                        rec.SetValue(rec.GetOrdinal(StringResources.bq(1117132304)), false);
                        // Insert adds the record as the only row, since this branch runs only when
                        // the query returned none.
                        rdr.Insert(rec);
                    }
                    else if (rdr.ReadAbsolute(0))
                    {
                        // ReadAbsolute(0) moves to the first row and returns false when it cannot,
                        // and in that case nothing is filled. The five checks are independent. A
                        // column is written only when it holds DBNull, and any value already
                        // stored, including false or an empty string, is kept.
                        if (rdr.GetValue(rdr.GetOrdinal(StringResources.bq(1117132061))) is DBNull)
                        {
                            rdr.SetValue(rdr.GetOrdinal(StringResources.bq(1117132061)), false);
                            // Update follows each SetValue, so every filled column is written as
                            // its own update of the current row instead of one update at the end.
                            rdr.Update();
                        }
                        if (rdr.GetValue(rdr.GetOrdinal(StringResources.bq(1117132477))) is DBNull)
                        {
                            rdr.SetValue(rdr.GetOrdinal(StringResources.bq(1117132477)), StringResources.bq(1117132493));
                            rdr.Update();
                        }
                        if (rdr.GetValue(rdr.GetOrdinal(StringResources.bq(1117132506))) is DBNull)
                        {
                            rdr.SetValue(rdr.GetOrdinal(StringResources.bq(1117132506)), false);
                            rdr.Update();
                        }
                        // The only default of true among the five backfilled columns; it matches
                        // the insert branch above.
                        if (rdr.GetValue(rdr.GetOrdinal(StringResources.bq(1117132539))) is DBNull)
                        {
                            rdr.SetValue(rdr.GetOrdinal(StringResources.bq(1117132539)), true);
                            rdr.Update();
                        }
                        if (rdr.GetValue(rdr.GetOrdinal(StringResources.bq(1117132304))) is DBNull)
                        {
                            rdr.SetValue(rdr.GetOrdinal(StringResources.bq(1117132304)), false);
                            rdr.Update();
                        }
                    }

                }
            }
        }

        // Created before the try so the finally can dispose it, and created even when showProgress
        // is false. In that case no field is set and neither dt nor dx is called.
        MigrationContext progress = new MigrationContext();
        try
        {
            // The five flags are all set before dt() runs, and fu, fx and fy only after it. Keep
            // that order when adding fields.
            if (showProgress)
            {
                progress.fs = false;
                progress.gg = false;
                progress.gh = false;
                progress.gd = false;
                progress.fw = true;
                progress.dt();

                progress.fu = StringResources.bq(1117132337);
                progress.fx = StringResources.bq(1117132362);
                // fy receives filePath, the original location, not the temp copy that the loop
                // below actually reads.
                progress.fy = filePath;
            }

            // con reads the upgraded temp file and con1 uses the connection string built from
            // SqlServerSettings.az. Both are created here, but they are opened only inside the
            // loop or just after it.
            using (SqlCeConnection con = new SqlCeConnection(ConnectionStrings.bv(temp)))
            {
                using (SqlConnection con1 = new SqlConnection(ConnectionStrings.bw(SqlServerSettings.az())) )
                {
                    // fr runs once, after both connections are created but before the table list
                    // is built and before either connection is opened.
                    MigrationPreparer.fr();
                    // tables is used twice: its Count sets the totals before the loop and its
                    // enumeration drives the loop. The progress counts reach the total only if the
                    // two agree.
                    TableNameList tables = new TableNameList();
                    if (showProgress)
                        progress.ga = tables.Count;
                    // ec receives the table count and eb is called with 0 before the first table.
                    // eb(true) then follows once after each table is handed over.
                    ProgressReporter.ec(tables.Count);
                    ProgressReporter.eb(0);
                    foreach (string proj in tables)
                    {
                        // Opening inside the loop means the first table opens both connections and
                        // later tables find them already open. With an empty table list neither
                        // connection is opened here, which is why con1 is checked again after the
                        // loop.
                        if (con.State != ConnectionState.Open) con.Open();
                        if (con1.State != ConnectionState.Open) con1.Open();

                        // The query text is a resource prefix, the table name inserted as plain
                        // text, and a resource suffix. The command serves only as the holder of
                        // CommandText; the adapter below builds its own command on con.
                        using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117132387) + proj + StringResources.bq(1117132405), con))
                        {
                            DataTable dt = new DataTable();
                            SqlCeDataAdapter sda = new SqlCeDataAdapter(cmd.CommandText, con);
                            // Fill leaves an already open connection open, so con stays open from
                            // one table to the next.
                            sda.Fill(dt);
                            // A new DataTable has an empty name, so it is named after the source
                            // table before bd receives it together with con1.
                            dt.TableName = proj;
                            TableCopier.bd(dt, con1);
                        }
                        // Progress advances only after bd returns for that table. If bd or Fill
                        // throws, the loop stops, no later table is read, and the exception leaves
                        // MigrateDatabase through the finally.
                        ProgressReporter.eb(true);
                        // gb is raised once per handed-over table, against the total ga set before
                        // the loop.
                        if (showProgress)
                            progress.gb++;
                    }

                    // Needed for an empty table list, where the loop never opened con1; otherwise
                    // the check finds it open and does nothing.
                    if (con1.State != ConnectionState.Open) con1.Open();

                    // The scalar result is cast directly to int, so the query must return an
                    // Int32; a null result or a value of another type throws. The second command
                    // runs only when the first returns 0, so a nonzero result skips it.
                    using (SqlCommand cmd = new SqlCommand(StringResources.bq(1117132413), con1))
                    {
                        if ((int)cmd.ExecuteScalar() == 0)
                            using (SqlCommand cmd2 = new SqlCommand(StringResources.bq(1117132704), con1))
                                cmd2.ExecuteNonQuery();
                    }

                    // The original filePath, not the temp path, is passed as an nvarchar parameter
                    // of size int.MaxValue instead of being joined into the command text.
                    using (SqlCommand cmd = new SqlCommand(StringResources.bq(1117132765), con1))
                    {
                        cmd.Parameters.Add(StringResources.bq(1117132561), SqlDbType.NVarChar, int.MaxValue).Value = filePath;
                        cmd.ExecuteNonQuery();
                    }

                    // Same check-then-run pattern as the first pair: the second command runs only
                    // when the first returns 0, and the cast to int has the same requirement on
                    // the query's result.
                    using (SqlCommand cmd = new SqlCommand(StringResources.bq(1117132578), con1))
                    {
                        if ((int)cmd.ExecuteScalar() == 0)
                            using (SqlCommand cmd2 = new SqlCommand(StringResources.bq(1117132613), con1))
                                cmd2.ExecuteNonQuery();
                    }
                }
            }

            // dx runs only on the success path with progress on. An exception anywhere above skips
            // it, but the finally still disposes progress.
            if (showProgress) progress.dx();
        }
        finally
        {
            // progress is assigned before the try and never reset, so the dispose runs whether the
            // body finished or threw.
            if (progress != null)
                ((IDisposable)progress).Dispose();
        }
        // Reached only when every SQL Server step has finished. Earlier backup or upgrade failures
        // do not change this result.
        return true;
    }

    /// <summary>
    /// Brings the database file at databasePath up to the version handled by case 126, one version
    /// step per pass. Returns true if any step ran. Throws for an unreadable version value, a
    /// version with no case, or a version that a pass left unchanged.
    /// </summary>
    internal static bool UpgradeSchema(string databasePath)
    {
        // Set by every case that runs statements and never by case 126, so it stays false only
        // when the first pass already reads 126.
        bool upgraded = false;
        // Reset to false at the start of each pass. Only a case that ran statements sets it again,
        // so reaching case 126 ends the loop through the do-while condition.
        bool repeat;
        // Holds the version read on the previous pass. It is null on the first pass, so the first
        // comparison can never match.
        int? previous = null;
        // Each pass checks the file, reads the stored version, applies one step and loops. Every
        // case relies on its steps changing the stored version; a pass that leaves it unchanged
        // makes the next pass throw instead of running the same case again.
        do
        {
            repeat = false;
            // Each pass opens a new engine and verifies the file before reading the version, so a
            // file changed by the previous pass's statements is checked before the next case runs.
            // The engine is disposed before the connection opens.
            using (SqlCeEngine en = new SqlCeEngine(ConnectionStrings.bv(databasePath)))
            {
                if (!en.Verify())
                {
                    try
                    {
                        // Repair keeps every row it can recover. A SqlCeException it raises is
                        // rethrown and any other exception type passes through unchanged, so a
                        // failed repair always ends UpgradeSchema with an exception.
                        en.Repair(null, RepairOption.RecoverAllPossibleRows);
                    }
                    catch (SqlCeException ex) { throw ex; }
                }
            }

            // A new connection for each pass. The continue in each case leaves this using block,
            // which closes the connection before the next pass verifies the file again.
            using (SqlCeConnection cnn = new SqlCeConnection(ConnectionStrings.bv(databasePath)))
            {
                if (cnn.State != ConnectionState.Open) cnn.Open();

                int? cnt;
                using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117130880)
                    , cnn))
                    cnt = cmd.ExecuteScalar() as int?;
                if (cnt.HasValue)
                {
                    // Example: a first pass that reads 100 stores previous = 100 and runs case
                    // 100. If the second pass reads 100 again, this throws instead of running case
                    // 100 a second time. If it reads 101, case 101 runs next.
                    if (cnt == previous)
                        throw new Exception("The database version was not raised by the upgrade from version " + cnt.Value + ".");
                    previous = cnt;
                    // Every case ends in continue, which leaves the connection's using block and
                    // jumps to the do-while condition. Falling out of the switch happens only for
                    // a version with no case.
                    switch (cnt.Value)
                    {
                        // Version 126 runs no statement and leaves repeat false, so the loop ends
                        // and upgraded reports whether earlier passes did any work. Example: if
                        // the first pass reads 124 and each case raises the version by one, passes
                        // run 124 and 125, then 126 ends the loop with upgraded true.
                        case 126:
                            continue;
                        // The six statements run one by one in listed order on the same
                        // connection. If one throws, those before it stay applied to the temp
                        // file, and the exception leaves UpgradeSchema before repeat or upgraded
                        // is set.
                        case 89:
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117130920), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117130999), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117130815), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117131148), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117131209), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117131019), cnn))
                                cmd.ExecuteNonQuery();
                            repeat = true;
                            upgraded = true;
                            continue;
                        // No case exists for 90, so a file whose version reads 90, at the start or
                        // after case 89, reaches the throw after the switch instead of this case.
                        case 91:
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117131073), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117131392), cnn))
                                cmd.ExecuteNonQuery();
                            repeat = true;
                            upgraded = true;
                            continue;
                        // Five statements. As in every case before 117, any failing statement ends
                        // the whole upgrade, and the file keeps what this pass and earlier passes
                        // applied.
                        case 92:
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117131454), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117131513), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117131322), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117131387), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117131700), cnn))
                                cmd.ExecuteNonQuery();
                            repeat = true;
                            upgraded = true;
                            continue;
                        // Five statements. The version is read again only on the next pass, so
                        // that pass sees the combined effect of all five, not of each one
                        // separately.
                        case 93:
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117131762), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117131572), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117131628), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117133992), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117134062), cnn))
                                cmd.ExecuteNonQuery();
                            repeat = true;
                            upgraded = true;
                            continue;
                        // Nine statements run back to back on the connection opened at the start
                        // of this pass, and nothing checks the connection between them.
                        case 94:
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117133860), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117133928), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117134242), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117134295), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117134110), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117134183), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117134505), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117134574), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117134395), cnn))
                                cmd.ExecuteNonQuery();
                            repeat = true;
                            upgraded = true;
                            continue;
                        // Eight statements. Because a throw ends UpgradeSchema, the caller never
                        // sees upgraded, even when earlier passes set it, so the copy back to
                        // filePath is skipped.
                        case 95:
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117134449), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117134766), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117134823), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117134619), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117134671), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117132939), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117132994), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117133045), cnn))
                                cmd.ExecuteNonQuery();
                            repeat = true;
                            upgraded = true;
                            continue;
                        // Two statements, after which repeat makes the loop verify the file and
                        // read the version again.
                        case 96:
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117132851), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117132907), cnn))
                                cmd.ExecuteNonQuery();
                            repeat = true;
                            upgraded = true;
                            continue;
                        // Two statements. What the next pass does depends only on the version
                        // stored afterwards, not on which case ran last.
                        case 97:
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117133217), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117133288), cnn))
                                cmd.ExecuteNonQuery();
                            repeat = true;
                            upgraded = true;
                            continue;
                        // Three statements in fixed order; a failure in the second leaves the
                        // first applied and the third not run.
                        case 98:
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117133094), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117133531), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117133365), cnn))
                                cmd.ExecuteNonQuery();
                            repeat = true;
                            upgraded = true;
                            continue;
                        // Two statements, then the next pass reads the version afresh.
                        case 99:
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117133427), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117133743), cnn))
                                cmd.ExecuteNonQuery();
                            repeat = true;
                            upgraded = true;
                            continue;
                        // Fourteen statements, the longest list in the cases before 103. A throw
                        // at any of them leaves the file with only the statements that ran before
                        // it.
                        case 100:
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117133802), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117133600), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117133670), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117127848), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117127922), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117127734), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117127797), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117128116), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117127946), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117128034), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117128372), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117128197), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117128274), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117128608), cnn))
                                cmd.ExecuteNonQuery();
                            repeat = true;
                            upgraded = true;
                            continue;
                        // Four statements, run in order on the pass's connection.
                        case 101:
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117128671), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117128509), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117126809), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117126884), cnn))
                                cmd.ExecuteNonQuery();
                            repeat = true;
                            upgraded = true;
                            continue;
                        // Three statements, then the loop repeats.
                        case 102:
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117126691), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117126770), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117127109), cnn))
                                cmd.ExecuteNonQuery();
                            repeat = true;
                            upgraded = true;
                            continue;
                        // Nineteen statements, the most of any case. They run without a guard of
                        // their own, so the first failure among them stops the rest and ends the
                        // upgrade.
                        case 103:
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117126912), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117126990), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117127322), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117127387), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117127214), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117127283), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117127607), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117127678), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117127489), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117129866), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117129933), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117129745), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117129823), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117130150), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117130217), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117130023), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117130104), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117130285), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117130723), cnn))
                                cmd.ExecuteNonQuery();
                            repeat = true;
                            upgraded = true;
                            continue;
                        // Five statements, then the loop repeats.
                        case 104:
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117130526), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117130602), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117128886), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117128957), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117128779), cnn))
                                cmd.ExecuteNonQuery();
                            repeat = true;
                            upgraded = true;
                            continue;
                        // Two statements, then repeat sends the loop back to verify and read
                        // again.
                        case 105:
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117129094), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117129153), cnn))
                                cmd.ExecuteNonQuery();
                            repeat = true;
                            upgraded = true;
                            continue;
                        // Two statements, then the loop repeats.
                        case 106:
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117129212), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117129029), cnn))
                                cmd.ExecuteNonQuery();
                            repeat = true;
                            upgraded = true;
                            continue;
                        // Seven statements in fixed order.
                        case 107:
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117129344), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117129427), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117129262), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117129611), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117129689), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117129531), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117140123), cnn))
                                cmd.ExecuteNonQuery();
                            repeat = true;
                            upgraded = true;
                            continue;
                        // Three statements, then the next pass reads the version.
                        case 108:
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117140182), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117139994), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117140075), cnn))
                                cmd.ExecuteNonQuery();
                            repeat = true;
                            upgraded = true;
                            continue;
                        // Ten statements run in order, each on its own; an exception from any of
                        // them leaves UpgradeSchema at once.
                        case 109:
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117140390), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117140470), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117140302), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117140623), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117140706), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117140537), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117140593), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117140923), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117140745), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117140815), cnn))
                                cmd.ExecuteNonQuery();
                            repeat = true;
                            upgraded = true;
                            continue;
                        // Nine statements, then the loop repeats.
                        case 110:
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117139082), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117139158), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117138970), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117139045), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117139385), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117139213), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117139289), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117139632), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117139462), cnn))
                                cmd.ExecuteNonQuery();
                            repeat = true;
                            upgraded = true;
                            continue;
                        // Two statements; the cases from here through 116 are short, and each
                        // still depends on the next pass reading a version different from this
                        // one.
                        case 111:
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117139517), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117139580), cnn))
                                cmd.ExecuteNonQuery();
                            repeat = true;
                            upgraded = true;
                            continue;
                        // Two statements, then the loop repeats.
                        case 112:
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117139899), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117139725), cnn))
                                cmd.ExecuteNonQuery();
                            repeat = true;
                            upgraded = true;
                            continue;
                        // Two statements, then the loop repeats.
                        case 113:
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117139784), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117142148), cnn))
                                cmd.ExecuteNonQuery();
                            repeat = true;
                            upgraded = true;
                            continue;
                        // Two statements, then the loop repeats.
                        case 114:
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117142211), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117142037), cnn))
                                cmd.ExecuteNonQuery();
                            repeat = true;
                            upgraded = true;
                            continue;
                        // Two statements, then the loop repeats.
                        case 115:
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117142096), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117142419), cnn))
                                cmd.ExecuteNonQuery();
                            repeat = true;
                            upgraded = true;
                            continue;
                        // Three statements. This is the last case where a failing statement ends
                        // UpgradeSchema directly instead of being caught.
                        case 116:
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117142478), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117142298), cnn))
                                cmd.ExecuteNonQuery();
                            using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117142375), cnn))
                                cmd.ExecuteNonQuery();
                            repeat = true;
                            upgraded = true;
                            continue;
                        // From 117 on, each step has its own try, so one failing step does not
                        // stop the rest of the case. A failed step is silently skipped, and the
                        // version is read again on the next pass, which throws if the version
                        // was not raised.
                        case 117:
                            // repeat and upgraded are set even when all thirteen guarded
                            // statements fail, so whether the upgrade goes on rests entirely on
                            // the version the next pass reads.
                            try
                            {
                                using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117142690), cnn))
                                    cmd.ExecuteNonQuery();
                            }
                            catch (Exception) { }
                            try
                            {
                                using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117142761), cnn))
                                    cmd.ExecuteNonQuery();
                            }
                            catch (Exception) { }
                            try
                            {
                                using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117142588), cnn))
                                    cmd.ExecuteNonQuery();
                            }
                            catch (Exception) { }
                            try
                            {
                                using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117142925), cnn))
                                    cmd.ExecuteNonQuery();
                            }
                            catch (Exception) { }
                            try
                            {
                                using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117143008), cnn))
                                    cmd.ExecuteNonQuery();
                            }
                            catch (Exception) { }
                            try
                            {
                                using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117142830), cnn))
                                    cmd.ExecuteNonQuery();
                            }
                            catch (Exception) { }
                            try
                            {
                                using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117142893), cnn))
                                    cmd.ExecuteNonQuery();
                            }
                            catch (Exception) { }
                            try
                            {
                                using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117141178), cnn))
                                    cmd.ExecuteNonQuery();
                            }
                            catch (Exception) { }
                            try
                            {
                                using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117140992), cnn))
                                    cmd.ExecuteNonQuery();
                            }
                            catch (Exception) { }
                            try
                            {
                                using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117141081), cnn))
                                    cmd.ExecuteNonQuery();
                            }
                            catch (Exception) { }
                            try
                            {
                                using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117141428), cnn))
                                    cmd.ExecuteNonQuery();
                            }
                            catch (Exception) { }
                            try
                            {
                                using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117141258), cnn))
                                    cmd.ExecuteNonQuery();
                            }
                            catch (Exception) { }
                            try
                            {
                                using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117141329), cnn))
                                    cmd.ExecuteNonQuery();
                            }
                            catch (Exception) { }
                            repeat = true;
                            upgraded = true;
                            continue;
                        case 118:
                            // Eight guarded statements. The catch takes every exception type, so
                            // nothing thrown in this case reaches MigrateDatabase.
                            try
                            {
                                using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117141644), cnn))
                                    cmd.ExecuteNonQuery();
                            }
                            catch (Exception) { }
                            try
                            {
                                using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117141714), cnn))
                                    cmd.ExecuteNonQuery();
                            }
                            catch (Exception) { }
                            try
                            {
                                using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117141528), cnn))
                                    cmd.ExecuteNonQuery();
                            }
                            catch (Exception) { }
                            try
                            {
                                using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117141608), cnn))
                                    cmd.ExecuteNonQuery();
                            }
                            catch (Exception) { }
                            try
                            {
                                using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117141950), cnn))
                                    cmd.ExecuteNonQuery();
                            }
                            catch (Exception) { }
                            try
                            {
                                using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117141767), cnn))
                                    cmd.ExecuteNonQuery();
                            }
                            catch (Exception) { }
                            try
                            {
                                using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117141829), cnn))
                                    cmd.ExecuteNonQuery();
                            }
                            catch (Exception) { }
                            try
                            {
                                using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117136018), cnn))
                                    cmd.ExecuteNonQuery();
                            }
                            catch (Exception) { }
                            repeat = true;
                            upgraded = true;
                            continue;
                        case 119:
                            // Twelve guarded statements, run in order whether or not the earlier
                            // ones succeeded.
                            try
                            {
                                using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117136073), cnn))
                                    cmd.ExecuteNonQuery();
                            }
                            catch (Exception) { }
                            try
                            {
                                using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117135883), cnn))
                                    cmd.ExecuteNonQuery();
                            }
                            catch (Exception) { }
                            try
                            {
                                using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117135951), cnn))
                                    cmd.ExecuteNonQuery();
                            }
                            catch (Exception) { }
                            try
                            {
                                using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117136279), cnn))
                                    cmd.ExecuteNonQuery();
                            }
                            catch (Exception) { }
                            try
                            {
                                using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117136356), cnn))
                                    cmd.ExecuteNonQuery();
                            }
                            catch (Exception) { }
                            try
                            {
                                using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117136189), cnn))
                                    cmd.ExecuteNonQuery();
                            }
                            catch (Exception) { }
                            try
                            {
                                using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117136531), cnn))
                                    cmd.ExecuteNonQuery();
                            }
                            catch (Exception) { }
                            try
                            {
                                using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117136610), cnn))
                                    cmd.ExecuteNonQuery();
                            }
                            catch (Exception) { }
                            try
                            {
                                using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117136442), cnn))
                                    cmd.ExecuteNonQuery();
                            }
                            catch (Exception) { }
                            try
                            {
                                using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117136787), cnn))
                                    cmd.ExecuteNonQuery();
                            }
                            catch (Exception) { }
                            try
                            {
                                using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117136852), cnn))
                                    cmd.ExecuteNonQuery();
                            }
                            catch (Exception) { }
                            try
                            {
                                using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117136664), cnn))
                                    cmd.ExecuteNonQuery();
                            }
                            catch (Exception) { }
                            repeat = true;
                            upgraded = true;
                            continue;
                        case 120:
                            // Four guarded statements, each skipped silently on failure.
                            try
                            {
                                using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117136727), cnn))
                                    cmd.ExecuteNonQuery();
                            }
                            catch (Exception) { }
                            try
                            {
                                using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117135012), cnn))
                                    cmd.ExecuteNonQuery();
                            }
                            catch (Exception) { }
                            try
                            {
                                using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117135101), cnn))
                                    cmd.ExecuteNonQuery();
                            }
                            catch (Exception) { }
                            try
                            {
                                using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117134920), cnn))
                                    cmd.ExecuteNonQuery();
                            }
                            catch (Exception) { }
                            repeat = true;
                            upgraded = true;
                            continue;
                        case 121:
                            // Two guarded statements.
                            try
                            {
                                using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117135239), cnn))
                                    cmd.ExecuteNonQuery();
                            }
                            catch (Exception) { }
                            try
                            {
                                using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117135323), cnn))
                                    cmd.ExecuteNonQuery();
                            }
                            catch (Exception) { }
                            repeat = true;
                            upgraded = true;
                            continue;
                        case 122:
                            // Four guarded statements.
                            try
                            {
                                using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117135126), cnn))
                                    cmd.ExecuteNonQuery();
                            }
                            catch (Exception) { }
                            try
                            {
                                using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117135197), cnn))
                                    cmd.ExecuteNonQuery();
                            }
                            catch (Exception) { }
                            try
                            {
                                using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117135523), cnn))
                                    cmd.ExecuteNonQuery();
                            }
                            catch (Exception) { }
                            try
                            {
                                using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117135599), cnn))
                                    cmd.ExecuteNonQuery();
                            }
                            catch (Exception) { }
                            repeat = true;
                            upgraded = true;
                            continue;
                        case 123:
                            // Two guarded statements.
                            try
                            {
                                using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117135402), cnn))
                                    cmd.ExecuteNonQuery();
                            }
                            catch (Exception) { }
                            try
                            {
                                using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117135481), cnn))
                                    cmd.ExecuteNonQuery();
                            }
                            catch (Exception) { }
                            repeat = true;
                            upgraded = true;
                            continue;
                        case 124:
                            // Three guarded statements.
                            try
                            {
                                using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117135796), cnn))
                                    cmd.ExecuteNonQuery();
                            }
                            catch (Exception) { }
                            try
                            {
                                using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117135742), cnn))
                                    cmd.ExecuteNonQuery();
                            }
                            catch (Exception) { }
                            try
                            {
                                using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117138139), cnn))
                                    cmd.ExecuteNonQuery();
                            }
                            catch (Exception) { }
                            repeat = true;
                            upgraded = true;
                            continue;
                        case 125:
                            // Two guarded statements; a next pass that reads 126 ends the loop
                            // through case 126.
                            try
                            {
                                using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117137942), cnn))
                                    cmd.ExecuteNonQuery();
                            }
                            catch (Exception) { }
                            try
                            {
                                using (SqlCeCommand cmd = new SqlCeCommand(StringResources.bq(1117138005), cnn))
                                    cmd.ExecuteNonQuery();
                            }
                            catch (Exception) { }
                            repeat = true;
                            upgraded = true;
                            continue;
                    }
                    // Reached for a version with no case: anything below 89, the value 90, or
                    // anything above 126. The message text comes from a resource.
                    throw new Exception(StringResources.bq(1117138320));
                }
                // Reached when the version query gave no Int32 value. previous and upgraded are
                // discarded along with the exception.
                throw new Exception(StringResources.bq(1117138430));
            }
        } while (repeat);
        // True when any pass ran a case with statements; false when the very first pass read 126.
        return upgraded;
    }
}
