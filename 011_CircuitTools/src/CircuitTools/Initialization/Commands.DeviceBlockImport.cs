/*
 * Re-creates device block references in the active AutoCAD drawing from rows stored in the working
 * database, and records how old entity handles map to the newly created ones. CreateLayers removes
 * duplicate handles and calls ImportDeviceBlocks. It then runs the LayoutCache cleanup and an
 * optional insert pass, using a progress dialog that it may create itself. ImportDeviceBlocks
 * reads the drawing's entity and device rows. Inside one document lock and transaction, it either
 * keeps an existing matching block reference, restoring it if erased, or inserts a new one with
 * scale, rotation, layer and attributes. The old-to-new handle map is written to the TmpEntityList
 * table and passed through UpdateEntityHandle, both before the drawing transaction commits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using jalnenex.Dialogs;
using jalnenex.projectdb;
using jalnenex.workingdb;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Microsoft.EntityFrameworkCore;
using Serilog;
using Autodesk.AutoCAD.Colors;
using zalrora.Settings;

namespace CircuitTools.Initialization
{
    public partial class Commands
    {
        /// <summary>
        /// Returns true only when the whole pass, including the working-database handle update,
        /// finishes without an escaping exception. Errors on a single entity are logged inside the
        /// loop and do not change the result. A null blockHandles imports every entity row of the
        /// drawing. A set limits the import to rows whose EntityHandle it contains, using the set's
        /// own comparer.
        /// </summary>
        private static bool ImportDeviceBlocks(ISet<string> blockHandles)
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // The drawing id scopes every working-database query below and is stamped on each
            // TmpEntityList row written at the end.
            Guid drawingId = EmptyState.GetDrawingId(doc);
            
            // Maps the handle stored in the working database to the handle of the block reference
            // created for it in this run. Only newly placed blocks are added, so kept or restored
            // blocks produce no row.
            var tmpEntitiesDict = new Dictionary<string, string>();
            
            using (DocumentLock dockLock = doc.LockDocument())
            {
            Database db = doc.Database;
            // Every block reference and layer created below belongs to this transaction, so the
            // Abort in the outer catch discards all of them together.
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                try
                {
                using (var progressDialog = new jalnenex.Dialogs.JalnenexProgressDialog())
                {
                    progressDialog.AutoClose = false;
                    progressDialog.CancelButton = true;
                    // Marquee mode is used because the loop never reports a count or position to
                    // the dialog.
                    progressDialog.Marquee = true;
                    progressDialog.Show();
                    progressDialog.Line1 = "Starting Process ..."; 
                    progressDialog.Title = "Load Block";
                    progressDialog.ShowTimeRemaining = false;
                    
            var segments = new List<SegmentTable>();
            var entities = new List<EntitiesTable>();
            var devices = new List<DeviceTable>();
            var wdb = new WorkingDbModel(jalnenex.projectdb.WorkingDataHelper.CreateWorkingConnectionOptions(AlriMex.Infrastructure.Database.PathHelper.DefaultWorkingDatabaseName));
            try
            {
                // Change detection is off because the rows read here are only used for lookup and
                // are never modified through this context.
                wdb.ChangeTracker.AutoDetectChangesEnabled = false;
                jalnenex.Data.DatabaseTimeoutConfig.SetContextTimeout(wdb, jalnenex.Data.TimeoutType.InitialGathering);
                
                segments = wdb.SegmentTables.Where(x => x.DrawingId == drawingId).ToList();
                entities = wdb.EntitiesTables.Where(x => x.DrawingId == drawingId).ToList();
                
                // Filter by block handles
                if (blockHandles != null)
                {
                    // Filtering happens in memory after the drawing's rows are loaded. With the
                    // HashSet built by CreateLayers the comparison ignores case, so "2A3" and
                    // "2a3" match the same row.
                    entities = entities.Where(x => blockHandles.Contains(x.EntityHandle)).ToList();
                }
                
                var deviceIds = entities.Select(x => x.DeviceId).Distinct().ToList();
                // All device rows are loaded with their two block-definition navigations, and only
                // then narrowed in memory to the ids referenced by the filtered entities.
                devices = wdb.DeviceTables.Include(x=>x.DefaultBlockDefinition_BlockId).Include(x=>x.DefaultBlockDefinition_RiserBlockId).ToList().Where(x=>deviceIds.Contains(x.DeviceId)).ToList();
            }
            finally
            {
                // The context is disposed before any drawing work starts; the later steps use only
                // the in-memory lists.
                wdb.Dispose();
            }
            
            
            foreach (var item in entities)
            {
                    var device = devices.FirstOrDefault(x => x.DeviceId == item.DeviceId);
                    // An entity whose device yields ObjectId.Null from LoadBlockData is skipped
                    // entirely, so it gets neither a block nor a handle mapping.
                    var blockId = PatternCache.LoadBlockData(ref db, tr, ref device, out var ext, false, null, false, true, db, null);
                    if (blockId != ObjectId.Null)
                    {
                        try
                        {
                            bool placeBlock = false;
                            // Stored handles are hexadecimal text: for example "2A3" becomes 675.
                            // Text that cannot be parsed throws here and is caught by the
                            // per-entity catch, which skips only this row.
                            Handle curBlockHandle = new Handle(long.Parse(item.EntityHandle, System.Globalization.NumberStyles.HexNumber));
                            if (db.TryGetObjectId(curBlockHandle,out ObjectId objectId))
                            {
                                DBObject currObject = null;
                                Autodesk.AutoCAD.DatabaseServices.BlockReference currBlock = null;
                                try
                                {
                                    // Opens erased objects and objects on locked layers too, so a
                                    // previously deleted block can still be inspected. Any failure
                                    // to open is swallowed and treated like a missing block.
                                    currObject = tr.GetObject(objectId,OpenMode.ForRead, true, true);
                                    currBlock = currObject as Autodesk.AutoCAD.DatabaseServices.BlockReference;
                                }
                                catch (Exception)
                                {
                                }

                                // A new block is inserted when the handle points to something that
                                // is not a block reference, to a block with no readable device id,
                                // or to one whose device id differs from this row's DeviceId. Only
                                // a match keeps the existing object.
                                if (currBlock == null)
                                {
                                    placeBlock = true;
                                }
                                else
                                {
                                    if(PatternCache.TryGetGuid(PatternCache.CheckIfBlockIsFireCADBlock(ref currBlock, tr), out Guid deviceId))
                                    {
                                        if(deviceId != item.DeviceId)
                                        {
                                            placeBlock = true;
                                        }
                                    }
                                    else
                                    {
                                        placeBlock = true;
                                    }
                                }
               
                                if (!placeBlock)
                                {
                                    // Erase(false) needs write access, so the object is reopened
                                    // for write when the read-only open above cannot modify it.
                                    if (!currObject.IsWriteEnabled)
                                    {
                                        currObject = tr.GetObject(objectId, OpenMode.ForWrite, true, true);
                                    }

                                    if (currObject.IsErased)
                                    {
                                        // Erase(false) restores an erased object rather than
                                        // erasing it, bringing back the matching block instead of
                                        // inserting a duplicate.
                                        currObject.Erase(false);
                                    }
                                }
                            }
                            else
                            {
                                // The handle no longer exists in this drawing, so a fresh block is
                                // needed.
                                placeBlock = true;   
                            }
                            
                            if (placeBlock)
                            {
                                
                                var table = (BlockTable)tr.GetObject(db.BlockTableId,OpenMode.ForRead);
                                BlockTableRecord btrSpace = (BlockTableRecord)tr.GetObject(table[BlockTableRecord.ModelSpace],OpenMode.ForWrite, true, true);
                                var block = tr.GetObject(blockId, OpenMode.ForRead) as BlockTableRecord;    
                                // The insertion point comes straight from the stored coordinates,
                                // with Z fixed at 0.
                                var newBlockRef = new Autodesk.AutoCAD.DatabaseServices.BlockReference(new Point3d((double) item.LocX, (double) item.LocY, 0), blockId);
                                btrSpace.AppendEntity(newBlockRef);
                                tr.AddNewlyCreatedDBObject(newBlockRef, true);
                                
                                // The dictionary is keyed by the old handle. If the same handle is
                                // met twice, only the first new handle is kept; the later block is
                                // still created but left unmapped.
                                if (!tmpEntitiesDict.TryAdd(item.EntityHandle, newBlockRef.Handle.ToString())){
                                    Log.Warning("Entity handle exists {handle}",item.EntityHandle);

                                }
                                
                                // A nonzero project insert scale wins over the device's
                                // DefaultScale. Either one is multiplied by DIMSCALE when
                                // UseDimScale is set and DIMSCALE is positive. For example, a
                                // project scale of 2 with DIMSCALE 48 gives a uniform scale of 96.
                                var deviceScale = SettingsHelper.CurrentProjectSettings.GetScaledInsertDeviceScale();
                                if (deviceScale.HasValue && deviceScale != 0)
                                {
                                    var scaleFactor = SettingsHelper.CurrentProjectSettings.GetScaledInsertDeviceScale() ?? 1.0;

                                    if (SettingsHelper.CurrentProjectSettings.UseDimScale && db.Dimscale > 0)
                                        scaleFactor *= db.Dimscale;

                                    newBlockRef.ScaleFactors = new Scale3d(scaleFactor);

                                }
                                else if (device.DefaultScale != null && device.DefaultScale > 0)
                                {
                                    var scaleFactor = (double) device.DefaultScale.Value;

                                    if (SettingsHelper.CurrentProjectSettings.UseDimScale && db.Dimscale > 0)
                                        scaleFactor *= db.Dimscale;

                                    newBlockRef.ScaleFactors = new Scale3d(scaleFactor);
                                }
                                // A null rotation becomes 0. The stored value is assigned without
                                // conversion, so it is taken as radians like
                                // BlockReference.Rotation.
                                newBlockRef.Rotation = (double) (item.BlockRotation??0);

                                // When a block scale is stored, it replaces whatever the
                                // device-scale or DefaultScale branches above set.
                                if (item.BlockScale.HasValue)
                                    newBlockRef.ScaleFactors = new Scale3d((double) item.BlockScale.Value);

                                var layerTable = tr.GetObject(db.LayerTableId, OpenMode.ForRead) as LayerTable;

                                ObjectId layerId = ObjectId.Null;

                                // The layer name is normalized the same way for the emptiness
                                // check, the lookup, the creation and the final index, so all four
                                // agree on one name.
                                if (!string.IsNullOrEmpty(NormalizeSymbolName(device.DefaultLayer)) && layerTable != null)
                                {
                                    if (!layerTable.Has(NormalizeSymbolName(device.DefaultLayer)))
                                    {
                                        LayerTableRecord ltr = new LayerTableRecord();
                                        ltr.Name = NormalizeSymbolName(device.DefaultLayer);
                                        // The layer table was opened for read, so it is upgraded
                                        // for the Add and downgraded right after.
                                        if (!layerTable.IsWriteEnabled)
                                        {
                                            layerTable.UpgradeOpen();
                                        }
            
                                        layerTable.Add(ltr);
                                        tr.AddNewlyCreatedDBObject(ltr, true);
                                        if (layerTable.IsWriteEnabled)
                                        {
                                            layerTable.DowngradeOpen();
                                        }

                                        if (device.DefaultColor.HasValue)
                                        {
                                            // The integer color is written as at least six hex
                                            // digits. For example, 255 becomes "#0000FF", which
                                            // the WPF converter reads back as blue.
                                            var deviceClr = $"#{device.DefaultColor.Value:X6}";
                                            var Clr = System.Windows.Media.ColorConverter.ConvertFromString(deviceClr) as System.Windows.Media.Color?;

                                            // Without true color, the RGB value is reduced to the
                                            // AutoCAD Color Index that Color.FromRgb reports for
                                            // it; otherwise the exact RGB is kept.
                                            if (!SettingsHelper.CurrentProjectSettings.UseTrueColorForDeviceLayers)
                                            {
                                                var color = Autodesk.AutoCAD.Colors.Color.FromRgb(Clr.GetValueOrDefault().R, Clr.GetValueOrDefault().G, Clr.GetValueOrDefault().B).ColorIndex;
                                                ltr.Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(ColorMethod.ByAci, color);
                                            }
                                            else
                                            {
                                                ltr.Color = Autodesk.AutoCAD.Colors.Color.FromColor(Clr.GetValueOrDefault());
                                            }
               
                                        }

                                        if (ltr.IsWriteEnabled)
                                        {
                                            ltr.DowngradeOpen();
                                        }

                                    }

                                    layerId = layerTable[NormalizeSymbolName(device.DefaultLayer)];

                                }
                                else
                                {
                                    // With no usable default layer, the block goes on the
                                    // drawing's current layer.
                                    layerId = db.Clayer;
                                }    

                                // Passing true also applies the layer to the block's subentities.
                                newBlockRef.SetLayerId(layerId, true);

                                // Attributes are added only after scale, rotation and layer are
                                // set on the reference.
                                BlockReferenceSetup.ApplyBlockAttributes(ref block, tr, ref newBlockRef);
                                
                            }
                        }
                        catch (Exception e)
                        {
                            // Logging here keeps one bad row from stopping the loop or from
                            // rolling back blocks already placed in this transaction.
                            SytaRa.Logging.ErrorLogger.LogException(e);
                        }

                    }

                }
                
                // A second context is opened because the first was disposed before the loop.
                var wdb2 = new WorkingDbModel(jalnenex.projectdb.WorkingDataHelper.CreateWorkingConnectionOptions(AlriMex.Infrastructure.Database.PathHelper.DefaultWorkingDatabaseName));
                try
                {
                    wdb2.ChangeTracker.AutoDetectChangesEnabled = false;
                    jalnenex.Data.DatabaseTimeoutConfig.SetContextTimeout(wdb2, jalnenex.Data.TimeoutType.InitialGathering);

                    var tmpEntityList = new List<TmpEntityList>();

                    // The table is cleared before inserting, so the handle update sees only the
                    // mappings from this run.
                    wdb2.ClearTmpEntityList();

                    foreach (var handle in tmpEntitiesDict.Keys)
                    {
                        var entity = new TmpEntityList {Id = Guid.NewGuid(), DrawingId = drawingId, EntityHandle = tmpEntitiesDict[handle], PreviousEntityHandle = handle};
                        tmpEntityList.Add(entity);
                    }

                    Log.Information("TmpEntityList records to insert: {count}, DrawingId: {drawingId}", 
                        tmpEntityList.Count, drawingId);
                    
                    // Only the first five mappings are logged as samples.
                    foreach (var entity in tmpEntityList.Take(5))
                    {
                        Log.Information("Sample: Prev={prev}, Handle={handle}", 
                            entity.PreviousEntityHandle, entity.EntityHandle);
                    }
                    
                    wdb2.TmpEntityLists.AddRange(tmpEntityList);
                    wdb2.SaveChanges();
                    
                    // UpdateEntityHandle runs against the rows just saved. A failed result is
                    // logged but does not make the method return false.
                    var result2 = wdb2.UpdateEntityHandle();

                    if (result2.Success)
                    {
                        Log.Information("FK update completed: {count} records", result2.RecordsAffected);
                    }
                    else
                    {
                        Log.Warning("FK update issue: {error}", result2.ErrorMessage);
                        
                        // Log the actual exception details if available
                        if (result2.Exception != null)
                        {
                            SytaRa.Logging.ErrorLogger.LogException(result2.Exception);
                        }
                    }
                }
                finally
                {
                    wdb2.Dispose();
                }

                // The dialog is closed before the commit. On the exception path the using block
                // still disposes it.
                progressDialog.Close();
                }
                
                // The working database already holds the new handles at this point; the objects
                // they refer to become permanent only once this commit succeeds.
                tr.Commit();
                return true;
            }
            catch (Exception e)
            {
                SytaRa.Logging.ErrorLogger.LogException(e, "jalnenex.Initialization.Commands.LoadBlockRefs Error");
                // Abort discards every block, layer and unerase made in this transaction.
                // Working-database changes already saved are not part of it.
                tr.Abort();
                return false;
            }
            }
            }
        }
        
        
        
        /// <summary>
        /// Loads block references for the given handles from the database,
        /// then cleans up old blocks from previous operations
        /// </summary>
        /// <param name="newBlockHandles">List of new block handles to load</param>
        /// <param name="progressDialog">Progress dialog object (optional)</param>
        /// <param name="deleteBlock">Whether to update block statuses afterwards</param>
        /// <returns>Success status</returns>
        internal static bool CreateLayers(IEnumerable<string> newBlockHandles, JalnenexProgressDialog progressDialog, bool deleteBlock)
        {
            // Convert to hash set to avoid duplicates
            var blockHandles = new HashSet<string>(newBlockHandles ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            
            // Null or empty input, after removing duplicates that differ only in case, returns
            // true without opening the drawing or touching the working database.
            if (blockHandles.Count == 0)
            {
                return true; // Nothing to do
            }
            
            Serilog.Log.Information("Loading {count} block references with handles: {handles}", 
                blockHandles.Count, string.Join(", ", blockHandles));
            
            // 1. Call ImportDeviceBlocks to load blocks from database using handles
            if (!ImportDeviceBlocks(blockHandles))
            {
                Serilog.Log.Warning("Failed to load block references from database");
                // Cleanup and the insert pass are skipped when the import fails.
                return false;
            }
            // When no dialog is passed in, this method creates, owns and disposes its own; a
            // caller's dialog is used but left open.
            var filesDial = progressDialog == null;
    
            if (filesDial)
            {
                progressDialog = new JalnenexProgressDialog();
                progressDialog?.Show();
                // Cleanup is weighted 2 and the insert pass 1, so Value reaches the Maximum of 3
                // only when deleteBlock is true.
                progressDialog.Maximum = 3;
            }
    
            try
            {    
                // 2. Then clean up old blocks from previous operations
                progressDialog.Line1 = "Cleaning up old blocks from previous operations";
                // Old blocks are looked up and then deleted, both reporting to the same dialog.
                LayoutCache.DeleteBlocks(LayoutCache.GetOldBlocks(progressDialog), progressDialog, false);
                
                if (filesDial)
                {
                    progressDialog.Value += 2;
                }
                
                // 3. Mark the blocks as active if requested
                if (deleteBlock)
                {
                    progressDialog.Line1 = "Updating block statuses";
                    // The LayoutCache insert pass runs with the same dialog, only after the old
                    // blocks are removed.
                    LayoutCache.InsertBlocks(true, progressDialog, false, false);
                    if (filesDial)
                    {
                        progressDialog.Value += 1;
                    }
                }
            }
            catch (Exception ex)
            {
                SytaRa.Logging.ErrorLogger.LogException(ex, "Error loading block references");
                // An exception in cleanup or the insert pass returns false, even though the blocks
                // imported above were already committed.
                return false;
            }
            finally
            {
                if (filesDial)
                {
                    progressDialog?.Dispose();
                }
            }
            
            // The count logged is the number of distinct requested handles, not how many blocks
            // were actually placed.
            Serilog.Log.Information("Loaded {count} block references", blockHandles.Count);
            return true;
        }
    }
}
