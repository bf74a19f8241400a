/*
 * Rebuilds the objects of a copied drawing in the active AutoCAD document from working-database
 * rows that belong to a source drawing, given by its GUID, and then points those rows at the new
 * objects. It reads the source's segment, entity and device rows and recreates or restores one
 * device block reference per entity. It records old-to-new handles, stages them in TmpEntityList
 * and applies them with UpdateEntityHandle. It then draws a polyline between the centres of each
 * remapped block pair, stages those handles and applies them with UpdateSegmentHandle. The
 * document stays locked throughout, each AutoCAD pass commits in its own transaction, and each
 * working-database step uses a fresh context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Serilog;
using jalnenex.Data;

namespace CircuitTools.Initialization
{
    using Autodesk.AutoCAD.DatabaseServices;
    using Autodesk.AutoCAD.Geometry;
    using Autodesk.AutoCAD.Runtime;

    using jalnenex.Dialogs;
    using jalnenex.workingdb;
    using jalnenex.projectdb;
    using CircuitTools.Data;
    using CircuitTools.Project;
    using AlriMex.Infrastructure.Database;
    using Microsoft.EntityFrameworkCore;
    using zalrora.Settings;
    using Autodesk.AutoCAD.ApplicationServices;
    using Autodesk.AutoCAD.Colors;
    using SytaRa.Logging;

    public partial class Commands
    {
        /// <summary>
        /// Internal method to remap references to components in a copied model.
        /// </summary>
        private static bool RebuildDrawingEntities(Guid oldFileGuid)
        {
            // Works on whichever drawing is active: drawingId is the GUID of this target drawing,
            // while oldFileGuid names the drawing whose rows are read.
            Document doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            Guid drawingId = EmptyState.GetDrawingId(doc);
            // With either GUID empty, the rows can be neither selected nor stamped, so nothing is
            // touched. This is the only false return; later failures are logged and the method
            // still returns true unless an exception escapes a working-database step.
            if (drawingId == Guid.Empty || oldFileGuid == Guid.Empty)
            {
                Log.Warning("RemapComponents: Invalid GUIDs: oldFileGuid {oldFileGuid} {drawingId}", oldFileGuid, drawingId);
                return false;
            }

            Log.Information("RemapComponents: removing {0} {1}", oldFileGuid, drawingId);

            // handlesToAdd maps source entity handle to the handle of a newly created block
            // reference, and only new blocks enter it. polylinesToAdd maps in the opposite
            // direction, from new polyline handle to the source segment's handle.
            Dictionary<string, string> handlesToAdd = new Dictionary<string, string>();
            Dictionary<string, string> polylinesToAdd = new Dictionary<string, string>();

            // The dialog is closed only on normal completion; the outer finally disposes it on
            // every path, including when an exception propagates.
            var progressDialog = new JalnenexProgressDialog();
            try
            {
                progressDialog.AutoClose = false;
                progressDialog.CancelButton = true;
                progressDialog.Marquee = true;
                progressDialog.Show();
                progressDialog.Line1 = "Steel beams are imported into the drawing...";
                progressDialog.Title = "JALNENEX";
                progressDialog.ShowTimeRemaining = false;

                // The lock is held across both AutoCAD transactions and every working-database
                // step, so the document cannot change between placing blocks and drawing the
                // polylines that depend on them.
                using (var documentLock = doc.LockDocument())
                {
                    Database db = doc.Database;

                    List<SegmentTable> listFrom = new List<SegmentTable>();
                    List<EntitiesTable> entityList = new List<EntitiesTable>();
                    List<DeviceTable> deviceList = new List<DeviceTable>();

                    using (var dbWorking = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(PathHelper.DefaultWorkingDatabaseName)))
                    {
                        try
                        {
                            // Change tracking is switched off because this context only reads
                            // rows.
                            dbWorking.ChangeTracker.AutoDetectChangesEnabled = false;

                            DatabaseTimeoutConfig.SetContextTimeout(dbWorking, TimeoutType.BULK_OPERATION);

                            // Rows are chosen purely by the source drawing's GUID; rows already
                            // stored under the target drawingId are not read.
                            listFrom = dbWorking.SegmentTables
                                .Where(x => x.DrawingId == oldFileGuid)
                                .ToList();

                            Log.Information("RemapComponents: Retrieved {Count} segments from working DB for {DrawingId}",
                                listFrom.Count, oldFileGuid);

                            entityList = dbWorking.EntitiesTables
                                .Where(x => x.DrawingId == oldFileGuid)
                                .ToList();

                            Log.Information("RemapComponents: Retrieved {Count} entities from working DB for {DrawingId}",
                                entityList.Count, oldFileGuid);

                            // Each device is looked up once however many entities use it, e.g. 50
                            // entity rows sharing 3 devices yield 3 ids.
                            List<Guid> deviceIds = entityList
                                .Select(x => x.DeviceId)
                                .Distinct()
                                .ToList();

                            // The ToList before Where fetches every device row, with both default
                            // block definitions loaded, and filters against deviceIds in memory
                            // rather than in the query.
                            deviceList = dbWorking.DeviceTables
                                .Include(d => d.DefaultBlockDefinition_BlockId)
                                .Include(d => d.DefaultBlockDefinition_RiserBlockId)
                                .ToList()
                                .Where(d => deviceIds.Contains(d.DeviceId))
                                .ToList();
                        }
                        finally
                        {
                            dbWorking.Dispose();
                        }
                    }

                    List<TmpEntityList> tmpEntityListList = new List<TmpEntityList>();
                    List<TmpEntityList> tmpEntityListList1 = new List<TmpEntityList>();

                    using (Transaction trans = db.TransactionManager.StartTransaction())
                    {
                        try
                        {
                            // Rows with no handle or an empty DeviceId are skipped, so they
                            // produce neither a block nor a handle mapping.
                            foreach (EntitiesTable item in entityList.Where(x => x.EntityHandle != null && x.DeviceId != Guid.Empty))
                            {
                                // deviceTable is null when no loaded device row matches; it is
                                // passed on by reference as it is.
                                DeviceTable deviceTable = deviceList.FirstOrDefault(x => x.DeviceId == item.DeviceId);

                                // A null id means no block definition is available for this
                                // device; the entity is then skipped and gets no mapping.
                                ObjectId deviceBlockId = PatternCache.CreateExportDeviceBlockAndLayer(ref db, trans, ref deviceTable, out _, false, null, false, true, db, null);

                                if (deviceBlockId != ObjectId.Null)
                                {
                                    try
                                    {
                                        bool createNewBlockReference = false;

                                        // Stored handles are hexadecimal strings. Text that does
                                        // not parse throws here, and the per-entity catch below
                                        // logs it and moves on.
                                        var existingHandle = new Handle(long.Parse(item.EntityHandle, System.Globalization.NumberStyles.HexNumber));
                                        // Because the drawing is a copy, the old handle may still
                                        // exist here. The existing object is kept only if it is a
                                        // block reference whose stored device id equals the row's
                                        // DeviceId; every other outcome creates a new block.
                                        if (db.TryGetObjectId(existingHandle, out ObjectId oldObjectId))
                                        {
                                            DBObject oldEntity = null;
                                            BlockReference refSource = null;

                                            try
                                            {
                                                // Erased objects are opened too. If opening fails,
                                                // refSource stays null, which forces a new block
                                                // reference.
                                                oldEntity = trans.GetObject(oldObjectId, OpenMode.ForRead, true, true);
                                                refSource = oldEntity as BlockReference;
                                            }
                                            catch (System.Exception)
                                            {
                                            }

                                            if (refSource == null)
                                            {
                                                createNewBlockReference = true;
                                            }
                                            else if (PatternCache.TryGetDeviceId(PatternCache.ReadDeviceData(ref refSource, trans), out Guid refDeviceId))
                                            {
                                                if (refDeviceId != item.DeviceId)
                                                {
                                                    createNewBlockReference = true;
                                                }
                                            }
                                            else
                                            {
                                                createNewBlockReference = true;
                                            }

                                            // A kept object is upgraded to write, and if it was
                                            // erased, Erase(false) restores it. No mapping is
                                            // recorded because its handle does not change.
                                            if (!createNewBlockReference)
                                            {
                                                if (!oldEntity.IsWriteEnabled)
                                                {
                                                    oldEntity = trans.GetObject(oldObjectId, OpenMode.ForWrite, true, true);
                                                }

                                                if (oldEntity.IsErased)
                                                {
                                                    oldEntity.Erase(false);
                                                }
                                            }
                                        }
                                        else
                                        {
                                            createNewBlockReference = true;
                                        }

                                        if (createNewBlockReference)
                                        {
                                            BlockTable bt = (BlockTable)trans.GetObject(db.BlockTableId, OpenMode.ForRead);

                                            BlockTableRecord ms = (BlockTableRecord)trans.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite, true, true);

                                            BlockTableRecord btrDevice = trans.GetObject(deviceBlockId, OpenMode.ForRead) as BlockTableRecord;

                                            // The reference is placed at the stored LocX/LocY on z
                                            // = 0 in model space. The handle read below exists
                                            // only once it has been appended to the database.
                                            BlockReference br = new BlockReference(new Point3d((double)item.LocX, (double)item.LocY, 0), deviceBlockId);
                                            ms.AppendEntity(br);

                                            trans.AddNewlyCreatedDBObject(br, true);

                                            // Store the mapping: oldHandle -> newHandle
                                            if (!handlesToAdd.TryAdd(item.EntityHandle, br.Handle.ToString()))
                                            {
                                                // When two rows share one old handle, both blocks
                                                // are still drawn, but the mapping keeps the first
                                                // block's new handle.
                                                Log.Warning("RemapComponents: handlesToAdds exist {oldHandle}", item.EntityHandle);
                                            }

                                            // The project's insert scale is used when it is set
                                            // and non-zero; otherwise the device's DefaultScale is
                                            // used if it is positive. Either value is multiplied
                                            // by DIMSCALE when UseDimScale is on and DIMSCALE is
                                            // positive. Example: setting empty, DefaultScale 2 and
                                            // DIMSCALE 10 give a factor of 20.
                                            double? scale = SettingsHelper.CurrentProjectSettings.GetScaledInsertDeviceScale();

                                            if (!scale.HasValue || scale == 0)
                                            {
                                                // If DefaultScale is null, zero or negative, the
                                                // reference's scale factors are left as created.
                                                scale = (double?)deviceTable.DefaultScale;
                                                if (scale != null && scale > 0)
                                                {
                                                    var scale1 = (double)scale;

                                                    if (SettingsHelper.CurrentProjectSettings.UseDimScale && db.Dimscale > 0)
                                                    {
                                                        scale1 *= db.Dimscale;
                                                    }

                                                    br.ScaleFactors = new Scale3d(scale1);
                                                }
                                            }
                                            else
                                            {
                                                // Example: a setting of 0.5 with UseDimScale on and
                                                // DIMSCALE 4 gives a factor of 2.
                                                var scale1 = scale.Value;

                                                if (SettingsHelper.CurrentProjectSettings.UseDimScale && db.Dimscale > 0)
                                                {
                                                    scale1 *= db.Dimscale;
                                                }

                                                br.ScaleFactors = new Scale3d(scale1);
                                            }

                                            // A missing rotation becomes 0, and the value is
                                            // assigned unchanged to the rotation. A stored
                                            // BlockScale is applied after this without any
                                            // DIMSCALE factor.
                                            br.Rotation = (double)item.BlockRotation.GetValueOrDefault();
                                            // A stored block scale replaces the scale set above.
                                            if (item.BlockScale.HasValue)
                                                br.ScaleFactors = new Scale3d((double)item.BlockScale.Value);

                                            LayerTable lt = trans.GetObject(db.LayerTableId, OpenMode.ForRead) as LayerTable;
                                            ObjectId layerId = ObjectId.Null;
                                            // The device's normalized layer name is used, and the
                                            // layer is created if it is missing. If the normalized
                                            // name is empty or the layer table could not be
                                            // opened, the reference goes on the current layer
                                            // (CLAYER).
                                            if (!string.IsNullOrEmpty(NormalizeSymbolName(deviceTable.DefaultLayer)) && lt != null)
                                            {
                                                if (!lt.Has(NormalizeSymbolName(deviceTable.DefaultLayer)))
                                                {
                                                    var ltr = new LayerTableRecord();
                                                    ltr.Name = NormalizeSymbolName(deviceTable.DefaultLayer);

                                                    // The layer table is opened for write only for the
                                                    // Add and then returned to read.
                                                    if (!lt.IsWriteEnabled)
                                                    {
                                                        lt.UpgradeOpen();
                                                    }

                                                    lt.Add(ltr);
                                                    trans.AddNewlyCreatedDBObject(ltr, true);

                                                    if (lt.IsWriteEnabled)
                                                    {
                                                        lt.DowngradeOpen();
                                                    }

                                                    if (deviceTable.DefaultColor != null)
                                                    {
                                                        // DefaultColor is written as eight hex digits and
                                                        // parsed by WPF as ARGB, e.g. 0xFF00FF00 becomes
                                                        // "#FF00FF00", opaque green. A string that does not
                                                        // parse to a Color leaves the new layer's colour
                                                        // unset.
                                                        if (System.Windows.Media.ColorConverter.ConvertFromString("#" + ((int)deviceTable.DefaultColor).ToString("X8")) is System.Windows.Media.Color clr)
                                                        {
                                                            // Unless true colour is enabled for device layers,
                                                            // the RGB value is reduced to the colour index that
                                                            // AutoCAD gives for it and stored as an ACI colour.
                                                            if (!SettingsHelper.CurrentProjectSettings.UseTrueColorForDeviceLayers)
                                                            {
                                                                var indexColor = Autodesk.AutoCAD.Colors.Color.FromRgb(clr.R, clr.G, clr.B).ColorIndex;
                                                                ltr.Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(ColorMethod.ByAci, indexColor);
                                                            }
                                                            else
                                                            {
                                                                ltr.Color = Autodesk.AutoCAD.Colors.Color.FromColor(clr);
                                                            }
                                                        }
                                                    }

                                                    if (ltr.IsWriteEnabled)
                                                    {
                                                        ltr.DowngradeOpen();
                                                    }
                                                }

                                                // This lookup runs after any creation above, so it
                                                // resolves both existing and just-added layers.
                                                layerId = lt[NormalizeSymbolName(deviceTable.DefaultLayer)];
                                            }
                                            else
                                            {
                                                layerId = db.Clayer;
                                            }

                                            br.SetLayerId(layerId, true);

                                            // Stamps the device identity onto the new reference,
                                            // using its block definition.
                                            BlockReferenceSetup.SetDeviceId(ref btrDevice, trans, ref br);
                                        }
                                    }
                                    catch (System.Exception ex)
                                    {
                                        // A failure for one entity is logged and the loop
                                        // continues with the next. Changes already made for that
                                        // entity stay in the open transaction.
                                        ErrorLogger.LogException(ex, string.Empty, "Commands.RemapComponents.Step22", "Commands.cs", 2824);
                                    }
                                }
                            }

                            // A single commit covers all entities. If an exception escapes the
                            // per-entity handler, every block placed in this pass is aborted, yet
                            // the entries already in handlesToAdd remain and are still staged
                            // below.
                            trans.Commit();
                        }
                        catch (System.Exception ex)
                        {
                            ErrorLogger.LogException(ex, string.Empty, "Commands.RemapComponents.Step22", "Commands.cs", 2836);
                            trans.Abort();
                        }
                    }

                    // Each mapping becomes one row: target drawing with new handle, and source
                    // drawing with previous handle.
                    foreach (string key in handlesToAdd.Keys)
                    {
                        TmpEntityList listEntry = new TmpEntityList()
                        {
                            Id = Guid.NewGuid(),
                            DrawingId = drawingId,
                            EntityHandle = handlesToAdd[key],
                            PreviousEntityHandle = key,
                            PreviousDrawingId = oldFileGuid
                        };

                        tmpEntityListList.Add(listEntry);
                    }

                    Log.Information("RemapComponents: Prepared {Count} entity mappings for {Old} to {New}",
                     tmpEntityListList.Count, oldFileGuid, drawingId);

                    // Only the first five mappings are logged, as a sample.
                    foreach (var entry in tmpEntityListList.Take(5))
                    {
                        Log.Information("RemapComponents: Mapping {OldDrawing}:{OldHandle} -> {NewDrawing}:{NewHandle}",
                            entry.PreviousDrawingId, entry.PreviousEntityHandle, entry.DrawingId, entry.EntityHandle);
                    }

                    bool useWorkingDatabase = false;

                    using (var dbWorking1 = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(PathHelper.DefaultWorkingDatabaseName)))
                    {
                        try
                        {
                            DatabaseTimeoutConfig.SetContextTimeout(dbWorking1, TimeoutType.BULK_OPERATION);
                            // The staging table is emptied first, so only this run's entity
                            // mappings are present. They are saved in this context and then read
                            // by UpdateEntityHandle, which runs in the next context.
                            DatabaseOperationsHelper.ClearTmpEntityList(dbWorking1);
                            dbWorking1.TmpEntityLists.AddRange(tmpEntityListList);
                            dbWorking1.SaveChanges();

                            Log.Information("RemapComponents: Saved {Count} TmpEntityList records", tmpEntityListList.Count);
                        }
                        finally
                        {
                            dbWorking1.Dispose();
                        }
                    }

                    using (var dbWorking2 = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(PathHelper.DefaultWorkingDatabaseName)))
                    {
                        try
                        {
                            dbWorking2.ChangeTracker.AutoDetectChangesEnabled = false;

                            DatabaseTimeoutConfig.SetContextTimeout(dbWorking2, TimeoutType.BULK_OPERATION);

                            // This must run before the staging table is cleared again for the
                            // polyline mappings, because that clear removes these entity rows.
                            var entityUpdateResult = dbWorking2.UpdateEntityHandle();

                            if (entityUpdateResult.Success)
                            {
                                Log.Information("RemapComponents: EntitiesTable update successful, {Count} records updated",
                                    entityUpdateResult.RecordsAffected);
                                // This flag gates the cache invalidation at the end together with
                                // the segment update's result.
                                useWorkingDatabase = true;
                            }
                            else
                            {
                                Log.Warning("RemapComponents: EntitiesTable update failed, falling back: {Error}", entityUpdateResult.ErrorMessage);

                                if (entityUpdateResult.Exception != null)
                                {
                                    ErrorLogger.LogException(entityUpdateResult.Exception, string.Empty, "Commands.RemapComponents.Step22", "Commands.cs", 2902);
                                }
                            }
                        }
                        finally
                        {
                            dbWorking2.Dispose();
                        }
                    }

                    using (var trans = db.TransactionManager.StartTransaction())
                    {
                        try
                        {
                            // Only segments with both end handles recorded are considered.
                            foreach (SegmentTable item in listFrom.Where(x => x.EntityHandle1 != null && x.EntityHandle2 != null))
                            {
                                try
                                {
                                    ObjectId entityObjectId1 = ObjectId.Null;
                                    ObjectId entityObjectId2 = ObjectId.Null;

                                    // A segment is redrawn only when both of its ends received new
                                    // block references. An end restored in place is not in
                                    // handlesToAdd, so such a segment gets no polyline and no
                                    // mapping.
                                    if (!handlesToAdd.ContainsKey(item.EntityHandle1) || !handlesToAdd.ContainsKey(item.EntityHandle2))
                                    {
                                        continue;
                                    }

                                    // These are the handles of the blocks created in the previous
                                    // transaction, which has already committed.
                                    var handle1 = new Handle(long.Parse(handlesToAdd[item.EntityHandle1], System.Globalization.NumberStyles.HexNumber));
                                    var handle2 = new Handle(long.Parse(handlesToAdd[item.EntityHandle2], System.Globalization.NumberStyles.HexNumber));

                                    if (db.TryGetObjectId(handle1, out entityObjectId1) && db.TryGetObjectId(handle2, out entityObjectId2))
                                    {
                                        BlockReference fromBlockReference = trans.GetObject(entityObjectId1, OpenMode.ForRead, true, true) as BlockReference;
                                        if (fromBlockReference == null)
                                        {
                                            continue;
                                        }

                                        Extents3d exfrom = new Extents3d();
                                        try
                                        {
                                            // Bounds is read first and then overwritten by the
                                            // best-fit extents. If the best fit throws, the Bounds
                                            // value stays; if both fail, the default extents are
                                            // used for the centre.
                                            var ex_from = fromBlockReference.Bounds;
                                            exfrom = ex_from.GetValueOrDefault();
                                            exfrom = fromBlockReference.GeometryExtentsBestFit();
                                        }
                                        catch (System.Exception ex)
                                        {
                                            ErrorLogger.LogException(ex, string.Empty, "Commands.RemapComponents.Step22", "Commands.cs", 3062);
                                        }

                                        // The centre is the midpoint of the extents, e.g. min
                                        // (2,4) and max (6,10) give (4,7). The polyline runs
                                        // between the two block centres on z = 0.
                                        double deviceCll1 = exfrom.MinPoint.Y + (exfrom.MaxPoint.Y - exfrom.MinPoint.Y) / 2;
                                        double deviceCll2 = exfrom.MinPoint.X + (exfrom.MaxPoint.X - exfrom.MinPoint.X) / 2;
                                        Point3d pline_from = new Point3d(deviceCll2, deviceCll1, 0);

                                        BlockReference toBlockReference = trans.GetObject(entityObjectId2, OpenMode.ForRead, true, true) as BlockReference;
                                        if (toBlockReference == null)
                                        {
                                            continue;
                                        }

                                        Extents3d exto = new Extents3d();
                                        try
                                        {
                                            var ex_to = toBlockReference.Bounds;
                                            exto = ex_to.GetValueOrDefault();
                                            exto = toBlockReference.GeometryExtentsBestFit();
                                        }
                                        catch (System.Exception ex)
                                        {
                                            ErrorLogger.LogException(ex, string.Empty, "Commands.RemapComponents.Step22", "Commands.cs", 3095);
                                        }

                                        double endDeviceCll1 = exto.MinPoint.Y + (exto.MaxPoint.Y - exto.MinPoint.Y) / 2;
                                        double endDeviceCll2 = exto.MinPoint.X + (exto.MaxPoint.X - exto.MinPoint.X) / 2;

                                        Point3d pline_to = new Point3d(endDeviceCll2, endDeviceCll1, 0);

                                        // AddPolyline is applied to its own result. Only a result
                                        // with at least two vertices is added to the drawing.
                                        var newPolyline = FilletPathJig.AddPolyline(FilletPathJig.AddPolyline(pline_from, pline_to));

                                        if (newPolyline.NumberOfVertices > 1)
                                        {
                                            BlockTable bt = (BlockTable)trans.GetObject(db.BlockTableId, OpenMode.ForRead, false);

                                            BlockTableRecord ms = (BlockTableRecord)trans.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite, false, true);

                                            // Set Component layer and color via helper
                                            if (ProjectHelper.LocalProjectFilePath != null)
                                            {
                                                // Layer and colour are assigned only when a local
                                                // project file path is set, using the component
                                                // polyline layer from project settings and the index
                                                // of the current entity colour (CECOLOR).
                                                WirePathLayers.SetLayerAndColor(trans, ref db, ref newPolyline,
                                                    SettingsHelper.CurrentProjectSettings.PlineComponentLayer, db.Cecolor.ColorIndex);
                                            }

                                            // Called once for each end block, so the polyline is
                                            // linked to both connected references.
                                            GeometryHelpers2.SetExclude3DCalculation(trans, fromBlockReference.ObjectId, ref newPolyline, false);
                                            GeometryHelpers2.SetExclude3DCalculation(trans, toBlockReference.ObjectId, ref newPolyline, false);

                                            ms.AppendEntity(newPolyline);

                                            trans.AddNewlyCreatedDBObject(newPolyline, true);
                                            // The key is the new polyline's handle and the value
                                            // is the segment's own stored handle, the reverse of
                                            // handlesToAdd's direction.
                                            polylinesToAdd.Add(newPolyline.Handle.ToString(), item.EntityHandle);
                                        }
                                    }
                                }
                                catch (System.Exception ex)
                                {
                                    // A failure for one segment is logged and the loop continues
                                    // with the next segment.
                                    ErrorLogger.LogException(ex, string.Empty, "Commands.RemapComponents.Step22", "Commands.cs", 3186);
                                }
                            }

                            // As in the first pass, one commit covers all polylines, and an
                            // escaping exception aborts them all while polylinesToAdd keeps its
                            // entries.
                            trans.Commit();
                        }
                        catch (System.Exception ex)
                        {
                            ErrorLogger.LogException(ex, string.Empty, "Commands.RemapComponents.Step22", "Commands.cs", 3197);
                            trans.Abort();
                        }
                    }

                    // Each polyline mapping becomes a staging row: target drawing with new
                    // polyline handle, and source drawing with previous segment handle.
                    foreach (string key in polylinesToAdd.Keys)
                    {
                        TmpEntityList listEntry = new TmpEntityList()
                        {
                            Id = Guid.NewGuid(),
                            DrawingId = drawingId,
                            EntityHandle = key,
                            PreviousEntityHandle = polylinesToAdd[key],
                            PreviousDrawingId = oldFileGuid
                        };

                        tmpEntityListList1.Add(listEntry);
                    }

                    Log.Information("RemapComponents: Prepared {Count} polyline mappings for {Old} to {New}",
                            tmpEntityListList1.Count, oldFileGuid, drawingId);

                    using (var dbWorking1 = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(PathHelper.DefaultWorkingDatabaseName)))
                    {
                        try
                        {
                            DatabaseTimeoutConfig.SetContextTimeout(dbWorking1, TimeoutType.BULK_OPERATION);
                            // Clearing here discards the entity mappings staged earlier, which
                            // UpdateEntityHandle has already used, so UpdateSegmentHandle sees
                            // only polyline rows.
                            DatabaseOperationsHelper.ClearTmpEntityList(dbWorking1);
                            dbWorking1.TmpEntityLists.AddRange(tmpEntityListList1);
                            dbWorking1.SaveChanges();
                        }
                        finally
                        {
                            dbWorking1.Dispose();
                        }
                    }

                    using (var dbWorking3 = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(PathHelper.DefaultWorkingDatabaseName)))
                    {
                        try
                        {
                            dbWorking3.ChangeTracker.AutoDetectChangesEnabled = false;

                            DatabaseTimeoutConfig.SetContextTimeout(dbWorking3, TimeoutType.BULK_OPERATION);

                            var segmentUpdateResult = dbWorking3.UpdateSegmentHandle();

                            // A failed segment update is written to the error log only when it
                            // carries an exception; otherwise only the warning below records it.
                            if (!segmentUpdateResult.Success)
                            {
                                if (segmentUpdateResult.Exception != null)
                                {
                                    ErrorLogger.LogException(segmentUpdateResult.Exception, string.Empty, "Commands.RemapComponents.Step22", "Commands.cs", 3249);
                                }
                            }

                            // Caches are invalidated only when both handle updates succeeded.
                            // Otherwise a warning records which of the two flags was false, and
                            // the caches are left as they are.
                            if (useWorkingDatabase && segmentUpdateResult.Success)
                            {
                                CacheInvalidationHelper.InvalidateCacheAfterUpdateEverything(dbWorking3);
                            }
                            else
                            {
                                Log.Warning("RemapComponents: Working database unavailable or update failed, cache cleanup deferred ({UseWorkingDatabase}, {SegmentUpdateSuccess})",
                                    useWorkingDatabase, segmentUpdateResult.Success);
                            }
                        }
                        finally
                        {
                            dbWorking3.Dispose();
                        }
                    }
                }

                // This is reached only if nothing threw; the dialog is disposed in the finally
                // either way.
                progressDialog.Close();
            }
            finally
            {
                progressDialog.Dispose();
            }

            Log.Information("RemapComponents: completed {OldFileGuid} {DrawingId}", oldFileGuid, drawingId);
            // True is returned even if block placement, polyline drawing or either handle update
            // failed, since those failures are only logged.
            return true;
        }
    }
}
